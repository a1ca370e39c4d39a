using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using RF4LocalLauncher;
using RF4MultiplayerMod;
using Xunit;

namespace RF4.Tests
{
    /// <summary>
    /// These tests bind 127.0.0.1:443, 9341 and 9342 and set process-wide variables, so the
    /// collection runs alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition("server", DisableParallelization = true)]
    public class ServerCollection
    {
    }

    /// <summary>The server stand-in (stubs/server) as a child process, with its own update folder.</summary>
    public sealed class StubServer : IDisposable
    {
        /// <summary>
        /// The child process; Dispose kills it and waits for it to exit.
        /// </summary>
        private readonly Process _process;

        public string Thumbprint { get; }
        public string UpdatesDir { get; }
        public string PemPath { get; }

        public StubServer() : this(Array.Empty<string>())
        {
        }

        private StubServer(string[] extraArgs)
        {
            string dir = TestDirs.NewDir();
            UpdatesDir = Path.Combine(dir, "updates");
            Directory.CreateDirectory(UpdatesDir);
            string pem = PemPath = Path.Combine(dir, "server.pem");
            string dll = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ServerStubDll").Value;

            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { dll, "--updates", UpdatesDir, "--cert-out", pem }.Concat(extraArgs))
            {
                psi.ArgumentList.Add(arg);
            }
            _process = Process.Start(psi);
            string line;
            // Ends on a "ready" line or at end of stream; null means the process exited before it
            // was ready.
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("ready"))
            {
                // Substring(12) drops the 12-character prefix "thumbprint: ", leaving only the
                // value.
                if (line.StartsWith("thumbprint: ")) Thumbprint = line.Substring(12);
            }
            if (line == null) throw new InvalidOperationException("The server stand-in did not start.");

            // The mod's HttpClient trusts the stand-in through SSL_CERT_FILE, which OpenSSL reads from
            // the native environment when .NET first loads the root store.
            setenv("SSL_CERT_FILE", pem, 1);
        }

        private HttpClient _http;

        /// <summary>A reply of the stand-in's extra API: GET path, or POST body as JSON to it.</summary>
        public JsonElement Extra(string path, object body = null)
        {
            // Created on first use; this client accepts only a certificate whose thumbprint equals
            // the captured string (an exact, case-sensitive match), whatever SSL_CERT_FILE says.
            _http ??= new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c.Thumbprint == Thumbprint });
            string url = "https://127.0.0.1/api/rf4extra/" + path;
            // With no body it sends a GET, which throws on a non-success status; with a body it
            // POSTs JSON and reads the reply whatever its status. Both block on Result.
            string json = body == null ? _http.GetStringAsync(url).Result : _http.PostAsJsonAsync(url, body).Result.Content.ReadAsStringAsync().Result;
            return JsonDocument.Parse(json).RootElement;
        }

        internal static StubServer WithArgs(params string[] args) => new StubServer(args);

        /// <summary>
        /// Calls the native libc setenv with overwrite=1, which replaces any existing value; this
        /// needs a platform where "libc" resolves.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public void Dispose()
        {
            _http?.Dispose();
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    [Collection("server")]
    public class ServerStubTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;

        public ServerStubTests(StubServer server)
        {
            _server = server;
        }

        /// <summary>Puts a mod zip and its version in the update folder; a manifest given here replaces the computed one.</summary>
        private void Publish(string modVersion, string manifest = null)
        {
            string zip = Path.Combine(_server.UpdatesDir, "mp3dmod.zip");
            // ZipFile.Open in Create mode fails on an existing file, so the previous zip is
            // removed first; File.Delete ignores a missing file.
            File.Delete(zip);
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string e in TestDirs.ModEntries)
                {
                    // Each entry holds the version, a space and the entry name, e.g. "2.0.1
                    // RF4MultiplayerMod/RF4MultiplayerMod.dll", which the update test checks after
                    // install.
                    using (StreamWriter w = new StreamWriter(archive.CreateEntry(e).Open())) w.Write(modVersion + " " + e);
                }
            }
            File.WriteAllText(Path.Combine(_server.UpdatesDir, "mod.ver"), modVersion);
            string manifestPath = Path.Combine(_server.UpdatesDir, "manifest.json");
            // Removing an earlier manifest keeps one test's manifest from leaking into the next
            // test.
            File.Delete(manifestPath);
            if (manifest != null) File.WriteAllText(manifestPath, manifest);
        }

        private static async Task<bool> Until(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms (about 5 s), then evaluates once more so the result
            // reflects the final state.
            for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
            return condition();
        }

        [Fact]
        public async Task UpdateCheck_CachesNewerMod_ThatEnsureModReadyInstalls()
        {
            TestDirs.UseFreshAppData();
            Publish("2.0.1");

            UpdateResult r = await UpdateManager.CheckAndApplyAsync("127.0.0.1", _server.Thumbprint, null, null);

            Assert.Equal(UpdateOutcome.ModUpdated, r.Outcome);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.UpdatesDir, "mp3dmod.zip")), File.ReadAllBytes(UpdateManager.GetCachedModZipPath()));
            string exe = TestDirs.NewGameDir();
            Assert.Contains("2.0.1", ModManager.EnsureModReady(exe, "127.0.0.1", "Tester", true, null));
            string dll = Path.Combine(Path.GetDirectoryName(exe), "RF4MultiplayerMod", "RF4MultiplayerMod.dll");
            Assert.Equal("2.0.1 RF4MultiplayerMod/RF4MultiplayerMod.dll", File.ReadAllText(dll));
        }

        [Fact]
        public async Task UpdateCheck_RefusesModWithWrongSha256()
        {
            TestDirs.UseFreshAppData();
            Publish("2.0.2", "{\"mod_version\":\"2.0.2\",\"mod_sha256\":\"" + new string('0', 64) + "\"}");

            UpdateResult r = await UpdateManager.CheckAndApplyAsync("127.0.0.1", _server.Thumbprint, null, null);

            Assert.Equal(UpdateOutcome.SkippedOrFailed, r.Outcome);
            Assert.Contains("SHA256", r.Message);
            // A rejected zip must leave the update cache folder empty.
            Assert.Empty(Directory.GetFiles(UpdateManager.GetUpdatesCacheDir()));
        }

        [Fact]
        public async Task UpdateCheck_SameModVersion_IsUpToDate()
        {
            TestDirs.UseFreshAppData();
            // Publishing the bundled version means the server has nothing newer to offer.
            Publish(BuildDefaults.ModBundleVersion);

            UpdateResult r = await UpdateManager.CheckAndApplyAsync("127.0.0.1", _server.Thumbprint, null, null);

            Assert.Equal(UpdateOutcome.UpToDate, r.Outcome);
            Assert.False(File.Exists(UpdateManager.GetCachedModZipPath()));
        }

        [Fact]
        public async Task Probe_ReportsServerOnline()
        {
            ProbeResult r = await ServerProbe.CheckAsync("127.0.0.1", 3000);

            Assert.True(r.LoginPortOpen && r.RealtimePortOpen);
            Assert.StartsWith("Онлайн", r.Summary);
        }

        [Fact]
        public async Task Relay_ShowsPeersAndVoiceDistance_AndLeaveRemovesPeer()
        {
            using var a = new MultiplayerClient(new ModConfig { ServerHost = "127.0.0.1" });
            // Not in a using block, because it is disposed explicitly below to make it leave.
            var b = new MultiplayerClient(new ModConfig { ServerHost = "127.0.0.1" });
            float heardAt = -1;
            // Records the distance only for voice from a; any other sender sets -2 so the wait
            // fails.
            b.OnVoiceReceived += (id, metres, audio) => heardAt = id == a.PlayerId ? metres : -2;
            a.Start();
            b.Start();
            // Both are in "lake", at X 1 and 4, so the expected voice distance is 3 and the scene
            // count is 2.
            a.UpdateLocalState(new SyncPacket { Scene = "lake", X = 1 });
            b.UpdateLocalState(new SyncPacket { Scene = "lake", X = 4 });

            Assert.True(await Until(() => a.GetRemotePlayersSnapshot().Any(p => p.Id == b.PlayerId) && b.GetRemotePlayersSnapshot().Any(p => p.Id == a.PlayerId)));
            Assert.Equal(2, a.GetSceneCountsSnapshot()["lake"]);
            a.SendVoiceFrame(new byte[] { 0xFF, 0x7F }, 2);
            Assert.True(await Until(() => heardAt == 3));

            // Disposing b should make the relay drop it from a's remote list.
            b.Dispose();
            Assert.True(await Until(() => a.GetRemotePlayersSnapshot().Count == 0));
        }
    }

    [Collection("server")]
    public class ServerProbeClosedPortTests
    {
        [Fact]
        public async Task Probe_ReportsClosedRealtimePort()
        {
            using (StubServer.WithArgs("--tcp-port", "9343"))
            {
                ProbeResult r = await ServerProbe.CheckAsync("127.0.0.1", 3000);

                Assert.True(r.LoginPortOpen);
                Assert.False(r.RealtimePortOpen);
                Assert.Equal("Порт 9341 закрыт", r.Summary);
            }
        }
    }
}
