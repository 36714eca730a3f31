/*
 * Exercises the actor library: a started actor answering Call, Call ending at its time limit or
 * token, a poisoned mailbox, the keyed actor store, an actor pool, load balancing, duplication, an
 * echo actor and the cross-message hub. Plain Address objects act as mailboxes that the test reads
 * with TestUtil.Receive, so replies and forwarded messages can be checked without further actors.
 * Answerer is expected to reply to a Ping with its value plus one: 41 gives 42, 7 gives 8 and 1
 * gives 2.
 */
using System.Linq;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Xunit;

namespace Core.Tests
{
    public class ActorTests
    {
        [Fact]
        public async Task ActorAnswersCallAndStops()
        {
            var actor = new Answerer();
            // The cast selects the StartAsync overload that takes an Address, passing null.
            Assert.True(await actor.StartAsync((Address)null));
            // Call waits up to 1000 ms for the typed reply: 41 goes in and 42 is expected back.
            var reply = await actor.GetAddress().Call<Ping, Ping>(new Ping { value = 41 }, 1000);
            Assert.Equal(42, reply.value);
            Assert.True(await actor.StopAsync());
            Assert.False(actor.IsRunning());
        }

        [Fact]
        public async Task CallEndsAtItsTimeLimitOrToken()
        {
            // No one reads this mailbox, so a Call to it can end only through its time limit or
            // its token.
            var silent = new Address(10);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Call gives null at its 500 ms limit. WaitAsync caps the wait at 5 seconds, and the
            // range of 400 to 3000 ms allows for timer slack.
            Assert.Null(await silent.Call<Ping, Ping>(new Ping(), 500).WaitAsync(System.TimeSpan.FromSeconds(5)));
            Assert.InRange(watch.ElapsedMilliseconds, 400, 3000);

            using var cts = new System.Threading.CancellationTokenSource(300);
            watch.Restart();
            // With -1 as the limit, the token, which cancels after 300 ms, ends the call, again
            // with null.
            Assert.Null(await silent.Call<Ping, Ping>(new Ping(), -1, cts.Token).WaitAsync(System.TimeSpan.FromSeconds(5)));
            Assert.InRange(watch.ElapsedMilliseconds, 200, 3000);
        }

        [Fact]
        public async Task AnEmptyPoisonedMailboxGivesStopAndDisposes()
        {
            var box = new Address(10);
            // After Poison, the empty mailbox must hand out a stop message on each wait, both with
            // no limit and with a 1000 ms limit.
            box.Poison();
            Assert.True((await box.WaitAsync(-1).WaitAsync(System.TimeSpan.FromSeconds(5))).IsStop());
            Assert.True((await box.WaitAsync(1000).WaitAsync(System.TimeSpan.FromSeconds(5))).IsStop());
            box.Dispose();
        }

        [Fact]
        public async Task UniqueActorStoreGivesOneStartedActorPerKeyAndStopsThemAll()
        {
            var store = UniqueActorStore<Answerer>.Instance;
            // Asking twice for key "a" gives the same address, and a new key starts a second
            // actor.
            var a1 = await store.GetAddressAsync("a");
            var a2 = await store.GetAddressAsync("a");
            var b = await store.GetAddressAsync("b");
            Assert.Same(a1, a2);
            Assert.NotSame(a1, b);
            Assert.True(store.IsRunning("a") && store.IsRunning("b"));
            // Each stored actor carries the key it was created under.
            Assert.Equal("b", (await store.GetActorAsync("b")).key);
            Assert.Equal(8, (await b.Call<Ping, Ping>(new Ping { value = 7 }, 1000)).value);

            var actorA = await store.GetActorAsync("a");
            // Stop returns before the actors are down, so the test polls for actor "a" to stop. A
            // later GetActorAsync for the same key then gives a new actor.
            store.Stop();
            await TestUtil.Until(() => !actorA.IsRunning());
            Assert.False(store.IsRunning("a"));
            Assert.NotSame(actorA, await store.GetActorAsync("a"));
        }

        [Fact]
        public async Task ActorPoolSendsToAllAndStopsAll()
        {
            var pool = new ActorPool();
            var actors = new[] { new Answerer(), new Answerer() };
            foreach (var a in actors)
                await pool.AddAsync(a);
            // The test polls until both actors report running before it sends anything to the
            // pool.
            await TestUtil.Until(() => actors.All(a => a.IsRunning()));

            var replyTo = new Address(10);
            // One Ping with a reply address reaches both actors, so two replies with value 2
            // arrive.
            await pool.SendToAll(new Ping { value = 1, ReplyTo = replyTo });
            Assert.Equal(2, (await TestUtil.Receive<Ping>(replyTo)).value);
            Assert.Equal(2, (await TestUtil.Receive<Ping>(replyTo)).value);

            await pool.StopAll();
            await TestUtil.Until(() => actors.All(a => !a.IsRunning()));
            // StopAll stops the member actors, and the pool itself is stopped separately
            // afterwards.
            await pool.StopAsync();
        }

        [Fact]
        public async Task LoadBalanceSpreadsOverTargets()
        {
            var t1 = new Address(10);
            var t2 = new Address(10);
            // Four sends are spread over two targets, and each target must receive two of them.
            var lb = await LoadBalance.Create(t1, t2);
            for (int i = 0; i < 4; i++)
                lb.GetAddress().Send(new Ping { value = i });
            await TestUtil.Receive<Ping>(t1);
            await TestUtil.Receive<Ping>(t1);
            await TestUtil.Receive<Ping>(t2);
            await TestUtil.Receive<Ping>(t2);
            await lb.StopAsync();
        }

        [Fact]
        public async Task DuplicateSendsToEveryAddress()
        {
            var t1 = new Address(10);
            var t2 = new Address(10);
            // Created with t1 and given t2 afterwards; a single send then reaches both with the
            // same value.
            var dup = await Duplicate.Create(t1);
            dup.AddAddress(t2);
            dup.GetAddress().Send(new Ping { value = 5 });
            Assert.Equal(5, (await TestUtil.Receive<Ping>(t1)).value);
            Assert.Equal(5, (await TestUtil.Receive<Ping>(t2)).value);
            await dup.StopAsync();
        }

        [Fact]
        public async Task EchoActorSendsBackToSender()
        {
            var me = new Address(10);
            var echo = await EchoActor.Create();
            var msg = new EchoActor.EchoBaseMessage { sender = me };
            echo.GetAddress().Send(msg);
            // Assert.Same shows that the echo sends back the very message object it received.
            Assert.Same(msg, await TestUtil.Receive<EchoActor.EchoBaseMessage>(me));
            await echo.StopAsync();
        }

        [Fact]
        public async Task XMessageHubConnectsClientToListeningServer()
        {
            var hub = XMessageHub.Instance;
            await hub.StartAsync();
            var acceptor = new Address(10);
            var client = new Address(10);
            var server = new Address(10);
            hub.GetAddress().Send(new XMessageHub.ListenRequest { acceptor = acceptor, connectStr = "svc" });
            // No acceptor listens on "nobody", so the hub answers the client with ok false.
            hub.GetAddress().Send(new XMessageHub.ConnectRequest { client = client, connectStr = "nobody" });
            Assert.False((await TestUtil.Receive<XMessageHub.ConnectResponse>(client)).ok);

            hub.GetAddress().Send(new XMessageHub.ConnectRequest { client = client, connectStr = "svc" });
            // For "svc", the hub asks the acceptor to accept, naming the client and a connection
            // id. When the server's ServerAccept with that id comes back, the hub answers the
            // client with ok true and the server's address.
            var please = await TestUtil.Receive<XMessageHub.PleaseAccept>(acceptor);
            Assert.Same(client, please.client);
            please.messageHub.Send(new XMessageHub.ServerAccept { server = server, connectionId = please.connectionId });
            var resp = await TestUtil.Receive<XMessageHub.ConnectResponse>(client);
            Assert.True(resp.ok);
            Assert.Same(server, resp.server);
        }
    }
}
