using System.Diagnostics;
using System.Reflection;
using RF4LocalLauncher;

namespace RF4.Tests
{
    /// <summary>
    /// One game folder set up by the launcher's ModManager (the mod bundle it carries) and run in the
    /// game stand-in (stubs/game) as a child process; the stand-in prints the scene when it ends.
    /// </summary>
    internal sealed class GameRun
    {
        private static readonly string StubDll = typeof(GameRun).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GameStubDll").Value;

        public string Exe { get; }
        public string GameDir => Path.GetDirectoryName(Exe);
        public string ModDir => Path.Combine(GameDir, "RF4MultiplayerMod");
        public string Output { get; private set; } = string.Empty;
        private Process _process;

        private GameRun(string exe)
        {
            Exe = exe;
        }

        /// <summary>Installs the mod for playerName; radio is off (its COM player can't run here).</summary>
        public static GameRun Install(string playerName, LauncherSettings settings = null)
        {
            TestDirs.UseFreshAppData();
            settings ??= new LauncherSettings();
            settings.DisableRadio = true;
            string exe = TestDirs.NewGameDir();
            ModManager.EnsureModReady(exe, "127.0.0.1", playerName, true, settings);
            return new GameRun(exe);
        }

        public string ModLog => File.Exists(Path.Combine(ModDir, "rf4_mp_mod.log"))
            ? ReadShared(Path.Combine(ModDir, "rf4_mp_mod.log")) : string.Empty;

        /// <summary>Changes one key of rf4_mp_config.ini (appended when missing).</summary>
        public void SetConfig(string key, string value)
        {
            string path = Path.Combine(ModDir, "rf4_mp_config.ini");
            List<string> lines = File.ReadAllLines(path).Where(l => !l.StartsWith(key + "=", StringComparison.Ordinal)).ToList();
            lines.Add(key + "=" + value);
            File.WriteAllLines(path, lines);
        }

        /// <summary>Starts the stand-in with a key script (lines as "120 down F9") and stand-in options.</summary>
        public GameRun Start(string script, string certPem = null, params string[] options)
        {
            string scriptPath = Path.Combine(GameDir, "keys.txt");
            File.WriteAllText(scriptPath, script ?? string.Empty);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = GameDir };
            foreach (string a in new[] { StubDll, "--game-dir", GameDir, "--script", scriptPath }.Concat(options))
            {
                psi.ArgumentList.Add(a);
            }
            if (certPem != null)
            {
                psi.Environment["SSL_CERT_FILE"] = certPem;
            }
            _process = Process.Start(psi);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (this) Output += e.Data + "\n"; };
            _process.BeginOutputReadLine();
            return this;
        }

        /// <summary>Waits for the run to end (it ends after its --frames) and returns its printed output.</summary>
        public string WaitForEnd(int timeoutMs = 90000)
        {
            if (!_process.WaitForExit(timeoutMs))
            {
                _process.Kill();
                throw new TimeoutException("The game stand-in did not finish.\n" + ModLog);
            }
            _process.WaitForExit();
            return Output;
        }

        /// <summary>Polls the mod's log until it contains text.</summary>
        public bool WaitForLog(string text, int timeoutMs = 60000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (ModLog.Contains(text, StringComparison.Ordinal)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        private static string ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs))
            {
                return r.ReadToEnd();
            }
        }
    }
}
