/*
 * Bridges a byte stream to messages. Data read from the connection is posted to a reportTo address
 * as FromNet messages, and ToNet messages sent to the actor are written to the stream. The
 * factories choose between plain TCP, server-side TLS with a certificate, client-side TLS with
 * host name, validation callback and client certificates, or an already open Stream, and then
 * start the actor. Run prepares the stream, authenticating if needed, and keeps at most one
 * BeginRead in flight. The read callback posts the bytes back to the actor's own mailbox, and the
 * loop forwards them and issues the next read. On exit, reportTo gets one Disconnected message
 * with the error text, and the client and stream are closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Actor.NetActors
{
    // An Actor to connect in to the ByteStream coming from/going to a TcpClient.
    public class TcpStream : ActorBase
    {
        //
        // Factory.
        //
        public 
        static 
        Task<TcpStream> 
        Create(
            TcpClient tcpClient, 
            Address reportTo, 
            CancellationToken ct = default(CancellationToken)
        )
        {
            // Passing false means no TLS is negotiated.
            return Create(tcpClient, reportTo, false, ct);
        }

        // If unconditionalSsl is false, the stream is used without SSL.
        // If it is true, SSL is used as client side and the server certificate is validated
        // with the default validation.
        public
        static
        async Task<TcpStream>
        Create(
            TcpClient tcpClient, 
            Address reportTo, 
            bool unconditionalSsl,
            CancellationToken ct = default(CancellationToken)
        )
        {
            if (tcpClient == null) return null;

            // The empty host and null arguments leave clientSideSSL_ false in the constructor.
            // When unconditionalSsl is true, the flag is set directly here, so the client
            // handshake runs with an empty target host and the default validation.
            var ts = new TcpStream(tcpClient, reportTo, "", null, null, ct);
            if (unconditionalSsl)
            {
                ts.clientSideSSL_ = true;
                ts.clientSideValidation_ = DefaultValidateServerCertificate;
            }
            var rc = await ts.StartAsync();
            if (!rc) return null;

            return ts;
        }

        // (server side.) If this form is used to create a Stream from a tcp server
        // and there is a X509 server certificate, SSL authentication with the client
        // is performed. If the client cannot be authenticated, closes the connection.
        public
        static
        async Task<TcpStream>
        Create(
            TcpClient tcpClient, 
            X509Certificate x509Certificate,
            Address reportTo,
            CancellationToken ct = default(CancellationToken)
        )
        {
            if (tcpClient == null) return null;

            var ts = new TcpStream(tcpClient, reportTo, "", null, null, ct);
            // Setting the certificate after construction makes PrepareIoStream take the server
            // branch, which is checked before clientSideSSL_.
            ts.x509Certificate_ = x509Certificate;
            var rc = await ts.StartAsync();
            if (!rc) return null;

            return ts;
        }

        // (client side) or (server side when clientSideSSL_ is true)
        // targetHost is the name of the target host, typically in the URL,
        // i.e. the name the target is actually reached at.
        public
        static
        Task<TcpStream>
        Create(
            TcpClient tcpClient, 
            Address reportTo,
            string targetHost, 
            CancellationToken ct = default(CancellationToken)
        )
        {
            // The casts select the six-argument overload. With both extra arguments null, client
            // TLS is enabled only if targetHost is non-empty, by the constructor's rule.
            return
            Create(
                tcpClient, 
                reportTo, 
                targetHost, 
                (Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> ) null, 
                (X509CertificateCollection) null, 
                ct
            );
        }

        // (client side) or (server side when clientSideSSL_ is true)
        // targetHost is the name of the target host, typically in the URL.
        // validationFunc is a callback that can modify validation.
        public
        static
        Task<TcpStream>
        Create(
            TcpClient tcpClient, 
            Address reportTo,
            string targetHost, 
            Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> validationFunc,
            CancellationToken ct = default(CancellationToken)
        )
        {
            return
            Create(
                tcpClient, 
                reportTo, 
                targetHost, 
                validationFunc, 
                (X509CertificateCollection) null, 
                ct
            );
        }

        // (client side) or (server side when clientSideSSL_ is true)
        // targetHostToValidate is the name of the target host, typically in the URL,
        // i.e. the name the target is actually reached at.
        // validationFunc is a callback that can modify validation.
        // x509CertificateCollection is the collection of certificates to be used for validation.
        public
        static
        async Task<TcpStream>
        Create(
            TcpClient tcpClient, 
            Address reportTo,
            string targetHostToValidate, 
            Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> validationFunc,
            X509CertificateCollection x509CertificateCollection,
            CancellationToken ct = default(CancellationToken)
        )
        {
            if (tcpClient == null) return null;

            var ts = 
                new TcpStream(
                    tcpClient, 
                    reportTo, 
                    targetHostToValidate, 
                    validationFunc, 
                    x509CertificateCollection, 
                    ct
                );

            var rc = await ts.StartAsync();
            if (!rc) return null;

            return ts;
        }

        // (client or server side)
        // If you want to implement a Stream on a TcpClient in any other way...
        // maybe you already have a target that is open waiting for a client...
        public
        static
        async Task<TcpStream>
        Create(
            Stream ioStream, 
            Address reportTo,
            CancellationToken ct = default(CancellationToken)
        )
        {
            if (ioStream == null) return null;

            // There is no TcpClient here, so Connected depends only on the stream being readable
            // and writable. PrepareIoStream returns at once without any TLS step, and CleanUp
            // still closes the stream.
            var ts = new TcpStream(null, reportTo, "", null, null, ct);
            ts.ioStream_ = ioStream;
            var rc = await ts.StartAsync();
            if (!rc) return null;

            return ts;
        }


        // validationCallback to be set if clientside SSL.
        public
        static
        bool
        DefaultValidateServerCertificate(
            Object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors
        )
        {
            // Accepts a certificate only when no policy error of any kind was reported; any name
            // mismatch, chain error or missing certificate rejects it.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            return false;
        }

        public
        static
        bool
        AcceptAllServerCertificates(
            Object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors
        )
        {
            return true;
        }

        string targetHostToValidate_ = "";
        Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> clientSideValidation_
            = DefaultValidateServerCertificate;
        /// <summary>
        /// The buffer is reused by each read. ReadCallback copies the bytes out before posting,
        /// because the next BeginRead overwrites it.
        /// </summary>
        byte[] readBuffer_ = new byte[32*1024];

        TcpStream(
            TcpClient                                               tcpClient, 
            Address                                                 reportTo,
            string                                                  targetHostToValidate, 
            Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> validationFunc,
            X509CertificateCollection                               x509CertificateCollection,
            CancellationToken ct = default
        ) : base(ct)
        {
            tcpClient_                  = tcpClient;
            reportTo_                   = reportTo;
            // A null callback falls back to the default check, so the field is never null after
            // construction.
            clientSideValidation_       = validationFunc ?? DefaultValidateServerCertificate;
            x509CertificateCollection_  = x509CertificateCollection;
            targetHostToValidate_       = targetHostToValidate;

            // Any one of the three client-side settings turns on client TLS. Example: host "h1"
            // with a null callback and null collection gives true; "", null, null gives false.
            clientSideSSL_ =
                targetHostToValidate_.Length > 0 ||
                validationFunc != null ||
                x509CertificateCollection != null;
        }

        // 
        // Service...
        //
        public
        bool Connected
        {
            // True if either the TcpClient reports connected or the stream is both readable and
            // writable. A stream-only instance is judged only by the stream flags.
            get
            {
                if (tcpClient_ != null && tcpClient_.Connected)
                    return true;

                if (ioStream_ != null && ioStream_.CanRead && ioStream_.CanWrite)
                    return true;

                return false;
            }
        }


        //
        // Actor
        protected override
        async Task Run()
        {
            try
            {
                await InnerRun();
            }
            catch (Exception e)
            {
                // The error is saved and sent by the normal exit path.
                exitError_ = e.Message;
            }

            // This report runs on every exit path, including failed preparation or a thrown error,
            // and before CleanUp closes the connection.
            if (reportTo_ != null)
            {
                reportTo_.Send(new FromNet(FromNet.NetEvent.Disconnected, Encoding.UTF8.GetBytes(exitError_)));
            }

            CleanUp();
        }

        protected 
        async Task 
        InnerRun()
        {
            // The address is cached because ReadCallback runs outside the actor loop, on the
            // thread completing the read, and needs an address to post to.
            addressToSelf_ = GetAddress();

            var ok = await PrepareIoStream();
            if (!ok) return;

            AsyncCallback readCallback = new AsyncCallback(ReadCallback);
            // The first read is issued only after preparation, so with TLS the bytes come
            // decrypted through the SslStream.
            ioStream_.BeginRead(readBuffer_, 0, readBuffer_.Length, readCallback, ioStream_);
            while (KeepOn())
            {
                var msg = await WaitAsync(-1);

                if (msg.IsStop())
                    break;

                if (msg is FromNet fn)
                {
                    // The peer has gone: Run tells reportTo once, at exit.
                    if (fn.netEvent == FromNet.NetEvent.Disconnected)
                        break;
                    if (reportTo_ != null)
                        reportTo_.Send(fn);

                    // The next read starts only after the previous data was forwarded. This keeps
                    // chunks in order and stops two reads from sharing the buffer.
                    ioStream_.BeginRead(readBuffer_, 0, readBuffer_.Length, readCallback, ioStream_);
                }
                else if (msg is ToNet tn)
                {
                    // Data is written before Close is honoured, so a ToNet carrying both data and
                    // Close sends the data and then ends the loop.
                    if (tn.data != null)
                        await ioStream_.WriteAsync(tn.data);
                    if (tn.netOperation == ToNet.NetOperation.Close)
                        break;
                }

                // This is checked after every message, so a dropped client ends the loop even if
                // no read has completed.
                if (!Connected)
                    break;
            }
        }

        //
        // Internals...
        //
        protected
        virtual
        async Task<bool> 
        PrepareIoStream()
        {
            // Verify the client is still around.
            // Authenticate if needed.
            if (ioStream_ != null)
                return true;

            if (!tcpClient_.Connected)
                return false;

            //
            Stream ioStream = tcpClient_.GetStream();

            // If server needs SSL
            SslStream sslStream = null;
            // A server certificate takes priority over every client-side setting.
            if (x509Certificate_ != null)
            {
                try
                {
                    sslStream = new SslStream(ioStream, false);

                    // No client certificate is requested and revocation is not checked.
                    await sslStream.AuthenticateAsServerAsync(x509Certificate_, false, checkCertificateRevocation:false);
                    if (!sslStream.IsAuthenticated || !tcpClient_.Connected)
                    {
                        exitError_ = "Client refused Authentication.";
                        sslStream.Close();
                        ioStream.Close();
                        return false;
                    }

                    ioStream = sslStream;
                }
                catch (System.Exception e)
                {
                    // The error text is written as plain bytes on the underlying stream, then the
                    // stream is closed and the text kept as exitError_ for the Disconnected
                    // report.
                    ioStream.Write(Encoding.UTF8.GetBytes(e.Message));
                    ioStream.Close();
                    exitError_ = e.Message;
                    return false;
                }
            }
            else if (clientSideSSL_)
            {
                // use SslStream 
                try
                {
                    sslStream = 
                        new SslStream(
                            ioStream, 
                            false, 
                            new RemoteCertificateValidationCallback(clientSideValidation_)
                        );

                    // The synchronous call blocks the actor's loop until the handshake ends. The
                    // final false turns off revocation checking.
                    sslStream.AuthenticateAsClient(
                        targetHostToValidate_, 
                        x509CertificateCollection_, 
                        false
                    );

                    if (!sslStream.IsAuthenticated)
                    {
                        // Throwing here routes a failed handshake through the same catch block as
                        // other errors.
                        throw new Exception("SSL Authentcation failed.");
                    }
                    ioStream = sslStream;
                }
                catch (System.Exception e)
                {
                    ioStream.Write(Encoding.UTF8.GetBytes(e.Message));
                    exitError_ = e.Message;
                    sslStream.Close();
                    ioStream.Close();
                    return false;
                }
            }

            // From here the stream is the SslStream when a TLS branch succeeded, otherwise the raw
            // stream from the client.
            ioStream_ = ioStream;
            return true;
        }

        void 
        ReadCallback(
            IAsyncResult            ar
        )
        {
            try
            {
                // AsyncState is the stream that was passed to BeginRead, so the read is ended on
                // the same object.
                Stream stream = (Stream)ar.AsyncState;
                if (stream.CanRead)
                {
                    int bytesRead = stream.EndRead(ar);

                    FromNet msg = new FromNet(null);
                    msg.data = new byte[bytesRead];
                    msg.tcpStreamAddress = addressToSelf_;
                    // A zero-byte read counts as a disconnect only if the connection table no
                    // longer shows the connection established. Otherwise an empty Data message is
                    // posted and the loop issues another read.
                    if (bytesRead == 0)
                    {
                        if (!RemoteStillConnected()) // stream.Read returns 0 it does not return Closed. This=workaround.
                        {
                            msg.data = null;
                            msg.netEvent = FromNet.NetEvent.Disconnected;
                        }
                    }
                    else
                    {
                        // The copy is needed because readBuffer_ is reused by the next read.
                        Array.Copy(readBuffer_, msg.data, bytesRead);
                    }
                    addressToSelf_.Send(msg);
                }
                else
                {
                    // Have seen this one.
                    // Disconnected while we were in BeginRead...
                    addressToSelf_.Send(
                        new FromNet(FromNet.NetEvent.Disconnected)
                    );
                }
            }
            catch (System.Exception e)
            {
                exitError_ = e.Message;
                // An error here stops the actor by blocking the callback thread until StopAsync
                // completes. No FromNet is posted for this case.
                StopAsync().GetAwaiter().GetResult();
            }
        }

        bool 
        RemoteStillConnected()
        {
            // Scans all active TCP connections of the machine for one with the same local and
            // remote endpoints. It returns true only if the first match is Established, so a
            // missing entry or any closing state counts as gone.
            IPGlobalProperties ipProp = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] conns =
                ipProp.GetActiveTcpConnections().Where(
                    x =>
                    {
                        return tcpClient_ != null &&
                            x.LocalEndPoint.Equals(tcpClient_.Client.LocalEndPoint) &&
                            x.RemoteEndPoint.Equals(tcpClient_.Client.RemoteEndPoint);
                    }
                ).ToArray();

            if (conns != null && conns.Length > 0)
            {
                var state = conns.First().State;
                if (state == TcpState.Established)
                    return true;
            }

            return false;
        }

        protected virtual void
        CleanUp()
        {
            // Both closes are guarded by null checks and the fields are nulled, so CleanUp
            // tolerates a stream-only instance.
            if (tcpClient_ != null)
                tcpClient_.Close();
            tcpClient_ = null;

            if (ioStream_ != null)
                ioStream_.Close();
            ioStream_ = null;

            // TLS options go back to their default values.
            clientSideSSL_          = false;
            x509Certificate_        = null;
            targetHostToValidate_   = "";
            x509CertificateCollection_ = null;
            clientSideValidation_   = DefaultValidateServerCertificate;
        }

        //
        // Data...
        //
        Stream ioStream_ = null;
        TcpClient tcpClient_ = null;
        X509Certificate x509Certificate_ = null;
        bool clientSideSSL_ = false;
        X509CertificateCollection x509CertificateCollection_ = null;
        Address reportTo_ = null;
        /// <summary>
        /// Set at the start of InnerRun and read by ReadCallback.
        /// </summary>
        Address addressToSelf_ = null;

        //
        // Messages.
        //
        public class FromNet : Message
        {
            public enum NetEvent
            {
                Data,
                Disconnected
            }
            public NetEvent netEvent;
            public byte[] data = null;
            public Address tcpStreamAddress = null;

            /// <summary>
            /// This constructor leaves netEvent at its default, Data.
            /// </summary>
            public FromNet(byte[] _data = null) { data = _data; }
            public FromNet(NetEvent _netEvent, byte[] _data = null) { netEvent = _netEvent; data = _data; }
        }
        public class ToNet : Message
        {
            public enum NetOperation
            {
                Data,
                Close
            }
            public NetOperation netOperation;
            public byte[] data = null;

            public ToNet(byte[] _data = null) { data = _data; }
            /// <summary>
            /// This constructor leaves data null, so a Close built this way writes nothing before
            /// ending the loop.
            /// </summary>
            public ToNet(NetOperation _netOperation) { netOperation = _netOperation; }
        }
    }
}
