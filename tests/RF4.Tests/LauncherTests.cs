/*
 * Tests for the launcher's parts, with TestDirs supplying temporary folders, a fresh config root
 * through XDG_CONFIG_HOME, fake rf4_x64.exe files and hand-built mod zips in the update cache.
 * They cover game-path validation, region normalising, launching, mod install and doorstop
 * toggling, version comparison, settings persistence and host resolution. XDG_CONFIG_HOME is
 * process-wide, so the tests that set it share the appdata collection, which keeps xunit from
 * running them at the same time.
 */
using System.Diagnostics;
using System.IO.Compression;
using RF4LocalLauncher;
using Xunit;

namespace RF4.Tests
{
    /// <summary>Temporary folders and AppData (XDG_CONFIG_HOME on Linux) for launcher tests.</summary>
    internal static class TestDirs
    {
        public static string NewDir()
        {
            // The first 10 hex digits of a new GUID give a short folder name that is unlikely to
            // clash between tests.
            string dir = Path.Combine(Path.GetTempPath(), "rf4t_" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string UseFreshAppData()
        {
            string dir = NewDir();
            // Setting the variable for the whole process moves where the launcher looks for its
            // settings and update cache, so each caller starts from an empty one.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }

        /// <summary>A game folder with a file named rf4_x64.exe; returns the exe path.</summary>
        public static string NewGameDir(string exeText = "")
        {
            string exe = Path.Combine(NewDir(), "rf4_x64.exe");
            // The default empty text is enough for path checks, which look only at the file; the
            // launch test passes a shell script here instead so the file can run.
            File.WriteAllText(exe, exeText);
            return exe;
        }

        /// <summary>Places a mod zip with the given entries into the launcher's update cache.</summary>
        public static void PutCachedMod(string version, params string[] entries)
        {
            Directory.CreateDirectory(UpdateManager.GetUpdatesCacheDir());
            // ZipArchiveMode.Create refuses an existing file, so this is called once per fresh
            // AppData.
            using (ZipArchive zip = ZipFile.Open(UpdateManager.GetCachedModZipPath(), ZipArchiveMode.Create))
            {
                foreach (string e in entries)
                {
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(e).Open()))
                    {
                        // Each entry's content is just its own name, enough for the install to
                        // copy files without a real mod.
                        w.Write(e);
                    }
                }
            }
            // This text is the version EnsureModReady echoes in its message.
            File.WriteAllText(UpdateManager.GetCachedModVersionPath(), version);
        }

        /// <summary>
        /// winhttp.dll at the game root and the mod's files under RF4MultiplayerMod, matching the
        /// folders the install tests check.
        /// </summary>
        public static readonly string[] ModEntries =
        {
            "winhttp.dll", "RF4MultiplayerMod/RF4MultiplayerMod.dll", "RF4MultiplayerMod/coreclr.dll",
            "RF4MultiplayerMod/custom_logo.png", "RF4MultiplayerMod/OP_logo.mp4"
        };
    }

    [Collection("appdata")]
    public class LauncherTests
    {
        [Fact]
        public void ValidateGamePath_ReportsEachKindOfBadInput()
        {
            string exe = TestDirs.NewGameDir();
            string other = Path.Combine(Path.GetDirectoryName(exe), "launcher.exe");
            File.WriteAllText(other, "");

            // Blank input is reported before any other check, and the normalised path comes back
            // empty.
            Assert.Equal("Укажите путь к файлу rf4_x64.exe.", GameManager.ValidateGamePath("  ", out string n));
            Assert.Equal(string.Empty, n);
            Assert.StartsWith("Путь к игре должен быть абсолютным", GameManager.ValidateGamePath("Game/rf4_x64.exe", out _));
            Assert.StartsWith("Файл не найден:", GameManager.ValidateGamePath(exe + ".missing", out _));
            Assert.Contains("выбран файл: launcher.exe", GameManager.ValidateGamePath(other, out _));
            // Surrounding spaces and quotes are stripped, so a quoted pasted path passes and n is
            // the bare exe path.
            Assert.Null(GameManager.ValidateGamePath(" \"" + exe + "\" ", out n));
            Assert.Equal(exe, n);
        }

        [Fact]
        public void NormalizeRegion_UppercasesValidCodesAndFallsBackToRu()
        {
            Assert.Equal("DE", GameManager.NormalizeRegion(" de "));
            // An inner space makes the code invalid, so it falls back to RU just as null does.
            Assert.Equal("RU", GameManager.NormalizeRegion("D E"));
            Assert.Equal("RU", GameManager.NormalizeRegion(null));
        }

        [Fact]
        public void LaunchGame_StartsExeInItsFolderWithRegion()
        {
            // The fake exe is a shell script that writes its working directory and arguments to
            // started.txt, recording where and how LaunchGame ran it.
            string exe = TestDirs.NewGameDir("#!/bin/sh\necho \"$(pwd) $*\" > started.txt\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            using (Process p = GameManager.LaunchGame(exe, "pl"))
            {
                p.WaitForExit(10000);
            }

            string dir = Path.GetDirectoryName(exe);
            // pl arrives uppercased after -region, and the working directory is the exe's folder.
            Assert.Equal(dir + " -region PL", File.ReadAllText(Path.Combine(dir, "started.txt")).Trim());
            Assert.Throws<InvalidOperationException>(() => GameManager.LaunchGame(exe + ".missing", "RU"));
        }

        [Fact]
        public void EnsureModReady_InstallsCachedModAndWritesConfigs()
        {
            TestDirs.UseFreshAppData();
            TestDirs.PutCachedMod("V2TEST", TestDirs.ModEntries);
            string exe = TestDirs.NewGameDir();
            string gameDir = Path.GetDirectoryName(exe);
            var settings = new LauncherSettings { DisableRadio = true, DisableRpgMenu = true };

            string msg = ModManager.EnsureModReady(exe, "127.0.0.1", "Tester", true, settings);

            Assert.Contains("V2TEST", msg);
            Assert.True(File.Exists(Path.Combine(gameDir, "RF4MultiplayerMod", "RF4MultiplayerMod.dll")));
            string ini = File.ReadAllText(Path.Combine(gameDir, "RF4MultiplayerMod", "rf4_mp_config.ini"));
            Assert.Contains("server_host=127.0.0.1", ini);
            Assert.Contains("player_name=Tester", ini);
            Assert.Contains("radio=false", ini);
            Assert.Contains("rpg_menu=false", ini);
            Assert.Contains("voice=true", ini);
            string doorstop = Path.Combine(gameDir, "doorstop_config.ini");
            Assert.Contains("enabled=true", File.ReadAllText(doorstop));
            // A second call with nothing changed reports the mod as up to date (актуален).
            Assert.Contains("актуален", ModManager.EnsureModReady(exe, "127.0.0.1", "Tester", true, settings));

            // With the enable flag false the call returns a fixed message and flips
            // doorstop_config.ini to enabled=false.
            Assert.Equal("3D-мод отключён пользователем.", ModManager.EnsureModReady(exe, "127.0.0.1", "Tester", false, settings));
            Assert.Contains("enabled=false", File.ReadAllText(doorstop));
        }

        [Fact]
        public void SetDoorstopEnabled_TogglesExistingConfigOnly()
        {
            TestDirs.UseFreshAppData();
            TestDirs.PutCachedMod("V3TEST", TestDirs.ModEntries);
            string exe = TestDirs.NewGameDir();
            string doorstop = Path.Combine(Path.GetDirectoryName(exe), "doorstop_config.ini");

            // Before any install there is no doorstop_config.ini, and toggling must not create
            // one.
            ModManager.SetDoorstopEnabled(exe, true);
            Assert.False(File.Exists(doorstop));

            // Null settings are accepted; the install writes the doorstop file that the toggles
            // below then edit.
            ModManager.EnsureModReady(exe, "127.0.0.1", "Auto", true, null);
            ModManager.SetDoorstopEnabled(exe, false);
            Assert.Contains("enabled=false", File.ReadAllText(doorstop));
            ModManager.SetDoorstopEnabled(exe, true);
            Assert.Contains("enabled=true", File.ReadAllText(doorstop));
        }

        [Fact]
        public void IsRemoteVersionNewer_ComparesDottedVersionsOnly()
        {
            // Parts compare as numbers, so 10 is newer than 3 even though "10" sorts before "3" as
            // text.
            Assert.True(UpdateManager.IsRemoteVersionNewer("1.3.10", "1.3.3"));
            Assert.False(UpdateManager.IsRemoteVersionNewer("1.3.3", "1.3.3"));
            // A -beta suffix still compares on its dotted numbers, 1.4.0 beating 1.3.3.
            Assert.True(UpdateManager.IsRemoteVersionNewer("1.4.0-beta", "1.3.3"));
            // A hex build id is not a dotted version, so it never counts as newer.
            Assert.False(UpdateManager.IsRemoteVersionNewer("BC8CA033B97D", "1.3.3"));
        }

        [Fact]
        public void LauncherSettings_RoundTripsAndDefaultsOnBadFile()
        {
            TestDirs.UseFreshAppData();
            Assert.Equal(BuildDefaults.DefaultServerHost, LauncherSettings.Load().ServerHost);

            new LauncherSettings { GamePath = "/g/rf4_x64.exe", ServerHost = "127.0.0.1", Enable3DPlayers = false, DisableVoiceChat = true }.Save();
            LauncherSettings loaded = LauncherSettings.Load();
            Assert.Equal("/g/rf4_x64.exe", loaded.GamePath);
            Assert.False(loaded.Enable3DPlayers);
            Assert.True(loaded.DisableVoiceChat);

            // Unparsable JSON loads as defaults rather than throwing, as the two checks below
            // show.
            File.WriteAllText(LauncherSettings.GetSettingsPath(), "{not json");
            loaded = LauncherSettings.Load();
            Assert.True(loaded.Enable3DPlayers);
            Assert.Equal(BuildDefaults.DefaultRegion, loaded.Region);
        }

        [Fact]
        public void HostsManager_ResolvesLiteralsAndNamesAndExplainsFailure()
        {
            Assert.True(HostsManager.ResolveHostToIPv4(" 127.0.0.1 ", out string ip, out _));
            Assert.Equal("127.0.0.1", ip);
            Assert.True(HostsManager.ResolveHostToIPv4("localhost", out ip, out _));
            Assert.Equal("127.0.0.1", ip);
            Assert.False(HostsManager.ResolveHostToIPv4("", out _, out string detail));
            Assert.NotEmpty(detail);
            // The shortened form 127.1 is not accepted as a valid IPv4 address.
            Assert.False(HostsManager.IsValidIPv4("127.1", out _));
        }
    }
}
