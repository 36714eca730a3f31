/*
 * Reporter actor that prints accepted log entries to standard output, one line each, coloured by
 * level. Constructors are private, and every Create overload builds the reporter and awaits
 * StartAsync before returning it, so callers get a started actor. HandleLogMessage filters by code
 * context, renumbers named placeholders, formats the text with its arguments, adds the exception
 * and the run context, and writes the line.
 */
using Garrato.CsUtils.Actor;

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Logging.Impl
{
	internal class ConsoleReporter : BaseReporter
	{
		public static async Task<ConsoleReporter> Create()
		{
			var	consoleReporter = new ConsoleReporter();
			await consoleReporter.StartAsync( null);
			return consoleReporter;
		}

		private ConsoleReporter()
		{
		}

		public static async Task<ConsoleReporter> Create( string matchContext)
		{
			var	consoleReporter = new ConsoleReporter( matchContext);
			await consoleReporter.StartAsync( null);
			return consoleReporter;
		}

		private ConsoleReporter( string matchContext) : base( matchContext)
		{
		}

		public static async Task<ConsoleReporter> Create( string matchContext, string avoidContext)
		{
			var	consoleReporter = new ConsoleReporter( matchContext, avoidContext);
			await consoleReporter.StartAsync( null);
			return consoleReporter;
		}

		private ConsoleReporter( string matchContext, string avoidContext) : base( matchContext, avoidContext)
		{
		}

		public static async Task<ConsoleReporter> Create( string[] matchContexts)
		{
			var	consoleReporter = new ConsoleReporter( matchContexts);
			await consoleReporter.StartAsync( null);
			return consoleReporter;
		}

		private ConsoleReporter( string[] matchContexts) : base( matchContexts)
		{
		}

		public static async Task<ConsoleReporter> Create( string[] matchContexts, string[] avoidContexts)
		{
			var	consoleReporter = new ConsoleReporter( matchContexts, avoidContexts);
			await consoleReporter.StartAsync( null);
			return consoleReporter;
		}

		private ConsoleReporter( string[] matchContexts, string[] avoidContexts) : base( matchContexts, avoidContexts)
		{
		}

		protected override Task HandleLogMessage( ALogMessage logMessage)
		{
			if (logMessage == null)
				return Task.CompletedTask;

			if (!ContextQualified( logMessage.codeContext))
				return Task.CompletedTask;

			string	format = "";
			// Placeholders are renumbered only when arguments exist, so a message without
			// arguments keeps its braces literally.
			if (logMessage.args != null && logMessage.args.Length > 0)
			{
				format = GetExpandedMessage( logMessage.msg);
			}
			else
			{
				format = logMessage.msg;
			}

			// Any failure inside this block, including a FormatException from arguments that do
			// not match, drops the whole entry without output, whereas FormatLine keeps the raw
			// text.
			try
			{
				// "HH" is the 24-hour clock, and the time is UTC.
				string	ts = string.Format( "{0:HH}:{0:mm}:{0:ss}.{0:fff}", logMessage.timeAtLogging);
				string	msg = "";
				if (logMessage.args != null && logMessage.args.Length > 0)
				{
					msg = string.Format( format, logMessage.args);
				}
				else
				{
					msg = format;
				}

				string	rc = ExpandContext( logMessage.runContext);

				if (logMessage.exception != null)
				{
					// The exception's type, message and stack trace are appended.
					msg = msg + Environment.NewLine + logMessage.exception.ToString();
				}

				bool	specColor = false;
				// Only Warning and Error get a colour; other levels, Critical included, print in
				// the console's current colour.
				if (logMessage.logLevel == ALog.LogLevel.Warning)
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					specColor = true;
				}
				else if (logMessage.logLevel == ALog.LogLevel.Error)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					specColor = true;
				}

				// Line layout: [HH:mm:ss.fff LVL][context] text, followed by the run-context
				// block.
				Console.WriteLine( "[" + ts + " " + LogLevelToString( logMessage.logLevel) + "][" + logMessage.codeContext + "] " + msg + rc);
				// The colour is reset only when one was set, so other lines leave the console
				// colour as it is.
				if (specColor)
					Console.ResetColor();
			}
			catch( Exception)
			{
			}
			return Task.CompletedTask;
		}
	}
}
