/*
 * Tests the worker as a whole and two of its parts. The end-to-end test starts a link client
 * server on a JSON data file and runs the worker's own entry point on a background thread in this
 * process. It then watches the worker's log files and SQLite database in the working directory
 * while configurations are published, changed and removed. Config and WriteConfigs build that data
 * file, and Stored reads back what the worker saved. A second test runs a Quartz scheduler with
 * JobFailureHandler and a job that fails once, and a third checks the EF model against the
 * migrations.
 */
using System.Text.Json;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Jobs;
using Core.Tests;
using LinkClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;
using Quartz.Impl;
using Xunit;

namespace Worker.Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// The $$ raw string keeps single braces literal JSON and interpolates only {{...}}; the
        /// result is one property keyed by the id, to be joined into a configs object.
        /// </summary>
        static string Config(Guid id, string name, long group) => $$"""
            "{{id}}": { "id": "{{id}}", "adProvisioningConfiguration": { "adProvisioningDto": {
                "name": "{{name}}", "accountGroupIds": [{{group}}],
                "ouSettingsDto": { "ouPath": "OU=Crew", "inactiveOuPath": "OU=Former", "moveToInactiveOuEnabled": true },
                "connectionSettingsDto": { "host": "127.0.0.1", "domain": "ship.example", "username": "admin", "password": "pw" } } } }
            """;

        static void WriteConfigs(string dataFile, params string[] configs)
        {
            // All configurations go under one fixed key inside "configs", separated by commas.
            File.WriteAllText(dataFile, "{ \"configs\": { \"GarratoSeafarerOnPrem\": { " + string.Join(",", configs) + " } } }");
        }

        static List<(Guid id, string name)> Stored()
        {
            // Opens the same database file, relative to the working directory, that the worker
            // creates.
            using var context = new BranoLinProvisioningContext(new DbContextOptionsBuilder().UseSqlite("Data Source=BranoLin.Provisioning.sqlite3").Options);
            // Sorting by name makes the SequenceEqual checks independent of row order.
            return context.AdProvisioningConfigurations.AsNoTracking().ToList().Select(c => (c.Id, c.Name)).OrderBy(c => c.Name).ToList();
        }

        [Fact]
        public async Task WorkerKeepsTheLinkClientsConfigurations()
        {
            var dataFile = Path.Combine(Path.GetTempPath(), "worker-link-" + Guid.NewGuid().ToString("N") + ".json");
            // Starts empty, and the database and logs from earlier runs are removed, so the waits
            // below can only be met by this run.
            File.WriteAllText(dataFile, "{ \"configs\": {} }");
            int linkPort = TestUtil.FreePort();
            var (link, _) = await LinkClientServer.StartAsync(new[] { "--urls", $"http://127.0.0.1:{linkPort}", "--LinkClient:DataFile", dataFile, "--LinkClient:EncryptionKey", Convert.ToBase64String(new byte[32]) });
            File.Delete("BranoLin.Provisioning.sqlite3");
            if (Directory.Exists("logs"))
                Directory.Delete("logs", true);

            // The real program, in this process: its host, database migration, jobs and link.
            var args = new[] { $"--ServiceAddressOptions:LinkClientAddress=http://127.0.0.1:{linkPort}", $"--ServiceAddressOptions:ShipApiGrpcAddress=http://127.0.0.1:{TestUtil.FreePort()}" };
            // The entry point is invoked by reflection on a background thread so it does not keep
            // the test process alive; its exceptions are only printed.
            new Thread(() => { try { typeof(GetConfigJob).Assembly.EntryPoint!.Invoke(null, new object[] { args }); } catch (Exception e) { Console.WriteLine("WORKER: " + e); } }) { IsBackground = true }.Start();
            // The database file appearing shows the worker has started and run its migration.
            await TestUtil.Until(() => File.Exists("BranoLin.Provisioning.sqlite3"), 20000);

            // The link client serves no configurations yet: the first run and its three retries
            // fail, and then the job is handed back to its regular trigger.
            await TestUtil.Until(() => WorkerLog().Contains("has failed each time"), 45000);
            // Splitting on the phrase yields one more piece than it occurs; three retries give
            // four pieces, so 4 - 1 = 3.
            Assert.Equal(3, WorkerLog().Split("Running again in").Length - 1);

            // The configuration under other has no provisioning section and is expected never to
            // be stored.
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), other = Guid.NewGuid();
            WriteConfigs(dataFile, Config(a, "Crew A", 10), $"\"{other}\": {{ \"id\": \"{other}\" }}");
            var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{linkPort}") };
            // Posts again until the link client reports reaching one listener, so the first
            // notification is not lost before the worker connects.
            await TestUtil.Until(() => http.PostAsync("api/notify", JsonContent("GarratoSeafarerOnPrem.ConfigChanged")).Result.Content.ReadAsStringAsync().Result.Contains("\"reached\":1"), 15000);
            await TestUtil.Until(() => Stored().SequenceEqual(new[] { (a, "Crew A") }), 10000);

            WriteConfigs(dataFile, Config(a, "Crew A2", 10), Config(b, "Crew B", 20));
            await http.PostAsync("api/notify", JsonContent("GarratoSeafarerOnPrem.ConfigChanged"));
            // Renaming a and adding b are both applied.
            await TestUtil.Until(() => Stored().SequenceEqual(new[] { (a, "Crew A2"), (b, "Crew B") }), 10000);

            WriteConfigs(dataFile, Config(b, "Crew B", 20));
            await http.PostAsync("api/notify", JsonContent("GarratoSeafarerOnPrem.ConfigChanged"));
            // A configuration dropped from the data file is removed from the database.
            await TestUtil.Until(() => Stored().SequenceEqual(new[] { (b, "Crew B") }), 10000);
            await link.StopAsync();
        }

        /// <summary>
        /// Rebuilds the text from every worker log file on each call; empty when there is no logs
        /// folder.
        /// </summary>
        static string WorkerLog()
        {
            var text = "";
            foreach (var file in Directory.Exists("logs") ? Directory.GetFiles("logs", "Access-Client-Worker-*.log") : [])
            {
                // FileShare.ReadWrite lets the file open while the worker still has it open for
                // writing.
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                text += reader.ReadToEnd();
            }
            return text;
        }

        /// <summary>
        /// Sends {"topic": ...} as a JSON body.
        /// </summary>
        static StringContent JsonContent(string topic) => new(JsonSerializer.Serialize(new { topic }), System.Text.Encoding.UTF8, "application/json");

        [PersistJobDataAfterExecution]
        public class FailsOnce : IJob
        {
            /// <summary>
            /// The counter is static so it counts across job instances; only the first run throws.
            /// </summary>
            public static int runs;
            public Task Execute(IJobExecutionContext context) =>
                Interlocked.Increment(ref runs) == 1 ? throw new JobExecutionException("first run fails") : Task.CompletedTask;
        }

        [Fact]
        public async Task RetryThatSucceedsRestoresTheRegularTrigger()
        {
            // A named instance keeps this scheduler apart from any other scheduler created in the
            // same process.
            var scheduler = await new StdSchedulerFactory(new System.Collections.Specialized.NameValueCollection { ["quartz.scheduler.instanceName"] = "retry-test" }).GetScheduler();
            // The listener under test is the one that reschedules a failed job.
            scheduler.ListenerManager.AddJobListener(new JobFailureHandler(NullLogger<JobFailureHandler>.Instance));
            var job = JobBuilder.Create<FailsOnce>().WithIdentity("FailsOnce").Build();
            // With a 10-minute interval, a second run within the wait below can only come from a
            // retry.
            await scheduler.ScheduleJob(job, TriggerBuilder.Create().WithIdentity("FailsOnce-trigger").StartNow()
                .WithSimpleSchedule(x => x.WithIntervalInMinutes(10).RepeatForever()).Build());
            await scheduler.Start();

            await TestUtil.Until(() => FailsOnce.runs == 2, 15000);
            // After the successful retry, the job must be back on its original trigger key.
            await TestUtil.Until(() => scheduler.GetTriggersOfJob(job.Key).Result.Any(t => t.Key.Name == "FailsOnce-trigger"), 5000);
            await scheduler.Shutdown();
        }

        [Fact]
        public void ModelMatchesTheMigrations()
        {
            // In-memory SQLite is enough; HasPendingModelChanges compares the model with the
            // migrations snapshot.
            using var context = new BranoLinProvisioningContext(new DbContextOptionsBuilder().UseSqlite("Data Source=:memory:").Options);
            Assert.False(context.Database.HasPendingModelChanges());
        }
    }
}
