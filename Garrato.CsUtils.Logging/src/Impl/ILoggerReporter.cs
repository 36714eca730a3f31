using Microsoft.Extensions.Logging;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Logging.Impl
{
	/// <summary>
	/// Hands every message to a Microsoft.Extensions.Logging ILogger, with the run context as a
	/// scope and the code context in front of the text.
	/// </summary>
	internal class ILoggerReporter : BaseReporter
	{
		private readonly ILogger	logger_;

		public static async Task<ILoggerReporter> Create( ILogger logger)
		{
			if (logger == null)
				return null;

			var	reporter = new ILoggerReporter( logger);
			await reporter.StartAsync( null);
			return reporter;
		}

		private ILoggerReporter( ILogger logger)
		{
			logger_ = logger;
		}

		protected override Task HandleLogMessage( ALogMessage logMessage)
		{
			if (!ContextQualified( logMessage.codeContext))
				return Task.CompletedTask;

			// ALog's levels have the same order and values as Microsoft's.
			using (logger_.BeginScope( new Dictionary<string, object>( logMessage.runContext ?? new())))
			{
				logger_.Log( (LogLevel) logMessage.logLevel, logMessage.exception, "[" + logMessage.codeContext + "] " + logMessage.msg, logMessage.args ?? new object[0]);
			}
			return Task.CompletedTask;
		}
	}
}
