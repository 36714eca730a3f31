/*
 * Receives Sync calls for version 0 on the server side and answers them. Each call is routed by
 * the method id in its endpoint to a handler, which reads the arguments in a fixed order, awaits
 * the matching call on the implementation and serializes the result with the caller's protocol
 * version. Factory creates the skeleton and _Init obtains the implementation through the injected
 * factory before filling the two delegate maps. DispatchAsync stores the caller's connection,
 * endpoint and peer in the implementation's currentCallInfo_ before every call, so implementation
 * code reads that shared state for the call in progress. Methods in the second map send no reply.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Common;

#pragma warning disable 1591

namespace Ralneren.BlobTransfer;

public class SyncSkeleton_V0 : SyncSkeleton
{
        /// <summary>
        /// Passed to the base constructor and reported by GetStaticInfo as this skeleton's version.
        /// </summary>
        public static short _Version = 0;
        /// <summary>
        /// Holds the factory result cast to Sync_V0. It stays null until _Init succeeds.
        /// </summary>
        protected Sync_V0 implementation_;

        /// <summary>
        /// A handler whose SerializerState becomes the reply's parameters. A null state gives a
        /// reply with no parameters.
        /// </summary>
        private delegate Task<SerializerState> SkeletonMethod(ToServerMessage _inMessage);
        private Dictionary<Sync_V0.Methods, SkeletonMethod> skeletonDelegates_;

        /// <summary>
        /// A handler that produces nothing, so DispatchAsync returns null instead of a reply.
        /// </summary>
        private delegate Task SkeletonAsyncMethod(ToServerMessage _inMessage);
        private Dictionary<Sync_V0.Methods, SkeletonAsyncMethod> skeletonAsyncDelegates_;

        /// <summary>
        /// Matches the skeletonFactory signature published by GetStaticInfo. It returns null
        /// instead of throwing when initialization fails.
        /// </summary>
        public static async Task<SkeletonBase> Factory(ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, ImplConfigBase implConfig)
        {
            var retVal = new SyncSkeleton_V0(serverImplContext, implFactory);
            var initOk = await retVal._Init(implConfig);
            return (initOk) ? retVal : null;
        }

        /// <summary>
        /// Private, so every instance comes through Factory and has _Init run before it is used.
        /// </summary>
        private SyncSkeleton_V0(ServerImplContext serverImplContext, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory)
            : base(SyncSkeleton_V0._Version, serverImplContext, implFactory)
        {}

        private async Task<bool> _Init(ImplConfigBase implConfig)
        {
            baseImplementation_ = await implFactory_(serverImplContext_, implConfig);
            implementation_ = baseImplementation_ as Sync_V0;

            // The `as` cast yields null both for a null factory result and for an implementation
            // of another type. In either case the maps stay unbuilt and Factory returns null.
            if (implementation_ == null)
            {
                return false;
            }

            // The maps are built only after a usable implementation exists, so any skeleton
            // Factory returns has both maps and implementation_ set.
            BuildDelegateMap();

            return true;
        }

        /// <summary>
        /// Describes this skeleton for registration and links the interface name, number and
        /// version to Factory.
        /// </summary>
        public static SkeletonStaticInfo GetStaticInfo()
        {
            return new SkeletonStaticInfo()
            {
                interfaceName = SyncSkeleton._InterfaceName,
                interfaceNo = SyncSkeleton._InterfaceNo,
                version = SyncSkeleton_V0._Version,
                skeletonFactory = SyncSkeleton_V0.Factory,
                moduleName = "BlobTransfer"
            };
        }

        /// <summary>
        /// Each method id goes into only one map. CancelSync_Bst is the only one without a reply,
        /// and the other ten methods return a reply. The indexer overwrites a repeated key instead
        /// of throwing.
        /// </summary>
        private void BuildDelegateMap()
        {
            skeletonDelegates_ = new Dictionary<Sync_V0.Methods, SkeletonMethod>();
            skeletonAsyncDelegates_ = new Dictionary<Sync_V0.Methods, SkeletonAsyncMethod>();

            skeletonDelegates_[Sync_V0.Methods._GetHash] = this._GetHash;
            skeletonDelegates_[Sync_V0.Methods.GetDeDupStore] = this.GetDeDupStore;
            skeletonDelegates_[Sync_V0.Methods.SyncAsync_Bgu] = this.SyncAsync_Bgu;
            skeletonAsyncDelegates_[Sync_V0.Methods.CancelSync_Bst] = this.CancelSync_Bst;
            skeletonDelegates_[Sync_V0.Methods.Sync_Bgu] = this.Sync_Bgu;
            skeletonDelegates_[Sync_V0.Methods.Sync_Bgu_Bin] = this.Sync_Bgu_Bin;
            skeletonDelegates_[Sync_V0.Methods.DeleteLocalBlob_Bgu_Bdo] = this.DeleteLocalBlob_Bgu_Bdo;
            skeletonDelegates_[Sync_V0.Methods.DeleteRemoteBlob_Bgu_Bdo] = this.DeleteRemoteBlob_Bgu_Bdo;
            skeletonDelegates_[Sync_V0.Methods.CheckDeDupConnection] = this.CheckDeDupConnection;
            skeletonDelegates_[Sync_V0.Methods.CheckRemoteConnection] = this.CheckRemoteConnection;
            skeletonDelegates_[Sync_V0.Methods.SetCorrelationId_Bgu] = this.SetCorrelationId_Bgu;
        }

        public override async Task<ToClientMessage> DispatchAsync(ToServerMessage incoming)
        {
            ToClientMessage reply = MakeReply(incoming.endPoint);

            // This is set before any branch so that attach, detach and every handler see the
            // current caller's details.
            implementation_.currentCallInfo_.connectionId = incoming.connectionId;
            implementation_.currentCallInfo_.endPoint = incoming.endPoint;
            implementation_.currentCallInfo_.peer = incoming.peer;

            // Attach passes the raw parameters to the implementation and records the client's
            // protocol version on its Callback. The client then gets a reply with no parameters.
            if (incoming.endPoint.method == (short)SkeletonBase.BuildInMethods.AttachInterface_Id)
            {
                await implementation_.OnInterfaceAttach(incoming.Parameters.AsMemory());
                implementation_.Callback.SetClientsProtocolVersion(incoming.GetProtocolVersion());

                return reply;
            }

            if (incoming.endPoint.method == (short)SkeletonBase.BuildInMethods.DetachInterface_Id)
            {
                await implementation_.OnInterfaceDetach();
                return reply;
            }

            SkeletonMethod skeletonMethod;
            // The short method id is cast to the enum, and ids with no entry fall through. The
            // reply map is checked before the no-reply map.
            if (skeletonDelegates_.TryGetValue((Sync_V0.Methods)incoming.endPoint.method, out skeletonMethod))
            {
                SerializerState state = await skeletonMethod(incoming);
                // A handler that returns a null state, such as SetCorrelationId_Bgu, leaves
                // reply.Parameters null.
                reply.Parameters = state?.GetDisposableArraySegment(true);
                return reply;
            }

            SkeletonAsyncMethod skeletonAsyncMethod;
            if (skeletonAsyncDelegates_.TryGetValue((Sync_V0.Methods)incoming.endPoint.method, out skeletonAsyncMethod))
            {
                await skeletonAsyncMethod(incoming);
                return null; //No reply needed
            }

            // Ids found in neither map end here, and the exception propagates to whoever awaits
            // DispatchAsync.
            throw new Exception("Exception in SyncSkeleton_V0.Dispatch: Method not found.");
        }

        public async Task<SerializerState> _GetHash(ToServerMessage _inMessage)
        {
            string _outputUnusedByCompiler_GetHash = await implementation_._GetHash();

            // Uses the incoming message's protocol version, so the result is encoded the way the
            // caller expects.
            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(_outputUnusedByCompiler_GetHash);
                // The state is taken inside the using block, before the serializer is disposed.
                return serializer.TakeStateOwnership();
            }
        }

        public async Task<SerializerState> GetDeDupStore(ToServerMessage _inMessage)
        {
            string _outputUnusedByCompiler_GetDeDupStore = await implementation_.GetDeDupStore();

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(_outputUnusedByCompiler_GetDeDupStore);
                return serializer.TakeStateOwnership();
            }
        }

        public async Task<SerializerState> SyncAsync_Bgu(ToServerMessage _inMessage)
        {
            // The empty Guid is only a starting value, since DeSerialize overwrites it through
            // ref. Arguments must be read in the order the client wrote them.
            Guid taskId = new Guid();
            var des_SyncAsync_Bgu = new DeSerializer(_inMessage);
            des_SyncAsync_Bgu.DeSerialize(ref taskId);
            string _outputUnusedByCompiler_SyncAsync_Bgu = await implementation_.SyncAsync(taskId);

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(_outputUnusedByCompiler_SyncAsync_Bgu);
                return serializer.TakeStateOwnership();
            }
        }

        /// <summary>
        /// This method is stored in the no-reply map, so the client gets no answer and failures
        /// surface only through the exception DispatchAsync raises.
        /// </summary>
        public async Task CancelSync_Bst(ToServerMessage _inMessage)
        {
            var _des_ = new DeSerializer(_inMessage);
            string _id;
            // The cancellation id is a string read through out, unlike the Guid task ids that the
            // other handlers read through ref.
            _des_.DeSerialize(out _id);
            await implementation_.CancelSync(_id);
        }

        public async Task<SerializerState> Sync_Bgu(ToServerMessage _inMessage)
        {
            Guid taskId = new Guid();
            var des_Sync_Bgu = new DeSerializer(_inMessage);
            des_Sync_Bgu.DeSerialize(ref taskId);
            // The whole SyncReport is serialized as one value in the reply.
            Sync_V0.SyncReport _outputUnusedByCompiler_Sync_Bgu = await implementation_.Sync(taskId);

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(_outputUnusedByCompiler_Sync_Bgu);
                return serializer.TakeStateOwnership();
            }
        }

        public async Task<SerializerState> Sync_Bgu_Bin(ToServerMessage _inMessage)
        {
            Guid taskId = new Guid();
            int syncFlags;
            var des_Sync_Bgu_Bin = new DeSerializer(_inMessage);
            // taskId is read first and syncFlags second. Swapping these reads would misread both
            // values.
            des_Sync_Bgu_Bin.DeSerialize(ref taskId);
            des_Sync_Bgu_Bin.DeSerialize(out syncFlags);
            Sync_V0.SyncReport _outputUnusedByCompiler_Sync_Bgu_Bin = await implementation_.Sync(taskId, syncFlags);

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(_outputUnusedByCompiler_Sync_Bgu_Bin);
                return serializer.TakeStateOwnership();
            }
        }

        /// <summary>
        /// Reads a Guid and then a double, and replies with the implementation's bool result.
        /// </summary>
        public async Task<SerializerState> DeleteLocalBlob_Bgu_Bdo(ToServerMessage _inMessage)
        {
            Guid workGroundId = new Guid();
            double modificationTimeTicks = 0;
            var des_DeleteLocalBlob_Bgu_Bdo = new DeSerializer(_inMessage);
            des_DeleteLocalBlob_Bgu_Bdo.DeSerialize(ref workGroundId);
            des_DeleteLocalBlob_Bgu_Bdo.DeSerialize(ref modificationTimeTicks);
            bool providedBlobIsNewer = await implementation_.DeleteLocalBlob(workGroundId, modificationTimeTicks);

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(providedBlobIsNewer);
                return serializer.TakeStateOwnership();
            }
        }

        /// <summary>
        /// Has the same argument layout and bool reply as DeleteLocalBlob_Bgu_Bdo, but calls
        /// DeleteRemoteBlob on the implementation.
        /// </summary>
        public async Task<SerializerState> DeleteRemoteBlob_Bgu_Bdo(ToServerMessage _inMessage)
        {
            Guid workGroundId = new Guid();
            double modificationTimeTicks = 0;
            var des_DeleteRemoteBlob_Bgu_Bdo = new DeSerializer(_inMessage);
            des_DeleteRemoteBlob_Bgu_Bdo.DeSerialize(ref workGroundId);
            des_DeleteRemoteBlob_Bgu_Bdo.DeSerialize(ref modificationTimeTicks);
            bool providedBlobIsNewer = await implementation_.DeleteRemoteBlob(workGroundId, modificationTimeTicks);

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(providedBlobIsNewer);
                return serializer.TakeStateOwnership();
            }
        }

        public async Task<SerializerState> CheckDeDupConnection(ToServerMessage _inMessage)
        {
            // Takes no arguments, so the message parameters are never read.
            bool _outputUnusedByCompiler_CheckDeDupConnection = await implementation_.CheckDeDupConnection();

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(_outputUnusedByCompiler_CheckDeDupConnection);
                return serializer.TakeStateOwnership();
            }
        }

        public async Task<SerializerState> CheckRemoteConnection(ToServerMessage _inMessage)
        {
            // Like CheckDeDupConnection, this reads no arguments and serializes a single bool.
            bool _outputUnusedByCompiler_CheckRemoteConnection = await implementation_.CheckRemoteConnection();

            using(var serializer = new Serializer(_inMessage.GetProtocolVersion()))
            {
                serializer.Serialize(_outputUnusedByCompiler_CheckRemoteConnection);
                return serializer.TakeStateOwnership();
            }
        }

        public async Task<SerializerState> SetCorrelationId_Bgu(ToServerMessage _inMessage)
        {
            Guid taskId = new Guid();
            var des_SetCorrelationId_Bgu = new DeSerializer(_inMessage);
            des_SetCorrelationId_Bgu.DeSerialize(ref taskId);
            await implementation_.SetCorrelationId(taskId);

            // Returning null still produces a reply to the client, only with no parameters.
            // CancelSync_Bst differs here because it sends no reply at all.
            return null;
        }

}
#pragma warning restore 1591
