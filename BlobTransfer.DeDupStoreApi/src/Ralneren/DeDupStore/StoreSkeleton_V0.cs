/*
 * Server-side dispatcher for version 0 of the store interface: it turns incoming request messages
 * into calls on a Store_V0 implementation and turns the results into reply payloads. Factory
 * builds the skeleton, gets the implementation from the supplied factory, and only then fills the
 * method table, so a skeleton is never returned without one. DispatchAsync records the caller's
 * connection details on the implementation, handles the reserved open and close methods itself,
 * and sends everything else through the table. Each handler reads its arguments in a fixed order,
 * awaits the matching implementation method, and serializes the result with the request's protocol
 * version.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Common;

namespace Ralneren.DeDupStore;

public class StoreSkeleton_V0: StoreSkeleton {
  /// <summary>
  /// Hides the base class's _Version with this interface version. Both the base constructor call
  /// and GetStaticInfo read it, so both report 0.
  /// </summary>
  public new static short _Version = 0;

  /// <summary>
  /// Stays null until _Init accepts the factory's result. Every handler and DispatchAsync use it
  /// with the null-forgiving operator, so they rely on the skeleton having been built through
  /// Factory.
  /// </summary>
  protected Store_V0? implementation_;
  
  /// <summary>
  /// Maps each method id to a handler whose serialized result becomes the reply's parameters. It is
  /// filled by BuildDelegateMap.
  /// </summary>
  Dictionary<Store_V0.Methods, SkeletonMethod>? skeletonDelegates_;
  /// <summary>
  /// Checked by DispatchAsync only after skeletonDelegates_ misses. A hit here awaits the handler
  /// and returns null instead of a reply. BuildDelegateMap creates this map but adds no entries to
  /// it.
  /// </summary>
  Dictionary<Store_V0.Methods, SkeletonAsyncMethod>? skeletonAsyncDelegates_;

  delegate Task SkeletonAsyncMethod(ToServerMessage _inMessage);
  delegate Task<SerializerState?> SkeletonMethod(ToServerMessage _inMessage);

  /// <summary>
  /// Has the delegate shape stored in SkeletonStaticInfo.skeletonFactory. It returns null when
  /// _Init rejects the implementation, so callers must check for null before dispatching.
  /// </summary>
  public static async Task<SkeletonBase?> Factory(ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase?, Task<Interface?>> implFactory, ImplConfigBase? implConfig) {
    var retVal = new StoreSkeleton_V0(serverImplContext, implFactory);
    var bk = await retVal._Init(implConfig);
    if(!bk) { return null; }
    return retVal;
  }

  /// <summary>
  /// Private so that _Init always runs through Factory. The base stores the version, context and
  /// implementation factory that _Init reads back.
  /// </summary>
  private StoreSkeleton_V0(ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase?, Task<Interface?>> implFactory) : base(_Version, serverImplContext, implFactory) {} 

  /// <summary>
  /// Returns false when the factory yields null or an object that is not a Store_V0. The `as` cast
  /// makes both cases give null. baseImplementation_ still keeps whatever the factory returned,
  /// even when this fails. The delegate map is built only after a successful cast, because every
  /// handler dereferences implementation_.
  /// </summary>
  private async Task<bool> _Init(ImplConfigBase? implConfig) {
    baseImplementation_ = await implFactory_(serverImplContext_, implConfig);
    implementation_ = baseImplementation_ as Store_V0;
    if(implementation_ == null) { return false; }
    BuildDelegateMap();
    return true;
  }

  /// <summary>
  /// Static description of this skeleton: interface name and number, version 0, module name and
  /// Factory as the constructor hook. It can be read without creating an instance.
  /// </summary>
  public static new SkeletonStaticInfo GetStaticInfo() {
    var retVal = new SkeletonStaticInfo();
    retVal.interfaceName = _InterfaceName;
    retVal.interfaceNo = _InterfaceNo;
    retVal.version = _Version;
    retVal.skeletonFactory = Factory;
    retVal.moduleName = "DeDupStore";
    return retVal;
  }

  /// <summary>
  /// Registers every handler under its method id in the sync map. The indexer assigns rather than
  /// adds, so registering the same id twice would keep the later handler without throwing.
  /// </summary>
  void BuildDelegateMap() {
    skeletonDelegates_ = new Dictionary<Store_V0.Methods, SkeletonMethod>();
    skeletonAsyncDelegates_ = new Dictionary<Store_V0.Methods, SkeletonAsyncMethod>();
   skeletonDelegates_[Store_V0.Methods._GetHash] = _GetHash;
   skeletonDelegates_[Store_V0.Methods.BeginStore_Bbl] = BeginStore_Bbl;
   skeletonDelegates_[Store_V0.Methods.AppendStore_Bbl] = AppendStore_Bbl;
   skeletonDelegates_[Store_V0.Methods.StoreFinal_Bbl] = StoreFinal_Bbl;
   skeletonDelegates_[Store_V0.Methods.StoreFinal_Bbl_Bst] = StoreFinal_Bbl_Bst;
   skeletonDelegates_[Store_V0.Methods.StoreFinalNoBinding_Bbl] = StoreFinalNoBinding_Bbl;
   skeletonDelegates_[Store_V0.Methods.DeleteBlob_Bgu_Bdo] = DeleteBlob_Bgu_Bdo;
   skeletonDelegates_[Store_V0.Methods.BeginFetch_Bgu] = BeginFetch_Bgu;
   skeletonDelegates_[Store_V0.Methods.FetchNextPart] = FetchNextPart;
   skeletonDelegates_[Store_V0.Methods.GetBlobBasicInfo_Bgu_Bbo] = GetBlobBasicInfo_Bgu_Bbo;
   skeletonDelegates_[Store_V0.Methods.GetBlobHash_S0] = GetBlobHash_S0;
   skeletonDelegates_[Store_V0.Methods.GetBlobDeepInfo_Bgu] = GetBlobDeepInfo_Bgu;
   skeletonDelegates_[Store_V0.Methods.GetBlobSize_S0] = GetBlobSize_S0;
   skeletonDelegates_[Store_V0.Methods.ListBlobs_Bin_Bin_Bbo] = ListBlobs_Bin_Bin_Bbo;
   skeletonDelegates_[Store_V0.Methods.GetLastError] = GetLastError;
   skeletonDelegates_[Store_V0.Methods.GetChunkSize_Bst] = GetChunkSize_Bst;
   skeletonDelegates_[Store_V0.Methods.Flush] = Flush;
   skeletonDelegates_[Store_V0.Methods.Upgrade_Bgu_S0_Blo_Bst] = Upgrade_Bgu_S0_Blo_Bst;
   skeletonDelegates_[Store_V0.Methods.GetNextLevelHashList_CveBst] = GetNextLevelHashList_CveBst;
   skeletonDelegates_[Store_V0.Methods.GetLevel0List_S0] = GetLevel0List_S0;
   skeletonDelegates_[Store_V0.Methods.GetNextLevelHashSet_CveBst] = GetNextLevelHashSet_CveBst;
   skeletonDelegates_[Store_V0.Methods.GetChunk_Bst] = GetChunk_Bst;
   skeletonDelegates_[Store_V0.Methods.GetChunks_CseBst] = GetChunks_CseBst;
   skeletonDelegates_[Store_V0.Methods.PutChunk_Bbl] = PutChunk_Bbl;
   skeletonDelegates_[Store_V0.Methods.PutChunks_CveBbl] = PutChunks_CveBbl;
   skeletonDelegates_[Store_V0.Methods.PutChunksEx_CmaBstBbl] = PutChunksEx_CmaBstBbl;
   skeletonDelegates_[Store_V0.Methods.IncrementRefCount_CseBst] = IncrementRefCount_CseBst;
   skeletonDelegates_[Store_V0.Methods.BindExternalKey_Bgu_S0_Blo_Bst] = BindExternalKey_Bgu_S0_Blo_Bst;
   skeletonDelegates_[Store_V0.Methods.UnBindExternalKey_Bgu] = UnBindExternalKey_Bgu;
   skeletonDelegates_[Store_V0.Methods.Dump_S0] = Dump_S0;
   skeletonDelegates_[Store_V0.Methods.PutChunk_Update_From_Grpc_Version_CveBbl] = PutChunk_Update_From_Grpc_Version_CveBbl;
   skeletonDelegates_[Store_V0.Methods.SetLogContext_Bst_Bst] = SetLogContext_Bst_Bst;
  }



  /// <summary>
  /// Returns the reply built for this endpoint. Open and close return it without parameters, and
  /// table handlers fill in its parameters. An async-map hit returns null, and an unknown method
  /// throws.
  /// </summary>
  public override async Task<ToClientMessage?> DispatchAsync(ToServerMessage incoming) {
    ToClientMessage? reply = MakeReply(incoming.endPoint);
    // The call info lives on the implementation and is overwritten before every dispatch, so
    // implementation methods see the current caller's connection, endpoint and peer. Because this
    // state is shared, two overlapping dispatches on the same skeleton would see each other's
    // values.
    implementation_!.currentCallInfo_.connectionId = incoming.connectionId;
    implementation_!.currentCallInfo_.endPoint = incoming.endPoint;
    implementation_!.currentCallInfo_.peer = incoming.peer;
    // Reserved open: the raw parameters go to OnInterfaceAttach without deserialization.
    // Parameters is assumed non-null here.
    if(incoming.endPoint.method == (MethodEndpoint._Method)MethodEndpoint._ReservedMethodsE._Open){
      await implementation_.OnInterfaceAttach(incoming.Parameters!.AsMemory());
      return reply;
    }
    if(incoming.endPoint.method == (MethodEndpoint._Method)MethodEndpoint._ReservedMethodsE._Close){
      await implementation_.OnInterfaceDetach();
      return reply;
    }
    // The wire method number is cast straight to Store_V0.Methods, so an id with no registered
    // handler falls through to the next lookup rather than failing the cast.
    if(skeletonDelegates_!.TryGetValue((Store_V0.Methods)incoming.endPoint.method, out var m)) {
      var sS = await m(incoming);
      // A handler that returns null, such as IncrementRefCount_CseBst, leaves the reply's
      // parameters null, and the reply is still returned.
      reply.Parameters = sS?.GetDisposableArraySegment(true);
      return reply;
    }
    if(skeletonAsyncDelegates_!.TryGetValue((Store_V0.Methods)incoming.endPoint.method, out var mA)) {
      await mA(incoming);
      return null;
    }
    // Reached when the method id is in neither map, including ids outside the enum's defined
    // values.
    throw new Exception("Exception in StoreSkeleton_V0.Dispatch: Method not found.");
  }
  /// <summary>
  /// Takes no arguments, so no DeSerializer is created. The result is encoded with the protocol
  /// version taken from the request, so the reply matches the caller's format.
  /// </summary>
  public async Task<SerializerState?> _GetHash(ToServerMessage _inMessage) {
    var retVal = await implementation_!._GetHash();
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    // State ownership is taken before the using declaration disposes the serializer at method
    // exit, so the returned state outlives the serializer.
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> BeginStore_Bbl(ToServerMessage _inMessage) {
    // The DeSerializer reads arguments in call order, so each handler's read sequence must match
    // the order the client wrote them.
    var ds = new DeSerializer(_inMessage);
    byte[] blob;
    ds.DeSerialize(out blob);
    var retVal = await implementation_!.BeginStore(blob);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> AppendStore_Bbl(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    byte[] blob;
    ds.DeSerialize(out blob);
    var retVal = await implementation_!.AppendStore(blob);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> StoreFinal_Bbl(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    byte[] blob;
    ds.DeSerialize(out blob);
    var retVal = await implementation_!.StoreFinal(blob);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Overload of StoreFinal that also takes an upload-status string, read after the blob bytes.
  /// </summary>
  public async Task<SerializerState?> StoreFinal_Bbl_Bst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    byte[] blob;
    ds.DeSerialize(out blob);
    string uploadStatus;
    ds.DeSerialize(out uploadStatus);
    var retVal = await implementation_!.StoreFinal(blob, uploadStatus);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> StoreFinalNoBinding_Bbl(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    byte[] blob;
    ds.DeSerialize(out blob);
    var retVal = await implementation_!.StoreFinalNoBinding(blob);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Reads the Guid first and then the double. Swapping these reads would misparse the payload.
  /// </summary>
  public async Task<SerializerState?> DeleteBlob_Bgu_Bdo(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Guid bId;
    ds.DeSerialize(out bId);
    double maintenanceDelta;
    ds.DeSerialize(out maintenanceDelta);
    var retVal = await implementation_!.DeleteBlob(bId, maintenanceDelta);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> BeginFetch_Bgu(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Guid fid;
    ds.DeSerialize(out fid);
    var retVal = await implementation_!.BeginFetch(fid);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Takes no arguments, so the request payload is not read.
  /// </summary>
  public async Task<SerializerState?> FetchNextPart(ToServerMessage _inMessage) {
    var retVal = await implementation_!.FetchNextPart();
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Reads the blob id first and then the flag for older versions.
  /// </summary>
  public async Task<SerializerState?> GetBlobBasicInfo_Bgu_Bbo(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Guid blobId;
    ds.DeSerialize(out blobId);
    bool getOlderVersions;
    ds.DeSerialize(out getOlderVersions);
    var retVal = await implementation_!.GetBlobBasicInfo(blobId, getOlderVersions);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> GetBlobHash_S0(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    BlobKey key;
    ds.DeSerialize(out key);
    var retVal = await implementation_!.GetBlobHash(key);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> GetBlobDeepInfo_Bgu(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Guid blobId;
    ds.DeSerialize(out blobId);
    var retVal = await implementation_!.GetBlobDeepInfo(blobId);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> GetBlobSize_S0(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    BlobKey key;
    ds.DeSerialize(out key);
    var retVal = await implementation_!.GetBlobSize(key);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Three arguments in fixed order: start page, entry cap and the flag for removed blobs. They are
  /// passed to ListBlobs unchecked, so range handling belongs to the implementation.
  /// </summary>
  public async Task<SerializerState?> ListBlobs_Bin_Bin_Bbo(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    int fromPage;
    ds.DeSerialize(out fromPage);
    int maxEntries;
    ds.DeSerialize(out maxEntries);
    bool includeRemoved;
    ds.DeSerialize(out includeRemoved);
    var retVal = await implementation_!.ListBlobs(fromPage, maxEntries, includeRemoved);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> GetLastError(ToServerMessage _inMessage) {
    var retVal = await implementation_!.GetLastError();
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// The chunk id arrives as a string and goes to GetChunkSize unchanged.
  /// </summary>
  public async Task<SerializerState?> GetChunkSize_Bst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    string cid;
    ds.DeSerialize(out cid);
    var retVal = await implementation_!.GetChunkSize(cid);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> Flush(ToServerMessage _inMessage) {
    var retVal = await implementation_!.Flush();
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Four arguments in this order: Guid, BlobKey, long length, then upload-status string.
  /// </summary>
  public async Task<SerializerState?> Upgrade_Bgu_S0_Blo_Bst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Guid blobId;
    ds.DeSerialize(out blobId);
    BlobKey key;
    ds.DeSerialize(out key);
    long length;
    ds.DeSerialize(out length);
    string uploadStatus;
    ds.DeSerialize(out uploadStatus);
    var retVal = await implementation_!.Upgrade(blobId, key, length, uploadStatus);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Takes a list of hash strings, which may contain duplicates, unlike the HashSet taken by
  /// GetChunks_CseBst.
  /// </summary>
  public async Task<SerializerState?> GetNextLevelHashList_CveBst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    List<string> hashList;
    ds.DeSerialize(out hashList);
    var retVal = await implementation_!.GetNextLevelHashList(hashList);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> GetLevel0List_S0(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    BlobKey key;
    ds.DeSerialize(out key);
    var retVal = await implementation_!.GetLevel0List(key);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Same input shape and read as GetNextLevelHashList_CveBst, but calls GetNextLevelHashSet
  /// instead.
  /// </summary>
  public async Task<SerializerState?> GetNextLevelHashSet_CveBst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    List<string> hashList;
    ds.DeSerialize(out hashList);
    var retVal = await implementation_!.GetNextLevelHashSet(hashList);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> GetChunk_Bst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    string cid;
    ds.DeSerialize(out cid);
    var retVal = await implementation_!.GetChunk(cid);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// A HashSet is deserialized here, so the chunk ids reaching GetChunks carry no duplicates.
  /// </summary>
  public async Task<SerializerState?> GetChunks_CseBst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    HashSet<string> chunkIdList;
    ds.DeSerialize(out chunkIdList);
    var retVal = await implementation_!.GetChunks(chunkIdList);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  public async Task<SerializerState?> PutChunk_Bbl(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    byte[] blob;
    ds.DeSerialize(out blob);
    var retVal = await implementation_!.PutChunk(blob);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Receives a list of byte arrays in one message and hands the whole list to PutChunks.
  /// </summary>
  public async Task<SerializerState?> PutChunks_CveBbl(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    List<byte[]> blobs;
    ds.DeSerialize(out blobs);
    var retVal = await implementation_!.PutChunks(blobs);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Reads a map from string keys to byte arrays and passes it unchanged to PutChunksEx.
  /// </summary>
  public async Task<SerializerState?> PutChunksEx_CmaBstBbl(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Dictionary<string, byte[]> dict;
    ds.DeSerialize(out dict);
    var retVal = await implementation_!.PutChunksEx(dict);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Returns null after the call, so the client gets a reply with no parameters, only after
  /// IncrementRefCount completes.
  /// </summary>
  public async Task<SerializerState?> IncrementRefCount_CseBst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    HashSet<string> chunkIdList;
    ds.DeSerialize(out chunkIdList);
    await implementation_!.IncrementRefCount(chunkIdList);
    return null;
  }
  /// <summary>
  /// Reads blobId, key, length and connectionString in that order, matching the Upgrade layout
  /// except that the last string is a connection string.
  /// </summary>
  public async Task<SerializerState?> BindExternalKey_Bgu_S0_Blo_Bst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Guid blobId;
    ds.DeSerialize(out blobId);
    BlobKey key;
    ds.DeSerialize(out key);
    long length;
    ds.DeSerialize(out length);
    string connectionString;
    ds.DeSerialize(out connectionString);
    var retVal = await implementation_!.BindExternalKey(blobId, key, length, connectionString);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// No result is serialized, so the reply carries null parameters once UnBindExternalKey finishes.
  /// </summary>
  public async Task<SerializerState?> UnBindExternalKey_Bgu(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    Guid blobId;
    ds.DeSerialize(out blobId);
    await implementation_!.UnBindExternalKey(blobId);
    return null;
  }
  public async Task<SerializerState?> Dump_S0(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    BlobKey key;
    ds.DeSerialize(out key);
    var retVal = await implementation_!.Dump(key);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Takes a list of byte arrays, like PutChunks_CveBbl, and passes it to
  /// PutChunk_Update_From_Grpc_Version.
  /// </summary>
  public async Task<SerializerState?> PutChunk_Update_From_Grpc_Version_CveBbl(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    List<byte[]> blobs;
    ds.DeSerialize(out blobs);
    var retVal = await implementation_!.PutChunk_Update_From_Grpc_Version(blobs);
    using var s = new Serializer(_inMessage.GetProtocolVersion());
    s.Serialize(retVal);
    return s.TakeStateOwnership();
  }
  /// <summary>
  /// Reads two strings, product name then product version. Like the other void-style handlers it
  /// returns null, so the reply has no parameters.
  /// </summary>
  public async Task<SerializerState?> SetLogContext_Bst_Bst(ToServerMessage _inMessage) {
    var ds = new DeSerializer(_inMessage);
    string productName;
    ds.DeSerialize(out productName);
    string productVersion;
    ds.DeSerialize(out productVersion);
    await implementation_!.SetLogContext(productName, productVersion);
    return null;
  }
}
