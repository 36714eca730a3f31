/*
 * Forwards the Remote_V0 operations over a Drapi connection. Each override checks the connection,
 * packs its arguments with a Serializer and issues CallMethod with its own numeric id, from 99 to
 * 114. It then awaits the reply with GetReplyAsync and unpacks the result with a DeSerializer. A
 * proxy gets its connection from a static CreateAsync factory, or from a ConnectAsync overload
 * after the public constructor. Only connections the proxy opens itself are kept in
 * internalConnection_; caller-supplied ones are not. Dispose disconnects while still connected,
 * then runs base disposal.
 */
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Net;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Ralneren.DeDupStore;

namespace Ralneren.BlobTransfer
{
    /// <summary>
    /// Each override here is one request and reply round trip; none computes its result locally, so
    /// a return value is exactly what the reply decodes to.
    /// </summary>
    public class RemoteProxy_V0 : Remote_V0
    {
        /// <summary>
        /// connectionIsInternal decides whether the connection is recorded as one this proxy opened
        /// itself. Passing false leaves internalConnection_ untouched.
        /// </summary>
        private RemoteProxy_V0(Connection connection, bool connectionIsInternal,
                              CancellationToken ct = default,  byte[] constructorParams = null)
            : base(-1, ct, constructorParams)
        {
            // Only a connection created inside this class is stored. A caller-supplied one stays
            // unrecorded here and remains the caller's to dispose.
            if(connectionIsInternal)
                internalConnection_ = connection;
        }

        /// <summary>
        /// Creates an unconnected proxy. Call one of the ConnectAsync overloads before any remote
        /// method, or CheckConnection is what those methods hit.
        /// </summary>
        public RemoteProxy_V0(CancellationToken ct = default,  byte[] constructorParams = null)
            : base(-1, ct, constructorParams)
        {
        }

        /// <summary>
        /// Creates a RemoteProxy_V0 which use a provided drapi connection.
        /// You MUST handle the return in a using() or "using var" statement for proper disposal
        /// </summary>
		public static async Task<RemoteProxy_V0> CreateAsync(Connection connection,
                                                             CancellationToken ct = default,  byte[] constructorParams = null)
        {
            // false is passed because the caller owns this connection.
            var retVal = new RemoteProxy_V0(connection, false, ct, constructorParams);
            
            // The bool from SetConnectionAsync is not checked here, so a proxy is returned whether
            // or not attaching succeeded.
            await retVal.SetConnectionAsync(connection);
            
            return retVal;
        }

        /// <summary>
        /// make the internal connection with providede parameters
        /// You MUST handle the return in a using() or "using var" statement for proper disposal
        /// </summary>
		public static async Task<RemoteProxy_V0> CreateAsync(  NetClient netClient,
															   string netAddr,
															   CancellationToken ct = default,  byte[] constructorParams = null)
        {
			// A null from Connect ends the factory with a null result, so callers must null-check
			// before using the return value.
			var connection = await Connection.Connect(netClient, netAddr, ct);
            if (connection == null)
                return null;

            // true marks the connection as opened by the proxy, because the caller never sees it.
            var retVal = new RemoteProxy_V0(connection, true, ct, constructorParams);

            await retVal.SetConnectionAsync(connection);

            return retVal;
        }
        /// <summary>
        /// make an internal connection, which this proxy is expected to be disposed of
        /// </summary>
        public async Task<bool> ConnectAsync(NetClient netClient, string netAddr)
        {
            // The new connection is stored before attaching, so it is recorded even if
            // SetConnectionAsync later fails.
            internalConnection_ = await Connection.Connect(netClient, netAddr);
            
            if (internalConnection_ == null)
                return false;

            // Success needs both a true result from SetConnectionAsync and a true IsConnected
            // afterwards. Either failing gives false.
            var connected = await SetConnectionAsync(internalConnection_);
            
            if(!connected)
                return false;

            // A final IsConnected check, so a connection that attached but is not connected still
            // reports false.
            return IsConnected();
        }

        /// <summary>
        /// provide an existing connection, which caller is expected to dispose of
        /// </summary>
        public async Task<bool> ConnectAsync(Connection connection)
        {
            // The supplied connection is not stored in internalConnection_; disposal of it stays
            // with the caller.
            var connected = await SetConnectionAsync(connection);

            if (!connected)
                return false;

            return IsConnected();
        }

        public override async Task<string> _GetHash()
        {
            // Every remote call starts with this check, before any argument is serialized or sent.
            CheckConnection();

            // No arguments are sent, so null is passed instead of a serializer state.
            CallMethod(99, null, false);

            using ToClientMessage msg = await GetReplyAsync(true);
            // The reply is disposed at method end by the using declaration, after the string has
            // been read from it.
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out string s);
            return s;
        }

        public override async Task<string> GetDeDupStore()
        {
            CheckConnection();

            CallMethod(100, null, false);

            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out string s);
            return s;
        }

        public override async Task<BlobBasicInfo> GetBlobBasicInfo(Guid externalKeyin, 
                                                                   bool scanForLength)
        {
            CheckConnection();

            // The values are written in call order, and that order is the payload layout. Swapping
            // the two Serialize lines changes the bytes sent.
            using var _serializer = new Serializer();
            _serializer.Serialize(externalKeyin);
            _serializer.Serialize(scanForLength);

            // TakeStateOwnership hands the serialized state to CallMethod. The serializer itself
            // is still disposed by the using declaration when the method returns.
            CallMethod(101, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            // The whole reply state goes to BlobBasicInfo.DeSerialize rather than being read field
            // by field here.
            return Ralneren.DeDupStore.BlobBasicInfo.DeSerialize(deser.GetState());
        }

        public override async Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(externalKey);

            CallMethod(102, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            return Ralneren.DeDupStore.BlobDeepInfo.DeSerialize(deser.GetState());
        }

        public override async Task<string> GetBlobHash(BlobKey blobKey)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            // BlobKey writes itself straight into the serializer's state instead of going through
            // a Serialize overload.
            blobKey.Serialize(_serializer.GetState());

            CallMethod(103, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out string blobHash);
            return blobHash;
        }

        public override async Task<long> GetBlobSize(BlobKey blobKey)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            blobKey.Serialize(_serializer.GetState());

            CallMethod(104, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out long blobSize);
            return blobSize;
        }

        public override async Task<bool> SetTopLevel(string hash, int level)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(hash);
            _serializer.Serialize(level);

            CallMethod(105, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out bool retVal);
            return retVal;
        }

        public override async Task<NextBatch> GetMissingCurrentLevel(int fetchedSoFar,
                                                                     int maxNoofReplies)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(fetchedSoFar);
            _serializer.Serialize(maxNoofReplies);

            CallMethod(106, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            // The reply decodes directly into NextBatch, so its layout must match what DeSerialize
            // expects for that type.
            deser.DeSerialize(out NextBatch retVal);
            return retVal;
        }

        public override async Task<long> PrepareNextLevel()
        {
            CheckConnection();
            CallMethod(107, null, false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out long moreLevels);
            return moreLevels;
        }

        public override async Task<KeyValuePair<string, bool>> SendChunk(string chunkHash,
                                                                         byte[] chunk)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(chunkHash);
            // The chunk bytes follow the hash in the same payload, so one call carries both.
            _serializer.Serialize(chunk);

            CallMethod(108, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out KeyValuePair<string, bool> retVal);
            return retVal;
        }

        public override async Task<Dictionary<string, bool>> SendChunks(Dictionary<string, byte[]> chunkMap)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(chunkMap);

            CallMethod(109, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out Dictionary<string, bool> retVal);
            return retVal;
        }

        public override async Task Bind(Guid externalKey,
                                        BlobKey blobKey,
                                        long length,
                                        string userProperty)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(externalKey);
            // Order matters here too: externalKey, then the BlobKey's own encoding, then length,
            // then userProperty.
            blobKey.Serialize(_serializer.GetState());
            _serializer.Serialize(length);
            _serializer.Serialize(userProperty);

            // The reply carries no value that is read. Awaiting it still makes Bind complete only
            // after the reply has arrived, and the message is disposed by using.
            CallMethod(110, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
        }

        public override async Task<Dictionary<string, byte[]>> GetChunks(HashSet<string> chunkHashes)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(chunkHashes);

            CallMethod(111, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out Dictionary<string, byte[]> retVal);
            return retVal;
        }

        public override async Task<byte[]> GetChunk(string chunkHash)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(chunkHash);

            CallMethod(112, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out byte[] retVal);
            return retVal;
        }

        public override async Task<bool> DeleteBlob(Guid externalKey,
                                                    double delayDeleteInDays)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(externalKey);
            _serializer.Serialize(delayDeleteInDays);

            CallMethod(113, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
            var deser = new DeSerializer(msg);
            deser.DeSerialize(out bool success);
            return success;
        }

        public override async Task SetLogContext(Dictionary<string, string> logContext)
        {
            CheckConnection();

            using var _serializer = new Serializer();
            _serializer.Serialize(logContext);

            // As with Bind, the reply is awaited and disposed but nothing is deserialized from it.
            CallMethod(114, _serializer.TakeStateOwnership(), false);
            using ToClientMessage msg = await GetReplyAsync(true);
        }

        /// <summary>
        /// Follows the standard dispose pattern, where disposing is false on the finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disconnecting happens only on an explicit dispose and only while connected, so
            // disposing an unconnected proxy sends nothing.
            if (disposing && IsConnected())
                DisConnect(true);

            // Base disposal runs in every case, after any disconnect.
            base.Dispose(disposing);
        }
    }
}
