/*
 * Tests the deduplicating blob store end to end. Each Theory runs once with the Lite store in a
 * temp folder and once with a Mongo store on a MongoDB server of its own. The store is served over
 * WebSocket or TCP and reached through DeDupStoreClient and DeDupHelpers. Blobs are stored, read
 * back, bound to extra keys, deleted and dumped level by level, checking deduplication, chunk
 * sizes and the deferred removal of chunks. The remaining Facts call MongoChunkStore and
 * LiteChunkStore directly for connection strings, top-key listings, legacy chunks, a failed delete
 * and size lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BlobTransfer.DeDupStore;
using Core.Tests;
using Garrato.CsUtils.Drapi;
using Microsoft.AspNetCore.Builder;
using Ralneren.DeDupStore;
using Xunit;

namespace DeDupStore.Tests
{
    public class DeDupStoreTests
    {
        /// <summary>
        /// Each Theory fed by this data runs twice, once per store kind. MakeStore treats any kind
        /// other than "lite" as Mongo.
        /// </summary>
        public static TheoryData<string> Stores => new() { "lite", "mongo" };

        /// <summary>A Lite store in a temp folder, or a Mongo store on a MongoDB stand-in of its own.</summary>
        public static (Config.StoreBase store, MongoServer.MongoStandIn? mongo) MakeStore(string kind)
        {
            // The Mongo server is returned so the caller can dispose it. The Lite case returns
            // null, which await using accepts without doing anything.
            if (kind == "lite")
                return (new Config.LiteChunkStore { location = DeDupHelpers.TempDir() }, null);
            var mongo = MongoServer.MongoStandIn.Start();
            return (new Config.MongoChunkStore { connectionString = $"mongodb://127.0.0.1:{mongo.Port}", db = "dedup" }, mongo);
        }

        /// <summary>The store bound at /ws/dedupstore the way the blob service program binds it.</summary>
        public static async Task<(WebApplication app, string url)> StartStoreServer(Config.StoreBase store)
        {
            int port = TestUtil.FreePort();
            // The same implementation config goes to the server registration and to the background
            // process, so both act on one store definition.
            var implConfig = new ImplConfig { targetPath = "/ws/dedupstore", ddConfig = new Config { store = store } };
            var serverConfig = new ServerConfig();
            serverConfig.Add(StoreSkeleton_V0.GetStaticInfo(), DedupStoreImpl_V0.Factory, "/ws/dedupstore", implConfig);
            // Deleted blobs lose their chunks only through this background process, which
            // BindsLooksUpAndDropsKeys waits on.
            DedupStoreImpl_V0.StartBackgroundProcess(implConfig);
            return (await WsHost.Start(port, serverConfig), $"ws://127.0.0.1:{port}/ws/dedupstore");
        }

        [Theory]
        [MemberData(nameof(Stores))]
        public async Task StoresBlobReadsItBackAndStoresItOnlyOnce(string kind)
        {
            var (store, mongo) = MakeStore(kind);
            await using var _ = mongo;
            var (app, url) = await StartStoreServer(store);
            var client = await DeDupStoreClient.CreateAsync(url);
            // Big enough that the blob key reaches level 2 or above, as asserted below.
            var blob = DeDupHelpers.RandomBlob(5_000_000, 1);

            var report = await DeDupHelpers.Store(client, blob, "first");
            Assert.Equal(StoreReport.Status.Ok, report.status);
            // blobHash is the Base64 SHA-256 of the whole blob, so it does not depend on how the
            // blob was chunked.
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(blob)), report.blobHash);
            Assert.True(report.blobKey.level >= 2);
            Assert.True(report.storeStatistic.noofNewChunks > 0);

            Assert.Equal(blob, await DeDupHelpers.Fetch(client, report.externalKey));
            // For Mongo, the chunks must appear in the BlobTransferChunks collection of the dedup
            // database. For Lite the check is skipped.
            Assert.True(mongo == null || mongo.Documents("dedup", "BlobTransferChunks").Count > 0);
            var info = await client.GetBlobBasicInfo(report.externalKey, true);
            Assert.Equal(blob.Length, info.length);
            Assert.Equal("first", info.userProperty);
            Assert.Equal(report.blobHash, (await client.GetBlobDeepInfo(report.externalKey)).blobHash);

            // Above level 0 a chunk holds whole 44 character hashes.
            var levels = await client.Dump(report.blobKey);
            // Values are chunk sizes in bytes. A Base64 SHA-256 is 44 characters long, so an
            // 88-byte chunk above level 0 holds two child hashes.
            Assert.All(levels.Where(l => l.Key > 0).SelectMany(l => l.Value), chunk => Assert.Equal(0, chunk.Value % 44));
            // Level 0 holds the data chunks themselves, so their sizes add up to the blob length.
            Assert.Equal(blob.Length, levels[0].Sum(chunk => (long)chunk.Value));
            // Dump as the first call on a store that has not connected yet.
            await using var fresh = new BlobTransfer.DeDupStore.DeDupStore(new Config { store = store }, null);
            // This second DeDupStore is built on the same store settings, so it sees the blob
            // stored through the server.
            Assert.Equal(blob.Length, (await fresh.Dump(report.blobKey))[0].Sum(chunk => (long)chunk.Value));

            // Storing identical bytes adds no chunks and yields the same top hash, but each store
            // call gets a new external key.
            var again = await DeDupHelpers.Store(client, blob);
            Assert.Equal(0, again.storeStatistic.noofNewChunks);
            Assert.Equal(report.blobKey.hash, again.blobKey.hash);
            Assert.NotEqual(report.externalKey, again.externalKey);

            // A run of zeros is cut at the largest chunk size.
            var zeros = new byte[1_200_000];
            var zeroReport = await DeDupHelpers.Store(client, zeros);
            // At 1,200,000 bytes, a cut at 32,736 gives at least 37 level 0 chunks, and each of
            // them must stay within that size.
            Assert.All((await client.Dump(zeroReport.blobKey))[0], chunk => Assert.InRange(chunk.Value, 1, 32_736));
            Assert.Equal(zeros, await DeDupHelpers.Fetch(client, zeroReport.externalKey));
            await client.DisposeAsync();
            await app.StopAsync();
        }

        [Theory]
        [MemberData(nameof(Stores))]
        public async Task BindsLooksUpAndDropsKeys(string kind)
        {
            var (store, mongo) = MakeStore(kind);
            await using var _ = mongo;
            var (app, url) = await StartStoreServer(store);
            var client = await DeDupStoreClient.CreateAsync(url);
            var blob = DeDupHelpers.RandomBlob(300_000, 2);
            var report = await DeDupHelpers.Store(client, blob);

            var boundKey = Guid.NewGuid();
            // Attaches a new external key to the blob key already stored. The length and user
            // property given here are what GetBlobBasicInfo reports for that key.
            Assert.True(await client.BindExternalKey(boundKey, report.blobKey, blob.Length, "bound"));
            var info = await client.GetBlobBasicInfo(boundKey, false);
            Assert.Equal(report.blobKey.hash, info.blobKey.hash);
            Assert.Equal("bound", info.userProperty);

            // A key never stored comes back as an empty record.
            var missing = await client.GetBlobBasicInfo(Guid.NewGuid(), false);
            Assert.Equal(Guid.Empty, missing.externalKey);
            Assert.Equal("", missing.blobKey.hash);

            // A chunk from the legacy upload path survives a later store and the delete of that blob.
            var legacy = DeDupHelpers.RandomBlob(1000, 5);
            // The legacy upload returns one hash per chunk passed, here one. legacyBlob then
            // stores the same bytes, and the last assertion checks the chunk survives deleting
            // that blob.
            var legacyHash = (await client.PutChunk_Update_From_Grpc_Version(new() { legacy }))[0];
            var legacyBlob = await DeDupHelpers.Store(client, legacy);
            Assert.True(await client.DeleteBlob(legacyBlob.externalKey, 0));

            // Marked deleted, the key's chunks go once the background process has dereferenced them.
            var level0 = await client.GetLevel0List(report.blobKey);
            // Both keys to the blob go, the bound one and the stored one, before its chunks are
            // expected to disappear.
            await client.UnBindExternalKey(boundKey);
            Assert.True(await client.DeleteBlob(report.externalKey, 0));
            // The condition blocks on ChunkExist. Up to 20 seconds is allowed because the chunks
            // are removed by the background process, not by DeleteBlob itself.
            await TestUtil.Until(() => !client.ChunkExist(level0[0]).GetAwaiter().GetResult(), 20000);
            Assert.False(await client.ChunkExist(report.blobKey.hash));
            Assert.True(await client.ChunkExist(legacyHash));
            await client.DisposeAsync();
            await app.StopAsync();
        }

        [Theory]
        [MemberData(nameof(Stores))]
        public async Task PoolHandsOutAndTakesBackClients(string kind)
        {
            var (store, mongo) = MakeStore(kind);
            await using var _ = mongo;
            var (app, url) = await StartStoreServer(store);
            using var configuringUser = new System.Threading.CancellationTokenSource();
            // The pool is created with a token provider and the configuring user's cancellation
            // token. Cancelling that token later must not disconnect clients already handed out.
            var pool = await DeDupStoreClientPool.Create(url, _ => Task.FromResult("token"), configuringUser.Token);
            var client = await pool.GetAsync(default);
            Assert.True(await client.IsConnectedAsync());
            await pool.PutAsync(client);
            // A client put back is handed out again, so Assert.Same checks reuse rather than a new
            // connection.
            Assert.Same(client, await pool.GetAsync(default));

            // Another user's cancel leaves the pooled client connected.
            configuringUser.Cancel();
            await Task.Delay(500);
            Assert.True(await client.IsConnectedAsync());

            // A call after disconnect fails at once, not at the reply timeout.
            await client.DisConnectAsync();
            // With a 3000 ms reply timeout, the 1000 ms bound below tells an immediate failure
            // apart from one that waited out the timeout.
            client.SetReplyTimeout(3000);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            await Assert.ThrowsAsync<DrapiComException>(() => client.ChunkExist("x"));
            Assert.True(watch.ElapsedMilliseconds < 1000, watch.ElapsedMilliseconds + " ms");
            await client.DisposeAsync();
            await app.StopAsync();
        }

        [Theory]
        [MemberData(nameof(Stores))]
        public async Task TcpServiceServesOverTcp(string kind)
        {
            int port = TestUtil.FreePort();
            var (store, mongo) = MakeStore(kind);
            await using var _ = mongo;
            // TcpService serves the store over plain TCP without WsHost. The assertion that
            // follows requires it to start.
            var service = await TcpService.Create(new Config { store = store }, port);
            Assert.NotNull(service);
            await using var client = await DeDupStoreClient.CreateAsync($"tcp://127.0.0.1:{port}");
            var blob = DeDupHelpers.RandomBlob(100_000, 3);
            var report = await DeDupHelpers.Store(client, blob);
            Assert.Equal(blob, await DeDupHelpers.Fetch(client, report.externalKey));

            Assert.True(service.IsRunning());
            await service.StopAsync();
            // Once the service has stopped, nothing listens on the port, and CreateAsync returns
            // null instead of throwing.
            Assert.Null(await DeDupStoreClient.CreateAsync($"tcp://127.0.0.1:{port}"));
        }

        [Fact]
        public async Task MongoStoreConnectsWithAShortConnectionString()
        {
            // "0" reaches this machine on the default port, 11 characters in all.
            await using var mongo = MongoServer.MongoStandIn.Start(27017);
            var store = await BlobTransfer.ChunkStore.MongoChunkStore.Create("mongodb://0", "dedup", default);
            Assert.True(store != null && store.Ready());
        }

        [Fact]
        public async Task MongoStoreListsLiveKeysAsValidAndMarkedOnesAsInvalid()
        {
            await using var mongo = MongoServer.MongoStandIn.Start();
            var store = await BlobTransfer.ChunkStore.MongoChunkStore.Create($"mongodb://127.0.0.1:{mongo.Port}", "dedup", default);
            // Only the top hash of the stored blob is used. The two keys bound to it differ only
            // in that one is then marked deleted.
            var (_, _, hash) = await store.StoreBlobAsync(new byte[] { 1, 2, 3 });
            byte[] live = Guid.NewGuid().ToByteArray(), gone = Guid.NewGuid().ToByteArray();
            Assert.True(await store.BindExternalKey(live, hash, 0, 3, ""));
            Assert.True(await store.BindExternalKey(gone, hash, 0, 3, ""));
            Assert.True(await store.MarkExternalKeyDeleted(gone, 1));
            var valid = await store.GetTopKeys(BlobTransfer.ChunkStore.ChunkStore.TopKeyCategory.VALID);
            var invalid = await store.GetTopKeys(BlobTransfer.ChunkStore.ChunkStore.TopKeyCategory.ALL_INVALID);
            // The live key is listed only as VALID and the marked key only as ALL_INVALID.
            Assert.True(valid.ContainsKey(live) && !valid.ContainsKey(gone));
            Assert.True(invalid.ContainsKey(gone) && !invalid.ContainsKey(live));
        }

        [Fact]
        public async Task LiteStoreKeepsLegacyChunksAndReportsAFailedDelete()
        {
            var dir = DeDupHelpers.TempDir();
            var store = new BlobTransfer.ChunkStore.LiteChunkStore(dir, default);
            var (_, _, neighbour) = await store.StoreBlobAsync(new byte[] { 7, 7, 7 });
            byte[] legacy = { 1, 2, 3 }, other = { 4, 5, 6 };
            string Hash(byte[] b) => BlobTransfer.ChunkStore.ChunkStore.ComputeHashStr(b);
            // The legacy path returns one hash per input, in input order and with duplicates kept,
            // so passing legacy twice yields its hash twice.
            Assert.Equal(new[] { Hash(legacy), Hash(other), Hash(legacy) }, await store.PutChunk_Update_From_Grpc_Version(new() { legacy, other, legacy }));

            // A neighbour in the same container dropping to 0 leaves the legacy chunks' bytes.
            await store.ChangeRefCount(new HashSet<string> { neighbour }, true);
            Assert.Equal(legacy, await store.FetchBlobAsync(Hash(legacy)));

            var key = Guid.NewGuid().ToByteArray();
            Assert.True(await store.BindExternalKey(key, Hash(legacy), 0, 3, ""));
            // A second SQLite connection opens the store's database file and takes the write lock
            // with BEGIN IMMEDIATE. The store's own write is then blocked, and
            // MarkExternalKeyDeleted reports false instead of throwing.
            using var locker = new SQLite.SQLiteConnection(Path.Combine(dir, "ChunkStore.db"));
            locker.Execute("BEGIN IMMEDIATE");
            Assert.False(await store.MarkExternalKeyDeleted(key));
            // Rolling back releases the write lock, and using closes the connection when the test
            // ends.
            locker.Execute("ROLLBACK");
        }

        [Fact]
        public async Task LiteStoreListsAllChunksAndSizesMissingAsMinusOne()
        {
            var store = new BlobTransfer.ChunkStore.LiteChunkStore(DeDupHelpers.TempDir(), default);
            var (ok, _, hash) = await store.StoreBlobAsync(new byte[] { 1, 2, 3 });
            Assert.True(ok);
            Assert.Contains(hash, (await store.ListChunks(-1, 0)).Keys);
            Assert.Equal(3, await store.FetchBlobSize(new[] { hash }));
            // A known hash gives its size, here 3. Adding one hash that was never stored turns the
            // whole answer into -1.
            Assert.Equal(-1, await store.FetchBlobSize(new[] { hash, BlobTransfer.ChunkStore.ChunkStore.ComputeHashStr(new byte[] { 9 }) }));
        }
    }
}
