/*
 * Dispatches server-side calls for version 0 of the remote interface. Factory builds the skeleton
 * and awaits the supplied implementation factory, keeping the result only if it is a Remote_V0; it
 * then fills a table that maps method numbers to handler delegates. DispatchAsync records the
 * caller's details on the implementation, handles attach and detach itself, and otherwise looks up
 * a handler by method number. Each handler reads its arguments from the message in a fixed order,
 * awaits the matching implementation method, and serializes the result into a state that becomes
 * the reply's parameters. _Init must succeed before any dispatch, since it sets both the
 * implementation and the delegate table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Net;

namespace Ralneren.BlobTransfer
{
    public class RemoteSkeleton_V0 : Ralneren.BlobTransfer.RemoteSkeleton
    {
        /// <summary>
        /// Hides the base class's _Version with `new`. The value is passed to the base constructor
        /// and reported by GetStaticInfo.
        /// </summary>
        new public static short _Version = 0;

        /// <summary>
        /// Set only by _Init. It stays null when the created implementation is not a Remote_V0.
        /// </summary>
        protected Remote_V0 implementation_;

        /// <summary>
        /// Handler that returns the serialized reply state, or null when the call has no return
        /// value.
        /// </summary>
        private delegate Task<SerializerState> SkeletonMethod(ToServerMessage _inMessage);

        private delegate Task SkeletonAsyncMethod(ToServerMessage _inMessage);

        /// <summary>
        /// Filled by BuildDelegateMap and searched first by DispatchAsync.
        /// </summary>
        Dictionary<Remote_V0.Methods, SkeletonMethod> skeletonDelegates_;

        /// <summary>
        /// BuildDelegateMap creates this empty. DispatchAsync consults it only after
        /// skeletonDelegates_ has no entry, and a hit here returns no reply message at all.
        /// </summary>
        Dictionary<Remote_V0.Methods, SkeletonAsyncMethod> skeletonAsyncDelegates_;

        /// <summary>
        /// Returns null when _Init fails, so callers must check the result before dispatching.
        /// GetStaticInfo hands this method out as the skeleton factory.
        /// </summary>
        public static async Task<SkeletonBase> Factory(ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, ImplConfigBase implConfig)
        {
            RemoteSkeleton_V0 retVal = new RemoteSkeleton_V0(serverImplContext, implFactory);
            
            var success = await retVal._Init(implConfig);

            if (!success)
            {
                return null;
            }
            
            return retVal;
        }

        /// <summary>
        /// Private, so that construction goes through Factory, which can await the asynchronous
        /// initialization that a constructor cannot.
        /// </summary>
        private RemoteSkeleton_V0(ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory) : base(_Version, serverImplContext, implFactory)
        {
        }

        private async Task<bool> _Init(ImplConfigBase implConfig)
        {
            // baseImplementation_ keeps the created object even if the cast below fails.
            baseImplementation_ = await implFactory_(serverImplContext_, implConfig);
           
            // `as` gives null for a mismatched type instead of throwing, which turns a wrong
            // implementation into a false result.
            implementation_ = baseImplementation_ as Remote_V0;
            
            if (implementation_ == null)
            {
                return false;
            }
           
            BuildDelegateMap();
            
            return true;
        }

        /// <summary>
        /// Describes this skeleton's interface name, number and version, with a fixed module name,
        /// so it can be registered and created through Factory.
        /// </summary>
        public static new SkeletonStaticInfo GetStaticInfo()
        {
            var retVal = new SkeletonStaticInfo();
            
            retVal.interfaceName = _InterfaceName;
            retVal.interfaceNo = _InterfaceNo;
            retVal.version = _Version;
            retVal.skeletonFactory = Factory;
            retVal.moduleName = "BlobTransfer";
            
            return retVal;
        }

        /// <summary>
        /// Each Remote_V0.Methods value gets its handler. The indexer assignment overwrites any
        /// earlier entry with the same key.
        /// </summary>
        private void BuildDelegateMap()
        {
            skeletonDelegates_ = new Dictionary<Remote_V0.Methods, SkeletonMethod>();
            skeletonAsyncDelegates_ = new Dictionary<Remote_V0.Methods, SkeletonAsyncMethod>();
        
            skeletonDelegates_[Remote_V0.Methods._GetHash] = _GetHash;
            skeletonDelegates_[Remote_V0.Methods.GetDeDupStore] = GetDeDupStore;
            skeletonDelegates_[Remote_V0.Methods.GetBlobBasicInfo_Bgu_Bbo] = GetBlobBasicInfo_Bgu_Bbo;
            skeletonDelegates_[Remote_V0.Methods.GetBlobDeepInfo_Bgu] = GetBlobDeepInfo_Bgu;
            skeletonDelegates_[Remote_V0.Methods.GetBlobHash_DeDupStoreBlobKey] = GetBlobHash_DeDupStoreBlobKey;
            skeletonDelegates_[Remote_V0.Methods.GetBlobSize_DeDupStoreBlobKey] = GetBlobSize_DeDupStoreBlobKey;
            skeletonDelegates_[Remote_V0.Methods.SetTopLevel_Bst_Bin] = SetTopLevel_Bst_Bin;
            skeletonDelegates_[Remote_V0.Methods.GetMissingCurrentLevel_Bin_Bin] = GetMissingCurrentLevel_Bin_Bin;
            skeletonDelegates_[Remote_V0.Methods.PrepareNextLevel] = PrepareNextLevel;
            skeletonDelegates_[Remote_V0.Methods.SendChunk_Bst_Bbl] = SendChunk_Bst_Bbl;
            skeletonDelegates_[Remote_V0.Methods.SendChunks_CmaBstBbl] = SendChunks_CmaBstBbl;
            skeletonDelegates_[Remote_V0.Methods.Bind_Bgu_DeDupStoreBlobKey_Blo_Bst] = Bind_Bgu_DeDupStoreBlobKey_Blo_Bst;
            skeletonDelegates_[Remote_V0.Methods.GetChunks_CseBst] = GetChunks_CseBst;
            skeletonDelegates_[Remote_V0.Methods.GetChunk_Bst] = GetChunk_Bst;
            skeletonDelegates_[Remote_V0.Methods.DeleteBlob_Bgu_Bdo] = DeleteBlob_Bgu_Bdo;
            skeletonDelegates_[Remote_V0.Methods.SetLogContext_CmaBstBst] = SetLogContext_CmaBstBst;
        }

	 public async override Task<ToClientMessage> DispatchAsync(ToServerMessage incoming)
	{
		
		// Built first so that the attach and detach branches can return it with no parameters.
		var reply = MakeReply(incoming.endPoint);

		
		// These fields are overwritten on every dispatch. The implementation reads the current
		// caller's connection, endpoint and peer from them while the call runs.
		implementation_.currentCallInfo_.connectionId = incoming.connectionId;
		implementation_.currentCallInfo_.endPoint = incoming.endPoint;
		implementation_.currentCallInfo_.peer = incoming.peer;

		if (incoming.endPoint.method == (uint)InterfaceInternalMethod.Attach)
		{
			// The attach parameters are passed through unparsed, as memory over the incoming
			// buffer.
			await implementation_.OnInterfaceAttach(incoming.Parameters.AsMemory());
			
			return reply;
		}
		else if (incoming.endPoint.method == (uint)InterfaceInternalMethod.Detach)
		{
			await implementation_.OnInterfaceDetach();
			
			return reply;
		}

		SkeletonMethod skeletonDelegate; 

		// The raw method number is cast to the enum. A number with no table entry falls through to
		// the async table and then to the exception.
		if(skeletonDelegates_.TryGetValue((Remote_V0.Methods)incoming.endPoint.method, out skeletonDelegate))
		{
			SerializerState state = await skeletonDelegate(incoming);
			// A null state, as returned by Bind and SetLogContext, leaves Parameters null, so the
			// reply carries no payload.
			reply.Parameters = state?.GetDisposableArraySegment();

			return reply;
		}

		SkeletonAsyncMethod skeletonAsyncDelegate;
		
		if(skeletonAsyncDelegates_.TryGetValue((Remote_V0.Methods)incoming.endPoint.method, out skeletonAsyncDelegate))
		{
			await skeletonAsyncDelegate(incoming);
			// Returns null rather than the reply, so these calls produce no reply message.
			return null;
		}

		// Thrown for any method number found in neither table.
		throw new Exception("Exception in RemoteSkeleton_V0.Dispatch: Method not found.");
	}
	
    public async Task<SerializerState> _GetHash(ToServerMessage _inMessage)
    {
        string retValue;
        
        
            // Nothing catches here, so an exception from the implementation propagates out of
            // DispatchAsync.
            retValue = await implementation_._GetHash();
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		// The serializer uses the request's protocol version, so the reply is encoded the way the
		// caller expects.
		__serializer_.Serialize(retValue);
        // Takes the state out of the serializer, which the using declaration disposes when the
        // method returns.
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> GetDeDupStore(ToServerMessage _inMessage)
    {
        string retValue;
        
        
            retValue = await implementation_.GetDeDupStore();
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> GetBlobBasicInfo_Bgu_Bbo(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_Bgu = new Guid();
		// The read order must match the client's write order: a Guid, then a bool.
		__deserializer_.DeSerialize(ref arg_Bgu);
		__deserializer_.DeSerialize(out bool arg_Bbo);
        Ralneren.DeDupStore.BlobBasicInfo retValue;
        
        
            retValue = await implementation_.GetBlobBasicInfo(arg_Bgu,arg_Bbo);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		// The result type writes itself into the serializer's state rather than going through a
		// Serialize overload.
		retValue.Serialize(__serializer_.GetState());
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> GetBlobDeepInfo_Bgu(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_Bgu = new Guid();
		__deserializer_.DeSerialize(ref arg_Bgu);
        Ralneren.DeDupStore.BlobDeepInfo retValue;
        
        
            retValue = await implementation_.GetBlobDeepInfo(arg_Bgu);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		retValue.Serialize(__serializer_.GetState());
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> GetBlobHash_DeDupStoreBlobKey(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        // BlobKey reads from the deserializer's shared state, so any later reads in a handler
        // continue after the key.
        var arg_DeDupStoreBlobKey = Ralneren.DeDupStore.BlobKey.DeSerialize(__deserializer_.GetState());
        string retValue;
        
        
            retValue = await implementation_.GetBlobHash(arg_DeDupStoreBlobKey);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> GetBlobSize_DeDupStoreBlobKey(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_DeDupStoreBlobKey = Ralneren.DeDupStore.BlobKey.DeSerialize(__deserializer_.GetState());
        long retValue;
        
        
            retValue = await implementation_.GetBlobSize(arg_DeDupStoreBlobKey);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> SetTopLevel_Bst_Bin(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        __deserializer_.DeSerialize(out string arg_Bst);
		// The string comes first, then the int. Swapping the order would misread the payload.
		__deserializer_.DeSerialize(out int arg_Bin);
        bool retValue;
        
        
            retValue = await implementation_.SetTopLevel(arg_Bst,arg_Bin);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> GetMissingCurrentLevel_Bin_Bin(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        __deserializer_.DeSerialize(out int arg_Bin);
		// Two ints in sequence; the first read supplies the first parameter of
		// GetMissingCurrentLevel.
		__deserializer_.DeSerialize(out int arg_Bin_2);
        Remote_V0.NextBatch retValue;
        
        
            retValue = await implementation_.GetMissingCurrentLevel(arg_Bin,arg_Bin_2);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> PrepareNextLevel(ToServerMessage _inMessage)
    {
        long retValue;
        
        
            retValue = await implementation_.PrepareNextLevel();
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> SendChunk_Bst_Bbl(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        __deserializer_.DeSerialize(out string arg_Bst);
		// Starts null and is filled through ref by DeSerialize.
		byte[] arg_Bbl = null;
		__deserializer_.DeSerialize(ref arg_Bbl);
        KeyValuePair<string, bool> retValue;
        
        
            retValue = await implementation_.SendChunk(arg_Bst,arg_Bbl);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> SendChunks_CmaBstBbl(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_CmaBstBbl = new Dictionary<string, byte[]>();
		// The out argument replaces the empty dictionary created above.
		__deserializer_.DeSerialize(out arg_CmaBstBbl);
        Dictionary<string, bool> retValue;
        
        
            retValue = await implementation_.SendChunks(arg_CmaBstBbl);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> Bind_Bgu_DeDupStoreBlobKey_Blo_Bst(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_Bgu = new Guid();
		__deserializer_.DeSerialize(ref arg_Bgu);
		// The fields are read in sequence from one stream: a Guid, the blob key, a long, then a
		// string.
		var arg_DeDupStoreBlobKey = Ralneren.DeDupStore.BlobKey.DeSerialize(__deserializer_.GetState());
		long arg_Blo = 0;
		__deserializer_.DeSerialize(ref arg_Blo);
		__deserializer_.DeSerialize(out string arg_Bst);
        
        
        
            await implementation_.Bind(arg_Bgu,arg_DeDupStoreBlobKey,arg_Blo,arg_Bst);
        
        
        // Bind returns nothing, so a null state makes DispatchAsync send the reply without
        // parameters.
        return null;
	    
    }
    
    
    public async Task<SerializerState> GetChunks_CseBst(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_CseBst = new HashSet<string>();
		// The out argument replaces the empty set created above.
		__deserializer_.DeSerialize(out arg_CseBst);
        Dictionary<string, byte[]> retValue;
        
        
            retValue = await implementation_.GetChunks(arg_CseBst);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> GetChunk_Bst(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        __deserializer_.DeSerialize(out string arg_Bst);
        byte[] retValue;
        
        
            retValue = await implementation_.GetChunk(arg_Bst);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		// The chunk bytes returned by the implementation are serialized as a single byte array.
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> DeleteBlob_Bgu_Bdo(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_Bgu = new Guid();
		__deserializer_.DeSerialize(ref arg_Bgu);
		double arg_Bdo = 0;
		// The double is read after the Guid. It starts at 0 and is overwritten through ref.
		__deserializer_.DeSerialize(ref arg_Bdo);
        bool retValue;
        
        
            retValue = await implementation_.DeleteBlob(arg_Bgu,arg_Bdo);
        
        
		using Serializer __serializer_ = new Serializer(_inMessage.GetProtocolVersion());
		__serializer_.Serialize(retValue);
        return __serializer_.TakeStateOwnership();
	    
    }
    
    
    public async Task<SerializerState> SetLogContext_CmaBstBst(ToServerMessage _inMessage)
    {
        DeSerializer __deserializer_ = new DeSerializer(_inMessage);

        var arg_CmaBstBst = new Dictionary<string, string>();
		// The out argument replaces the empty dictionary created above.
		__deserializer_.DeSerialize(out arg_CmaBstBst);
        
        
        
            await implementation_.SetLogContext(arg_CmaBstBst);
        
        
        // No return value, so the reply carries no parameters.
        return null;
	    
    }
    
}





}
