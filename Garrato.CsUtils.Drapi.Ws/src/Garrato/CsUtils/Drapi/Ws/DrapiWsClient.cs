/*
 * Runs a WebSocket client as an actor: StartAsync stores the connection string and the report-to
 * address, opens the socket in ConnectAsync (with a bearer header when a token delegate was
 * given), and only then starts the actor. Run wraps InnerRun. InnerRun starts a DrapiWsUtils
 * reader built with this actor's address, then runs MainLoop over the mailbox. MainLoop writes
 * ToServerMessage values to the socket, passes ToClientMessage values to _reportTo, sends a Ping
 * when idle and stops on a read error. When either the reader or the loop ends, InnerRun cancels
 * the reader, stops itself, closes and disposes the socket and reports the close to _reportTo as a
 * NetworkError.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;

namespace Garrato.CsUtils.Drapi.Ws
{
    public class DrapiWsClient : NetClient
    {
        private SerializerRawV1 serializer_ = new SerializerRawV1();
        private ALog alog_ = new ALog("DrapiWsClient");
        private Uri? uri_;
        private ClientWebSocket? ws_;
        private DrapiWsUtils? utils_;
        /// <summary>
        /// Called with false on every ConnectAsync. When it is null, no Authorization header is
        /// sent.
        /// </summary>
        private readonly BearerTokenDelegate? resolveFunction_;
        /// <summary>
        /// Taken from the latest ToClientMessage and used only in log lines.
        /// </summary>
        private long serversConnectionId_;

        public DrapiWsClient(BearerTokenDelegate? tokenFunc,CancellationToken ct = default) : base(ct)
        {
            resolveFunction_ = tokenFunc;
        }

        public DrapiWsClient(CancellationToken ct) : base(ct)
        {
        }

        public DrapiWsClient() : base(CancellationToken.None)
        {
        }

        /// <summary>
        /// A non-empty connectTo replaces the stored string, and an empty one reuses the previous
        /// string. With no string stored at all, this returns false at once, and nothing is sent to
        /// _reportTo or logged.
        /// </summary>
        public override async Task<bool> StartAsync(Address? reportTo = null,string connectTo = "")
        {
            if (connectTo.Length > 0)
            {
                _connectTo = connectTo;
            }

            if (_connectTo.Length == 0)
            {
                _lastErrMsg = "Zero-sized connection string.";
                return false;
            }

            if (reportTo != null)
            {
                _reportTo = reportTo;
            }

            // On failure, ConnectAsync leaves its reason in _lastErrMsg, which the report below
            // uses.
            var result = await ConnectAsync();
            if (result)
            {
                // The actor starts only after the socket is open, because InnerRun throws when ws_
                // is null.
                var success = await base.StartAsync();
                if (success)
                {
                    return true;
                }

                _lastErrMsg = "Failed to Start running Actor.";
            }

            // Reached both when the connect fails and when the actor fails to start.
            _reportTo?.Send(new NetworkError()
            {
                errMsg = _lastErrMsg
            });
            alog_.LogError(_lastErrMsg);

            return false;
        }


        /// <summary>
        /// Exceptions from InnerRun end here and are not rethrown. Each one is logged, stored in
        /// exitError_ and _lastErrMsg, and reported to _reportTo as a NetworkError.
        /// </summary>
        protected override async Task Run()
        {
            try
            {
                await InnerRun();
            }
            catch (WebSocketException e)
            {
                exitError_ = "DrapiWsClient WebSocketException: " + e.Message;
                alog_.LogError(exitError_);
                _reportTo?.Send(new NetworkError()
                {
                    errMsg = "WebSocket Exception(on " + _connectTo + "): " + e.Message
                });
                _lastErrMsg = exitError_;
            }
            catch (Exception e)
            {
                exitError_ = "DrapiWsClient General Exception: " + e.Message;
                alog_.LogError(exitError_);
                _reportTo?.Send(new NetworkError()
                {
                    errMsg = e.Message
                });
                _lastErrMsg = exitError_;
            }
        }

        private async Task<bool> ConnectAsync()
        {
            // Only WebSocket, cancellation (the timeout) and URI format exceptions become a false
            // result with _lastErrMsg set. Any other exception, such as one from the token
            // delegate, propagates out of StartAsync.
            try
            {
                uri_ = new Uri(_connectTo);
                // A socket from an earlier StartAsync is disposed before a fresh one is built,
                // because a ClientWebSocket can connect only once.
                if (ws_ != null)
                {
                    ws_.Dispose();
                }

                ws_ = new ClientWebSocket();
                // Zero turns off the socket's own keep-alive pings. Liveness comes from the Ping
                // that MainLoop sends when idle.
                ws_.Options.KeepAliveInterval = TimeSpan.Zero;
                ws_.Options.SetBuffer(4096, 4096);

                if (resolveFunction_ != null)
                {
                    alog_.LogTrace("DrapiWsClient: Adding Bearer to Authorization.");
                    ws_.Options.SetRequestHeader("Authorization", "Bearer " + await resolveFunction_(false));
                }
                else
                {
                    alog_.LogDebug("DrapiWsClient: Bearer Resolver Function Not Set!");
                }

                // The connect gives up after 60 s; the timeout is caught below like a failed
                // connect.
                using var connectCt = new CancellationTokenSource(60000);
                await ws_.ConnectAsync(uri_, connectCt.Token);
                // A socket that ends in any state other than Open is dropped, so a later InnerRun
                // would throw.
                if (ws_ == null || ws_.State != WebSocketState.Open)
                {
                    ws_ = null;
                    _lastErrMsg = "Failed to connect to " + _connectTo;
                    return false;
                }
            }
            catch (WebSocketException e)
            {
                _lastErrMsg = "DrapiWsClient WebSocketException: " + e.Message + " (" + _connectTo + ")";
                return false;
            }
            catch (OperationCanceledException e)
            {
                _lastErrMsg = "DrapiWsClient connect timed out: " + e.Message + " (" + _connectTo + ")";
                return false;
            }
            catch (UriFormatException e)
            {
                _lastErrMsg = "DrapiWsClient bad connection string: " + e.Message + " (" + _connectTo + ")";
                return false;
            }

            return true;
        }

        private async Task InnerRun()
        {
            if (_reportTo == null)
            {
                throw new ArgumentNullException("DrapiWsClient: Run started with null _reportTo member.");
            }

            if (ws_ == null)
            {
                throw new ArgumentNullException("DrapiWsClient: Run started with null WebSocket member.");
            }

            // The reader is given this actor's address, so the messages MainLoop handles as
            // ToClientMessage and ReadErrorMessage arrive through the mailbox.
            utils_ = new DrapiWsUtils(GetAddress(), false);

            Task<bool>? readerTask = null;
            // The linked token stops the reader when the actor is cancelled or when this method
            // finishes with the connection.
            using var cancelWhenDone = new CancellationTokenSource();
            using CancellationTokenSource combinedReadCts =
                CancellationTokenSource.CreateLinkedTokenSource(cancelWhenDone.Token, cancellationToken_);
            if (ws_.State == WebSocketState.Open)
            {
                readerTask = utils_.ReadMessageAsync(ws_, combinedReadCts.Token);
            }

            if (readerTask == null || ws_ == null)
            {
                throw new Exception(String.Format("DrapiWsClient: Failed to Connect to: {0}.", uri_));
            }

            var mainLoopTask = MainLoop();
            // Returns when the first of the two ends: the reader (socket closed or failed) or the
            // loop (stop, failed write, read error or failed hand-off to _reportTo).
            await Task.WhenAny(new Task[] { readerTask, mainLoopTask });
            alog_.LogDebug(String.Format("DrapiWsClient: readerTask OR mainLoopTask Ended. readerTask.IsCompleted: {0}.", readerTask.IsCompleted));

            cancelWhenDone.Cancel();

            // The Stop makes MainLoop break out of WaitAsync when the reader was the one that
            // ended.
            GetAddress().Send(new Message(Message.MessageOperation.Stop));
            SoftStop();

            try
            {
                // Open means this side starts the close handshake. CloseReceived means the server
                // already sent its close frame, so only our close frame is sent back. Errors here
                // are only logged, so the teardown goes on.
                if (ws_.State == WebSocketState.Open)
                {
                    await ws_.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                else if (ws_.State == WebSocketState.CloseReceived)
                {
                    await ws_.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure, 
                        "Server initiated close.", CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                alog_.LogWarning(String.Format("DrapiWsClient({0}): Exception during closing: {1}", serversConnectionId_, e.Message));
            }

            // The reader is awaited after the close, so it has seen the close or the cancellation
            // before the socket is disposed.
            await readerTask;
            alog_.LogDebug("DrapiWsClient: readerTask Ended. Still Wait for mainLoopTask(Self).");
            
            alog_.LogDebug("Sending Stop Order to Connection Thread");
            await _reportTo.SendAsync(new NetworkError()
            {
                errMsg = "Connection closing. State: " + ws_.State.ToString()
            },1000);

            alog_.LogDebug(String.Format("DrapiWsClient: Stopping Connection to {0} ({1})  ws_.State: {2}", _connectTo,
                serversConnectionId_, ws_.State.ToString()));
            alog_.LogDebug("DrapiWsClient: InnerRun ending.");

            // Cleared so that a later ConnectAsync builds a new socket.
            ws_.Dispose();
            ws_ = null;

            // Waits for MainLoop, which has been sent Stop, and only logs an error if it does not
            // report stopped.
            var stopped = await mainLoopTask.WaitAsync(1000);
            alog_.LogDebug(String.Format("DrapiWsClient: Ended Self. Stopped: {0}", stopped));
            if (!stopped)
            {
                alog_.LogError("DrapiWsClient Failed to stop Task Execution");
            }
        }

        /// <summary>
        /// WaitAsync(1000) yields a timeout message after each idle second, and that is when the
        /// Ping check runs. Message types not handled below are ignored and the loop waits again.
        /// </summary>
        private async Task MainLoop()
        {
            TimeMeasure lastPingTime = new TimeMeasure();

            while (KeepOn())
            {
                var message = await WaitAsync(1000);

                if (message.IsStop())
                {
                    alog_.LogDebug(String.Format("DrapiWsClient: {0} Told to stop. IsCancellationRequested: {1}", _connectTo,cancellationToken_.IsCancellationRequested));
                    break;
                }

                if (message.IsTimeout())
                {
                    // lastPingTime restarts on every incoming message and after every Ping sent.
                    // So a Ping goes out only after more than 30000 on it with no traffic from the
                    // server.
                    if (lastPingTime.Get() > 30000)
                    {
                        alog_.LogDebug("DrapiWsClient: Idle. Send Ping. {0}", serversConnectionId_);
                        // Built as Data and then retyped as Ping before it is sent.
                        var msgToNet = new ToServerMessage(MessageType.Data);
                        msgToNet.SetMessageType(MessageType.Ping);
                        // A failed write ends the loop, which makes InnerRun tear the connection
                        // down.
                        if (!await HandleOutbound(msgToNet))
                        {
                            break;
                        }

                        lastPingTime.ReStart();
                    }

                    continue;
                }

                if (message is ToServerMessage mesageToNet)
                {
                    alog_.LogTrace("got ToServerMessage to forward to Ws ");
                    if (await HandleOutbound(mesageToNet))
                    {
                        continue;
                    }

                    break;
                }

                if (message is ToClientMessage messageFromNet)
                {
                    lastPingTime.ReStart();
                    if (HandleIncoming(messageFromNet))
                    {
                        continue;
                    }

                    break;
                }

                if (message is DrapiWsUtils.ReadErrorMessage messageReadError)
                {
                    HandleReadErrorMessage(messageReadError);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false only when _reportTo.Send fails, and false ends MainLoop. Ping and Pong
        /// replies are consumed here, as is every message when no _reportTo is set.
        /// </summary>
        private bool HandleIncoming(ToClientMessage msgFromNet)
        {
            serversConnectionId_ = msgFromNet.serversConnectionId;
            if (_reportTo == null || 
                msgFromNet.messageType == MessageType.Ping ||
                msgFromNet.messageType == MessageType.Pong)
            {
                alog_.LogDebug("DrapiWsClient: Got Pong. {0}", serversConnectionId_);
                return true; // Allow MainLoop to go back to WaitAsync();
            }

            return _reportTo.Send(msgFromNet);
        }

        /// <summary>
        /// The message is serialized into a Pipe while WritePipeToSocket streams the pipe to the
        /// socket at the same time. The writer completes the pipe so the reader sees the end.
        /// CancellationToken.None means the actor's cancellation does not cut a write short.
        /// </summary>
        private async Task<bool> HandleOutbound(ToServerMessage msgToNet)
        {
            try
            {
                var pipe = new System.IO.Pipelines.Pipe();

                async Task WriteMessageAndComplete()
                {
                    await pipe.Writer.AsStream().WriteServerMessage(msgToNet, 0);
                    await pipe.Writer.CompleteAsync();
                }

                Task<bool> readerTask = pipe.Reader.WritePipeToSocket(ws_, CancellationToken.None);
                await Task.WhenAll(new Task[]
                {
                    WriteMessageAndComplete(),
                    readerTask
                });

                var ok = await readerTask;
                // Besides returning false, a failed write also posts a ReadErrorMessage to this
                // actor's own mailbox.
                if (!ok)
                {
                    GetAddress().Send(new DrapiWsUtils.ReadErrorMessage() 
                        { errMsg = "Web Socket Write failed. " });
                }

                msgToNet.Dispose();
                alog_.LogTrace("HandleOutbound. Done with ToServerMessage.");
                return ok;
            }
            catch (Exception e)
            {
                alog_.LogError("Web Socket Write Exception: " + e.Message);
                GetAddress().Send(new DrapiWsUtils.ReadErrorMessage()
                    { errMsg = "Web Socket Write Exception: " + e.Message });
            }

            return false;
        }

        /// <summary>
        /// Logs the read error together with the server's connection id and passes the same text to
        /// _reportTo as a NetworkError.
        /// </summary>
        private void HandleReadErrorMessage(DrapiWsUtils.ReadErrorMessage readErrorMessage)
        {
            alog_.LogError(String.Format("HandleReadErrorMessage: {0}:  {1}", serversConnectionId_, readErrorMessage.errMsg));
            _reportTo?.Send(new NetworkError() { errMsg = readErrorMessage.errMsg });
        }
    }
}
