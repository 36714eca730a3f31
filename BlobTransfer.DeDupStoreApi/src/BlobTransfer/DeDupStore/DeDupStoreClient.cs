/*
 * Wraps a remote dedup store proxy behind the IDeDupStore interface. The static CreateAsync
 * factories classify the connect string's scheme in GetCarrierProtocol and build a WebSocket or
 * TCP carrier in GetConnection. They wrap that carrier in a StoreProxy_V0, raise its reply
 * timeout, and return the client only if the proxy reports itself connected; otherwise they return
 * null. The store, fetch, chunk, binding and diagnostic calls forward straight to that one proxy,
 * which is the only state the class holds. Disposing the client disconnects the proxy.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using Ralneren.DeDupStore;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Drapi.Tcp;

namespace BlobTransfer.DeDupStore{
  public class DeDupStoreClient: IDeDupStore, IAsyncDisposable{

    /// <summary>
    /// Carrier chosen from the URI scheme; Unknown covers both unsupported schemes and strings that
    /// fail to parse as a URI.
    /// </summary>
    internal enum CarrierProtocol { DrapiWebSocket, TcpFrameProtocol, Unknown};

    /// <summary>
    /// The proxy that the store, fetch, chunk, binding and diagnostic calls forward to; the
    /// factories return null rather than an instance whose proxy is null.
    /// </summary>
    private StoreProxy_V0? ddStore_;

    #region Establish
    /// <summary>
    /// The bearer-token delegate reaches only the WebSocket carrier, because GetConnection opens
    /// TCP targets without it. Returns null on an unknown scheme, a failed proxy creation or a
    /// proxy that is not connected.
    /// </summary>
    public static async Task<DeDupStoreClient?> CreateAsync(string connectString, BearerTokenDelegate ddTokenFunc, CancellationToken ct = default){
      DeDupStoreClient retVal = new DeDupStoreClient(){
        ddStore_ = await GetConnection(connectString, ddTokenFunc, ct)
      };
      if(retVal.ddStore_ == null)
        return null;

      // The timeout is set before the connectivity check; 600000 ms is ten minutes per reply.
      retVal.ddStore_.SetReplyTimeout(600000); // This is a workaround
      if(!await retVal.IsConnectedAsync())
      {
        return null;
      }
      return retVal;
    }

    /// <summary>
    /// Same sequence as the token overload, but it passes a null delegate to GetConnection.
    /// </summary>
    public static async Task<DeDupStoreClient?> CreateAsync(string connectString, CancellationToken ct = default){
      DeDupStoreClient retVal = new DeDupStoreClient(){
        ddStore_ = await GetConnection(connectString, null, ct)
      };
      if(retVal.ddStore_ == null)
        return null;
      
      retVal.ddStore_.SetReplyTimeout(600000); // This is a workaround
      if(!await retVal.IsConnectedAsync())
      {
        return null;
      }
      return retVal;
    }

    // Debugging and Profiling assists 
    public async Task<DeDupStoreClient?> CreateAsync(TcpClient tcpClient, CancellationToken ct = default, string addressInfoOnly = ""){
      // Wraps an already open TcpClient instead of parsing a connect string, and passes
      // addressInfoOnly to StoreProxy_V0.CreateAsync alongside it. It builds and returns a
      // separate client; the instance it is called on is not changed.
      DrapiTcpClient ddtClient=new DrapiTcpClient(tcpClient, ct);
      DeDupStoreClient retVal = new DeDupStoreClient(){
        ddStore_ = await StoreProxy_V0.CreateAsync(ddtClient, addressInfoOnly)
      };
      if(retVal.ddStore_ == null)
        return null;
      retVal.ddStore_.SetReplyTimeout(600000); // This is a workaround
      if(!await retVal.IsConnectedAsync())
      {
        return null;
      }
      return retVal;
    }

    #endregion Establish

    #region Connection

    /// <summary>
    /// Replaces the proxy's cancellation token; the pool uses this to attach each borrower's token
    /// and to clear it on return. Does nothing when no proxy exists.
    /// </summary>
    public void SetCancellationToken(CancellationToken ct){
      if(ddStore_ != null)
        ddStore_.SetCancellationToken(ct);
    }
    /// <summary>
    /// Checks the proxy synchronously and wraps the answer in a completed task; the answer is false
    /// when no proxy exists.
    /// </summary>
    public Task<bool> IsConnectedAsync(){
      return Task.FromResult(ddStore_!= null && ddStore_.IsConnected());
    }

    /// <summary>
    /// The proxy reference is kept after disconnecting, so IsConnectedAsync then depends on the
    /// proxy's own state.
    /// </summary>
    public async Task DisConnectAsync(){
      if(ddStore_==null)
        return;
      await ddStore_.DisConnectAsync(false); // false -> do not call CancelPending... which hides logs from server!
    }
    #endregion Connection

    #region ErrorHandling

    /// <summary>
    /// Answers locally with a fixed message when not connected, so the server is asked only over a
    /// live connection.
    /// </summary>
    public async Task<string> GetLastError(){
      if(!(await IsConnectedAsync()))
        return "Not Connected to Remote DeDup Store.";
      return await ddStore_!.GetLastError();
    }

    #endregion ErrorHandling

    #region Blob Upload (Storage)

    /// <summary>
    /// This and the operations after it dereference the proxy with !, so call them only on an
    /// instance returned by a CreateAsync factory.
    /// </summary>
    public async Task<bool> BeginStore(byte[] firstBlob){
      return await ddStore_!.BeginStore(firstBlob);
    }

    public async Task<bool> AppendStore(byte[] nextBlob){
      return await ddStore_!.AppendStore(nextBlob);
    }

    public async Task<StoreReport> StoreFinal(byte[] finalBlob, string userProperty=""){
      return await ddStore_!.StoreFinal(finalBlob, userProperty);
    }

    public async Task<StoreReport> StoreFinalNoBinding(byte[] finalBlob){
      return await ddStore_!.StoreFinalNoBinding(finalBlob);
    }

    public async Task<bool> DeleteBlob(Guid externalKey, double delayDeleteInDays){
      return await ddStore_!.DeleteBlob(externalKey, delayDeleteInDays);
    }

    public async Task<bool> Flush(){
      return await ddStore_!.Flush();
    }

    #endregion Blob Upload (Storage)

    #region Blob Download (Fetch)

    public async Task<bool> BeginFetch(Guid externalKey){
      return await ddStore_!.BeginFetch(externalKey);
    }
    public async Task<FetchPartReport> FetchNextPart(){
      return await ddStore_!.FetchNextPart();
    }
    #endregion Blob Download (Fetch)

    #region Blob Management
    public async Task<BlobBasicInfo> GetBlobBasicInfo(Guid externalKey, bool scanForLength){
      return await ddStore_!.GetBlobBasicInfo(externalKey, scanForLength);
    }

    public async Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey){
      return await ddStore_!.GetBlobDeepInfo(externalKey);
    }

    public async Task<string> GetBlobHash(BlobKey blobKey){
      return await ddStore_!.GetBlobHash(blobKey);
    }

    public async Task<long> GetBlobSize(BlobKey blobKey){
      return await ddStore_!.GetBlobSize(blobKey);
    }

    public async Task<List<BlobBasicInfo>> ListBlobs(int max, int skip, bool scanForLength){
      return await ddStore_!.ListBlobs(max, skip, scanForLength);
    }
    public async Task<bool> Upgrade(Guid externalKey, BlobKey blobKey, long length, string userProperty){
      return await ddStore_!.Upgrade(externalKey, blobKey, length, userProperty);
    }

    #endregion Blob Management

    #region Workset

    public async Task<List<KeyValuePair<string, int>>> GetNextLevelHashList(List<string> parentList){
      return await ddStore_!.GetNextLevelHashList(parentList);
    }
    public async Task<List<string>> GetLevel0List(BlobKey parentKey){
      return await ddStore_!.GetLevel0List(parentKey);
    }
    public async Task<HashSet<KeyValuePair<string, int>>> GetNextLevelHashSet(List<string> parentList){
      return await ddStore_!.GetNextLevelHashSet(parentList);
    }

    #endregion Workset

    #region Chunks

    /// <summary>
    /// Any size of zero or more counts as existing, so an empty chunk is present and only a
    /// negative size means absent.
    /// </summary>
    public async Task<bool> ChunkExist(string hash){
      return (await GetChunkSize(hash))>=0;
    }
    public async Task<Int32> GetChunkSize(string hash){
      return await ddStore_!.GetChunkSize(hash);
    }
    public async Task<byte[]> GetChunk(string hash){
      return await ddStore_!.GetChunk(hash);
    }

    // Not alle servere implementerer GetHash
    public Task<string> GetHashAsync(byte[] blob) {
      // Create a SHA256   
      SHA256 sha256Hash = SHA256.Create();
      // ComputeHash - returns byte array  
      return Task.FromResult(Convert.ToBase64String(sha256Hash.ComputeHash(blob)));
    }
    /// <summary>
    /// Hashes locally rather than asking the server: SHA-256 yields 32 bytes, which Base64 encodes
    /// as a 44-character string ending in one '='. GetHashAsync computes the same value and returns
    /// it as an already completed task.
    /// </summary>
    public string GetHash(byte[] blob) {
      // Create a SHA256   
      SHA256 sha256Hash = SHA256.Create();
      // ComputeHash - returns byte array  
      return Convert.ToBase64String(sha256Hash.ComputeHash(blob));
    }

    public async Task<string> PutChunk(byte[] chunk){
      return await ddStore_!.PutChunk(chunk);
    }
    public async Task<Dictionary<string, byte[]>> GetChunks(HashSet<string> hashes){
      return await ddStore_!.GetChunks(hashes);
    }
    public async Task<List<string>> PutChunks(List<byte[]> chunks){
      return await ddStore_!.PutChunks(chunks);
    }
    public async Task<Dictionary<string, bool>> PutChunksEx(Dictionary<string, byte[]> chunksWithHash){
      return await ddStore_!.PutChunksEx(chunksWithHash);
    }

    public async Task IncrementRefCount(HashSet<string> chunkIncSet){
      await ddStore_!.IncrementRefCount(chunkIncSet);
    }

    #endregion Chunks

    #region BlobBindings
    /// <summary>
    /// length defaults to -1 and userProperty to empty; both are forwarded as given.
    /// </summary>
    public async Task<bool> BindExternalKey(Guid externalKey, BlobKey blobKey, long length=-1, string userProperty=""){
      return await ddStore_!.BindExternalKey(externalKey, blobKey, length, userProperty);
    }
    public async Task UnBindExternalKey(Guid externalKey){
      await ddStore_!.UnBindExternalKey(externalKey);
    }
    #endregion BlobBindings

    #region Diagnostics
    public async Task<Dictionary<int, List<KeyValuePair<string, int>>>> Dump(BlobKey blobKey){
      return await ddStore_!.Dump(blobKey);
    }
    #endregion Diagnoistics

    #region TEMPORARIES - only to 
    public async Task<List<string>> PutChunk_Update_From_Grpc_Version(List<byte[]> chunks){
      return await ddStore_!.PutChunk_Update_From_Grpc_Version(chunks);
    }
    #endregion TEMPORARIES - only to 

    public async Task SetLogContext(string contextKey, string contextValue){
      await ddStore_!.SetLogContext(contextKey, contextValue);
    }

    public long GetServerConnectionId(){
      return ddStore_!.GetServerConnectionId();
    }

    public void SetReplyTimeout(int milliSec){
      ddStore_!.SetReplyTimeout(milliSec);
    }

    public int GetReplyTimeout(){
      return ddStore_!.GetReplyTimeout();
    }

    //Debugging assists
    public StoreProxy_V0? GetProxy(){
      return ddStore_;
    }

    /// <summary>
    /// Runs the virtual DisposeAsyncCore first, so a subclass override can add cleanup, then
    /// suppresses finalization.
    /// </summary>
    public async ValueTask DisposeAsync(){
      // Perform async cleanup.
      await DisposeAsyncCore();
      // Dispose of unmanaged resources.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposal only disconnects; the proxy reference is not cleared.
    /// </summary>
    protected virtual async ValueTask DisposeAsyncCore(){
      await DisConnectAsync();
      return;
    }
    ///////////////////////////////////////////////////////////////

    #region privates
    internal static CarrierProtocol GetCarrierProtocol(string connectString){
      try{
        Uri uri=new Uri(connectString);

        var scheme=uri.Scheme.ToLower();
        if(scheme=="ws" || scheme=="wss"){
          return CarrierProtocol.DrapiWebSocket;
        }
        if(scheme=="tcp" || scheme=="tcps" || scheme == "dfp" || scheme == "dfps"){ // DFP: Drapi over Frame Protocol
          return CarrierProtocol.TcpFrameProtocol;
        }
        return CarrierProtocol.Unknown;
      } catch(Exception) { // All exceptions related to ws: might show as Argument/Format exceptions . and this is no-go for our service.
      }
      return CarrierProtocol.Unknown;
    }

    internal static async Task<StoreProxy_V0?> GetConnection(string connectString, BearerTokenDelegate? btd, CancellationToken ct = default){

      // The TCP carrier is created without the token delegate and receives the cancellation token
      // only through CreateAsync, while the WebSocket carrier gets both. Unknown schemes yield
      // null, which each static CreateAsync factory turns into a null client.
      switch(GetCarrierProtocol(connectString)){
      case CarrierProtocol.TcpFrameProtocol: {
        StoreProxy_V0 dd=await StoreProxy_V0.CreateAsync(new DrapiTcpClient(), connectString, ct);
        return dd;
      }

      case CarrierProtocol.DrapiWebSocket: {
        DrapiWsClient ddws=new DrapiWsClient(btd, ct);
        StoreProxy_V0 dd=await StoreProxy_V0.CreateAsync(ddws, connectString, ct);
        return dd;
      }

      default: return null;
      }
    }
    #endregion privates
  }
}
