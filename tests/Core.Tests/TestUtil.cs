/*
 * Helpers shared by the actor tests. Receive waits on an actor address for a message of one type,
 * and Answerer is a keyed actor that answers each Ping with its value plus one.
 */
using System;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Xunit;

namespace Core.Tests
{
    public static partial class TestUtil
    {
        /// <summary>
        /// Each WaitAsync may itself wait up to ms. Null results and messages of any other type are
        /// consumed and dropped. Once the deadline has passed, the TimeoutException names the type
        /// that never came.
        /// </summary>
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
                // A stop message ends the loop before the type check, so it is never answered.
                if (msg.IsStop())
                    break;
                if (msg is Ping p)
                    p.ReplyTo?.Send(new Ping { value = p.value + 1 });
            }
        }
    }
}
