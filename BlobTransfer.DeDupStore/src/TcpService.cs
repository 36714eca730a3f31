/*
 * Starts a TCP host that serves the deduplicating store. TcpService.Create asks
 * DeDupService.Create for a running service and gives null if that fails. On an instance made with
 * the public constructor the service is null, so IsRunning returns false and StopAsync does
 * nothing. DeDupService creates the host on the given port, binds the Store_V0 skeleton with
 * DedupStoreImpl_V0.Factory and the wrapped Config, starts the host and then starts its own actor.
 */
using System;
using Garrato.CsUtils.Drapi.Tcp;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Ralneren.DeDupStore;
using System.Threading.Tasks;
using System.Threading;

namespace BlobTransfer.DeDupStore {
	public class TcpService {
		public static async Task<TcpService?> Create(Config	ddConfig, int portNo, CancellationToken ct = default) {
			var retVal = new TcpService();
			retVal.runningService_ = await DeDupService.Create(ddConfig, portNo, ct);
			if(retVal.runningService_ == null) {
				return null;
			}
			return retVal;
		}

		public TcpService() {}

		public bool IsRunning() {
			return (runningService_ != null && runningService_.IsRunning() );
		}

		public async Task StopAsync() {
			if(runningService_ != null) {
				await runningService_.StopAsync();
			}
		}

		private DeDupService? 	runningService_;
	}
	
	
	
	class DeDupService : SimpleActor {
		public static async Task<DeDupService?> Create(Config	ddConfig, int portNo, CancellationToken ct = default) {
			var retVal = new DeDupService(ct);
			retVal.ddHost_ = await DrapiTcpHost.Create(portNo, "", ct);
			// A service that cannot bind and start, or whose actor does not start, gives null.
			if(!await retVal.BindIfAndStart(ddConfig) || !await retVal.StartAsync()) {
				return null;
			}
			
			return retVal;
		}
		
		private DeDupService(CancellationToken ct = default) : base(null, ct) {}
		
		/// <summary>
		/// Runs until stopped, then stops the TCP host.
		/// </summary>
		protected override async Task Run() {
			await base.Run();
			await ddHost_.StopAsync();
		}
		
		private DrapiTcpHost	ddHost_ = null!;
		
		ImplConfig? PackRalnerenConfig(Config ddConfig) {
			if(ddConfig == null) {
				return null;
			}
			// Wraps the Config in the ImplConfig type that DedupStoreImpl_V0.Factory requires;
			// tcpPort and tcpAddress keep their defaults.
			return new ImplConfig() {
				ddConfig = ddConfig	
			};
		}
		
		async Task<bool> BindIfAndStart(Config ddConfig) {
			// If binding fails, the host is never started.
			if(!ddHost_.BindInterface(StoreSkeleton_V0.GetStaticInfo(), DedupStoreImpl_V0.Factory, PackRalnerenConfig(ddConfig)) ) {
				return false;
			}

			return await ddHost_.StartAsync();
		}
	}
	
}
