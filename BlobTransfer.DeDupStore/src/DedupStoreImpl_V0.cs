/*
 * Adapts a DeDupStore to the Store_V0 interface so that a host can create it through the static
 * Factory. Factory rejects any config that is not an ImplConfig, gives the config the server's
 * logger, clones it and passes the clone to Init. Init builds the DeDupStore and checks its
 * connection. Every instance method then forwards its arguments to that one DeDupStore and returns
 * its result, so all store, fetch and chunk state lives in impl_ rather than here. Two static
 * methods start and stop a background process without needing any instance.
 */
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Garrato.CsUtils.Logging;
using Ralneren.DeDupStore;

namespace BlobTransfer.DeDupStore {
	public class DedupStoreImpl_V0 : Store_V0 {
		public static async Task<Interface?> Factory(ServerImplContext serverImplContext, ImplConfigBase? config) {
			// A null config also fails this type test, so a missing config gives null rather than
			// an exception.
			if(! (config is ImplConfig)){
				return null;	
			}
			
			// The logger is written into the caller's own config object, before the clone is
			// taken.
			config.parentLogger = serverImplContext.parentLogger;
			
			var retVal = new DedupStoreImpl_V0(serverImplContext);
			// The clone also copies ddConfig, as ImplConfig's copy constructor shows, so the
			// cancellation token that Init writes never reaches the caller's Config. Exceptions
			// thrown by Init propagate out of Factory.
			var ok = await retVal.Init(serverImplContext, (ImplConfig)config.Clone());
			if (!ok) {
				return null;
			}
			return retVal;
		}

		/// <summary>
		/// Returns true on success and reports every failure by throwing a DrapiServerException
		/// rather than returning false.
		/// </summary>
		async Task<bool> Init(ServerImplContext serverImplContext, ImplConfig config) {
			ddConfig_ = config.ddConfig;
			if(ddConfig_ == null) {
				throw new DrapiServerException($@"Null config provided to DedupStoreImpl_V0");
			}
			// The server's token goes into the per-instance Config before the DeDupStore is built
			// from it, so the store has it from construction.
			ddConfig_.cancellationToken = serverImplContext.cancellationToken;
			alog_.LogTrace($"DedupStoreImpl_V0.Init(). ddConfig_.cancellationToken.GetHashCode: {ddConfig_.cancellationToken.GetHashCode()}.");
			impl_ = new DeDupStore(ddConfig_, config.parentLogger);
			// There is only one retry: after 300 ms a fresh DeDupStore replaces the first. If that
			// one also reports no connection, the error text comes from the second instance.
			if(! await impl_.IsConnectedAsync()) {
				await Task.Delay(300);
				
				// try again before giving up
				impl_ = new DeDupStore(ddConfig_, config.parentLogger);
				if(! await impl_.IsConnectedAsync()) {
					throw new DrapiServerException($@"Server Implementation failed on creation: {await impl_.GetLastError()}");
				}
			}
			return true;
		}
		
		/// <summary>
		/// Field initializers run before the constructor body, so alog_ already exists when the
		/// constructor links it to the server's logger.
		/// </summary>
		ALog alog_ = new ("DedupStoreImpl_V0");
		
		private Config ddConfig_;
		/// <summary>
		/// This is set only in Init, so the forwarding methods below need an instance created
		/// through Factory.
		/// </summary>
		private DeDupStore impl_;
		
		
		private DedupStoreImpl_V0(ServerImplContext serverImplContext) : base(serverImplContext) {
			alog_.InheritRunContext(serverImplContext.parentLogger);
		}
		
		/// <summary>
		/// This is static and tied to no instance. A null config gives false without reaching
		/// DeDupStore.
		/// </summary>
		public static bool StartBackgroundProcess(ImplConfig config) {
			if (config == null) {
				return false;
			}
			return DeDupStore.StartBackgroundProcess(config);
		}

		public static void StopBackgroundProcess() {
			 DeDupStore.StopBackgroundProcess();
		}

		/// <summary>
		/// The wrapper keeps nothing between BeginStore, AppendStore and the StoreFinal calls; any
		/// state across those calls is held by impl_.
		/// </summary>
		public override async Task<bool>		BeginStore(byte[] firstBlobPart) {
			return await impl_.BeginStore(firstBlobPart);            
		}
		
		public override async Task<bool>		AppendStore(byte[] nextBlobPart) {
			return await impl_.AppendStore(nextBlobPart);            
		}
		
		/// <summary>
		/// This behaves the same as the two-argument overload called with an empty userProperty.
		/// </summary>
		public override async Task<StoreReport>	StoreFinal(byte[] finalBlobPart) {
			return await impl_.StoreFinal(finalBlobPart, "");            
		}
		public override async Task<StoreReport>	StoreFinal(byte[] finalBlobPart, string userProperty) {
			return await impl_.StoreFinal(finalBlobPart, userProperty);            
		}
		public override async Task<StoreReport>	StoreFinalNoBinding(byte[] finalBlobPart) {
			return await impl_.StoreFinalNoBinding(finalBlobPart);            
		}
		
		public override async Task<bool>		DeleteBlob(Guid externalKey, double delayDeleteInDays) {
			return await impl_.DeleteBlob(externalKey, delayDeleteInDays);            
		}
		
		
		public override async Task<bool> 		Flush() {
			return await impl_.Flush();
		}

		/// <summary>
		/// BeginFetch and FetchNextPart likewise leave it to impl_ to track the fetch between
		/// calls.
		/// </summary>
		public override async Task<bool>				BeginFetch(Guid externalKey) {
			return await impl_.BeginFetch(externalKey);            
		}
    
		public override async Task<FetchPartReport>		FetchNextPart() {
			return await impl_.FetchNextPart();            
		}
		
		public override async Task<BlobBasicInfo>		GetBlobBasicInfo(Guid externalKey, bool scanForLength) {
			return await impl_.GetBlobBasicInfo(externalKey, scanForLength);            
		}
		
		public override async Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey) {
			return await impl_.GetBlobDeepInfo(externalKey);
		}

		public override async Task<string>				GetBlobHash(BlobKey blobKey) {
			return await impl_.GetBlobHash(blobKey);            
		}
		
		public override async Task<long>				GetBlobSize(BlobKey blobKey) {
			return await impl_.GetBlobSize(blobKey);            
		}
		
		public override async Task<List<BlobBasicInfo>>	ListBlobs(int max, int skip, bool scanForLength) {
			return await impl_.ListBlobs(max, skip, scanForLength);            
		}

		/// <summary>
		/// Returns impl_'s task directly instead of awaiting it.
		/// </summary>
		public override Task<string> GetLastError() {
			return impl_.GetLastError();         
		}
		
		public override async Task <List<KeyValuePair<string, int>>>	GetNextLevelHashList(List<string> parentList) {
			return await impl_.GetNextLevelHashList(parentList);            
		}
		
		public override async Task <List<string>>						GetLevel0List(BlobKey parentKey) {
			return await impl_.GetLevel0List(parentKey);            
		}
		
		public override async Task <HashSet<KeyValuePair<string, int>>>	GetNextLevelHashSet(List<string> parentList) {
			return await impl_.GetNextLevelHashSet(parentList);            
		}
		
		public override async Task				IncrementRefCount(HashSet<string> chunkIncSet) {
			await impl_.IncrementRefCount(chunkIncSet);            
		}
		public override async Task				UnBindExternalKey(Guid externalKey) {
			await impl_.UnBindExternalKey(externalKey);            
		}
        public override async Task<bool>		BindExternalKey(Guid externalKey, BlobKey blobKey, long length, string userProperty) {
			return await impl_.BindExternalKey(externalKey, blobKey, length, userProperty);            
		}


		public override async Task<byte[]>	GetChunk(string hash) {
			return await impl_.GetChunk(hash);            
		}
		public override async Task<Dictionary<string, byte[]>>	GetChunks(HashSet<string> hashes) {
			return await impl_.GetChunks(hashes);            
		}

		public override async Task<string> PutChunk(byte[] chunk) {
			return await impl_.PutChunk(chunk);            
		}
		public override async Task<List<string>> PutChunks(List<byte[]> chunks) {
			return await impl_.PutChunks(chunks);            
		}
		/// <summary>
		/// Forwards to PutChunksExAsync, which is the store's name for this call.
		/// </summary>
		public override async Task<Dictionary<string, bool>> PutChunksEx(Dictionary<string, byte[]> chunksWithHash) {
			return await impl_.PutChunksExAsync(chunksWithHash);            
		}
		public override async Task<int> GetChunkSize(string hash) {
			return await impl_.GetChunkSize(hash);            
		}

		public override async Task<bool>		Upgrade(Guid externalKey, BlobKey blobKey, long length, string userProperty) {
			return await impl_.Upgrade(externalKey, blobKey, length, userProperty);            
		}
		
		public override async Task<Dictionary<int, List<KeyValuePair<string, int>>>> Dump(BlobKey blobKey) {
			return await impl_.Dump(blobKey);            
		}
		
		public override async Task<List<string>> PutChunk_Update_From_Grpc_Version(List<byte[]> chunks) {
			return await impl_.PutChunk_Update_From_Grpc_Version(chunks);            
		}
		
		public override async Task SetLogContext(string contextKey, string contextValue) {
			await impl_.SetLogContext(contextKey, contextValue);            
		}
		
		public override async Task OnIdle() {
			await impl_.OnIdle();            
		}
		public override async Task OnInterfaceDetach() {
			await impl_.OnInterfaceDetach();            
		}
		public override async Task OnInterfaceAttach(ReadOnlyMemory<byte> constructorParams) {
			await impl_.OnInterfaceAttach(constructorParams);            
		}
	}
}
