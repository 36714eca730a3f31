using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    public static class TestUtil
    {
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static async Task Until(Func<bool> condition, int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                await Task.Delay(20);
            }
        }

        public static async Task<T> Receive<T>(Address address, int ms = 5000) where T : Message
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                var msg = await address.WaitAsync(ms);
                if (msg is T t)
                    return t;
            }
            throw new TimeoutException(typeof(T).Name + " not received");
        }
    }

    public class Ping : Message { public int value; }

    /// <summary>Answers each Ping to its ReplyTo with value + 1; started by key through UniqueActorStore.</summary>
    public class Answerer : ActorWithKeyStart
    {
        public string key;
        public Answerer() : base(20) { }

        public override Task<bool> StartAsync(string key, System.Threading.CancellationToken ct = default)
        {
            this.key = key;
            return base.StartAsync(key, ct);
        }

        protected override async Task Run()
        {
            while (KeepOn())
            {
                var msg = await WaitAsync();
                if (msg.IsStop())
                    break;
                if (msg is Ping p)
                    p.ReplyTo?.Send(new Ping { value = p.value + 1 });
            }
        }
    }
}
