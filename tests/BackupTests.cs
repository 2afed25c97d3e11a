using Container;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using Xunit;

namespace BeldaRo.Tests {
    /// <summary>
    /// BackupController as Program creates it, against the Gmail stand-in server on a free
    /// loopback port, with an empty config.
    /// </summary>
    public class BackupTests : IDisposable {
        readonly string mailbox = Path.Combine(Program.Home, Guid.NewGuid().ToString("N"), "mailbox");
        readonly string backupFolder = Path.Combine(Program.Home, Guid.NewGuid().ToString("N"), "backup");
        readonly GmailServer.GmailServer server;
        readonly BackupController backupController = new BackupController(null);
        readonly BeldaRoConfigProvider config = BeldaRoConfigProvider.Instance;

        public BackupTests() {
            Directory.CreateDirectory(mailbox);
            int port = FreePort();
            server = new GmailServer.GmailServer(mailbox, port, 40);
            server.Start();
            Environment.SetEnvironmentVariable("GMAIL_API_URL", "http://127.0.0.1:" + port + "/");
            // Reset here because every test in the run shares one config file.
            config.LatestDownloadedMessageIds = new List<string>();
            config.NewestMessageId = String.Empty;
            new SettingsModel().BackupDestination = backupFolder;
        }

        public void Dispose() {
            server.Stop();
        }

        /// <summary>
        /// Port 0 lets the OS choose a free port. The listener is stopped at once so the server can
        /// bind that port, and the unreachable-server test uses such a port with nothing listening
        /// on it.
        /// </summary>
        static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Messages are written and read back as Latin-1, so the à and é in each body stay the
        /// single bytes their charset header declares.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        void AddMessages(params string[] ids) {
            foreach (string id in ids) {
                File.WriteAllText(Path.Combine(mailbox, id + ".eml"),
                    "From: alice@example.com\r\nTo: bob@example.com\r\nSubject: Hello, World #" + id + "\r\nMessage-Id: <" + id + "@example.com>\r\n" +
                    "Content-Type: text/plain; charset=iso-8859-1\r\n\r\nBody of " + id + " \u00e0 caf\u00e9\r\n", Latin1);
            }
        }

        static IEnumerable<string> Ids(int from, int to) {
            return Enumerable.Range(from, to - from + 1).Select(i => "m" + i.ToString("000"));
        }

        /// <summary>The message ids saved by each run, oldest run first.</summary>
        List<List<string>> SavedIdsPerRun() {
            // Run folders are sorted by name, and each saved message is identified by the part of
            // its Message-Id before the @, not by its file name.
            return Directory.GetDirectories(backupFolder).OrderBy(d => d).Select(d => Directory.GetFiles(d)
                .Select(file => MimeMessage.Load(file).MessageId.Split('@')[0]).OrderBy(id => id).ToList()).ToList();
        }

        [Fact]
        public async Task FullBackup_SavesEveryMessageOverListPages_AndStoresTheNewest100() {
            AddMessages(Ids(1, 105).ToArray());

            await backupController.MakeBackupAsync();

            Assert.Equal(Ids(1, 105), Assert.Single(SavedIdsPerRun()));
            string folder = Directory.GetDirectories(backupFolder).Single();
            // The saved file name is the subject stripped of non-alphanumerics plus the id, so
            // "Hello, World #m042" and m042 give HelloWorldm042_m042.eml.
            Assert.Contains("Body of m042 \u00e0 caf\u00e9", File.ReadAllText(Path.Combine(folder, "HelloWorldm042_m042.eml"), Latin1));
            // Of the 105 ids, only the newest 100, m006 to m105, are kept as state.
            Assert.Equal(Ids(6, 105), config.LatestDownloadedMessageIds);
        }

        [Fact]
        public async Task IncrementalBackup_SavesOnlyNewerMessages_AndDropsVanishedIds() {
            // m003 is known but gone from the mailbox, so only m004 and m005 are new. The stored
            // list keeps the known ids that survive plus the new ones.
            AddMessages("m001", "m002", "m004", "m005");
            config.LatestDownloadedMessageIds = new List<string> { "m001", "m002", "m003" };

            await backupController.MakeBackupAsync();

            Assert.Equal(new[] { "m004", "m005" }, Assert.Single(SavedIdsPerRun()));
            Assert.Equal(new[] { "m001", "m002", "m004", "m005" }, config.LatestDownloadedMessageIds);
        }

        [Fact]
        public async Task IncrementalBackup_FromNewestMessageIdAlone() {
            AddMessages("m001", "m002", "m003");
            // With no id list stored, the single newest id marks where the last backup stopped, so
            // only m003 follows it.
            config.NewestMessageId = "m002";

            await backupController.MakeBackupAsync();

            Assert.Equal(new[] { "m003" }, Assert.Single(SavedIdsPerRun()));
            Assert.Equal(new[] { "m002", "m003" }, config.LatestDownloadedMessageIds);
        }

        [Fact]
        public async Task MessageTheServerCantDeliver_IsLoggedAndSkipped() {
            AddMessages("m001", "m003");
            Process.Start("ln", "-s missing.eml " + Path.Combine(mailbox, "m002.eml")).WaitForExit();

            await backupController.MakeBackupAsync();

            Assert.Equal(new[] { "m001", "m003" }, Assert.Single(SavedIdsPerRun()));
            Assert.Contains("BackupController.DownloadEmailsAsync: error code is 404", Program.Log());
        }

        [Fact]
        public async Task UnreachableServer_IsLoggedAndRethrown() {
            // A fresh free port with nothing listening makes the very first request fail.
            Environment.SetEnvironmentVariable("GMAIL_API_URL", "http://127.0.0.1:" + FreePort() + "/");

            await Assert.ThrowsAnyAsync<Exception>(() => backupController.MakeBackupAsync());

            Assert.Contains("BackupController.MakeBackup: exception", Program.Log());
        }

        [Fact]
        public async Task ServerLostBetweenBatches_FailsTheBackup_AndKeepsTheUnsavedIdsOut() {
            AddMessages(Ids(1, 201).ToArray());

            Task backup = backupController.MakeBackupAsync();
            // Polls every 50 ms until the backup ends or 200 .eml files exist, then stops the
            // server so m201 can't be fetched.
            while (!backup.IsCompleted && (!Directory.Exists(backupFolder) || Directory.GetFiles(backupFolder, "*.eml", SearchOption.AllDirectories).Length < 200)) {
                await Task.Delay(50);
            }
            server.Stop();

            await Assert.ThrowsAnyAsync<Exception>(() => backup);
            // Only the newest 100 of the 200 saved ids are kept, and the unsaved m201 is not among
            // them.
            Assert.Equal(Ids(101, 200), config.LatestDownloadedMessageIds);
        }

        [Fact]
        public async Task SignIn_ReturnsTheStoredCredential() {
            // The credential comes from the token that tests/Program.cs copies into the
            // FileDataStore folder, so no browser sign-in happens.
            var credential = await GoogleHelper.GoogleHelper.GetCredentialsAsync("BeldaRo.credentials.json", "BeldaRo", new[] { Google.Apis.Gmail.v1.GmailService.Scope.GmailReadonly });

            Assert.Equal("stand-in-access-token", credential.Token.AccessToken);
        }
    }
}
