/*
 * Wraps a SyncProxy_V0 as a client, creating it from a connection string, whose scheme picks
 * WebSocket or TCP framing, or from an already open TcpClient. The factories return null whenever
 * the proxy is missing or not connected. SyncAsync installs handlers on the proxy that dispatch
 * sync reports to the callback stored for each external key and fan network errors out to every
 * waiting callback. Dispose and DisposeAsync disconnect the proxy, dispose it and clear remote_.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Sockets;

using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Drapi.Tcp;

using Ralneren.BlobTransfer;

namespace BlobTransfer
{
    public partial class SyncClient : IAsyncDisposable, ISync
    {
        /// <summary>
        /// Transport chosen from the connection string's scheme by GetCarrierProtocol.
        /// </summary>
        internal enum CarrierProtocol
        {
            DrapiWebSocket,
            TcpFrameProtocol,
            Unknown
        };

        private Ralneren.BlobTransfer.SyncProxy_V0? remote_;
        /// <summary>
        /// Shared by every SyncAsync call on this client, so several syncs can wait at once, each
        /// under its own external key.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Action<Sync_V0.SyncReport>> reportCallbacks_ = new();

        public SyncClient(Ralneren.BlobTransfer.SyncProxy_V0 remote)
        {
            remote_ = remote;
        }

        public SyncClient()
        {
        }

        /// <summary>
        /// An unknown scheme makes GetConnection return null, IsConnected then reports false, and
        /// the caller gets null.
        /// </summary>
        public static async Task<SyncClient?> CreateAsync(string connectString, BearerTokenDelegate? ddTokenFunc, CancellationToken ct = default)
        {
            var client = new SyncClient();
            client.remote_ = await GetConnection(connectString, ddTokenFunc, ct);

            if (!client.IsConnected())
                return null;

            return client;
        }

        public static async Task<SyncClient?> CreateAsync(string connectString, CancellationToken ct = default)
        {
            var client = new SyncClient();
            client.remote_ = await GetConnection(connectString, null, ct);

            if (!client.IsConnected())
                return null;

            return client;
        }

        /// <summary>
        /// Builds and returns a new client around the given TcpClient instead of changing this one;
        /// addressInfoOnly is passed to the proxy as its address.
        /// </summary>
        public async Task<SyncClient?> CreateAsync(TcpClient tcpClient, CancellationToken ct = default, string addressInfoOnly = "") 
        {
            var netClient = new DrapiTcpClient(tcpClient, ct);
            var client = new SyncClient();
            client.remote_ = await SyncProxy_V0.CreateAsync(netClient, addressInfoOnly); 

            if (!client.IsConnected())
                return null;

            return client;
        }

        internal static async Task<SyncProxy_V0?> GetConnection(string connectString, BearerTokenDelegate? btd, CancellationToken ct = default)
        {
            var protocol = GetCarrierProtocol(connectString);

            switch (protocol)
            {
                case CarrierProtocol.TcpFrameProtocol:
                {
                    var tcpClient = new Garrato.CsUtils.Drapi.Tcp.DrapiTcpClient();
                    return await SyncProxy_V0.CreateAsync(tcpClient, connectString, ct);
                }
                case CarrierProtocol.DrapiWebSocket:
                {
                    var ddClient = new DrapiWsClient(btd);
                    return await SyncProxy_V0.CreateAsync(ddClient, connectString, ct);
                }
                default:
                    return null;
            }
        }

        internal static CarrierProtocol GetCarrierProtocol(string connectString)
        {
            var uri = new Uri(connectString);
            var scheme = uri.Scheme.ToLower();
            if (scheme == "ws" || scheme == "wss")
                return CarrierProtocol.DrapiWebSocket;
            if (scheme == "tcp" || scheme == "tcps" || scheme == "dfp" || scheme == "dfps")
                return CarrierProtocol.TcpFrameProtocol;
            return CarrierProtocol.Unknown;
        }

        public bool IsConnected()
        {
            return remote_ != null && remote_.IsConnected();
        }

        public void DisConnect()
        {
            // Disconnects only when remote_ exists and reports connected, so a null or closed
            // proxy is skipped.
            if (IsConnected())
                remote_.DisConnect();
        }

        public async Task DisConnectAsync()
        {
            if (IsConnected())
                await remote_.DisConnectAsync();
        }

        /// <summary>
        /// Each sync's reports go to its own callback, found by the report's external key, until
        /// its final report. Network errors are turned into ConnectionError reports for every
        /// waiting callback; a null callback gets nothing.
        /// </summary>
        public async Task<string> SyncAsync(Guid externalKey, Action<Sync_V0.SyncReport>? reportCallback)
        {
            if (reportCallback != null)
                reportCallbacks_[externalKey] = reportCallback;
            // The handler is replaced on every call, but it dispatches through the dictionary, so
            // callbacks stored by earlier calls still get their reports.
            remote_.CallbackImpl.AsyncReport = (Sync_V0.SyncReport report) => {
                if (!reportCallbacks_.TryGetValue(report.externalKey, out var callback))
                    return;
                // InProgress and InVerification keep the entry; any other status removes it before
                // the callback runs, so that is the last report for the key.
                if (report.status != Sync_V0.SyncReport.Status.InProgress && report.status != Sync_V0.SyncReport.Status.InVerification)
                    reportCallbacks_.TryRemove(report.externalKey, out _);
                callback(report);
            };
            // Error reports carry no external key, and the entries stay in place, so a later
            // report for the same key still reaches its callback.
            remote_.CallbackImpl._NetworkError = (string errMsg) => { 
                foreach (var callback in reportCallbacks_.Values)
                { 
                    var errorReport = new Sync_V0.SyncReport();
                    errorReport.status = Sync_V0.SyncReport.Status.ConnectionError;
                    errorReport.errorMsg = errMsg;
                    callback(errorReport); 
                }
            };
            try
            {
                return await remote_.SyncAsync(externalKey);
            }
            catch
            {
                // The callback stored for this key is dropped when the call throws, then the
                // exception is passed on.
                reportCallbacks_.TryRemove(externalKey, out _);
                throw;
            }
        }

        public async Task CancelSync(string asyncContext)
        {
            await remote_.CancelSync(asyncContext);
        }

        /// <summary>
        /// Disconnects, disposes and clears remote_, so a second call finds nothing to dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisConnect();
                if (remote_ != null)
                    remote_.Dispose();
                remote_ = null;
            }
        }

        /// <summary>
        /// Dispose(false) does no work here; the cleanup happens in DisposeAsyncCore.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        protected virtual async ValueTask DisposeAsyncCore()
        {
            await DisConnectAsync();
            if (remote_ != null)
                await remote_.DisposeAsync();
            remote_ = null;
        }


    }
    
}
