/*
 * Stands up a throwaway Samba Active Directory domain controller for the test class and runs the
 * directory provisioning and deprovisioning jobs against it end to end. SambaAdServer is an xUnit
 * class fixture. InitializeAsync provisions the domain and two OUs with samba-tool, starts samba
 * and waits for port 636, and DisposeAsync kills it. Its static Find and Connect open a new LDAPS
 * bind on each call. The test starts the link client and ship API servers with one shared random
 * key, and feeds the ship API account lists by rewriting a JSON file. It stores one provisioning
 * configuration in a fresh SQLite database, then invokes each job directly through RunJob and
 * checks the directory and the database after each step, so the order of rewrites and runs is the
 * scenario.
 */
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Entities;
using BranoLin.Client.Worker.Service.Jobs;
using ConnectionSuite.Client.Shared.Extensions;
using ConnectionSuite.Client.Shared.Infrastructure;
using Core.Tests;
using LanvoTec.Services.DigitalPlaformClient;
using LinkClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using Seafarer.Identity.Shared.Dtos;
using Xunit;
using Access.Client.Shared.Account;

namespace Worker.Tests
{
    /// <summary>Debian's samba-ad-dc provisioned into a temp folder, LDAPS on 127.0.0.1:636, with OU=Crew and OU=FormerCrew.</summary>
    public class SambaAdServer : IAsyncLifetime
    {
        /// <summary>
        /// Used for provisioning, for Find's Administrator bind, and in the stored configuration
        /// the jobs bind with.
        /// </summary>
        public const string AdminPassword = "Adm1n-Passw0rd";
        /// <summary>
        /// Holds the provisioned domain, its smb.conf and samba's pid file; eight hex characters of
        /// a new GUID keep fixture instances apart.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ad" + Guid.NewGuid().ToString("N")[..8]);
        /// <summary>
        /// Null until InitializeAsync starts the server; DisposeAsync tolerates that through the
        /// null-conditional calls.
        /// </summary>
        Process? samba;

        /// <summary>
        /// Requires a host where "libc" resolves; the overwrite argument 1 replaces any value
        /// already set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Starts a tool with both streams redirected and fails the test on a non-zero exit code,
        /// putting the command line and everything the tool printed into the assertion message.
        /// </summary>
        static async Task Run(string file, string args)
        {
            var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Both reads start before the wait, so a child that fills one pipe is not blocked
            // while the other is still unread.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            Assert.True(process.ExitCode == 0, $"{file} {args}: {await output}{await error}");
        }

        /// <summary>
        /// The steps run in order: the TLS setting before any bind, provisioning before the OUs
        /// (which need its smb.conf), and both before the server starts.
        /// </summary>
        public async Task InitializeAsync()
        {
            // The domain's certificate is self-signed: OpenLDAP, under System.DirectoryServices.Protocols,
            // is told to accept it (in the native environment, which it reads).
            setenv("LDAPTLS_REQCERT", "never", 1);
            Directory.CreateDirectory(dir);
            // Provisions a DC without DNS, bound only to the loopback interface, running only the
            // LDAP service, with its pid file kept in the temp folder.
            await Run("samba-tool", $"domain provision --server-role=dc --dns-backend=NONE --realm=SHIP.EXAMPLE --domain=SHIP --adminpass={AdminPassword} --targetdir={dir} " +
                $"--option=\"interfaces=lo\" --option=\"bind interfaces only=yes\" --option=\"server services=ldap\" --option=\"pid directory={dir}\"");
            var conf = Path.Combine(dir, "etc", "smb.conf");
            // These OUs become OU=Crew,DC=ship,DC=example and OU=FormerCrew,DC=ship,DC=example,
            // the bases that Find and the stored configuration use.
            await Run("samba-tool", $"ou create OU=Crew -s {conf}");
            await Run("samba-tool", $"ou create OU=FormerCrew -s {conf}");
            // Runs in the foreground as a single process, so this handle is the server that
            // DisposeAsync kills.
            samba = Process.Start(new ProcessStartInfo("samba", $"-i -M single -s {conf}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Ready means a plain TCP connect to 636 succeeds; Until gives up after the 30000
            // limit.
            await TestUtil.Until(() =>
            {
                try { using var probe = new TcpClient("127.0.0.1", 636); return true; }
                catch (SocketException) { return false; }
            }, 30000);
        }

        public Task DisposeAsync()
        {
            // Kill(true) takes the whole process tree, and WaitForExit returns only once it is
            // gone.
            samba?.Kill(true);
            samba?.WaitForExit();
            return Task.CompletedTask;
        }

        /// <summary>The user's attributes, found by mail under the OU; null when there is none.</summary>
        public static SearchResultEntry? Find(string ou, string email)
        {
            // Each lookup binds again as Administrator in user-principal form and closes the
            // connection on return.
            using var ldap = Connect("Administrator@ship.example", AdminPassword);
            var response = (SearchResponse)ldap.SendRequest(new SearchRequest($"{ou},DC=ship,DC=example", $"(mail={email})", SearchScope.Subtree));
            return response.Entries.Count == 0 ? null : response.Entries[0];
        }

        /// <summary>Denies everyone the tree delete of one object.</summary>
        public Task DenyDelete(string dn) =>
            Run("samba-tool", $"dsacl set -H {dir}/private/sam.ldb --objectdn=\"{dn}\" --sddl=\"(D;;DT;;;WD)\"");

        /// <summary>
        /// Opens LDAP v3 over SSL on 636 with a simple bind; Bind throws an LdapException on
        /// rejected credentials, and the caller owns and disposes the connection.
        /// </summary>
        public static LdapConnection Connect(string user, string password)
        {
            var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 636), new NetworkCredential(user, password), AuthType.Basic);
            ldap.SessionOptions.ProtocolVersion = 3;
            ldap.SessionOptions.SecureSocketLayer = true;
            ldap.Bind();
            return ldap;
        }
    }

    public class ActiveDirectoryTests(SambaAdServer server) : IClassFixture<SambaAdServer>
    {
        /// <summary>
        /// A new random 32-byte key per run, passed as base64 to both servers so they share it.
        /// </summary>
        static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

        /// <summary>
        /// Writes {"accounts":[...]} with camel-cased names; each call replaces the whole list, so
        /// any account left out disappears from the ship API's data.
        /// </summary>
        static void WriteAccounts(string dataFile, params object[] accounts) =>
            File.WriteAllText(dataFile, JsonSerializer.Serialize(new { accounts }, JsonSerializerOptions.Web));

        /// <summary>
        /// Name must have at least two space-separated words, or indexing [1] throws; the password
        /// for id 1 is "Pw-1-Secret!", which the bind check in the test uses.
        /// </summary>
        static object Account(long id, string email, string name, long group, bool stationary = false, bool hire = true) => new
        {
            id, email, name, rank = "Officer", isStationary = stationary, hasHire = hire, provisioningPassword = $"Pw-{id}-Secret!",
            groupIds = new[] { group }, userFields = new Dictionary<string, string> { ["firstname"] = name.Split(' ')[0], ["lastname"] = name.Split(' ')[1] }
        };

        /// <summary>Runs a job built from the services the program registers, as Quartz would.</summary>
        static async Task RunJob<TJob>(IServiceProvider services) where TJob : IJob
        {
            // The scope lets scoped services such as the DbContext live only for this run.
            using var scope = services.CreateScope();
            // The job's constructor arguments come from the scope's services, as Quartz's DI job
            // factory would supply them.
            var job = ActivatorUtilities.CreateInstance<TJob>(scope.ServiceProvider);
            // Trigger and detail share the job type's name; the context gets a null scheduler, so
            // this suits only jobs that don't reach the scheduler through it.
            var trigger = (IOperableTrigger)TriggerBuilder.Create().ForJob(typeof(TJob).Name).StartNow().Build();
            var detail = JobBuilder.Create<TJob>().WithIdentity(typeof(TJob).Name).Build();
            // The job runs inline and is awaited, so any exception it throws fails the test
            // directly.
            await job.Execute(new JobExecutionContextImpl(null!, new TriggerFiredBundle(detail, trigger, null, false, DateTimeOffset.UtcNow, null, null, null), job));
        }

        [Fact]
        public async Task JobsProvisionMoveRestoreAndDeleteUsers()
        {
            var shipData = Path.Combine(Path.GetTempPath(), "ship-" + Guid.NewGuid().ToString("N") + ".json");
            // All five accounts are in group 10; the stationary one and the one without hire are
            // expected to stay out of the directory.
            WriteAccounts(shipData, Account(1, "anna.berg@ship.example", "Anna Berg", 10), Account(2, "per.lund@ship.example", "Per Lund", 10),
                Account(3, "office@ship.example", "Ship Office", 10, stationary: true), Account(4, "new.hand@ship.example", "New Hand", 10, hire: false),
                Account(5, "Lars.Eriksen@ship.example", "Lars Eriksen", 10));
            int linkPort = TestUtil.FreePort(), shipPort = TestUtil.FreePort();
            // Both servers run in this process on free loopback ports with the shared key.
            var (link, _) = await LinkClientServer.StartAsync(new[] { "--urls", $"http://127.0.0.1:{linkPort}", "--LinkClient:EncryptionKey", Convert.ToBase64String(Key) });
            var ship = await ShipApi.ShipApiServer.StartAsync(new[] { "--urls", $"http://127.0.0.1:{shipPort}", "--ShipApi:EncryptionKey", Convert.ToBase64String(Key), "--ShipApi:DataFile", shipData });

            // The registrations of the program that the directory jobs use.
            var services = new ServiceCollection().AddLogging();
            // The gRPC account client and the HTTP link client read their addresses from these
            // ServiceAddressOptions properties, named by the strings passed in.
            services.ConfigureGrpcClient<AccountClient>("ShipApiGrpcAddress").Configure<ServiceAddressOptions>(o =>
            {
                o.ShipApiGrpcAddress = $"http://127.0.0.1:{shipPort}";
                o.LinkClientAddress = $"http://127.0.0.1:{linkPort}";
            });
            services.ConfigureHttpClient<ILanvoTecClientService, LanvoTecClientService>("LinkClientAddress");
            // A new SQLite file per run, so no rows from an earlier run are present.
            var database = Path.Combine(Path.GetTempPath(), "provisioning-" + Guid.NewGuid().ToString("N") + ".sqlite3");
            services.AddDbContext<BranoLinProvisioningContext>(o => o.UseSqlite($"Data Source={database}"));
            var provider = services.BuildServiceProvider();
            using (var scope = provider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<BranoLinProvisioningContext>();
                // Migration must come first to create the tables; then one configuration covers
                // group 10 with move and delete enabled and a one-day retention in OU=FormerCrew.
                await context.Database.MigrateAsync();
                context.AdProvisioningConfigurations.Add(new AdProvisioningConfigurationEntity
                {
                    Id = Guid.NewGuid(), Name = "Crew", AccountGroupIds = [10],
                    OuSettings = new AdProvisioningOuSettingsDto { OuPath = "OU=Crew", InactiveOuPath = "OU=FormerCrew", MoveToInactiveOuEnabled = true, DeleteFromInactiveOuEnabled = true, InactiveOuPathRetentionDays = 1 },
                    ConnectionSettings = new AdProvisioningConnectionSettingsDto { Host = "127.0.0.1", Domain = "ship.example", Username = "Administrator", Password = SambaAdServer.AdminPassword }
                });
                await context.SaveChangesAsync();
            }

            // The first provisioning run creates the entries in OU=Crew.
            await RunJob<AdProvisionJob>(provider);
            var anna = SambaAdServer.Find("OU=Crew", "anna.berg@ship.example");
            Assert.NotNull(anna);
            // The account name is the mail's local part, and the user principal name is the full
            // mail.
            Assert.Equal("anna.berg", anna!.Attributes["sAMAccountName"][0]);
            Assert.Equal("anna.berg@ship.example", anna.Attributes["userPrincipalName"][0]);
            Assert.Equal(("Anna Berg", "Anna", "Berg"), ((string)anna.Attributes["displayName"][0], (string)anna.Attributes["givenName"][0], (string)anna.Attributes["sn"][0]));
            // Bit 2 of userAccountControl is the AD disabled flag; zero means the account is
            // enabled.
            Assert.Equal(0, int.Parse((string)anna.Attributes["userAccountControl"][0]) & 2);
            // The bind succeeds only if the provisioning password was set, since Bind throws
            // otherwise.
            SambaAdServer.Connect("anna.berg@ship.example", "Pw-1-Secret!").Dispose();
            Assert.NotNull(SambaAdServer.Find("OU=Crew", "per.lund@ship.example"));
            Assert.Null(SambaAdServer.Find("OU=Crew", "office@ship.example"));
            Assert.Null(SambaAdServer.Find("OU=Crew", "new.hand@ship.example"));

            // A changed account is updated; one that left the groups moves to the inactive OU.
            WriteAccounts(shipData, Account(1, "anna.berg@ship.example", "Anna Lind", 10), Account(2, "per.lund@ship.example", "Per Lund", 30),
                Account(5, "Lars.Eriksen@ship.example", "Lars Eriksen", 30));
            // Anna's new name is applied by provisioning; deprovisioning then moves Per and Lars,
            // now only in group 30, to the inactive OU.
            await RunJob<AdProvisionJob>(provider);
            Assert.Equal("Anna Lind", SambaAdServer.Find("OU=Crew", "anna.berg@ship.example")!.Attributes["displayName"][0]);
            await RunJob<AdDeprovisionJob>(provider);
            Assert.Null(SambaAdServer.Find("OU=Crew", "per.lund@ship.example"));
            Assert.NotNull(SambaAdServer.Find("OU=FormerCrew", "per.lund@ship.example"));

            // Within the retention it stays there; after it, it is deleted. A failed delete keeps its row.
            await RunJob<AdDeprovisionJob>(provider);
            // Moved moments ago, well within the one-day retention, so both entries remain.
            Assert.NotNull(SambaAdServer.Find("OU=FormerCrew", "per.lund@ship.example"));
            Assert.NotNull(SambaAdServer.Find("OU=FormerCrew", "Lars.Eriksen@ship.example"));
            // Per's entry now refuses deletion, so his delete attempt will fail.
            await server.DenyDelete(SambaAdServer.Find("OU=FormerCrew", "per.lund@ship.example")!.DistinguishedName);
            using (var scope = provider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<BranoLinProvisioningContext>();
                // Backdates the move to two days ago for every row except Anna's; with a retention
                // of 1 day, those rows count as expired.
                await context.AccountToBeProvisionedEntities.Where(a => a.Email != "anna.berg@ship.example")
                    .ExecuteUpdateAsync(a => a.SetProperty(x => x.MovedToInactiveDirectoryEntryAt, DateTimeOffset.UtcNow.AddDays(-2)));
            }
            // Lars is deleted; Per's delete fails on the ACL, so his entry stays.
            await RunJob<AdDeprovisionJob>(provider);
            Assert.Null(SambaAdServer.Find("OU=FormerCrew", "Lars.Eriksen@ship.example"));
            Assert.NotNull(SambaAdServer.Find("OU=FormerCrew", "per.lund@ship.example"));
            using (var scope = provider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<BranoLinProvisioningContext>();
                // Per's row survives because his delete failed, while Lars's row is gone after his
                // delete succeeded.
                var emails = await context.AccountToBeProvisionedEntities.Select(a => a.Email).ToListAsync();
                Assert.Contains("per.lund@ship.example", emails);
                Assert.DoesNotContain("Lars.Eriksen@ship.example", emails);
            }

            // One that comes back is restored from the inactive OU.
            WriteAccounts(shipData, Account(1, "anna.berg@ship.example", "Anna Lind", 30));
            // Anna, now only in group 30, is moved to the inactive OU.
            await RunJob<AdDeprovisionJob>(provider);
            Assert.NotNull(SambaAdServer.Find("OU=FormerCrew", "anna.berg@ship.example"));
            WriteAccounts(shipData, Account(1, "anna.berg@ship.example", "Anna Lind", 10));
            // Back in group 10, provisioning moves her existing entry back to OU=Crew, leaving no
            // copy in OU=FormerCrew.
            await RunJob<AdProvisionJob>(provider);
            Assert.NotNull(SambaAdServer.Find("OU=Crew", "anna.berg@ship.example"));
            Assert.Null(SambaAdServer.Find("OU=FormerCrew", "anna.berg@ship.example"));

            // Both servers are stopped only here, so a failed assertion above skips this.
            await ship.StopAsync();
            await link.StopAsync();
        }
    }
}
