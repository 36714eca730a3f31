/*
 * Maps each qualifying ALog message onto a Serilog event. The code context and every run-context
 * entry are attached through chained ForContext calls, and ToSerilog translates the level. The
 * template and arguments are passed on unchanged, so Serilog does the formatting. Create returns
 * null for a null logger and starts nothing.
 */
using Serilog.Events;

using System.Threading.Tasks;

namespace Garrato.CsUtils.Logging.Impl
{
	/// <summary>
	/// Writes every message to a Serilog logger: the code context as SourceContext and each run
	/// context entry as a property.
	/// </summary>
	internal class SerilogReporter : BaseReporter
	{
		private readonly Serilog.ILogger	logger_;

		public static async Task<SerilogReporter> Create( Serilog.ILogger logger)
		{
			if (logger == null)
				return null;

			var	reporter = new SerilogReporter( logger);
			await reporter.StartAsync( null);
			return reporter;
		}

		private SerilogReporter( Serilog.ILogger logger)
		{
			logger_ = logger;
		}

		protected override Task HandleLogMessage( ALogMessage logMessage)
		{
			if (!ContextQualified( logMessage.codeContext))
				return Task.CompletedTask;

			Serilog.ILogger	logger = logger_.ForContext( "SourceContext", logMessage.codeContext);
			if (logMessage.runContext != null)
			{
				foreach (var rc in logMessage.runContext)
				{
					// Each ForContext returns a new enriched logger and leaves logger_ unchanged,
					// so one message's properties never carry over to the next.
					logger = logger.ForContext( rc.Key, rc.Value);
				}
			}

			// Null arguments become an empty array.
			logger.Write( ToSerilog( logMessage.logLevel), logMessage.exception, logMessage.msg, logMessage.args ?? new object[0]);
			return Task.CompletedTask;
		}

		private static LogEventLevel ToSerilog( ALog.LogLevel logLevel)
		{
			switch (logLevel)
			{
				case ALog.LogLevel.Trace:		return LogEventLevel.Verbose;
				case ALog.LogLevel.Debug:		return LogEventLevel.Debug;
				case ALog.LogLevel.Warning:		return LogEventLevel.Warning;
				case ALog.LogLevel.Error:		return LogEventLevel.Error;
				case ALog.LogLevel.Critical:	return LogEventLevel.Fatal;
			}
			// Information maps here, and so does any level not matched above.
			return LogEventLevel.Information;
		}
	}
}
