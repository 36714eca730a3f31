/*
 * Accepts TCP connections on one port and forwards each, as an AcceptMessage holding its
 * TcpClient, to the reportTo address. Create builds the acceptor and calls StartAsync(reportTo,
 * port, ip), which binds the listener before launching the run loop. A completed accept runs
 * ConnectCallback on another thread, which posts the AcceptMessage to the acceptor's own mailbox;
 * Run forwards it and begins the next accept. A stop message ends the loop, after which the
 * listener is stopped.
 */
namespace Garrato.CsUtils.Actor.NetActors
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    public class TcpAcceptor : ActorBase
    {
        #region Fields (3) 

        private TcpListener? tcpListener_ = null;
        private Address reportTo_;

        #endregion Fields 

        #region constructors (1)

        public static async Task<TcpAcceptor?> Create(Address reportTo, int portNo, string localIpAddr = "", CancellationToken ct = default)
        {
            var res = new TcpAcceptor(ct);

            // Returns null when the port cannot be bound; an unparsable local address throws
            // instead.
            bool ok = await res.StartAsync(reportTo, portNo, localIpAddr);
            if (ok)
                return res;
            return null;
        }

        #endregion constructors

        #region Methods (3) 

        // Public Methods (1) 
        int portNo_ = -1;
        string localIpAddr_ = "";

        private TcpAcceptor(CancellationToken ct) :base(ct)
        {

        }


        public virtual async Task<bool> StartAsync(Address reportTo, int portNo, string localIpAddr = "")
        {
            // A running acceptor is stopped first, so its listener is stopped before a new one
            // takes its place.
            if (IsRunning())
                await StopAsync();

            portNo_ = portNo;
            localIpAddr_ = localIpAddr;
            reportTo_ = reportTo;

            IPAddress ipAddress = IPAddress.Any;
            // An empty or null address listens on all local interfaces.
            if (localIpAddr_ != null && localIpAddr_.Length > 0)
                ipAddress = IPAddress.Parse(localIpAddr_);

            tcpListener_ = new TcpListener(ipAddress, portNo_);

            if (tcpListener_ == null)
                throw new System.Exception(string.Format("Failed to create a Listener for: {0}:{1}", localIpAddr_, portNo_));

            // The port is bound here, so a port in use fails the start.
            try
            {
                tcpListener_.Start();
            }
            catch (SocketException)
            {
                return false;
            }

            // Starts the base run loop with no death-report address.
            return await StartAsync(null);
        }

        // Protected Methods (1) 

        protected override async Task Run()
        {
            if (tcpListener_ == null)
                return;
            tcpListener_.BeginAcceptTcpClient(ConnectCallback, tcpListener_);

            while (KeepOn())
            {
                var msg = await WaitAsync();
                if (msg is AcceptMessage m)
                {
                    reportTo_.Send(m);
                    // The next accept begins only after the previous client was forwarded, so one
                    // accept is pending at a time.
                    tcpListener_.BeginAcceptTcpClient(ConnectCallback, tcpListener_);
                }
                else
                if (msg.IsStop())
                {
                    break;
                }
            }
            // Stopping the listener makes a pending accept's end call throw, which the callback
            // swallows.
            tcpListener_.Stop();
        }

        #endregion Methods 

        // Private Methods (1) 

        private void ConnectCallback(IAsyncResult ar)
        {
            var tcpListener = (TcpListener) ar.AsyncState!;
            var m = new AcceptMessage();
            // If the listener is stopped while an accept is pending, this call throws.
            try
            {
                m.tcpClient = tcpListener.EndAcceptTcpClient(ar);
            }
            catch (System.Exception)
            {
                return;
            }
            GetAddress()!.Send(m);
        }
        public class AcceptMessage : Message
        {
            public TcpClient? tcpClient;
        }
    }
}
