/*
 * With a fresh AppData and nothing placed in the update cache, EnsureModReady falls back to the
 * bundle embedded in the launcher, reports BuildDefaults.ModBundleVersion and unpacks the mod DLL,
 * logo image and intro video into RF4MultiplayerMod.
 */
using RF4LocalLauncher;
using Xunit;

namespace RF4.Tests
{
    [Collection("appdata")]
    public class LauncherBundleTests
    {
        [Fact]
        public void EnsureModReady_WithEmptyCache_ExtractsEmbeddedBundle()
        {
            TestDirs.UseFreshAppData();
            string exe = TestDirs.NewGameDir();
            string modDir = Path.Combine(Path.GetDirectoryName(exe), "RF4MultiplayerMod");

            Assert.True(ModManager.HasEmbeddedMod());
            string msg = ModManager.EnsureModReady(exe, "127.0.0.1", "Tester", true, new LauncherSettings());

            Assert.Contains(BuildDefaults.ModBundleVersion, msg);
            Assert.True(File.Exists(Path.Combine(modDir, "RF4MultiplayerMod.dll")));
            Assert.True(File.Exists(Path.Combine(modDir, "custom_logo.png")));
            Assert.True(File.Exists(Path.Combine(modDir, "OP_logo.mp4")));
        }
    }
}
