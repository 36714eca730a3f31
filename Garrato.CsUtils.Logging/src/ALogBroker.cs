/*
 * Static front end for the shared "ALOG" broker actor. It builds reporter actors (console, file,
 * live, or wrappers around Serilog and Microsoft.Extensions.Logging loggers), registers them with
 * the broker, and forwards level and configuration changes to it. Calls that reach the broker
 * first resolve its address through GetBrokerAddress, which starts the broker and blocks until the
 * address is known. If that lookup fails, they return an empty key, zero or nothing. Registration
 * waits for the broker's reply through Call, while level and config changes are one-way Sends.
 * CurrentLogLevel is the static threshold ALog checks before sending anything.
 */
using System;
using System.Threading.Tasks;

using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Logging.Impl;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garrato.CsUtils.Logging
{
	public static class ALogBroker
	{
		/// <summary>
		/// Internal to this assembly; as an enum auto-property it starts at Trace.
		/// </summary>
		internal static ALog.LogLevel CurrentLogLevel {get; set;}

		public static int GetNumReporters()
		{
			// Blocks the caller on the async query; returns 0 when the broker cannot be started.
			return GetNumReportersAsync().GetAwaiter().GetResult();
		}

		public static async Task<string> RegisterAsync( ILogger logger)
		{
			ILoggerReporter	reporter = await ILoggerReporter.Create( logger);
			// A null reporter means creation failed; this returns null, unlike the empty string
			// returned when the broker itself is unavailable.
			if (reporter == null)
				return null;

			// Levels are tested from most to least severe, and each enabled one sends a
			// SetLogLevel request, so the last request names the most verbose enabled level.
			// Example: a logger enabled from Information sends Critical, Error, Warning, then
			// Information.
			if (logger.IsEnabled(LogLevel.Critical))
				SetLogLevel( ALog.LogLevel.Critical);

			if (logger.IsEnabled(LogLevel.Error))
				SetLogLevel( ALog.LogLevel.Error);

			if (logger.IsEnabled(LogLevel.Warning))
				SetLogLevel( ALog.LogLevel.Warning);

			if (logger.IsEnabled(LogLevel.Information))
				SetLogLevel( ALog.LogLevel.Information);

			if (logger.IsEnabled(LogLevel.Debug))
				SetLogLevel( ALog.LogLevel.Debug);

			if (logger.IsEnabled(LogLevel.Trace))
				SetLogLevel( ALog.LogLevel.Trace);

			return await RegisterAsync( reporter, null);
		}

		public static async Task<string> RegisterAsync( Serilog.ILogger	slogger)
		{
			SerilogReporter	reporter = await SerilogReporter.Create( slogger);
			if (reporter == null)
				return null;

			// Same descending test as the ILogger overload, with Fatal standing for Critical and
			// Verbose for Trace.
			if (slogger.IsEnabled(Serilog.Events.LogEventLevel.Fatal))
				SetLogLevel( ALog.LogLevel.Critical);

			if (slogger.IsEnabled(Serilog.Events.LogEventLevel.Error))
				SetLogLevel( ALog.LogLevel.Error);

			if (slogger.IsEnabled(Serilog.Events.LogEventLevel.Warning))
				SetLogLevel( ALog.LogLevel.Warning);

			if (slogger.IsEnabled(Serilog.Events.LogEventLevel.Information))
				SetLogLevel( ALog.LogLevel.Information);

			if (slogger.IsEnabled(Serilog.Events.LogEventLevel.Debug))
				SetLogLevel( ALog.LogLevel.Debug);

			if (slogger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
				SetLogLevel( ALog.LogLevel.Trace);

			return await RegisterAsync( reporter, null);
		}

		public static async Task<string> RegisterConsoleReporterAsync( string matchContext = "")
		{
			ConsoleReporter	reporter = await ConsoleReporter.Create( matchContext);
			// The default empty matchContext gives the reporter a single "" entry, which
			// ContextQualified treats as matching every context.
			return await RegisterAsync( reporter, null);
		}

		public static async Task<string> RegisterAsync( Address reporterAddress)
		{
			// Registers an actor by address only; no ActorBase is passed.
			return await RegisterAsync( null, reporterAddress);
		}

		public static async Task<string> RegisterAsync( ActorBase actorTask)
		{
			return await RegisterAsync( actorTask, null);
		}

		public static string Register( ActorBase actorTask)
		{
			return RegisterAsync( actorTask, null).GetAwaiter().GetResult();
		}

		public static async Task<string> RegisterFileLoggerAsync( string fNameTemplate, string context = "")
		{
			FileReporter	reporter = await FileReporter.Create( fNameTemplate, context);
			return await RegisterAsync( reporter, null);
		}

		public static async Task<string> RegisterFileLoggerAsync( string fNameTemplate, string[] matchContexts)
		{
			FileReporter	reporter = await FileReporter.Create( fNameTemplate, matchContexts);
			return await RegisterAsync( reporter, null);
		}

		public static async Task<string> RegisterLiveLoggerAsync( int portNo, string context = "")
		{
			LiveLogReporter	reporter = await LiveLogReporter.Create( portNo, context);
			return await RegisterAsync( reporter, null);
		}

		public static async Task<string> RegisterLiveLoggerAsync( int portNo, string[] matchContexts)
		{
			LiveLogReporter	reporter = await LiveLogReporter.Create( portNo, matchContexts);
			return await RegisterAsync( reporter, null);
		}

		private static Address GetBrokerAddress()
		{
			var brokerStore = UniqueActorStore<InternalBroker>.Instance;
			// StartAsync is called on every lookup; a false result yields no address, and callers
			// back out.
			if (!brokerStore.StartAsync( "ALOG").GetAwaiter().GetResult())
				return null;
				
			return brokerStore.GetAddressAsync( "ALOG").GetAwaiter().GetResult();
		}

		private static async Task<Address> GetBrokerAddressAsync()
		{
			var	brokerStore = UniqueActorStore< InternalBroker>.Instance;
			bool started = await brokerStore.StartAsync( "ALOG");
			if (!started)
				return null;

			return await brokerStore.GetAddressAsync( "ALOG");
		}

		private static async Task<string> RegisterAsync( ActorBase actorTask, Address reporterAddress)
		{
			// Uses the blocking lookup even inside this async method, so the calling thread waits
			// until the broker is up.
			Address	brokerAddress = GetBrokerAddress();
			if (brokerAddress == null)
				return "";

			var	request = new RegisterReporterRequest
			{
				reporter = reporterAddress,
				actor = actorTask
			};

			// Waits for the broker's reply and returns the key field it carries.
			var	resp = await brokerAddress.Call<RegisterReporterRequest, RegisterReporterResponse>( request);
			return resp.key;
		}

		private static async Task<int> GetNumReportersAsync()
		{
			Address	brokerAddress = GetBrokerAddress();
			if (brokerAddress == null)
				return 0;

			var	request = new NumReporterRequest
			{
			};

			var	resp = await brokerAddress.Call<NumReporterRequest, NumReporterResponse>( request);
			return resp.numReporters;
		}

		public static void SetLogLevel( Serilog.Events.LogEventLevel _logLevel)
		{
			SetLogLevel( ALog.TranslateLogLevel( _logLevel));
		}

		public static void SetLogLevel( Microsoft.Extensions.Logging.LogLevel _logLevel)
		{
			SetLogLevel( ALog.TranslateLogLevel( _logLevel));
		}

		public static void SetLogLevel( ALog.LogLevel _logLevel)
		{
			Address	brokerAddress = GetBrokerAddress();
			if (brokerAddress == null)
				return;

			SetLogLevelRequest	request = new SetLogLevelRequest
			{
				logLevel = _logLevel
			};

			// Unlike registration, no reply is awaited for a level change.
			brokerAddress.Send( request);
		}

		public static void SetLogLevel( string logLevelStr)
		{
			// Null or empty text is ignored rather than passed to InternalBroker.FromString.
			if (logLevelStr == null || logLevelStr.Length == 0)
				return;

			Address	brokerAddress = GetBrokerAddress();
			if (brokerAddress == null)
				return;

			SetLogLevelRequest	request = new SetLogLevelRequest
			{
				logLevel = InternalBroker.FromString( logLevelStr)
			};

			brokerAddress.Send( request);
		}

		public static void SetConfig( IConfigurationSection alogSection)
		{
			if (alogSection == null)
				return;

			Address	brokerAddress = GetBrokerAddress();
			if (brokerAddress == null)
				return;

			// The configuration section object itself is handed to the broker.
			SetConfigRequest	request = new SetConfigRequest
			{
				alogSection = alogSection
			};

			brokerAddress.Send( request);
		}
	}
}
