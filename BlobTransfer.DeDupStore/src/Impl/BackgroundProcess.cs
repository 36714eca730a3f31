/*
 * Actor that decrements chunk reference counts for the external keys that the chunk store lists as
 * outdated. Its Run loop waits for messages with a timeout that changes as it goes. A
 * ConfigMessage supplies the Config and drops the current store, and a Ping shortens the wait. A
 * timeout while a Config is held runs a sweep, which rebuilds the chunk store and its DeDupUtils
 * when needed and then walks the outdated keys.
 */
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using BlobTransfer.ChunkStore;
using static BlobTransfer.ChunkStore.ChunkStore;
using Garrato.CsUtils.Logging;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;

namespace BlobTransfer.DeDupStore.Impl {
	public class BackgroundProcess : ActorWithKeyStart {
		public BackgroundProcess() : base(100) {}
		
		public override async Task<bool> StartAsync(string key, CancellationToken ct = default) {
			cancellationToken_ = ct;
			return await base.StartAsync((Address?)null);
		}
		
		// new message to process
		public class ConfigMessage : Message {
			public Config config = null!;
		}
		public class Ping : Message {}
		
		protected override async Task Run()
		{
			// This is the wait in ms before the first timeout; the branches below reset it.
			int idleTime = 5000;
			var deDupUtils = new DeDupUtils(chunkStore_);
			
			while (KeepOn()) {
				var msg = await WaitAsync(idleTime);
				if (msg.IsStop())
				{
					break;
				}
				
				var configMsg = msg as ConfigMessage;
				if(configMsg != null) {
					config_ = configMsg.config;
					// The store is made again from the new config at the next sweep.
					chunkStore_ = null;
					// With a 200 ms wait, the next timeout comes soon and rebuilds the store from
					// the new Config.
					idleTime = 200;
				}
				else if(msg is Ping) {
					// With a 1 ms wait, the next WaitAsync times out almost at once and starts a
					// sweep if a Config is held.
					idleTime = 1;
				}
				else if(msg.IsTimeout() && config_ != null) {
					// The wait is set before the rebuild, so a failed rebuild (continue) retries
					// after 30 s, and a finished sweep also waits 30 s.
					idleTime = 30000;
					
					if(chunkStore_ == null || ! chunkStore_.Ready()) {
						chunkStore_ = await DeDupUtils.GetChunkStoreFromConfig(config_);
						if (chunkStore_ == null) {
							continue;
						}
						// deDupUtils_ is remade with each new store so that dereferencing works on
						// the current store.
						deDupUtils_ = new DeDupUtils(chunkStore_);
					}
					
					try {
						
						if (chunkStore_ != null && chunkStore_.Ready()) {
							alog_.LogTrace("Start background dereferencing of outdated External Keys");
							
							await DereferenceOutdatedExternalKeysAsync();
							
							alog_.LogTrace("Done with background dereferencing of outdated External Keys");
						}

					}
					catch(Exception e) {
						alog_.LogError($"Exception in BackgroundProcess: {e.Message}.");
						
						if(chunkStore_ != null) {
							chunkStore_.FlushSync();	
						}
						
						// After a failed sweep the store is flushed and the next sweep waits 60 s.
						idleTime = 60000;
					}
				}
			}
			
			alog_.LogInformation($"Stopping");
			config_ = null;
			chunkStore_ = null;
		}
		
		public async Task DereferenceOutdatedExternalKeysAsync() {
			if(chunkStore_ == null) {
				return;
			}
			
			Dictionary<byte[], TopKeyInfo>? resInfos = await chunkStore_.GetTopKeys(TopKeyCategory.externalOutdated, -1, -1);
			if(resInfos != null) {
				foreach(var item in resInfos) {
					alog_.LogInformation($"External Key: {Convert.ToBase64String(item.Key)} outdated. Associated Chunk RefCounts will be decremented.");
					await DereferenceOutdatedKeyAsync(item.Value.blobKey, item.Value.blobLevel);
				}
			}
		}
		
		private async Task DereferenceOutdatedKeyAsync(string blobHash, Int32 blobLevel) {
			alog_.LogInformation($@"DereferenceOutdatedKeyAsync:  ({blobLevel}:{blobHash})");
			// An empty hash or a negative level is logged and then skipped.
			if(blobHash.Length == 0 || blobLevel < 0) {
				return;
			}
			
			var hashList = new List<string>();
			hashList.Add(blobHash);
			await deDupUtils_.ChangeRefCountInChunks(blobLevel, hashList, true);
		}
		
		private ALog	alog_ = new ("BackgroundProcess");
		
		Config? config_;
		private BlobTransfer.ChunkStore.ChunkStore? chunkStore_;
		
		DeDupUtils deDupUtils_ = null!;
	}
}
