/*
 * Serves one accepted WebSocket request per instance. Accept rejects the request when more than
 * 3000 connections are active; otherwise it counts it, accepts the socket, and runs a
 * DrapiWsServer on a cloned ServerConfig until it finishes. Each instance takes a unique
 * connection id, creates a ConnectionDispatcher for the request path and relays messages through
 * its mailbox. A ToServerMessage from the socket reader goes to the dispatcher, except a Ping,
 * which is answered with a Pong. A ToClientMessage from the dispatcher goes out on the socket. The
 * relay stops on Stop, on 60 seconds idle, on a read error, on a disconnect order or on a failed
 * hand-off to the dispatcher. Then the dispatcher is stopped, the reader cancelled, the socket
 * closed and the reader awaited.
 */
using System;
using System.IO.Pipelines;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Garrato.CsUtils.Drapi.Ws
{
    public class DrapiWsServer : ActorBase
    {
        /// <summary>
        /// Shared by all instances under nextConnectionIdMutex_, so ids start at 100 and grow by
        /// one per connection in the process.
        /// </summary>
        private static long nextConnectionId_ = 100;
        private SerializerRawV1 serializer_ = new SerializerRawV1();
        private ALog alog_ = new ALog("DrapiWsServer");
        private readonly WebSocket ws_;
        private readonly string peer_;
        private readonly string targetPath_;
        private readonly ServerConfig serverConfig_;
        private ConnectionDispatcher? connectionDispatcher_;
        private Address? addressToDispatcher_;
        private long connectionId_;
        /// <summary>
        /// Counts active connections across all instances. Accept changes it with Interlocked.
        /// </summary>
        private static int currentNumConnections_ = 0;
        private static readonly object nextConnectionIdMutex_ = new object();
        private readonly DrapiWsUtils utils_;
        /// <summary>
        /// The endpoint of the latest incoming message, where a read error report is sent. It is
        /// cleared by every outbound write.
        /// </summary>
        private EndPoint? lastEndPointIn_;
        private bool keepOn_;
        private HttpContext? httpContext_;

        /// <summary>
        /// Returns false only when the connection is rejected for load. Otherwise it returns true
        /// once the connection has ended. An exception from accepting or running propagates after
        /// the counter and the instance are cleaned up.
        /// </summary>
        public static async Task<bool> Accept(HttpContext context,CancellationToken ct)
        {
            var alog = new ALog("DrapiWsServer.Accept");
            if (currentNumConnections_ > 3000)
            {
                alog.LogError(String.Format("Server too busy, and connection rejected. Number of active connections: {0}.",
                    currentNumConnections_));
                return false;
            }

            alog.LogDebug("Accepted connection (" +  context.Connection.Id + ") from Kestrel.");
            DrapiWsUtils.AvoidKestrelClose(context);
            
            Interlocked.Increment(ref currentNumConnections_);
            var peer = String.Format("{0}:{1}", context.Connection.RemoteIpAddress,
                context.Connection.RemotePort);
            var config = context.RequestServices.GetRequiredService<ServerConfig>();
            // Each connection gets its own copy, because the constructor writes the cancellation
            // token into it and InnerRun writes parentLogger into it.
            var localConfig = config.Clone();
            
            // Stays null if accepting or constructing throws, so the finally disposes only an
            // instance that exists.
            DrapiWsServer server = null;
            int left;
            try
            {
                var ws = await context.WebSockets.AcceptWebSocketAsync();
                server = new DrapiWsServer(localConfig, ws, peer, context.Request.Path, ct);
                // Must be set before StartAsync, because InnerRun reads httpContext_.Connection.Id
                // without a null check.
                server.httpContext_ = context;
                await server.StartAsync();
                await server.JoinAsync();
            }
            finally
            {
                // The decrement always pairs with the increment above, also when a step throws.
                left = Interlocked.Decrement(ref currentNumConnections_);
                if (server != null)
                    await server.DisposeAsync();
            }
            alog.LogInformation(String.Format("Connection Ended. Connections left: {0}.", left));
            return true;
        }
        
        public DrapiWsServer(ServerConfig drapiServerConfig,WebSocket ws, string peer, String targetPath,  CancellationToken ct = default) : base(ct)
        {
            ws_ = ws;
            peer_ = peer;
            targetPath_ = targetPath;
            serverConfig_ = drapiServerConfig;
            serverConfig_.cancellationToken = cancellationToken_;
            utils_ = new DrapiWsUtils(GetAddress(), true);
        }

        /// <summary>
        /// After InnerRun, whether it returned or threw, the dispatcher is stopped and both
        /// references are cleared. The close below then covers a socket that InnerRun left open by
        /// throwing early. A close failure only overwrites exitError_.
        /// </summary>
        protected override async Task Run()
        {
            try
            {
                await InnerRun();
                if (connectionDispatcher_ != null)
                {
                    await connectionDispatcher_.StopAsync();
                }
                connectionDispatcher_ = null;
                addressToDispatcher_ = null;
            }
            catch (Exception e)
            {
                exitError_ = "DrapiWsServer Exception: " + e.Message;
                alog_.LogError(e,exitError_);
                if (connectionDispatcher_ != null)
                {
                    await connectionDispatcher_.StopAsync();
                }
                connectionDispatcher_ = null;
                addressToDispatcher_ = null;
            }
            
            try
            {
                if (ws_.State == WebSocketState.Open)
                {
                    await ws_.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cancellationToken_);
                }
            }
            catch (Exception e)
            {
                exitError_ = "DrapiWsServer Exception: " + e.Message;
            }
        }

        private async Task InnerRun()
        {
            keepOn_ = true;
            lock (nextConnectionIdMutex_)
            {
                connectionId_ = nextConnectionId_;
                nextConnectionId_ += 1;
            }
            
            // Set correlation-id for this connection-thread in serilog.
            alog_.AddRunContext("HttpContext",httpContext_.Connection.Id);
            alog_.AddRunContext("ConnectionId",connectionId_);
            
            // Set before Create so the dispatcher gets this connection's logger with its run
            // context.
            serverConfig_.parentLogger = alog_;
            connectionDispatcher_ = 
                await ConnectionDispatcher.Create(GetAddress(), serverConfig_, targetPath_); 

            // Throwing here lands in Run's catch, which closes the socket.
            if (connectionDispatcher_ == null)
            {
                throw new DrapiServerException("Failed to start ConnectionDispatcher.");
            }
            addressToDispatcher_ = connectionDispatcher_.GetAddress();

            using var cancelDueToWsError = new CancellationTokenSource();
            using CancellationTokenSource combinedReadCts = 
                CancellationTokenSource.CreateLinkedTokenSource(cancelDueToWsError.Token,cancellationToken_);
            
            alog_.LogInformation(String.Format("DrapiWsServer Started! Num connections: {0}.", currentNumConnections_));

            // The reader starts only after the dispatcher exists, so the first incoming message
            // already has a destination.
            var readerTask = utils_.ReadMessageAsync(ws_, combinedReadCts.Token);
            while (KeepOn() && keepOn_)
            {
                // Any 60000 wait with no message ends the connection: both timeout branches break.
                // The first also stops a dispatcher that is no longer running.
                var message = await WaitAsync(60000);

                if (message.IsStop())
                {
                    break;
                }
                
                if (message.IsTimeout())
                {
                    if (connectionDispatcher_ != null && !connectionDispatcher_.IsRunning())
                    {
                        alog_.LogWarning("DrapiWsServer.InnerRun: Server Idle and connectionDispatcher_ is not running.");
                        await connectionDispatcher_.StopAsync();
                        connectionDispatcher_ = null;
                        addressToDispatcher_ = null;
                        break;
                    }
                    alog_.LogWarning(String.Format("Server {0} Idle. IsCompleted: {1}.",connectionId_,readerTask.IsCompleted));
                    break;
                }
                
                if (message is ToClientMessage fromConnectionMessage)
                {
                    alog_.LogTrace("Got ToClientMessage from ConnectionDispatcher. Forward towards Net.");
                    // Stamped so the client can log which server connection the reply came from.
                    fromConnectionMessage.serversConnectionId = connectionId_;
                    await HandleOutbound(fromConnectionMessage);
                    continue;
                }
                
                if (message is ToServerMessage messageFromNet)
                {
                    await HandleIncoming(messageFromNet);
                    continue;
                }

                if (message is DrapiWsUtils.ReadErrorMessage messageReadError)
                {
                    await HandleReadErrorMessage(messageReadError);
                    break;
                }

                // Both branches end the connection. The warning is logged only while the socket is
                // still open.
                if (message is ConnectionDispatcher.ServerDisconnectOrder messageDisconnect)
                {
                    // ConnectionDispatcher told us to disconnect. Just stop and close down connection.
                    if (ws_.State != WebSocketState.Open)
                    {
                        break;
                    }
                    alog_.LogWarning("DrapiWsServer: ServerDisconnectOrder. Server initiated closedown of connection. Err msg: " + messageDisconnect.errMsg);
                    break;
                }
            }

            alog_.LogDebug(String.Format("DrapiWsServer: Stopping {0}  ws_.State: {1}", connectionId_, ws_.State.ToString()));
            // Tells the dispatcher to stop before the reader is cancelled. Run also awaits
            // StopAsync on it afterwards.
            if (addressToDispatcher_ != null)
            {
                addressToDispatcher_.Send(new Message() { Operation = Message.MessageOperation.Stop });
            }
            cancelDueToWsError.Cancel();

            try
            {
                // Open starts the close handshake. CloseReceived answers a close that the client
                // started. Errors are logged and the teardown goes on to await the reader.
                if (ws_.State == WebSocketState.Open)
                {
                    await ws_.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server initiated closedown.", cancellationToken_);
                }
                else if (ws_.State == WebSocketState.CloseReceived)
                {
                    await ws_.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure, 
                        "", cancellationToken_);
                }
            }
            catch (Exception e)
            {
                alog_.LogWarning(String.Format("DrapiWsServer({0}): Exception during closing: {1}",connectionId_,e.Message));
            }

            await readerTask;
            alog_.LogDebug(String.Format("DrapiWsServer::InnerRun(). Connection({0}) from {1} Ended!",connectionId_,peer_));
        }

        /// <summary>
        /// A write failure is only logged, and the loop carries on. Clearing lastEndPointIn_ means
        /// a later read error is reported only if another message has come in since this write.
        /// </summary>
        private async Task HandleOutbound(ToClientMessage msgToNet)
        {
            lastEndPointIn_ = null;

            var pipe = new Pipe();

            async Task WriteMessageAndComplete()
            {
                await pipe.Writer.AsStream().WriteClientMessage(msgToNet, 0);
                await pipe.Writer.CompleteAsync();
            }

            Task<bool> readerTask = pipe.Reader.WritePipeToSocket(ws_,cancellationToken_);
            await Task.WhenAll(new Task[]
            {
                WriteMessageAndComplete(),
                readerTask
            });

            var written = await readerTask;
            if (!written)
            {
                alog_.LogError("HandleOutbound(): pipe.Reader.WritePipeToSocket Failed.");
            }
        }

        private async Task HandleIncoming(ToServerMessage msgFromNet)
        {
            lastEndPointIn_ = msgFromNet.endPoint;
            // A Ping is answered at once with a Pong that carries the same protocol version and
            // this connection id, and it is never sent to the dispatcher.
            if (msgFromNet.messageType == MessageType.Ping)
            {
                var msgToNet = new ToClientMessage(MessageType.Error);
                msgToNet.SetProtocolVersion(msgFromNet.GetProtocolVersion());
                msgToNet.SetMessageType(MessageType.Pong);
                msgToNet.serversConnectionId = connectionId_;
                
                alog_.LogDebug(String.Format("DrapiWsServer: Got Ping, reply with Pong... ConnectionId: {0}",connectionId_));
                
                await HandleOutbound(msgToNet); // This will send a pong back to the Client.
                return;
            }

            // A Pong, or any message while no dispatcher address is set, is not forwarded and
            // reaches the error log line below.
            if (msgFromNet.messageType != MessageType.Pong && addressToDispatcher_ != null)
            {
                msgFromNet.connectionId = connectionId_;
                msgFromNet.peer = peer_;
                // A failed Send sets keepOn_ to false, which ends the relay loop before its next
                // wait.
                keepOn_ = addressToDispatcher_.Send(msgFromNet);
                alog_.LogTrace(String.Format("ToServerMessage forwarded to ConnectionDispatcher. ConnectionId: {0}. ",connectionId_));
                return;
            }
            
            alog_.LogError("HandleIncoming: Failed to Forward Incoming message");
        }

        /// <summary>
        /// The error is ignored when the actor is being cancelled or the client closed the
        /// connection. Otherwise it is logged and sent as an ExceptionError to the last incoming
        /// endpoint, if the socket is still open and that endpoint is known, and then the loop is
        /// stopped.
        /// </summary>
        private async Task HandleReadErrorMessage(DrapiWsUtils.ReadErrorMessage readErrorMessage)
        {
            if (!cancellationToken_.IsCancellationRequested && !readErrorMessage.remoteClosedConnection)
            {
                alog_.LogError(readErrorMessage.errMsg);
                if (ws_.State == WebSocketState.Open && lastEndPointIn_ != null)
                {
                    var errMsg = new ToClientMessage(MessageType.Error) { endPoint = lastEndPointIn_ };
                    errMsg.exceptionMsg = readErrorMessage.errMsg;
                    errMsg.SetMessageType(MessageType.ExceptionError);
                    await HandleOutbound(errMsg);
                }

                keepOn_ = false;
            }
        }
    }
}
