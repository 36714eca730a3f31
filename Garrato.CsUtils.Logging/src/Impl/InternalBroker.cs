/*
 * Each message from the mailbox is handled in turn by Run, so the reporter table, owned actors and
 * key counter are only touched from that loop. Log messages fan out to the reporters,
 * registrations get a numeric key, and level or config requests set the static
 * ALogBroker.CurrentLogLevel. A stop message ends the loop, then the owned actors are stopped and
 * both lists are cleared.
 */
using Garrato.CsUtils.Actor;

using Microsoft.Extensions.Configuration;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Logging.Impl
{
	/// <summary>
	/// The shared "ALOG" actor: it forwards every ALogMessage to the registered reporters and
	/// keeps the current log level. Its mailbox is unbounded, since ALog sends without waiting.
	/// </summary>
	internal class InternalBroker : ActorWithKeyStart
	{
		private readonly Dictionary<string, Address>	reporters_ = new Dictionary<string, Address>();
		private readonly List<ActorBase>				ownedActors_ = new List<ActorBase>();
		/// <summary>
		/// Pre-incremented, so the first reporter gets key "1" and the next "2"; an empty key tells
		/// the caller nothing was registered.
		/// </summary>
		private int										nextKey_;

		public InternalBroker() : base( 0)
		{
		}

		/// <summary>
		/// Level names as ALog, Serilog or Microsoft write them, ignoring case; unknown text gives
		/// Information.
		/// </summary>
		public static ALog.LogLevel FromString( string logLevelStr)
		{
			// Null input falls through to Information, as does "info" or "information".
			switch (logLevelStr?.Trim().ToLowerInvariant())
			{
				case "trace":
				case "verbose":			return ALog.LogLevel.Trace;
				case "debug":			return ALog.LogLevel.Debug;
				case "warning":			return ALog.LogLevel.Warning;
				case "error":			return ALog.LogLevel.Error;
				case "critical":
				case "fatal":			return ALog.LogLevel.Critical;
				case "none":			return ALog.LogLevel.None;
			}
			return ALog.LogLevel.Information;
		}

		protected override async Task Run()
		{
			while (KeepOn())
			{
				var	msg = await WaitAsync();
				if (msg.IsStop())
					break;

				switch (msg)
				{
					case ALogMessage logMessage:
						foreach (var reporter in reporters_.Values)
						{
							// A reporter with a full mailbox holds the broker at most a second.
							await reporter.SendAsync( logMessage, 1000);
						}
						break;
					case RegisterReporterRequest request:
						string	key = "";
						// A given actor's address wins over the plain reporter address.
						Address	address = request.actor?.GetAddress() ?? request.reporter;
						if (address != null)
						{
							key = (++nextKey_).ToString();
							reporters_[key] = address;
							if (request.actor != null)
								ownedActors_.Add( request.actor);
						}
						// Replies even when nothing was registered, with an empty key, so a
						// waiting caller is not left hanging.
						request.ReplyTo?.Send( new RegisterReporterResponse { key = key });
						break;
					case NumReporterRequest request:
						request.ReplyTo?.Send( new NumReporterResponse { numReporters = reporters_.Count });
						break;
					case SetLogLevelRequest request:
						ALogBroker.CurrentLogLevel = request.logLevel;
						break;
					case SetConfigRequest request:
						// A missing section or empty LogLevel leaves the level unchanged; "Fatal"
						// gives Critical.
						string	level = request.alogSection?["LogLevel"];
						if (!string.IsNullOrEmpty( level))
							ALogBroker.CurrentLogLevel = FromString( level);
						break;
				}
			}

			// Only actors handed over in RegisterReporterRequest.actor are stopped here; plain
			// reporter addresses are just forgotten.
			foreach (var actor in ownedActors_)
			{
				await actor.StopAsync();
			}
			reporters_.Clear();
			ownedActors_.Clear();
		}
	}

	internal class RegisterReporterRequest : Message
	{
		public Address		reporter;
		public ActorBase	actor;
	}

	internal class RegisterReporterResponse : Message
	{
		public string		key = "";
	}

	internal class NumReporterRequest : Message
	{
	}

	internal class NumReporterResponse : Message
	{
		public int			numReporters;
	}

	internal class SetLogLevelRequest : Message
	{
		public ALog.LogLevel	logLevel;
	}

	internal class SetConfigRequest : Message
	{
		public IConfigurationSection	alogSection;
	}
}
