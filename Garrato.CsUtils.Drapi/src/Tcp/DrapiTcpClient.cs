/*
 * Connects to a server given as a URI, or takes an already connected TcpClient, and wraps the
 * socket in TLS for the secure schemes. It then runs as an actor: ToServerMessages sent to its
 * mailbox are written as frames, while a reader task parses incoming frames and posts them to the
 * reportTo address. Connect failures, read failures and write failures each end in a NetworkError
 * sent to reportTo. A read failure first travels through this client's own mailbox, which stops
 * the write loop.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;

namespace Garrato.CsUtils.Drapi.Tcp
{
    /// <summary>
    /// Drapi frames over one TCP connection: tcp://host:port or dfp://host:port, and TLS with
    /// tcps:// or dfps://. A TcpClient given to the constructor is used as it is connected.
    /// </summary>
    public class DrapiTcpClient : NetClient
    {
        private TcpClient tcpClient_;
        /// <summary>
        /// Holds either the socket's network stream or an SslStream over it.
        /// </summary>
        private Stream stream_;
        private readonly ALog alog_ = new ALog("DrapiTcpClient");

        public DrapiTcpClient() : base(CancellationToken.None)
        {
        }

        public DrapiTcpClient(TcpClient tcpClient, CancellationToken ct = default) : base(ct)
        {
            tcpClient_ = tcpClient;
        }

        public override async Task<bool> StartAsync(Address reportTo = null, string connectTo = "")
        {
            // An empty target or a null address keeps the earlier value, so a later call with no
            // arguments reuses both.
            if (connectTo.Length > 0)
                _connectTo = connectTo;
            if (reportTo != null)
                _reportTo = reportTo;

            try
            {
                // A client that is still connected skips the URI completely, including the TLS
                // step.
                if (tcpClient_ == null || !tcpClient_.Connected)
                {
                    // A malformed URI or a refused connection throws here and is reported by the
                    // catch below.
                    var uri = new Uri(_connectTo);
                    tcpClient_ = new TcpClient();
                    await tcpClient_.ConnectAsync(uri.Host, uri.Port, cancellationToken_);
                    stream_ = tcpClient_.GetStream();
                    if (uri.Scheme == "tcps" || uri.Scheme == "dfps")
                    {
                        var ssl = new SslStream(stream_);
                        // The server certificate is checked against the host name taken from the
                        // URI.
                        await ssl.AuthenticateAsClientAsync(uri.Host);
                        stream_ = ssl;
                    }
                }
                // Reached with stream_ still null only for a connected client passed to the
                // constructor, which therefore always gets the plain network stream.
                stream_ ??= tcpClient_.GetStream();
            }
            catch (Exception e)
            {
                _lastErrMsg = "DrapiTcpClient: Failed to connect to " + _connectTo + ": " + e.Message;
                alog_.LogError(_lastErrMsg);
                _reportTo?.Send(new NetworkError { errMsg = _lastErrMsg });
                return false;
            }

            return await base.StartAsync();
        }

        /// <summary>
        /// Writes the calls of the mailbox while a reader task posts the replies to reportTo; either
        /// side failing ends the connection, and reportTo gets a NetworkError.
        /// </summary>
        protected override async Task Run()
        {
            // The linked source lets Run stop the reader without cancelling the whole actor's
            // token.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken_);
            var reader = ReadLoop(readCts.Token);
            string errMsg = "Connection closing.";

            while (KeepOn())
            {
                var msg = await WaitAsync();
                if (msg.IsStop())
                    break;
                // A NetworkError in this mailbox comes from ReadLoop, after the read side has
                // failed.
                if (msg is NetworkError networkError)
                {
                    errMsg = networkError.errMsg;
                    break;
                }
                if (msg is ToServerMessage toServer)
                {
                    try
                    {
                        await stream_.WriteServerMessage(toServer, 0);
                        toServer.Dispose();
                    }
                    catch (Exception e)
                    {
                        errMsg = "DrapiTcpClient write failed: " + e.Message;
                        break;
                    }
                }
            }

            // Cancelling and closing the socket ends a pending read. Awaiting the reader before
            // the final send makes that NetworkError the last message this run sends to reportTo.
            readCts.Cancel();
            tcpClient_.Close();
            await reader;
            _lastErrMsg = errMsg;
            _reportTo?.Send(new NetworkError { errMsg = errMsg });
        }

        private async Task ReadLoop(CancellationToken ct)
        {
            try
            {
                await foreach (var msg in stream_.ReadClientMessageAsync(ct))
                {
                    // Keep-alive frames are consumed here and never reach reportTo.
                    if (msg.messageType == MessageType.Ping || msg.messageType == MessageType.Pong)
                        continue;
                    await _reportTo.SendAsync(msg);
                }
            }
            catch (Exception e)
            {
                GetAddress().Send(new NetworkError { errMsg = "DrapiTcpClient read ended: " + e.Message });
            }
        }
    }
}
