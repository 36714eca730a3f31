/*
 * A client-side proxy that forwards each Sync_V0 operation over a Connection. Most operations
 * follow the same steps: check the connection, serialize the arguments, pass them to CallMethod,
 * then await GetReplyAsync and deserialize the result. Messages pushed from the other side arrive
 * in _DispatchCallback, which passes a decoded SyncReport to CallbackImpl.AsyncReport. Network
 * errors go through _NetworkErrorCallback to CallbackImpl._NetworkError. The CreateAsync factories
 * build the proxy through the private constructor and then call SetConnectionAsync; only the
 * overload that opens its own connection keeps it in internalConnection_.
 */
#nullable disable
using System;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;

namespace Ralneren.BlobTransfer
{
    public class SyncProxy_V0 : Sync_V0
    {
        /// <summary>
        /// Only the private constructor sets this. Callers assign its delegates to receive pushed
        /// reports and network errors.
        /// </summary>
        public SyncProxy_V0._CallbackImpl CallbackImpl { get; private set; }

        /// <summary>
        /// Wires dispatchCallback_ and networkErrorCallback_ to this instance before the
        /// CreateAsync factories call SetConnectionAsync.
        /// </summary>
        private SyncProxy_V0(
            Connection connection,
            bool connectionIsInternal,
            CancellationToken ct = default,
            byte[] constructorParams = null)
            : base(-1, ct, constructorParams)
        {
            dispatchCallback_ = _DispatchCallback;
            networkErrorCallback_ = _NetworkErrorCallback;
            CallbackImpl = new _CallbackImpl();
            // A connection supplied by the caller (connectionIsInternal false) is not stored in
            // internalConnection_.
            if (connectionIsInternal)
            {
                internalConnection_ = connection;
            }
        }

        /// <summary>
        /// Sets none of the callback fields itself; a connection is attached later through
        /// ConnectAsync.
        /// </summary>
        public SyncProxy_V0(CancellationToken ct = default, byte[] constructorParams = null)
            : base(-1, ct, constructorParams) { }

        /// <summary>
        /// The bool returned by SetConnectionAsync is not inspected, so the proxy is returned
        /// whether or not attaching succeeded.
        /// </summary>
        public static async Task<SyncProxy_V0> CreateAsync(
            Connection connection,
            CancellationToken ct = default,
            byte[] constructorParams = null)
        {
            var retVal = new SyncProxy_V0(connection, false, ct, constructorParams);
            await retVal.SetConnectionAsync(connection);
            return retVal;
        }

        /// <summary>
        /// Opens the connection first; if Connection.Connect yields null, the caller gets null
        /// instead of a proxy.
        /// </summary>
        public static async Task<SyncProxy_V0> CreateAsync(
            NetClient netClient, string netAddr, CancellationToken ct = default, byte[] constructorParams = null)
        {
            var connection = await Connection.Connect(netClient, netAddr, ct);
            if (connection == null)
            {
                return null;
            }

            var retVal = new SyncProxy_V0(connection: connection, connectionIsInternal: true, ct, constructorParams);
            await retVal.SetConnectionAsync(connection);
            return retVal;
        }

        /// <summary>
        /// internalConnection_ is overwritten before the null check, so a failed connect leaves it
        /// null. The method returns true only if the connect succeeds, SetConnectionAsync succeeds
        /// and IsConnected reports true. The connect uses a default token, not the one given at
        /// construction.
        /// </summary>
        public async Task<bool> ConnectAsync(NetClient netClient, string netAddr)
        {
            internalConnection_ = await Connection.Connect(netClient, netAddr, ct: default);
            if (internalConnection_ == null)
            {
                return false;
            }

            var setConnectionOk = await base.SetConnectionAsync(internalConnection_);
            if (!setConnectionOk)
            {
                return false;
            }

            return base.IsConnected();
        }

        /// <summary>
        /// Same checks as the overload above, but the given connection is not stored in
        /// internalConnection_.
        /// </summary>
        public async Task<bool> ConnectAsync(Connection connection)
        {
            var setConnectionOk = await base.SetConnectionAsync(connection);
            if (!setConnectionOk)
            {
                return false;
            }

            return base.IsConnected();
        }

        /// <summary>
        /// CheckConnection runs before CallMethod; calls without arguments pass a null state. The
        /// reply is disposed by the using block once the single string has been read.
        /// </summary>
        public override async Task<string> _GetHash()
        {
            CheckConnection();
            CallMethod(99, state: null);
            using (var response = await GetReplyAsync())
            {
                var d = new DeSerializer(response);
                d.DeSerialize(out string retVal);
                return retVal;
            }
        }

        public override async Task<string> GetDeDupStore()
        {
            CheckConnection();
            CallMethod(100, state: null);
            using (var response = await GetReplyAsync())
            {
                var d = new DeSerializer(response);
                d.DeSerialize(out string retVal);
                return retVal;
            }
        }

        /// <summary>
        /// Arguments are written in parameter order, and the receiving side must read them in that
        /// same order.
        /// </summary>
        public override async Task<string> SyncAsync(System.Guid externalKey)
        {
            CheckConnection();
            using (var _serializer = new Serializer())
            {
                _serializer.Serialize(externalKey);

                CallMethod(101, _serializer.TakeStateOwnership());
                using (var response = await GetReplyAsync())
                {
                    var d = new DeSerializer(response);
                    d.DeSerialize(out string retVal);
                    return retVal;
                }
            }
        }

        /// <summary>
        /// No reply is awaited: the returned task completes as soon as CallMethod returns, so the
        /// caller gets no confirmation that cancellation took place.
        /// </summary>
        public override Task CancelSync(string asyncContext)
        {
            CheckConnection();
            using (var _serializer = new Serializer())
            {
                _serializer.Serialize(asyncContext);

                CallMethod(102, _serializer.TakeStateOwnership());
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Sends only the key and returns the SyncReport decoded from the reply.
        /// </summary>
        public override async Task<Sync_V0.SyncReport> Sync(System.Guid externalKey)
        {
            CheckConnection();
            using (var _serializer = new Serializer())
            {
                _serializer.Serialize(externalKey);

                CallMethod(103, _serializer.TakeStateOwnership());
                using (var response = await GetReplyAsync())
                {
                    var d = new DeSerializer(response);
                    d.DeSerialize(out Sync_V0.SyncReport retVal);
                    return retVal;
                }
            }
        }

        /// <summary>
        /// externalKey is written before timeBeforeGiveUp; swapping the two Serialize calls would
        /// change the encoded request.
        /// </summary>
        public override async Task<Sync_V0.SyncReport> Sync(System.Guid externalKey, int timeBeforeGiveUp)
        {
            CheckConnection();
            using (var _serializer = new Serializer())
            {
                _serializer.Serialize(externalKey);
                _serializer.Serialize(timeBeforeGiveUp);

                CallMethod(104, _serializer.TakeStateOwnership());
                using (var response = await GetReplyAsync())
                {
                    var d = new DeSerializer(response);
                    d.DeSerialize(out Sync_V0.SyncReport retVal);
                    return retVal;
                }
            }
        }

        /// <summary>
        /// delayDeleteInDays is a double, so fractional delays such as 0.5 are passed through
        /// unchanged.
        /// </summary>
        public override async Task<bool> DeleteLocalBlob(System.Guid externalKey, double delayDeleteInDays)
        {
            CheckConnection();
            using (var _serializer = new Serializer())
            {
                _serializer.Serialize(externalKey);
                _serializer.Serialize(delayDeleteInDays);

                CallMethod(105, _serializer.TakeStateOwnership());
                using (var response = await GetReplyAsync())
                {
                    var d = new DeSerializer(response);
                    d.DeSerialize(out bool retVal);
                    return retVal;
                }
            }
        }

        /// <summary>
        /// Same argument layout as DeleteLocalBlob, but sent with a different method number.
        /// </summary>
        public override async Task<bool> DeleteRemoteBlob(System.Guid externalKey, double delayDeleteInDays)
        {
            CheckConnection();
            using (var _serializer = new Serializer())
            {
                _serializer.Serialize(externalKey);
                _serializer.Serialize(delayDeleteInDays);

                CallMethod(106, _serializer.TakeStateOwnership());
                using (var response = await GetReplyAsync())
                {
                    var d = new DeSerializer(response);
                    d.DeSerialize(out bool retVal);
                    return retVal;
                }
            }
        }

        /// <summary>
        /// Sends no arguments and returns the single bool read from the reply.
        /// </summary>
        public override async Task<bool> CheckDeDupConnection()
        {
            CheckConnection();
            CallMethod(107, state: null);
            using (var response = await GetReplyAsync())
            {
                var d = new DeSerializer(response);
                d.DeSerialize(out bool retVal);
                return retVal;
            }
        }

        public override async Task<bool> CheckRemoteConnection()
        {
            CheckConnection();
            CallMethod(108, state: null);
            using (var response = await GetReplyAsync())
            {
                var d = new DeSerializer(response);
                d.DeSerialize(out bool retVal);
                return retVal;
            }
        }

        /// <summary>
        /// The reply is awaited and disposed without being read. Unlike CancelSync, this call does
        /// not complete until a reply arrives.
        /// </summary>
        public override async Task SetCorrelationId(System.Guid correlationId)
        {
            CheckConnection();
            using (var _serializer = new Serializer())
            {
                _serializer.Serialize(correlationId);

                CallMethod(109, _serializer.TakeStateOwnership());
                using (var response = await GetReplyAsync()) { }
                return;
            }
        }

        /// <summary>
        /// DisConnect runs only when disposing explicitly while still connected; base.Dispose runs
        /// in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && IsConnected())
            {
                DisConnect(dispose: true);
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// method 0 is ignored, and 100 is decoded as a SyncReport. Any other value is dropped
        /// silently. For 100, the message is decoded only when AsyncReport is assigned, so an
        /// unhandled report costs no deserialization.
        /// </summary>
        public void _DispatchCallback(ToClientMessage toClientMessage)
        {
            if (toClientMessage.endPoint.method == 0)
            {
                return;
            }

            else if (toClientMessage.endPoint.method == 100)
            {
                if (CallbackImpl.AsyncReport != null)
                {
                    var d = new DeSerializer(toClientMessage);
                    d.DeSerialize(out Sync_V0.SyncReport retVal);
                    CallbackImpl.AsyncReport(retVal);
                }
            }
        }

        /// <summary>
        /// The null-conditional call means errors are discarded when no handler is assigned.
        /// </summary>
        public void _NetworkErrorCallback(string errMsg)
        {
            CallbackImpl._NetworkError?.Invoke(errMsg);
        }

        /// <summary>
        /// The public delegate fields can be assigned or replaced at any time; the dispatch methods
        /// read them when each message or error arrives.
        /// </summary>
        public class _CallbackImpl
        {
            public Action<Sync_V0.SyncReport> AsyncReport;
            public Action<string> _NetworkError;
        }

    } // SyncProxy_V0

} // namespace Ralneren.BlobTransfer
