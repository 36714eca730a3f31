/*
 * Runs a listening actor plus one actor per accepted socket. AcceptLoop accepts sockets and posts
 * each one to the host's own mailbox, so connections are created and connections_ is changed only
 * inside Run. Each DrapiTcpServer receives a clone of the shared ServerConfig and creates its own
 * ConnectionDispatcher. Its reader tags incoming frames with the connection id and peer and passes
 * them to the dispatcher, while replies arriving in its mailbox are stamped and written back to
 * the socket. When the host stops, it stops the listener, waits for the accept loop and stops each
 * listed connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;

namespace Garrato.CsUtils.Drapi.Tcp
{
    /// <summary>
    /// Serves the bound interfaces over TCP on one port: each accepted client gets a
    /// DrapiTcpServer with its own ConnectionDispatcher, as DrapiWsServer does per WebSocket.
    /// </summary>
    public class DrapiTcpHost : ActorBase
    {
        /// <summary>
        /// Collects the bound interfaces. A connection receives Clone() of it, taken when that
        /// socket is accepted, so interfaces bound later reach only later connections.
        /// </summary>
        private readonly ServerConfig serverConfig_ = new ServerConfig();
        private readonly TcpListener listener_;
        private readonly List<DrapiTcpServer> connections_ = new List<DrapiTcpServer>();
        private readonly ALog alog_ = new ALog("DrapiTcpHost");

        /// <summary>
        /// An empty address listens on all interfaces.
        /// </summary>
        public static Task<DrapiTcpHost> Create(int portNo, string localIpAddr, CancellationToken ct = default)
        {
            // Create is not async, so a malformed address makes IPAddress.Parse throw straight to
            // the caller instead of returning a faulted task. The listener does not listen until
            // Run starts it.
            var ip = string.IsNullOrEmpty(localIpAddr) ? IPAddress.Any : IPAddress.Parse(localIpAddr);
            return Task.FromResult(new DrapiTcpHost(new TcpListener(ip, portNo), ct));
        }

        private DrapiTcpHost(TcpListener listener, CancellationToken ct) : base(ct)
        {
            listener_ = listener;
            serverConfig_.cancellationToken = ct;
        }

        /// <summary>
        /// Binds the interface under the empty path, the only one a TCP client reaches.
        /// </summary>
        public bool BindInterface(SkeletonStaticInfo skeletonStaticInfo, Func<ServerImplContext, ImplConfigBase, Task<Interface>> implFactory, ImplConfigBase implConfig)
        {
            // Only a null info or a null factory is refused; implConfig may be null.
            if (skeletonStaticInfo == null || implFactory == null)
                return false;
            serverConfig_.Add(skeletonStaticInfo, implFactory, implConfig);
            return true;
        }

        protected override async Task Run()
        {
            listener_.Start();
            alog_.LogInformation("Listening on {0}.", listener_.LocalEndpoint);
            var acceptor = AcceptLoop();

            while (KeepOn())
            {
                var msg = await WaitAsync();
                if (msg.IsStop())
                    break;
                if (msg is AcceptedMessage accepted)
                {
                    // Finished connections are pruned only when a new socket arrives, so the list
                    // holds the live connections plus any that ended since the last accept.
                    connections_.RemoveAll(c => !c.IsRunning());
                    var server = new DrapiTcpServer(serverConfig_.Clone(), accepted.tcpClient, cancellationToken_);
                    // A server whose start fails is not added to the list.
                    if (await server.StartAsync())
                        connections_.Add(server);
                }
            }

            // Stopping the listener makes a pending AcceptTcpClientAsync throw SocketException or
            // ObjectDisposedException, which ends AcceptLoop, so awaiting it completes.
            listener_.Stop();
            await acceptor;
            foreach (var connection in connections_)
                await connection.StopAsync();
        }

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var tcpClient = await listener_.AcceptTcpClientAsync();
                    await GetAddress().SendAsync(new AcceptedMessage { tcpClient = tcpClient });
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private class AcceptedMessage : Message
        {
            public TcpClient tcpClient;
        }
    }

    /// <summary>
    /// One accepted TCP client: relays frames between the socket and its ConnectionDispatcher.
    /// </summary>
    internal class DrapiTcpServer : ActorBase
    {
        /// <summary>
        /// The counter is static and shared by all hosts in the process. Interlocked.Increment
        /// keeps ids unique across threads, and the first id given is 101.
        /// </summary>
        private static long nextConnectionId_ = 100;
        private readonly ServerConfig serverConfig_;
        private readonly TcpClient tcpClient_;
        private readonly Stream stream_;
        private readonly string peer_;
        private readonly long connectionId_ = Interlocked.Increment(ref nextConnectionId_);
        private readonly ALog alog_ = new ALog("DrapiTcpServer");

        public DrapiTcpServer(ServerConfig serverConfig, TcpClient tcpClient, CancellationToken ct) : base(ct)
        {
            serverConfig_ = serverConfig;
            tcpClient_ = tcpClient;
            stream_ = tcpClient.GetStream();
            // RemoteEndPoint can be null, in which case the peer is an empty string.
            peer_ = tcpClient.Client.RemoteEndPoint?.ToString() ?? "";
        }

        protected override async Task Run()
        {
            alog_.AddRunContext("ConnectionId", connectionId_);
            serverConfig_.parentLogger = alog_;
            // The dispatcher reports to this actor's address, and the empty path is the one
            // BindInterface registers under.
            var dispatcher = await ConnectionDispatcher.Create(GetAddress(), serverConfig_, "");
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken_);
            var reader = ReadLoop(dispatcher.GetAddress(), readCts.Token);

            while (KeepOn())
            {
                var msg = await WaitAsync();
                // A NetworkError here comes from this actor's own ReadLoop.
                if (msg.IsStop() || msg is NetworkError || msg is ConnectionDispatcher.ServerDisconnectOrder)
                    break;
                if (msg is ToClientMessage toClient)
                {
                    // The id is stamped before writing because WriteClientMessage sends
                    // serversConnectionId as a 32-bit field.
                    toClient.serversConnectionId = connectionId_;
                    try
                    {
                        await stream_.WriteClientMessage(toClient, 0);
                    }
                    catch (Exception e)
                    {
                        alog_.LogWarning("Write to {0} failed: {1}", peer_, e.Message);
                        break;
                    }
                }
            }

            await dispatcher.StopAsync();
            // Cancelling the read and closing the socket ends a pending read before the reader is
            // awaited.
            readCts.Cancel();
            tcpClient_.Close();
            await reader;
            alog_.LogDebug("Connection from {0} ended.", peer_);
        }

        private async Task ReadLoop(Address dispatcher, CancellationToken ct)
        {
            try
            {
                await foreach (var msg in stream_.ReadServerMessageAsync(ct))
                {
                    // Every inbound frame is tagged with this connection's id and remote address
                    // before it goes to the dispatcher.
                    msg.connectionId = connectionId_;
                    msg.peer = peer_;
                    await dispatcher.SendAsync(msg);
                }
            }
            catch (Exception e)
            {
                GetAddress().Send(new NetworkError { errMsg = e.Message });
            }
        }
    }
}
