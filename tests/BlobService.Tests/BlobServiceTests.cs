/*
 * Runs the blob service program's host in-process twice and checks it end to end: an unknown
 * command-line option gives exit code 1, and two instances sharing one link client sync a blob
 * from A's store to B's. StartInstance builds each host from the program's own host builder. It
 * sets the listen URL through the environment, the link client URL through in-memory
 * configuration, and the store folder and blob transfer path through options. The sync test first
 * expects blob transfer on A to be refused. It then starts a link client aimed at instance B and
 * polls until a sync client and its remote connection come up.
 */
using BlobTransfer;
using BlobTransfer.DeDupStore;
using Core.Tests;
using LanvoTec.BlobService.Client;
using LinkClient;
using BlobServiceProgram = LanvoTec.BlobService.Client.Program;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Ralneren.BlobTransfer;
using Xunit;

namespace BlobService.Tests
{
    public class BlobServiceTests
    {
        /// <summary>
        /// Blob transfer path given to instance B; instance A keeps /ws/blobtransfer, which the
        /// test's sync client connects to.
        /// </summary>
        const string RemotePath = "/ws/dp-blobtransferws-public-api/BlobTransferDrapi";

        /// <summary>The program's own host, on its own port, store folder and blob transfer path.</summary>
        static async Task<IHost> StartInstance(int port, string linkClientUrl, string blobTransferUrl)
        {
            // The URL comes from the environment, as a user gives it.
            Environment.SetEnvironmentVariable("Urls", $"http://127.0.0.1:{port}");
            // Urls is set process-wide before the builder is created, so each instance gets its
            // own port only because every StartInstance call is awaited before the next one
            // begins.
            var host = BlobServiceProgram.CreateHostBuilder()
                .ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["LinkClientUrl"] = linkClientUrl,
                }))
                .ConfigureServices(services =>
                {
                    services.Configure<ApplicationOptions>(options =>
                    {
                        options.BlobTransferUrl = blobTransferUrl;
                        // Each host gets a fresh temporary folder for its de-dup store database,
                        // so A and B hold separate stores and a blob found in B must have been
                        // synced there.
                        options.DeDupStoreDatabase = DeDupHelpers.TempDir();
                    });
                    // Pooled Drapi connections stay open; stopping need not wait for them.
                    services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(1));
                })
                .Build();
            // Awaiting StartAsync means the host is listening before the test opens sockets to it.
            await host.StartAsync();
            return host;
        }

        [Fact]
        public async Task BadOptionExitsWithOne()
        {
            // Main is called directly with its arguments, as a process start would call it.
            Assert.Equal(1, await BlobServiceProgram.Main(new[] { "--no-such-option" }));
        }

        [Fact]
        public async Task TwoInstancesSyncABlobOnceTheLinkClientAnswers()
        {
            // Three ports: one for each instance and one for the link client, which starts only
            // after the first checks.
            int portA = TestUtil.FreePort(), portB = TestUtil.FreePort(), portLink = TestUtil.FreePort();
            var linkUrl = $"http://127.0.0.1:{portLink}";
            using var a = await StartInstance(portA, linkUrl, "/ws/blobtransfer");
            using var b = await StartInstance(portB, linkUrl, RemotePath);

            // Without the link client the store is served and blob transfer waits.
            var storeA = await DeDupStoreClient.CreateAsync($"ws://127.0.0.1:{portA}/ws/dedupstore", _ => Task.FromResult(""), default);
            Assert.NotNull(storeA);
            // With no link client running yet, the store on A already answers, but creating a sync
            // client on A is expected to give null.
            Assert.Null(await SyncClient.CreateAsync($"ws://127.0.0.1:{portA}/ws/blobtransfer", _ => Task.FromResult("")));

            // The link client listens on the URL both instances were given and has instance B as
            // its server.
            var (link, _) = await LinkClientServer.StartAsync(new[] { "--urls", linkUrl, "--LinkClient:ServerUrl", $"http://127.0.0.1:{portB}" });
            SyncClient? sync = null;
            // Sync client creation is polled for up to 30 seconds until A accepts it; the
            // assignment inside the lambda keeps the first non-null client for the steps below.
            await TestUtil.Until(() => (sync = SyncClient.CreateAsync($"ws://127.0.0.1:{portA}/ws/blobtransfer", _ => Task.FromResult("")).GetAwaiter().GetResult()) != null, 30000);
            await TestUtil.Until(() => sync!.CheckRemoteConnection().GetAwaiter().GetResult(), 30000);

            // A 2,000,000-byte blob from seed 51 is stored in A and synced by its external key
            // with a 60-second limit.
            var blob = DeDupHelpers.RandomBlob(2_000_000, 51);
            var stored = await DeDupHelpers.Store(storeA!, blob);
            var report = await sync!.Sync(stored.externalKey, 60000);
            Assert.True(report.status == Sync_V0.SyncReport.Status.Completed, report.status + " " + report.errorMsg);
            var storeB = await DeDupStoreClient.CreateAsync($"ws://127.0.0.1:{portB}/ws/dedupstore", _ => Task.FromResult(""), default);
            // Fetching the same key from B and comparing the bytes shows that the blob crossed
            // intact.
            Assert.Equal(blob, await DeDupHelpers.Fetch(storeB!, stored.externalKey));
            // By now the program must have written at least one log file under the working
            // folder's logs directory.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "logs"), "LanvoTec-BlobStore-Client-*.log"));

            await sync.DisposeAsync();
            await storeA!.DisposeAsync();
            await storeB!.DisposeAsync();
            // Hosts are stopped only after every client is disposed; the one-second shutdown
            // timeout keeps these stops short.
            await a.StopAsync();
            await b.StopAsync();
            await link.StopAsync();
        }
    }
}
