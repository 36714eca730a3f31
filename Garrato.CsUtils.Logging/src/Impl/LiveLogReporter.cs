/*
 * Formats each qualifying message as a UTF-8 line ending in CRLF and sends it to a TcpDistributor
 * actor on the given port. Create builds the distributor before it starts the reporter, and if the
 * distributor cannot be made, Create returns null without starting. Closing the reporter stops the
 * distributor.
 */
using Garrato.CsUtils.Actor.NetActors;

using System.Text;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Logging.Impl
{
	/// <summary>
	/// Sends one line per message to every TCP client connected to its port, for a live tail.
	/// </summary>
	internal class LiveLogReporter : BaseReporter
	{
		private TcpDistributor	distributor_;

		public static async Task<LiveLogReporter> Create( int portNo, string matchContext)
		{
			return await Create( portNo, new[] { matchContext });
		}

		public static async Task<LiveLogReporter> Create( int portNo, string[] matchContexts)
		{
			var	reporter = new LiveLogReporter( matchContexts);
			reporter.distributor_ = await TcpDistributor.Create( portNo);
			if (reporter.distributor_ == null)
				return null;

			await reporter.StartAsync( null);
			return reporter;
		}

		private LiveLogReporter( string[] matchContexts) : base( matchContexts)
		{
		}

		protected override async Task HandleLogMessage( ALogMessage logMessage)
		{
			if (!ContextQualified( logMessage.codeContext))
				return;

			// Example: a line of 40 ASCII characters becomes 42 bytes once the CRLF is added.
			await distributor_.GetAddress().SendAsync( new TcpDistributor.DistributeMessage
			{
				data = Encoding.UTF8.GetBytes( FormatLine( logMessage) + "\r\n")
			});
		}

		protected override async Task CloseAsync()
		{
			await distributor_.StopAsync();
		}
	}
}
