/*
 * Gives application code a logger that stamps each entry with a code-context string and an
 * optional set of named run-context values, then hands the entry to a shared broker actor
 * registered as "ALOG". Each Log call is first checked against ALogBroker.CurrentLogLevel. DoLog
 * then finds the broker's address, starting the broker if needed, and caches that address in the
 * instance. The entry travels as an ALogMessage that carries a copy of the run context. Static
 * helpers translate Serilog and Microsoft.Extensions.Logging levels into the local LogLevel scale.
 */
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Logging.Impl;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Garrato.CsUtils.Logging
{
	public class ALog
	{
		/// <summary>
		/// Values rise with severity, so the level filters compare with &lt; and &gt;=; None (6)
		/// sits above every real level.
		/// </summary>
		public enum LogLevel
		{
			Trace=0,
			Debug=1,
			Information=2,
			Warning=3,
			Error=4,
			Critical=5,
			None=6
		}

		/// <summary>
		/// Set lazily by DoLog and then reused; while it is still null, every send tries to resolve
		/// it again.
		/// </summary>
		private Address												brokerAddress_;

		/// <summary>
		/// This stays null until a non-null value is added. Each message gets a copy, so a later
		/// change does not show up in a message that is still queued.
		/// </summary>
		private ConcurrentDictionary<string, object>		runContext_;

		/// <summary>
		/// Empty by default; copied into every message and used by reporters when they match
		/// contexts.
		/// </summary>
		private string												codeContext_ = "";

		public ALog()
		{
		}

		public ALog( string context)
		{
			codeContext_ = context;
		}

		public static LogLevel TranslateLogLevel( Serilog.Events.LogEventLevel _logLevel)
		{
			switch (_logLevel)
			{
				case  Serilog.Events.LogEventLevel.Verbose :
					return LogLevel.Trace;
				case Serilog.Events.LogEventLevel.Debug :
					return LogLevel.Debug;
				case Serilog.Events.LogEventLevel.Information: 
					return LogLevel.Information;
				case Serilog.Events.LogEventLevel.Warning: 
					return LogLevel.Warning;
				case Serilog.Events.LogEventLevel.Error:
					return LogLevel.Error;
				case Serilog.Events.LogEventLevel.Fatal:
					return LogLevel.Critical;
			}
			// Any Serilog value not listed above maps to None, which Log then refuses to send.
			return LogLevel.None;
		}

		public static LogLevel TranslateLogLevel( Microsoft.Extensions.Logging.LogLevel _logLevel)
		{
			switch (_logLevel)
			{
				case  Microsoft.Extensions.Logging.LogLevel.Critical :
					return LogLevel.Critical;
				case Microsoft.Extensions.Logging.LogLevel.Error :
					return LogLevel.Error;
				case Microsoft.Extensions.Logging.LogLevel.Warning: 
					return LogLevel.Warning;
				case Microsoft.Extensions.Logging.LogLevel.Information: 
					return LogLevel.Information;
				case Microsoft.Extensions.Logging.LogLevel.Debug:
					return LogLevel.Debug;
				case Microsoft.Extensions.Logging.LogLevel.Trace:
					return LogLevel.Trace;
			}
			// The Microsoft None value, and any undefined value, falls through to None here.
			return LogLevel.None;
		}

		public void LogTrace( string str, params object[] args)
		{
			Log( LogLevel.Trace, str, args);
		}

		public void LogDebug( string str, params object[] args)
		{
			Log( LogLevel.Debug, str, args);
		}

		public void LogInformation( string str, params object[] args)
		{
			Log( LogLevel.Information, str, args);
		}

		public void LogWarning( string str, params object[] args)
		{
			Log( LogLevel.Warning, str, args);
		}

		public void LogError( string str, params object[] args)
		{
			Log( LogLevel.Error, str, args);
		}

		public void LogCritical( string str, params object[] args)
		{
			Log( LogLevel.Critical, str, args);
		}

		public void LogTrace( Exception exception, string str, params object[] args)
		{
			Log( LogLevel.Trace, exception, str, args);
		}

		public void LogDebug( Exception exception, string str, params object[] args)
		{
			Log( LogLevel.Debug, exception, str, args);
		}

		public void LogInformation( Exception exception, string str, params object[] args)
		{
			Log( LogLevel.Information, exception, str, args);
		}

		public void LogWarning( Exception exception, string str, params object[] args)
		{
			Log( LogLevel.Warning, exception, str, args);
		}

		public void LogError( Exception exception, string str, params object[] args)
		{
			Log( LogLevel.Error, exception, str, args);
		}

		public void LogCritical( Exception exception, string str, params object[] args)
		{
			Log( LogLevel.Critical, exception, str, args);
		}

		public void Log( LogLevel logLevel, string str, params object[] args)
		{
			// CurrentLogLevel is a static enum property, so until something sets it, it holds
			// Trace (0) and every level passes. Example: with Warning (3) set, a Debug (1) call
			// returns here.
			if (logLevel < ALogBroker.CurrentLogLevel)
				return;

			// Trace through Critical are sent; None is never sent.
			if (logLevel >= LogLevel.Trace && logLevel < LogLevel.None)
				DoLog( logLevel, null, str, args);
		}

		public void Log( LogLevel logLevel, Exception exception, string str, params object[] args)
		{
			if (logLevel < ALogBroker.CurrentLogLevel)
				return;

			if (logLevel >= LogLevel.Trace && logLevel < LogLevel.None)
				DoLog( logLevel, exception, str, args);
		}

		public void SetCodeContext( string codeContext)
		{
			codeContext_ = codeContext;
		}

		public void AddRunContext( string contextName, object contextArg)
		{
			// Removing a name from a context that was never created does nothing, so no dictionary
			// is allocated just to delete.
			if (contextArg == null && runContext_ == null)
				return;

			if (runContext_ == null)
			{
				runContext_ = new ConcurrentDictionary<string, object>();
			}

			// A null value means remove, so the dictionary never holds null values;
			// GetRunContextStr depends on this when it calls ToString.
			if (contextArg == null)
			{
				object dummy;
				runContext_.TryRemove( contextName, out dummy);
				return;
			}

			// Indexer assignment adds or overwrites, so a repeated name keeps the last value.
			runContext_[contextName] = contextArg;
		}

		public void AddRunContext( Dictionary<string, object> runContextToAdd)
		{
			if (runContextToAdd == null || runContextToAdd.Count == 0)
				return;

			if (runContext_ == null)
			{
				runContext_ = new ConcurrentDictionary<string, object>();
			}

			foreach( var kv in runContextToAdd)
			{
				AddRunContext( kv.Key, kv.Value);
			}
		}

		public void SetRunContext( Dictionary<string, object> runContextToSet)
		{
			if (runContext_ != null)
			{
				// Clearing first makes this a replace rather than a merge; a null or empty
				// argument leaves the context empty.
				runContext_.Clear();
			}

			AddRunContext( runContextToSet);
		}

		public void SetRunContext( Dictionary<string, string> runContextToSet)
		{
			if (runContext_ != null)
			{
				runContext_.Clear();
			}

			// Values go through the object overload, so a null string removes that name instead of
			// storing it.
			foreach( var kv in runContextToSet)
			{
				AddRunContext( kv.Key, kv.Value);
			}
		}

		/// <summary>
		/// Merges rather than replaces: names already present here are overwritten by the source's
		/// values, and other local names stay.
		/// </summary>
		public void InheritRunContext( ALog inheritFrom)
		{
			if (inheritFrom == null)
				return;

			if (inheritFrom.runContext_ == null)
				return;

			foreach( var kv in inheritFrom.runContext_)
			{
				AddRunContext( kv.Key, kv.Value);
			}
		}

		public void RemoveRunContext( string contextName)
		{
			if (runContext_ == null)
				return;
			object dummy;
			runContext_.TryRemove( contextName, out dummy);
		}

		public Dictionary<string, object> GetRunContext()
		{
			// Always a fresh dictionary, empty when no context exists, so callers can change it
			// without affecting this logger.
			Dictionary<string, object>	result = new Dictionary<string, object>();
			if (runContext_ == null)
				return result;

			foreach( var kv in runContext_)
			{
				result[kv.Key] = kv.Value;
			}
			return result;
		}

		public Dictionary<string, string> GetRunContextStr()
		{
			Dictionary<string, object>	tmpRes = GetRunContext();
			Dictionary<string, string>	result = new Dictionary<string, string>();
			foreach( var s in tmpRes)
			{
				// ToString cannot meet a null value here, because AddRunContext removes a name
				// instead of storing null.
				result[s.Key] = s.Value.ToString();
			}
			return result;
		}

		public void ClearRunContext()
		{
			if (runContext_ != null)
			{
				runContext_.Clear();
			}
		}

	// Private methods

		private void DoLog( LogLevel logLevel, Exception exception, string str, params object[] args)
		{
			// Checked again here, so a threshold change made after the public check still applies.
			if (logLevel < ALogBroker.CurrentLogLevel)
				return;

			if (brokerAddress_ == null)
			{
				var	broker = UniqueActorStore< InternalBroker>.Instance;
				if (!broker.IsRunning( "ALOG"))
				{
					// Blocks the calling thread until the broker has started; this happens only
					// while brokerAddress_ is still null.
					broker.StartAsync( "ALOG").GetAwaiter().GetResult();
				}

				brokerAddress_ = UniqueActorStore<InternalBroker>.Instance.GetAddressAsync( "ALOG").GetAwaiter().GetResult();
				// With no address the entry is dropped without any error, and the next call tries
				// the lookup again.
				if (brokerAddress_ == null)
					return;
			}

			// Takes the time in UTC, and gives the message its own copy of the run context so
			// reporters see the values as they were at this call. The args array is passed by
			// reference.
			ALogMessage	logMessage = new ALogMessage
			{
				msg = str,
				args = args,
				logLevel = logLevel,
				timeAtLogging = DateTime.UtcNow,
				exception = exception,
				codeContext = codeContext_,
				runContext = runContext_ == null ? null : new ConcurrentDictionary<string, object>( runContext_)
			};

			brokerAddress_.Send( logMessage);
		}
	}
}
