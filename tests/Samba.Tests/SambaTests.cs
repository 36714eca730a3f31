/*
 * Runs the SMB2 file system helper against a real smbd started for the test class. SambaServer
 * writes its own configuration and directory tree under a temp folder, registers the user with
 * smbpasswd, starts smbd in the foreground and waits until port 445 accepts connections. Through
 * IClassFixture, one server is shared by every test in SambaTests and killed when they finish. The
 * tests reach the share as a guest or with credentials, and compare what the helper reports with
 * the files smbd writes to the share folder on local disk.
 */
using System.Diagnostics;
using System.Net.Sockets;
using LanvoTec.IO.FileSystem.Samba;
using Microsoft.Extensions.Logging.Abstractions;
using SMBLibrary;
using Core.Tests;
using Xunit;

namespace Samba.Tests
{
    /// <summary>Debian's smbd as root on 127.0.0.1:445 with its own smb.conf, a temp share and a user root/secret.</summary>
    public class SambaServer : IAsyncLifetime
    {
        /// <summary>
        /// A short random suffix keeps separate runs apart, and everything smbd writes stays under
        /// this folder.
        /// </summary>
        public readonly string dir = Path.Combine(Path.GetTempPath(), "smb" + Guid.NewGuid().ToString("N")[..8]);
        Process? smbd;

        public async Task InitializeAsync()
        {
            // Every directory named in the configuration must exist before smbpasswd and smbd
            // start.
            foreach (var sub in new[] { "private", "lock", "state", "cache", "pid", "share" })
                Directory.CreateDirectory(Path.Combine(dir, sub));
            var conf = Path.Combine(dir, "smb.conf");
            // Binding only to lo on port 445 keeps the server on this machine. Guest access with
            // force user root lets the helper without credentials write into the share, and the
            // tdbsam passdb under the private folder holds the user that smbpasswd adds.
            File.WriteAllText(conf, $"""
                [global]
                  interfaces = lo
                  bind interfaces only = yes
                  smb ports = 445
                  map to guest = Bad User
                  server role = standalone server
                  passdb backend = tdbsam:{dir}/private/passdb.tdb
                  private dir = {dir}/private
                  lock directory = {dir}/lock
                  state directory = {dir}/state
                  cache directory = {dir}/cache
                  pid directory = {dir}/pid
                  log file = {dir}/log.%m
                  disable spoolss = yes
                  load printers = no
                [share]
                  path = {dir}/share
                  guest ok = yes
                  read only = no
                  force user = root
                """);
            // With -s, smbpasswd reads the new password twice from standard input. That is why it
            // is written twice and the input is closed before waiting for exit.
            var passwd = Process.Start(new ProcessStartInfo("smbpasswd", $"-c {conf} -a -s root") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
            await passwd.StandardInput.WriteAsync("secret\nsecret\n");
            passwd.StandardInput.Close();
            await passwd.WaitForExitAsync();
            // -F keeps smbd in the foreground and --no-process-group keeps it in this process's
            // group, so the Process object is the server itself and can be killed.
            smbd = Process.Start(new ProcessStartInfo("/usr/sbin/smbd", $"-F --no-process-group -s {conf}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // A successful TCP connect to 445 is the readiness signal. A SocketException means not
            // yet, and up to 15 seconds is allowed.
            await TestUtil.Until(() =>
            {
                try { using var probe = new TcpClient("127.0.0.1", 445); return true; }
                catch (SocketException) { return false; }
            }, 15000);
        }

        public Task DisposeAsync()
        {
            // Kill(true) also ends the child processes smbd forks for client connections.
            smbd?.Kill(true);
            smbd?.WaitForExit();
            return Task.CompletedTask;
        }
    }

    public class SambaTests(SambaServer server) : IClassFixture<SambaServer>
    {
        /// <summary>
        /// With credentials left off, access depends on the guest settings of the share in
        /// smb.conf.
        /// </summary>
        static Smb2FileSystemHelper Helper(bool credentials = false, string password = "secret") => new(new NetworkConfiguration
        {
            ServerAddress = "127.0.0.1",
            ShareName = "share",
            SpecifyCredentials = credentials,
            Username = "root",
            Password = password,
        }, NullLogger.Instance);

        [Fact]
        public async Task WorksWithFoldersAndFilesOnTheShare()
        {
            await using var helper = Helper();
            var ct = CancellationToken.None;
            // A full UNC path works here as well as a share-relative one, and the missing folders
            // top and middle are created along with leaf.
            await helper.CreateFolder(@"\\127.0.0.1\share\top\middle\leaf", ct);
            Assert.True(Directory.Exists(Path.Combine(server.dir, "share", "top", "middle", "leaf")));
            Assert.True(await helper.DirectoryExists(@"top\middle", ct));
            Assert.True(await helper.DirectoryExists(@"\\127.0.0.1\share", ct));

            var data = new byte[300_000];
            new Random(8).NextBytes(data);
            // The write stream is disposed before the file is read from disk, so the comparison
            // sees the whole write.
            await using (var write = await helper.WriteToFile(@"top\middle\file.bin", ct))
                await write.WriteAsync(data, ct);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(server.dir, "share", "top", "middle", "file.bin")));

            await using (var read = await helper.ReadFromFile(@"\\127.0.0.1\share\top\middle\file.bin", ct))
            {
                var copy = new MemoryStream();
                await read.CopyToAsync(copy, ct);
                Assert.Equal(data, copy.ToArray());
            }
            await using (var read = await helper.ReadFromFile(@"top\middle\file.bin", FileAccess.Read, ct))
            {
                // Seeking to 100,000 and copying the rest must give exactly the last 200,000 of
                // the 300,000 bytes.
                read.Seek(100_000, SeekOrigin.Begin);
                var rest = new MemoryStream();
                await read.CopyToAsync(rest, ct);
                Assert.Equal(data[100_000..], rest.ToArray());
            }

            Assert.True(await helper.FileExists(@"top\middle\file.bin", ct));
            Assert.False(await helper.FileExists(@"top\middle\none.bin", ct));
            // SHARE in upper case still resolves, so the share name matches without regard to
            // case.
            Assert.True(await helper.DirectoryExists(@"\\127.0.0.1\SHARE\top", ct));

            // Reading a missing file fails and creates nothing.
            await Assert.ThrowsAsync<Samba2Exception>(() => helper.ReadFromFile(@"top\middle\none.bin", FileAccess.Write, FileShare.None, ct));
            Assert.False(File.Exists(Path.Combine(server.dir, "share", "top", "middle", "none.bin")));

            // A file held open for writing is not deleted, and the delete says so.
            await using (var held = await helper.ReadFromFile(@"top\middle\file.bin", FileAccess.Write, ct))
            {
                Assert.True(held.CanWrite);
                // The second helper has its own connection, so the delete comes from a different
                // open than the one holding the file.
                await using var other = Helper();
                await Assert.ThrowsAsync<Samba2Exception>(() => other.DeleteFile(@"top\middle\file.bin", ct));
                Assert.True(File.Exists(Path.Combine(server.dir, "share", "top", "middle", "file.bin")));
            }
            // Once the writer is closed, file.bin is the only file in the folder and keeps its
            // full 300,000 bytes, and leaf is the only subfolder.
            var file = Assert.Single(await helper.EnumerateFiles(@"top\middle", ct));
            Assert.Equal(("file.bin", 300_000L), (file.Name, file.Length));
            Assert.Equal(new[] { "leaf" }, await helper.EnumerateDirectories(@"top\middle", ct));
            Assert.False((await helper.GetFileAttributes(@"top\middle\file.bin", ct)).HasFlag(System.IO.FileAttributes.Directory));

            var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            await helper.SetLastWriteTimeUtc(@"top\middle\file.bin", when, ct);
            Assert.Equal(when, await helper.GetLastWriteTimeUtc(@"top\middle\file.bin", ct));

            await helper.DeleteFile(@"top\middle\file.bin", ct);
            Assert.False(File.Exists(Path.Combine(server.dir, "share", "top", "middle", "file.bin")));
            // Deleting top recursively also removes middle and leaf under it.
            await helper.DeleteFolder(@"\\127.0.0.1\share\top", true, ct);
            Assert.False(await helper.DirectoryExists("top", ct));
        }

        [Fact]
        public async Task WrongPasswordFailsWithItsStatus()
        {
            await using var wrong = Helper(true, "wrong");
            // An empty path checks the share root. With the wrong password the login itself fails,
            // and the exception carries STATUS_LOGON_FAILURE.
            var error = await Assert.ThrowsAsync<Samba2Exception>(() => wrong.DirectoryExists("", default));
            Assert.Equal(NTStatus.STATUS_LOGON_FAILURE, error.Status);

            // The same call with the correct password succeeds, which ties the failure above to
            // the password alone.
            await using var right = Helper(true);
            Assert.True(await right.DirectoryExists("", default));
        }
    }
}
