/*
 * Tests the blob sync service between two in-process nodes, A and B, each hosting a de-dup store
 * and the Sync and Remote interfaces on one web socket host. A node is started with its peer's
 * Sync URL as its remote connection. B starts first against a port nothing listens on, so only A's
 * outbound link is live, and a sync client on A moves blobs between A's store and B's. The tests
 * cover syncs in both directions with metadata kept, asynchronous syncs with per-call reports,
 * cancelling and time limits, deletes, connection checks and unknown keys.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BlobTransfer;
using BlobTransfer.DeDupStore;
using Core.Tests;
using Garrato.CsUtils.Drapi;
using Microsoft.AspNetCore.Builder;
using Ralneren.BlobTransfer;
using Xunit;

namespace BlobTransfer.Tests
{
    /// <summary>A node bound as the blob service program binds it: its de-dup store and the Sync and Remote interfaces.</summary>
    public class Node : IAsyncDisposable
    {
        /// <summary>
        /// Set by Start once the host is running and stopped by DisposeAsync.
        /// </summary>
        public WebApplication app;
        /// <summary>
        /// Picked when the node object is built, before the host binds it; DeDupUrl and SyncUrl are
        /// derived from it.
        /// </summary>
        public int port = TestUtil.FreePort();
        public string DeDupUrl => $"ws://127.0.0.1:{port}/ws/dedupstore";
        public string SyncUrl => $"ws://127.0.0.1:{port}/ws/blobtransfer";

        public static async Task<Node> Start(string remoteUrl)
        {
            var node = new Node();
            var serverConfig = new ServerConfig();
            // The store keeps its chunks in a fresh temporary folder, so each node starts empty.
            var store = new ImplConfig { targetPath = "/ws/dedupstore", ddConfig = new Config { store = new Config.LiteChunkStore { location = DeDupHelpers.TempDir() } } };
            // The store is registered and its background process started before the Sync interface
            // is configured, because Sync reaches this same store through ddConnection.
            serverConfig.Add(Ralneren.DeDupStore.StoreSkeleton_V0.GetStaticInfo(), DedupStoreImpl_V0.Factory, "/ws/dedupstore", store);
            DedupStoreImpl_V0.StartBackgroundProcess(store);
            // At most three fetchers and three senders per node. The remote token is the fixed
            // string "token", which the tests' sync clients send as well.
            var sync = new SyncServerConfig
            {
                targetPath = "/ws/blobtransfer",
                ddConnection = node.DeDupUrl,
                remoteConnection = remoteUrl,
                remoteTokenFunc = _ => Task.FromResult("token"),
                maxNumFetchers = 3,
                maxNumSenders = 3,
            };
            // Sync and Remote share the /ws/blobtransfer path, so a peer whose remote connection
            // is this node's SyncUrl reaches Remote there, and Remote uses the same local store
            // URL.
            serverConfig.Add(SyncSkeleton_V0.GetStaticInfo(), SyncImpl_V0.Factory, "/ws/blobtransfer", sync);
            serverConfig.Add(RemoteSkeleton_V0.GetStaticInfo(), RemoteImpl_V0.Factory, "/ws/blobtransfer", new RemoteConfig { ddConnection = sync.ddConnection });
            node.app = await WsHost.Start(node.port, serverConfig);
            return node;
        }

        /// <summary>
        /// Each call opens a new store client with an empty token, and the caller must dispose it.
        /// </summary>
        public Task<DeDupStoreClient> Store() => DeDupStoreClient.CreateAsync(DeDupUrl, _ => Task.FromResult(""), default);

        public async ValueTask DisposeAsync() => await app.StopAsync();
    }

    public class SyncTests
    {
        static Task<SyncClient> Client(Node node) => SyncClient.CreateAsync(node.SyncUrl, _ => Task.FromResult("token"));

        /// <summary>
        /// B must start first because A needs B's Sync URL; B itself points at a port nothing
        /// listens on.
        /// </summary>
        static async Task<(Node a, Node b)> TwoNodes()
        {
            var b = await Node.Start($"ws://127.0.0.1:{TestUtil.FreePort()}/ws/blobtransfer");
            return (await Node.Start(b.SyncUrl), b);
        }

        [Fact]
        public async Task BlobSyncsUpAndDown()
        {
            await using var b = await Node.Start($"ws://127.0.0.1:{TestUtil.FreePort()}/ws/blobtransfer");
            await using var a = await Node.Start(b.SyncUrl);
            var storeA = await a.Store();
            var storeB = await b.Store();
            var sync = await SyncClient.CreateAsync(a.SyncUrl, _ => Task.FromResult("token"));

            // A 3,000,000-byte blob from seed 11 is stored with user property "up". The checks on
            // B compare the hash, length and user property as well as the bytes.
            var blob = DeDupHelpers.RandomBlob(3_000_000, 11);
            var up = await DeDupHelpers.Store(storeA, blob, "up");
            var report = await sync.Sync(up.externalKey, 60000);
            Assert.True(report.status == Sync_V0.SyncReport.Status.Completed, report.status + " " + report.errorMsg);
            Assert.Equal(blob, await DeDupHelpers.Fetch(storeB, up.externalKey));
            var infoB = await storeB.GetBlobDeepInfo(up.externalKey);
            Assert.Equal(up.blobHash, infoB.blobHash);
            Assert.Equal(blob.Length, infoB.basicInfo.length);
            Assert.Equal("up", infoB.basicInfo.userProperty);

            // A blob stored only in B is synced through the same client on A and arrives in A. The
            // expected bytes are rebuilt by calling RandomBlob again with the same size and seed,
            // 1,000,000 and 12.
            var down = await DeDupHelpers.Store(storeB, DeDupHelpers.RandomBlob(1_000_000, 12), "down");
            report = await sync.Sync(down.externalKey, 60000);
            Assert.True(report.status == Sync_V0.SyncReport.Status.Completed, report.status + " " + report.errorMsg);
            Assert.Equal(DeDupHelpers.RandomBlob(1_000_000, 12), await DeDupHelpers.Fetch(storeA, down.externalKey));

            await sync.DisposeAsync();
            await storeA.DisposeAsync();
            await storeB.DisposeAsync();
        }

        [Fact]
        public async Task SyncAsyncReportsProgressAndCompletion()
        {
            var (a, b) = await TwoNodes();
            await using var nodeA = a;
            await using var nodeB = b;
            var storeA = await a.Store();
            var blob = DeDupHelpers.RandomBlob(2_000_000, 21);
            var stored = await DeDupHelpers.Store(storeA, blob);
            var sync = await Client(a);

            // Two syncs at once on one client: each callback gets its own final report.
            var other = await DeDupHelpers.Store(storeA, DeDupHelpers.RandomBlob(1_000_000, 22));
            var reports = new ConcurrentQueue<Sync_V0.SyncReport>();
            var otherReports = new ConcurrentQueue<Sync_V0.SyncReport>();
            // Each call's callback feeds its own queue, and SyncAsync returns the context that the
            // reports of that call carry.
            var context = await sync.SyncAsync(stored.externalKey, reports.Enqueue);
            var otherContext = await sync.SyncAsync(other.externalKey, otherReports.Enqueue);
            await TestUtil.Until(() => reports.Any(r => r.status == Sync_V0.SyncReport.Status.Completed), 30000);
            await TestUtil.Until(() => otherReports.Any(r => r.status == Sync_V0.SyncReport.Status.Completed), 30000);
            // Every report of the second sync carries its own context, so reports of the two calls
            // are not mixed.
            Assert.All(otherReports, r => Assert.Equal(otherContext, r.asyncContext));
            var final = reports.First(r => r.status == Sync_V0.SyncReport.Status.Completed);
            Assert.Equal(context, final.asyncContext);
            // bytesMadeGood in the final report must equal the blob's 2,000,000 bytes.
            Assert.Equal(blob.Length, final.bytesMadeGood);
            // The queue must also hold an InProgress report and a report with bytes sent out, so
            // progress is reported before the end.
            Assert.Contains(reports, r => r.status == Sync_V0.SyncReport.Status.InProgress);
            Assert.Contains(reports, r => r.bytesTransmittedOut > 0);

            // Finished syncs leave no entry behind: more than 20 in a row are taken.
            for (int i = 0; i < 21; i++)
            {
                // Each round waits for the first report that is not InProgress, and TrySetResult
                // ignores any later one. The same blob is synced 21 times, one after another, and
                // each round must complete within 30 seconds.
                var done = new TaskCompletionSource<Sync_V0.SyncReport>();
                await sync.SyncAsync(stored.externalKey, r => { if (r.status != Sync_V0.SyncReport.Status.InProgress) done.TrySetResult(r); });
                Assert.Equal(Sync_V0.SyncReport.Status.Completed, (await done.Task.WaitAsync(TimeSpan.FromSeconds(30))).status);
            }
            await sync.DisposeAsync();
            await storeA.DisposeAsync();
        }

        [Fact]
        public async Task CancelSyncStopsOneRunningSyncAndSyncTimesOut()
        {
            var (a, b) = await TwoNodes();
            await using var nodeA = a;
            await using var nodeB = b;
            var storeA = await a.Store();
            var storeB = await b.Store();
            var stored = await DeDupHelpers.Store(storeA, DeDupHelpers.RandomBlob(10_000_000, 31));
            // The 30,000,000-byte sync starts first and the 10,000,000-byte one second. The larger
            // one is still running when the smaller one is cancelled 1.5 seconds later.
            var other = await DeDupHelpers.Store(storeA, DeDupHelpers.RandomBlob(30_000_000, 32));
            var sync = await Client(a);

            // A sync whose order waits behind the other's is cancelled; the other runs on.
            var reports = new ConcurrentQueue<Sync_V0.SyncReport>();
            var otherReports = new ConcurrentQueue<Sync_V0.SyncReport>();
            await sync.SyncAsync(other.externalKey, otherReports.Enqueue);
            var context = await sync.SyncAsync(stored.externalKey, reports.Enqueue);
            await Task.Delay(1500);
            await sync.CancelSync(context);
            // Waits up to 60 seconds for the larger sync's first report that is not InProgress;
            // the next line requires a Completed report.
            await TestUtil.Until(() => otherReports.Any(r => r.status != Sync_V0.SyncReport.Status.InProgress), 60000);
            Assert.True(otherReports.Any(r => r.status == Sync_V0.SyncReport.Status.Completed), string.Join("; ", otherReports.Select(r => r.status + " " + r.errorMsg)));
            Assert.DoesNotContain(reports, r => r.status == Sync_V0.SyncReport.Status.Completed);
            // An empty hash in B's basic info means B holds no blob under that key, so the
            // cancelled sync left nothing there.
            Assert.Equal("", (await storeB.GetBlobBasicInfo(stored.externalKey, false)).blobKey.hash);

            // The time limit is checked on a blob that nothing has sent yet, too large to cross
            // in 200 ms.
            var fresh = await DeDupHelpers.Store(storeA, DeDupHelpers.RandomBlob(20_000_000, 33));
            // The 20,000,000-byte blob gets a 200 ms limit, and the call must return TimedOut
            // instead of another failure.
            var late = await sync.Sync(fresh.externalKey, 200);
            Assert.True(late.status == Sync_V0.SyncReport.Status.TimedOut, late.status + " " + late.errorMsg);
            await sync.DisposeAsync();
            await storeA.DisposeAsync();
            await storeB.DisposeAsync();
        }

        [Fact]
        public async Task DeletesChecksConnectionsAndReportsMissingKeys()
        {
            var (a, b) = await TwoNodes();
            await using var nodeA = a;
            var storeA = await a.Store();
            var storeB = await b.Store();
            var sync = await Client(a);
            // Both checks pass while B is running, so the false result at the end comes from
            // stopping B.
            Assert.True(await sync.CheckDeDupConnection());
            Assert.True(await sync.CheckRemoteConnection());

            var stored = await DeDupHelpers.Store(storeA, DeDupHelpers.RandomBlob(200_000, 41));
            Assert.Equal(Sync_V0.SyncReport.Status.Completed, (await sync.Sync(stored.externalKey, 30000)).status);
            // Both deletes go through the sync client on A: DeleteLocalBlob clears A's entry and
            // DeleteRemoteBlob clears B's, and each is confirmed by an empty hash.
            Assert.True(await sync.DeleteLocalBlob(stored.externalKey, 0));
            Assert.Equal("", (await storeA.GetBlobBasicInfo(stored.externalKey, false)).blobKey.hash);
            Assert.True(await sync.DeleteRemoteBlob(stored.externalKey, 0));
            Assert.Equal("", (await storeB.GetBlobBasicInfo(stored.externalKey, false)).blobKey.hash);

            // A fresh Guid names no stored blob. The status must be negative but not TimedOut, so
            // a missing key is reported as its own failure.
            var missing = await sync.Sync(Guid.NewGuid(), 30000);
            Assert.True(missing.status < 0 && missing.status != Sync_V0.SyncReport.Status.TimedOut, missing.status + " " + missing.errorMsg);

            await storeB.DisposeAsync();
            // B is disposed by hand, not through await using, so the remote connection check can
            // be seen to fail once B has stopped.
            await b.DisposeAsync();
            Assert.False(await sync.CheckRemoteConnection());
            await sync.DisposeAsync();
            await storeA.DisposeAsync();
        }
    }
}
