/*
 * Turns accepted TCP connections into session actors. A TcpAcceptor posts an AcceptMessage for
 * each connection to the holder. HandleMessage then calls the caller's constructor with the
 * client, the optional server certificate and the holder's cancellation token. The resulting
 * session joins an ActorPool. When Run exits for any reason, including an exception, the acceptor
 * is stopped and the pool is asked to stop every session. Certificate setters refuse to run once
 * the holder is running.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor.CommonActors;

namespace Garrato.CsUtils.Actor.NetActors
{
    public class TcpServerHolder : ActorBase
    {
        // TcpServerHolder is an Actor.
        // It is supposed to accept connections and change them into
        // other Actors who will run a session against the TCP client that connected.
        public static Task<TcpServerHolder>
        Create(
            Func<TcpClient, X509Certificate, CancellationToken, Task<ActorBase>> serverConstructor,
            CancellationToken ct = default(CancellationToken)
        )
        {
            // This overload attaches no acceptor, so AcceptMessages must be posted to its address
            // by other code. Neither factory starts the holder itself.
            var holder = new TcpServerHolder(serverConstructor, ct);
            return Task.FromResult(holder);
        }
        public static async Task<TcpServerHolder>
        Create(
            Func<TcpClient, X509Certificate, CancellationToken, Task<ActorBase>> serverConstructor,
            int portNo,
            string localIpAddr = "",
            CancellationToken ct = default(CancellationToken)
        )
        {
            var tcpSrv = new TcpServerHolder(serverConstructor, ct);

            // The acceptor is given the holder's address as the destination for its
            // AcceptMessages. If it cannot be created, null is returned and the holder is dropped.
            var acceptor = await TcpAcceptor.Create(tcpSrv.GetAddress(), portNo, localIpAddr, ct);
            if (acceptor == null)
                return null;
            tcpSrv.internalAcceptor_ = acceptor;

            return tcpSrv;
        }

        public bool SetCertificateFile(string certificateFName)
        {
            // Returns false once running. Success means the loaded certificate has a non-empty
            // subject.
            if (IsRunning()) return false; 
            serverCertificate_ = new X509Certificate(certificateFName);
            return serverCertificate_.Subject.Length > 0;
        }
        public bool SetCertificateFile(string certificateFName, string certificatePw)
        {
            if (IsRunning()) return false; 
            // Unlike the one-argument overload, an empty or missing file name returns false before
            // reaching the X509Certificate constructor.
            if (certificateFName.Length == 0) return false;
            if (!File.Exists(certificateFName)) return false;
            serverCertificate_ = new X509Certificate(certificateFName, certificatePw);
            return serverCertificate_.Subject.Length > 0;
        }

        /// <summary>
        /// The pool is created unstarted; its AddAsync starts it when the first session arrives.
        /// </summary>
        private ActorPool serverPool_ = new ActorPool();
        public ActorPool
        GetServerPool()
        {
            return serverPool_;
        }

        // 
        // State.
        //
        TcpAcceptor internalAcceptor_ = null;

        //
        // Service
        //
        Func<TcpClient, X509Certificate, CancellationToken, Task<ActorBase>> serverConstructor_;
        X509Certificate serverCertificate_ = null;

        //
        // CTR
        //
        TcpServerHolder(
            Func<TcpClient, X509Certificate, CancellationToken, Task<ActorBase>> serverConstructor,
            CancellationToken ct = default(CancellationToken)
        ) : base(20, ct)
        {
            serverConstructor_ = serverConstructor;
        }

        //
        // Actor
        //
        protected override
        async Task Run()
        {
            // Actor based on messages.
            try
            {
                while (KeepOn())
                {
                    var msg = await WaitAsync();
                    await HandleMessage(msg);
                }
            }
            finally
            {
                // The acceptor is stopped first so no new connections are accepted. StopAll only
                // posts the request, starting the pool first if it was never running.
                if (internalAcceptor_ != null)
                    await internalAcceptor_.StopAsync();
                await serverPool_.StopAll();
            }
        }
        protected virtual
        async Task<bool>
        HandleMessage(Message message)
        {
            if (message is TcpAcceptor.AcceptMessage ar)
            {
                // Create a ActorBase to handle the client.

                ActorBase session;
                try
                {
                    // The certificate and token are read at each accept, so every session gets the
                    // values current at that moment.
                    session = await serverConstructor_(ar.tcpClient, serverCertificate_, cancellationToken_);
                }
                catch (Exception)
                {
                    // No session owns the client, so it is closed here and the holder goes on.
                    ar.tcpClient?.Dispose();
                    return false;
                }
                // Returns true once the session is handed over. Whether the session actually
                // starts is decided later inside the pool, which also skips a null session.
                await serverPool_.AddAsync(session);
                return true;
            }

            return false;
        }
    }
}
