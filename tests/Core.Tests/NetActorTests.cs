using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.NetActors;
using Garrato.CsUtils.Logging;
using Xunit;

namespace Core.Tests
{
    public class NetActorTests
    {
        /// <summary>
        /// Reads exactly length bytes and decodes them as UTF-8. The five-second WaitAsync turns a
        /// stalled peer into a TimeoutException instead of a hung test. length counts bytes, so it
        /// equals the string length only for ASCII text like the strings used here.
        /// </summary>
        public static async Task<string> ReadText(NetworkStream stream, int length)
        {
            var buf = new byte[length];
            await stream.ReadExactlyAsync(buf).AsTask().WaitAsync(System.TimeSpan.FromSeconds(5));
            return Encoding.UTF8.GetString(buf);
        }

        [Fact]
        public async Task AcceptorAndTcpStreamCarryBytesBothWays()
        {
            int port = TestUtil.FreePort();
            // The acceptor and the stream both post to this one address, so the order of the
            // Receive calls matters: Receive drops any message of another type while it waits.
            var events = new Address(20);
            var acceptor = await TcpAcceptor.Create(events, port, "127.0.0.1");
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port);
            var accepted = await TestUtil.Receive<TcpAcceptor.AcceptMessage>(events);

            // The stream takes over the server-side end of the accepted connection, and the test
            // client keeps the other end.
            var stream = await TcpStream.Create(accepted.tcpClient, events);
            await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("hello"));
            var fromNet = await TestUtil.Receive<TcpStream.FromNet>(events);
            Assert.Equal("hello", Encoding.UTF8.GetString(fromNet.data));

            // Outgoing bytes go as a message to the stream's own address, not to the shared events
            // address.
            stream.GetAddress().Send(new TcpStream.ToNet(Encoding.UTF8.GetBytes("world")));
            Assert.Equal("world", await ReadText(client.GetStream(), 5));
            await stream.StopAsync();
            await acceptor.StopAsync();
        }

        [Fact]
        public async Task APeerThatClosesGivesOneDisconnectedAndEndsTheStream()
        {
            int port = TestUtil.FreePort();
            var events = new Address(20);
            var acceptor = await TcpAcceptor.Create(events, port, "127.0.0.1");
            // No using here, because the test closes this client itself to cause the disconnect.
            var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port);
            var accepted = await TestUtil.Receive<TcpAcceptor.AcceptMessage>(events);
            var stream = await TcpStream.Create(accepted.tcpClient, events);

            // Closing the client end should give a FromNet with the Disconnected event. After that
            // the stream stops without any StopAsync call, which the Until below waits for.
            client.Close();
            var gone = await TestUtil.Receive<TcpStream.FromNet>(events);
            Assert.Equal(TcpStream.FromNet.NetEvent.Disconnected, gone.netEvent);
            await TestUtil.Until(() => !stream.IsRunning());
            await acceptor.StopAsync();
        }

        [Fact]
        public async Task AServerHolderClosesAClientItsSessionCannotTakeAndServesTheNext()
        {
            int port = TestUtil.FreePort();
            var events = new Address(20);
            int n = 0;
            // The factory throws for the first connection only. So the first client should see the
            // server close it, and the second should be served by a TcpStream posting to events.
            var holder = await TcpServerHolder.Create(async (tcp, cert, ct) =>
            {
                if (++n == 1)
                    throw new System.Exception("no session");
                return await TcpStream.Create(tcp, events);
            }, port, "127.0.0.1");
            // The cast fixes which StartAsync overload the null argument binds to, so the holder
            // runs with no event address.
            await holder.StartAsync((Address)null);

            using var refused = new TcpClient();
            await refused.ConnectAsync("127.0.0.1", port);
            // A read returning 0 bytes means the server closed the refused connection. The timeout
            // stops a server that never closes from hanging the test.
            Assert.Equal(0, await refused.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(System.TimeSpan.FromSeconds(5)));

            using var served = new TcpClient();
            await served.ConnectAsync("127.0.0.1", port);
            await served.GetStream().WriteAsync(Encoding.UTF8.GetBytes("hi"));
            Assert.Equal("hi", Encoding.UTF8.GetString((await TestUtil.Receive<TcpStream.FromNet>(events)).data));
            await holder.StopAsync();
        }

        [Fact]
        public async Task DistributorSendsToEveryClient()
        {
            int port = TestUtil.FreePort();
            var distributor = await TcpDistributor.Create(port, "127.0.0.1");
            using var c1 = new TcpClient();
            using var c2 = new TcpClient();
            await c1.ConnectAsync("127.0.0.1", port);
            await c2.ConnectAsync("127.0.0.1", port);

            // Sent again until both accepted clients have had one.
            await TestUtil.Until(() =>
            {
                distributor.GetAddress().Send(new TcpDistributor.DistributeMessage { data = Encoding.UTF8.GetBytes("all") });
                // The pause gives the data time to arrive before Available is checked. Because the
                // message is sent again on every round, a client may receive "all" more than once;
                // only the first three bytes are read below.
                System.Threading.Thread.Sleep(100);
                return c1.Available > 0 && c2.Available > 0;
            });
            Assert.Equal("all", await ReadText(c1.GetStream(), 3));
            Assert.Equal("all", await ReadText(c2.GetStream(), 3));
            await distributor.StopAsync();
        }

        [Fact]
        public async Task APortInUseGivesNoDistributorAndNoLiveLogger()
        {
            // Port 0 lets the operating system pick a free port. This listener then holds it, so
            // the distributor and the live logger both find it in use.
            var taken = new TcpListener(IPAddress.Any, 0);
            taken.Start();
            int port = ((IPEndPoint)taken.LocalEndpoint).Port;
            try
            {
                // A failed bind shows up as a null distributor and an empty string from
                // RegisterLiveLoggerAsync, not as an exception.
                Assert.Null(await TcpDistributor.Create(port));
                Assert.Equal("", await ALogBroker.RegisterLiveLoggerAsync(port, "Busy"));
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion fails.
                taken.Stop();
            }
        }
    }
}
