/*
 * Broadcasts byte data to the clients of a TCP server. Create builds a TcpServerHolder with a
 * factory that makes a SingleClientAccess actor from each TcpClient it is given, then starts the
 * holder and this actor's loop. Run wraps every FromNet, ToNet or DistributeMessage it receives
 * into a DistributeMessage and hands it to SendToAll on the holder's server pool. Each
 * SingleClientAccess owns a TcpStream for its client, writes distributed data to it, answers
 * client input with a fixed refusal line and stops the stream when it ends.
 */
namespace Garrato.CsUtils.Actor.NetActors
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;

    public class TcpDistributor : ActorBase
    {
        private TcpServerHolder? tcpServerHolder_ = null;
        #region constructors (1)

        public static async Task<TcpDistributor?> Create(int portNo, string localIpAddr = "", CancellationToken ct = default)
        {
            var res = new TcpDistributor(ct);
            // The factory yields a null cast to ActorBase when SingleClientAccess.Create cannot
            // build the client's stream.
            res.tcpServerHolder_ = await TcpServerHolder.Create(async (TcpClient tcp, X509Certificate cert, CancellationToken cancel) => (ActorBase) await SingleClientAccess.Create(tcp),
                portNo,
                localIpAddr,
                ct);
            
            bool ok = await res.CheckAndStart();
            if (ok == false)
            {
                await res.DisposeAsync();
                return null;
            }
            return res;
        }

        /// <summary>
        /// Starts the holder before this actor's loop. If either start fails, the holder is
        /// disposed and false is returned; Create then disposes the distributor and returns null.
        /// </summary>
        private async Task<bool> CheckAndStart()
        {
            if (tcpServerHolder_ == null)
                return false;

            bool ok = await tcpServerHolder_.StartAsync(null);
            if (ok == false)
            {
                await tcpServerHolder_.DisposeAsync();
                return false;
            }

            ok = await StartAsync();
            if (ok == false)
            {
                await tcpServerHolder_.DisposeAsync();
                return false;
            }
            return true;
        }

        private TcpDistributor(CancellationToken ct = default) : base(ct)
        {
        }

        #endregion constructors

        #region Methods (3) 
        // Protected Methods (1) 

        protected override async Task Run()
        {
            while (KeepOn())
            {
                var msg = await WaitAsync();
                DistributeMessage? toSend = null;

                switch (msg)
                {
                    // FromNet and ToNet data are rewrapped, a DistributeMessage is passed on as
                    // is, and any other message is dropped.
                    case TcpStream.FromNet m:
                        toSend = new DistributeMessage
                        {
                            data = m.data
                        };
                        break;
                    case TcpStream.ToNet m:
                        toSend = new DistributeMessage
                        {
                            data = m.data
                        };
                        break;

                    case DistributeMessage m:
                        toSend = m;
                        break;
                    default:
                        break;
                }
                if (toSend != null)
                {
                    // Awaited, so the next message is taken only after this broadcast finishes,
                    // keeping order.
                    await tcpServerHolder_!.GetServerPool().SendToAll(toSend);
                }
            }
            await tcpServerHolder_!.StopAsync();
        }

        #endregion Methods 
        public class DistributeMessage : Message
        {
            /// <summary>
            /// A null payload ends each SingleClientAccess that receives it.
            /// </summary>
            public byte[]? data;
        }

    }

    /// <summary>
    /// Per-client actor that owns one TcpStream: distributed data is written to the client, and any
    /// input from the client is answered with a fixed refusal line.
    /// </summary>
    public class SingleClientAccess : ActorBase
    {
        private TcpStream? tcpStream_ = null;

        public static async Task<SingleClientAccess?> Create(TcpClient tcpClient)
        {
            var res = new SingleClientAccess();
            // The stream is given this actor's address, where Run expects the stream's FromNet
            // messages; a null stream makes Create return null.
            res.tcpStream_ = await TcpStream.Create(tcpClient, res.GetAddress());
            if (res.tcpStream_ == null)
                return null;
            return res;
        }
        private SingleClientAccess() :base(20)
        {
            
        }

        protected override async Task Run()
        {
            // A local flag instead of KeepOn, so only a null DistributeMessage or a Stop message
            // ends the loop.
            bool keepOn = true;
            while (keepOn)
            {
                var msg = await WaitAsync();
                switch (msg)
                {
                    case TcpStream.FromNet m:
                        tcpStream_!.GetAddress()!.Send(new TcpStream.ToNet()
                        {
                            data = Encoding.UTF8.GetBytes("Shut Up Man. No Input accepted!!\r\n")
                        });
                        break;
                    case TcpStream.ToNet m:
                        tcpStream_!.GetAddress()!.Send(m);
                        break;

                    case TcpDistributor.DistributeMessage m:
                        if (m.data == null)
                        {
                            keepOn = false;
                            break;
                        }
                        tcpStream_!.GetAddress()!.Send(new TcpStream.ToNet()
                        {
                            data = m.data
                        });
                        break;
                    default:
                        if (msg.IsStop())
                            keepOn = false;
                        break;
                }
            }
            // Stops the client's stream once the loop ends.
            await tcpStream_!.StopAsync();
        }
    }
}
