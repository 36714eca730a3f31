/*
 * Shared base for reporter actors that receive ALogMessage entries from the broker and write them
 * out. Run drains the actor's mailbox until a stop message, passes each log entry to the
 * subclass's HandleLogMessage, and then calls CloseAsync. Helpers let subclasses filter by code
 * context, turn named placeholders into numbered ones, render the run context and level tag, build
 * a full text line and expand file-name templates.
 */
using Garrato.CsUtils.Actor;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Logging
{
	public abstract class BaseReporter : ActorBase
	{
		/// <summary>
		/// Counter for MatchEvaluator, reset by GetExpandedMessage, so only one expansion can run
		/// at a time per instance.
		/// </summary>
		protected int											pos_;
		/// <summary>
		/// An empty match set accepts every context; see ContextQualified for how "" and "*" act.
		/// </summary>
		protected HashSet<string>						matchContexts_ = new HashSet<string>();
		protected HashSet<string>						avoidContexts_ = new HashSet<string>();

		/// <summary>
		/// Each reporter has a mailbox of 100 messages.
		/// </summary>
		public BaseReporter() : base( 100)
		{
		}

		public BaseReporter( string matchContext) : base( 100)
		{
			matchContexts_.Add( matchContext);
		}

		public BaseReporter( string matchContext, string avoidContext) : base( 100)
		{
			matchContexts_.Add( matchContext);
			avoidContexts_.Add( avoidContext);
		}

		public BaseReporter( string[] matchContexts) : base( 100)
		{
			if (matchContexts != null)
			{
				foreach( var context in matchContexts)
				{
					matchContexts_.Add( context);
				}
			}
		}

		public BaseReporter( string[] matchContexts, string[] avoidContexts) : base( 100)
		{
			if (matchContexts != null)
			{
				foreach( var context in matchContexts)
				{
					matchContexts_.Add( context);
				}
			}

			if (avoidContexts != null)
			{
				foreach( var context in avoidContexts)
				{
					avoidContexts_.Add( context);
				}
			}
		}

		protected virtual Task CloseAsync()
		{
			return Task.CompletedTask;
		}

		protected async override Task Run()
		{
			while( true)
			{
				// -1 waits with no timeout; messages that are not ALogMessage are skipped.
				var	message = await WaitAsync( -1);
				if (message.IsStop())
					break;

				var	logMessage = message as ALogMessage;
				if (logMessage != null)
				{
					await HandleLogMessage( logMessage);
				}
			}

			// Runs once after a stop message ends the loop, giving subclasses one place to flush
			// or close their output.
			await CloseAsync();
		}

		protected abstract Task HandleLogMessage( ALogMessage logMessage);

		protected string MatchEvaluator( Match match)
		{
			// Numbers the placeholders in the order the regex finds them.
			return "{" + string.Format( "{0}", pos_++) + "}";
		}

		protected string GetExpandedMessage( string format)
		{
			pos_ = 0;
			// Each {name} made of letters, digits, spaces, commas, @, _ or $ becomes {0}, {1} and
			// so on, in order. Example: "User {Name} has {Count}" becomes "User {0} has {1}". A
			// repeated name gets a new index each time, and {Count:N2} is not matched because of
			// its colon.
			string message = Regex.Replace( format, @"\{([a-z,0-9, , A-Z, \@,_,$]*)\}", MatchEvaluator, RegexOptions.Multiline);
			return message;
		}

		protected string ExpandContext( ConcurrentDictionary<string, object> runContext)
		{
			if (runContext == null || runContext.Count == 0)
				return "";

			// The result looks like " {a: 1; b: 2} ", with a leading and a trailing space; pair
			// order follows the dictionary's enumeration.
			string	msg = " {";

			bool	first = true;
			foreach( var rc in runContext)
			{
				if (!first)
					msg += "; ";

				first = false;

				msg += rc.Key + ": " + rc.Value?.ToString();
			}

			msg += "} ";
			return msg;
		}

		protected string LogLevelToString( ALog.LogLevel logLevel)
		{
			switch( logLevel)
			{
				case ALog.LogLevel.Critical:		return "CRI";
				case ALog.LogLevel.Debug:			return "DBG";
				case ALog.LogLevel.Error:			return "ERR";
				case ALog.LogLevel.Information:	return "INF";
				case ALog.LogLevel.Trace:			return "TRA";
				case ALog.LogLevel.Warning:		return "WRN";
			}
			// None and undefined values get an empty tag.
			return "";
		}

		protected bool ContextQualified( string context)
		{
			if (matchContexts_.Count > 0)
			{
				// With several match entries, only "*" lets an unlisted context through; with a
				// single entry, "" or "*" does. Example: {"A"} rejects "B", {""} accepts it, and
				// {"A", ""} rejects it.
				if (!matchContexts_.Contains( context))
				{
					if (matchContexts_.Count > 1)
					{
						if (!matchContexts_.Contains("*"))
							return false;
					}

					if (!matchContexts_.Contains("") && !matchContexts_.Contains("*"))
						return false;
				}
			}

			if (avoidContexts_.Count > 0)
			{
				// An avoid entry rejects the context even when a wildcard matched.
				if (avoidContexts_.Contains( context))
					return false;
			}

			return true;
		}

		/// <summary>
		/// One text line for a message: UTC time, level, code context, the formatted text, the
		/// exception and the run context. Arguments that do not fit the text leave it unformatted.
		/// </summary>
		protected string FormatLine( ALogMessage logMessage)
		{
			string	msg = logMessage.msg;
			if (logMessage.args != null && logMessage.args.Length > 0)
			{
				try
				{
					msg = string.Format( GetExpandedMessage( logMessage.msg), logMessage.args);
				}
				catch( FormatException)
				{
				}
			}

			if (logMessage.exception != null)
				msg = msg + Environment.NewLine + logMessage.exception;

			return string.Format( "[{0:yyyy-MM-dd HH:mm:ss.fff} {1}][{2}] {3}{4}", logMessage.timeAtLogging, LogLevelToString( logMessage.logLevel), logMessage.codeContext, msg, ExpandContext( logMessage.runContext));
		}

		public static string AsFormatString( DateTime dt, string internalFormatString)
		{
			string	asFs = internalFormatString;
			// Tokens match without regard to case, and values are not zero-padded, so month 3
			// gives "3" and minute 5 gives "5".
			asFs = asFs.Replace( "{Year}", dt.Year.ToString(), true, null);
			asFs = asFs.Replace( "{Month}", dt.Month.ToString(), true, null);
			asFs = asFs.Replace( "{Day}", dt.Day.ToString(), true, null);
			asFs = asFs.Replace( "{Hour}", dt.Hour.ToString(), true, null);
			asFs = asFs.Replace( "{Minute}", dt.Minute.ToString(), true, null);
			asFs = asFs.Replace( "{Second}", dt.Second.ToString(), true, null);
			asFs = asFs.Replace( "{Millisecond}", dt.Millisecond.ToString(), true, null);
			asFs = asFs.Replace( "{PId}", Process.GetCurrentProcess().Id.ToString(), true, null);

			return asFs;
		}
	}
}
