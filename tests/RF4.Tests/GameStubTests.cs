/*
 * Runs the mod end to end: the launcher installs the bundle it carries from the update cache into
 * a fresh game folder, the GameStubDll program is installed into that folder for a 450-frame run
 * with an F9 key script, and GameManager.LaunchGame starts it. The mod's log must then show
 * activation, an F9 disable and an F9 re-enable, in that order.
 */
using System.Diagnostics;
using System.Reflection;
using RF4LocalLauncher;
using Xunit;

namespace RF4.Tests
{
    [Collection("appdata")]
    public class GameStubTests
    {
        [Fact]
        public void LaunchedGame_LoadsModThroughDoorstop_AndF9TogglesItInFrames()
        {
            // The zip of the mod's build output (the one the launcher carries) is placed in the update
            // cache, and the launcher installs it from there into a fresh game folder.
            TestDirs.UseFreshAppData();
            Directory.CreateDirectory(UpdateManager.GetUpdatesCacheDir());
            using (Stream bundle = typeof(ModManager).Assembly.GetManifestResourceStream("mp3dmod.zip"))
            using (FileStream cached = File.Create(UpdateManager.GetCachedModZipPath()))
            {
                bundle.CopyTo(cached);
            }
            // EnsureModReady reports this version text back, so finding CACHED01 in its message
            // shows the cached zip was the one installed.
            File.WriteAllText(UpdateManager.GetCachedModVersionPath(), "CACHED01");
            string exe = TestDirs.NewGameDir();
            string gameDir = Path.GetDirectoryName(exe);
            Assert.Contains("CACHED01", ModManager.EnsureModReady(exe, "127.0.0.1", "Tester", true, new LauncherSettings { DisableRadio = true }));

            string keys = Path.Combine(gameDir, "keys.txt");
            // Each line is frame, direction and key: F9 goes down at 360 and again at 400, so the
            // mod is switched off and then back on well before frame 450 ends the run.
            File.WriteAllText(keys, "360 down F9\n365 up F9\n400 down F9\n405 up F9\n");
            string stub = typeof(GameStubTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GameStubDll").Value;
            using (Process install = Process.Start("dotnet", new[] { stub, "--install", gameDir, "--frames", "450", "--script", keys }))
            {
                Assert.True(install.WaitForExit(30000));
            }

            using (Process game = GameManager.LaunchGame(exe, "EN"))
            {
                Assert.True(game.WaitForExit(60000));
                Assert.Equal(0, game.ExitCode);
            }

            string log = File.ReadAllText(Path.Combine(gameDir, "RF4MultiplayerMod", "rf4_mp_mod.log"));
            int active = log.IndexOf("is ACTIVE!", StringComparison.Ordinal);
            int off = log.IndexOf("[Hotkey F9] 3D Players Mod enabled = False", StringComparison.Ordinal);
            int on = log.IndexOf("[Hotkey F9] 3D Players Mod enabled = True", StringComparison.Ordinal);
            // Comparing the IndexOf positions checks the order of the three lines, and the whole
            // log is the failure message.
            Assert.True(active >= 0 && off > active && on > off, log);
        }
    }
}
