using System;
using System.IO;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Logging.Impl
{
	/// <summary>
	/// Appends one line per message to a file whose name comes from a template such as
	/// "logs/app-{Year}-{Month}-{Day}.log"; a new file is opened when the expanded name changes.
	/// </summary>
	internal class FileReporter : BaseReporter
	{
		private readonly string	fNameTemplate_;
		private string			currentFName_;
		private StreamWriter	writer_;

		public static async Task<FileReporter> Create( string fNameTemplate, string matchContext)
		{
			var	reporter = new FileReporter( fNameTemplate, new[] { matchContext });
			await reporter.StartAsync( null);
			return reporter;
		}

		public static async Task<FileReporter> Create( string fNameTemplate, string[] matchContexts)
		{
			var	reporter = new FileReporter( fNameTemplate, matchContexts);
			await reporter.StartAsync( null);
			return reporter;
		}

		private FileReporter( string fNameTemplate, string[] matchContexts) : base( matchContexts)
		{
			fNameTemplate_ = fNameTemplate;
		}

		protected override async Task HandleLogMessage( ALogMessage logMessage)
		{
			if (!ContextQualified( logMessage.codeContext))
				return;

			// A line that cannot be written is dropped without ending the reporter loop, and the
			// next line opens the file again.
			try
			{
				string	fName = AsFormatString( logMessage.timeAtLogging, fNameTemplate_);
				if (fName != currentFName_)
				{
					await CloseAsync();
					string	dir = Path.GetDirectoryName( Path.GetFullPath( fName));
					Directory.CreateDirectory( dir);
					writer_ = new StreamWriter( new FileStream( fName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
					currentFName_ = fName;
				}

				await writer_.WriteLineAsync( FormatLine( logMessage));
				await writer_.FlushAsync();
			}
			catch( Exception)
			{
				currentFName_ = null;
			}
		}

		protected override async Task CloseAsync()
		{
			if (writer_ != null)
				await writer_.DisposeAsync();
			writer_ = null;
			currentFName_ = null;
		}
	}
}
