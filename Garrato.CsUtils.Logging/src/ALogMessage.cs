using Garrato.CsUtils.Actor;

using System;
using System.Collections.Concurrent;

namespace Garrato.CsUtils.Logging
{
	/// <summary>
	/// A message object sent from ALog to the broker and on to reporters. It carries the format
	/// string and its arguments separately, so each reporter formats them itself.
	/// </summary>
	public class ALogMessage : Message
	{
		public string												msg = "";

		public object[]											args;

		public ALog.LogLevel									logLevel = ALog.LogLevel.None;

		public DateTime											timeAtLogging;

		public Exception										exception;

		public string												codeContext = "";

		/// <summary>
		/// A copy of the sender's run context when the message was logged.
		/// </summary>
		public ConcurrentDictionary<string, object>			runContext;
	}
}
