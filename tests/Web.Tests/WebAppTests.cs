using System.Net;
using Access.Client.Shared;
using Access.Client.Shared.ConfigKeyValue;
using BranoLin.Client;
using BranoLin.Client.Data;
using UserActivity = BranoLin.Client.Domain.UserActivity;
using BranoLin.Client.ScheduledJobs;
using ConnectionSuite.Client.UserActivity;
using Core.Tests;
using Grpc.Net.Client;
using LinkClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenIddict.Abstractions;
using Quartz;
using Xunit;

namespace Web.Tests
{
    /// <summary>The link client and ship API stand-ins on free ports, with data files of the test's own.</summary>
    public sealed class StandIns : IAsyncDisposable
    {
        public readonly int LinkPort = TestUtil.FreePort(), ShipPort = TestUtil.FreePort();
        public readonly string LinkData = Path.Combine(Path.GetTempPath(), "web-link-" + Guid.NewGuid().ToString("N") + ".json");
        public LinkClientServer Link = null!;
        WebApplication linkApp = null!, shipApp = null!;

        public static async Task<StandIns> StartAsync()
        {
            var standIns = new StandIns();
            // The data file is written, with no apps, before its path is handed to the link
            // client, so the file already exists when the link client starts.
            standIns.WriteConfigs();
            (standIns.linkApp, standIns.Link) = await LinkClientServer.StartAsync(new[] { "--urls", $"http://127.0.0.1:{standIns.LinkPort}", "--LinkClient:DataFile", standIns.LinkData });
            standIns.shipApp = await ShipApi.ShipApiServer.StartAsync(new[] { "--urls", $"http://127.0.0.1:{standIns.ShipPort}" });
            return standIns;
        }

        /// <summary>
        /// The settings are given without "--". Each caller adds the prefix, whether it builds
        /// configuration or arguments for the entry point.
        /// </summary>
        public string[] Settings => new[] { $"ServiceAddressOptions:LinkClientAddress=http://127.0.0.1:{LinkPort}", $"ServiceAddressOptions:ShipApiGrpcAddress=http://127.0.0.1:{ShipPort}" };

        /// <summary>
        /// Each start of the program in this process begins without its database (kept in the working directory)
        /// and without the logger factory of an earlier, stopped host that Quartz keeps in a static.
        /// </summary>
        public static void ResetProgramState()
        {
            Quartz.Logging.LogContext.SetCurrentLogProvider(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
            // Pooled connections keep the database files open, so the pools are cleared before the
            // delete. The "*" also takes the files that sit next to the database.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var file in Directory.GetFiles(".", "BranoLin.sqlite3*"))
                File.Delete(file);
        }

        /// <summary>
        /// With $$, single braces are literal JSON and double braces interpolate. A null secret
        /// writes JSON null. In the tests, that app comes back as "public", and one with a secret
        /// comes back as "confidential".
        /// </summary>
        public static string App(Guid id, string name, string? secret, bool audit = true) => $$"""
            "{{id}}": { "id": "{{id}}", "applicationConfiguration": {
                "appIntegrationBasicInfoDto": { "appName": "{{name}}", "userActivityAuditEnabled": {{(audit ? "true" : "false")}} },
                "oidcBasicInfoDto": { "clientId": "{{id}}", "signInRedirectUrls": ["http://127.0.0.1/cb"], "signOutRedirectUrls": [], "grantTypes": ["authorization_code"] },
                "clientSecret": {{(secret == null ? "null" : $"\"{secret}\"")}} } }
            """;

        /// <summary>
        /// All apps go under the one GarratoSeafarerOnPrem key. With no apps, the key holds an
        /// empty object.
        /// </summary>
        public void WriteConfigs(params string[] apps) =>
            File.WriteAllText(LinkData, "{ \"configs\": { \"GarratoSeafarerOnPrem\": { " + string.Join(",", apps) + " } } }");

        public async ValueTask DisposeAsync()
        {
            // A program left running keeps its link open; it is not waited for.
            await linkApp.StopAsync(new CancellationTokenSource(1000).Token);
            await shipApp.StopAsync(new CancellationTokenSource(1000).Token);
        }
    }

    /// <summary>The program, with its Startup on a test server.</summary>
    public class WebApp(StandIns standIns) : WebApplicationFactory<Startup>
    {
        /// <summary>Ends when the activity job's first run (a second after the start), which sends and drops stored activity, has ended.</summary>
        public readonly TaskCompletionSource FirstActivitySend = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The configuration source added here comes after the host's own, so these addresses win
        /// over the program's settings.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.ConfigureAppConfiguration(config => config.AddCommandLine(standIns.Settings.Select(s => "--" + s).ToArray()))
                .ConfigureServices(services => services.AddSingleton<IJobListener>(new JobEnded(nameof(SendUserActivityJob), FirstActivitySend)));

        class JobEnded(string job, TaskCompletionSource ended) : IJobListener
        {
            public string Name => "TestJobEnded";
            public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct) => Task.CompletedTask;
            public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct) => Task.CompletedTask;
            public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? e, CancellationToken ct)
            {
                // The listener hears every job, and only the named one completes the task.
                // TrySetResult ignores later runs, and the task completes even when the run
                // failed.
                if (context.JobDetail.Key.Name == job)
                    ended.TrySetResult();
                return Task.CompletedTask;
            }
        }

        /// <summary>The program's own start runs on: it creates the database and runs the host.</summary>
        protected override IHost CreateHost(IHostBuilder builder)
        {
            // This runs before every host this factory builds, so no host reuses the database of
            // an earlier test.
            StandIns.ResetProgramState();
            return base.CreateHost(builder);
        }

        public T Query<T>(Func<ApplicationDbContext, T> query)
        {
            // A new scope gives each query a fresh context, so it reads the database rather than
            // entities an earlier query tracked.
            using var scope = Services.CreateScope();
            return query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
        }

        /// <summary>
        /// The job key is the job type's name. TriggerJob only queues the run and returns before
        /// the job has ended, so callers poll for its effect.
        /// </summary>
        public async Task RunJob<TJob>() =>
            await (await Services.GetRequiredService<ISchedulerFactory>().GetScheduler()).TriggerJob(new JobKey(typeof(TJob).Name));
    }

    public class WebAppTests
    {
        [Fact]
        public async Task ProgramStartsServesDiscoveryAndRegistersTheFixedClients()
        {
            await using var standIns = await StandIns.StartAsync();
            int httpPort = TestUtil.FreePort(), grpcPort = TestUtil.FreePort();
            // This test starts the program through its entry point, not WebApp, so it resets the
            // state itself.
            StandIns.ResetProgramState();
            var args = standIns.Settings.Concat(new[] { $"Kestrel:Endpoints:Http:Url=http://127.0.0.1:{httpPort}", $"Kestrel:Endpoints:Grpc:Url=http://127.0.0.1:{grpcPort}", "Kestrel:Endpoints:Grpc:Protocols=Http2" })
                .Select(s => "--" + s).ToArray();
            // The entry point blocks for the host's lifetime, so it runs on a background thread
            // that does not hold the test process open. Its exceptions are printed, because a
            // failing start would otherwise leave no trace.
            new Thread(() => { try { typeof(Startup).Assembly.EntryPoint!.Invoke(null, new object[] { args }); } catch (Exception e) { Console.WriteLine("WEB: " + e); } }) { IsBackground = true }.Start();

            var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}") };
            await TestUtil.Until(() => { try { return http.GetAsync(".well-known/openid-configuration").Result.IsSuccessStatusCode; } catch { return false; } }, 30000);
            foreach (var prefix in new[] { "", "auth/" })
                Assert.Contains($"\"token_endpoint\": \"http://127.0.0.1:{httpPort}/{prefix}connect/token\"", await http.GetStringAsync(prefix + ".well-known/openid-configuration"));

            // A page of another site may call, but not with the user's cookie.
            var crossSite = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, ".well-known/openid-configuration") { Headers = { { "Origin", "http://other.example" } } });
            Assert.Equal("*", crossSite.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.False(crossSite.Headers.Contains("Access-Control-Allow-Credentials"));

            // The imap client takes the secret the ship API generated for it, and no other.
            var secrets = new ConfigKeyValueClient(GrpcChannel.ForAddress($"http://127.0.0.1:{standIns.ShipPort}").CreateCallInvoker());
            var imapSecret = (await secrets.GenerateClientSecretsAsync(new GenerateClientSecretsRequest { ClientIds = { "imap" } })).ClientDetails[0].ClientSecret;
            HttpStatusCode Introspect(string secret) => http.PostAsync("connect/introspect", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["client_id"] = "imap", ["client_secret"] = secret, ["token"] = "unknown" })).Result.StatusCode;
            // The imap client's registration with this secret comes some time after the start. An
            // unknown token is answered with OK once the client authenticates, so OK here proves
            // that the secret was accepted.
            await TestUtil.Until(() => Introspect(imapSecret) == HttpStatusCode.OK, 20000);
            Assert.NotEqual(HttpStatusCode.OK, Introspect("wrong"));
        }

        [Fact]
        public async Task WorkerRegistersTheScopesForTheClients()
        {
            await using var standIns = await StandIns.StartAsync();
            await using var app = new WebApp(standIns);
            // Reading Services builds and starts the host.
            _ = app.Services;
            async Task<string[]> Resources(string scope)
            {
                using var serviceScope = app.Services.CreateScope();
                var manager = serviceScope.ServiceProvider.GetRequiredService<IOpenIddictScopeManager>();
                var found = await manager.FindByNameAsync(scope);
                return found == null ? [] : (await manager.GetResourcesAsync(found)).OrderBy(r => r).ToArray();
            }
            await TestUtil.Until(() => Resources("api").Result.Length > 0, 45000);
            Assert.Equal(new[] { "shipapi" }, await Resources("api"));
            // The resources are compared in order because Resources sorts them.
            Assert.Equal(new[] { "imap", "ldap", "pop3", "smtp" }, await Resources("mail"));
        }

        [Fact]
        public async Task GetConfigJobAddsUpdatesAndRemovesUserCreatedClients()
        {
            await using var standIns = await StandIns.StartAsync();
            Guid a = Guid.NewGuid(), b = Guid.NewGuid();
            // App A has no secret and should come out public. App B has a secret and audit
            // switched off.
            standIns.WriteConfigs(StandIns.App(a, "App A", null), StandIns.App(b, "App B", "b-secret", audit: false));
            await using var app = new WebApp(standIns);
            List<(Guid, string?, string?, bool)> Apps() => app.Query(c => c.Set<AccessApplication>().Where(x => x.UserCreated).OrderBy(x => x.DisplayName)
                .AsEnumerable().Select(x => (x.Id, x.DisplayName, x.ClientType, x.UserActivityAuditEnabled)).ToList());
            _ = app.Services;
            await TestUtil.Until(() => Apps().Count == 2, 20000);
            Assert.Equal(new[] { (a, "App A", "public", true), (b, "App B", "confidential", false) }, Apps());

            // A changed configuration updates its client; a missing one takes its activities with it.
            app.Query(c => { c.UserActivities.Add(new UserActivity { Details = "{}", Timestamp = DateTime.UtcNow, Application = c.Set<AccessApplication>().Find(b) }); return c.SaveChanges(); });
            // The link client's ConfigChanged topic runs the job at once.
            standIns.WriteConfigs(StandIns.App(a, "App A2", "a-secret"));
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{standIns.LinkPort}/") };
            // The notify is repeated until it reaches one subscriber, the program, which
            // subscribes only some time after its start.
            await TestUtil.Until(() => http.PostAsync("api/notify", new StringContent("{\"topic\":\"GarratoSeafarerOnPrem.ConfigChanged\"}", System.Text.Encoding.UTF8, "application/json"))
                .Result.Content.ReadAsStringAsync().Result.Contains("\"reached\":1"), 15000);
            await TestUtil.Until(() => Apps().Count == 1, 10000);
            // App A2 now has a secret, so the same id becomes confidential.
            Assert.Equal(new[] { (a, "App A2", "confidential", true) }, Apps());
            // The activity row was tied to App B, and it goes with App B.
            Assert.Equal(0, app.Query(c => c.UserActivities.Count()));
        }

        [Fact]
        public async Task StoredActivityIsSentToTheLinkClientAndOldActivityIsPruned()
        {
            await using var standIns = await StandIns.StartAsync();
            await using var app = new WebApp(standIns);
            // gRPC runs over the test server's in-memory handler, so no port is opened.
            var channel = GrpcChannel.ForAddress(app.Server.BaseAddress, new GrpcChannelOptions { HttpHandler = app.Server.CreateHandler() });
            var reply = await new ConnectionSuite.Client.UserActivity.UserActivity.UserActivityClient(channel).StoreUserActivityAsync(new StoreUserActivityRequest
            {
                User = new ConnectionSuite.Client.UserActivity.UserActivityUser { Id = 4, Email = "office@ship.example", OriginId = 1, OriginEmail = "anna.berg@ship.example" },
                Arguments = "{\"id\":7}", Description = "Opened the crew list", IsOauth = true
            });
            Assert.True(reply.Stored);
            // This row is 31 days old. The row stored just above is current.
            app.Query(c => { c.UserActivities.Add(new UserActivity { Details = "{}", Timestamp = DateTime.UtcNow.AddDays(-31) }); return c.SaveChanges(); });

            await app.RunJob<DeleteHistoricalUserActivityJob>();
            // A count of one means only the old row was pruned.
            await TestUtil.Until(() => app.Query(c => c.UserActivities.Count()) == 1, 10000);

            await app.RunJob<SendUserActivityJob>();
            // The send job drops the rows it sent, so zero rows also means the send has run.
            await TestUtil.Until(() => app.Query(c => c.UserActivities.Count()) == 0, 10000);
            var sent = Assert.Single(standIns.Link.TransferTasks);
            Assert.Contains("\"Email\":\"office@ship.example\",\"OriginId\":1", sent);
            Assert.Contains("\"Description\":\"Opened the crew list\"", sent);
        }
    }
}
