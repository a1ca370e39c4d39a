/*
 * Installs and maintains the players' 3D mod beside the game executable. EnsureModReady does a
 * full re-extraction when any required file is missing or the `.mod_version` marker differs from
 * GetEffectiveModBundleVersion. That version comes from UpdateManager's cache when a cached
 * archive exists, otherwise from a built-in constant. ExtractModBundle uses the same rule to pick
 * the cached ZIP or the embedded resource. On the enabled path it then rewrites
 * doorstop_config.ini with enabled=true, regenerates rf4_mp_config.ini from the host, player name
 * and settings, and copies the splash video into the StreamingAssets locale folders.
 * SetDoorstopEnabled only rewrites a doorstop config that already exists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace RF4LocalLauncher
{
    /// <summary>
    /// Управляет 3D-модом игроков: архив мода (скачанный в кеш обновлений или встроенный ZIP)
    /// распаковывается в папку игры, в RF4MultiplayerMod кладётся конфиг, а winhttp.doorstop
    /// настраивается на загрузку мода.
    /// </summary>
    public static class ModManager
    {
        /// <summary>
        /// HasEmbeddedMod and ExtractModBundle both look up the manifest resource by this exact
        /// name. If the name does not match, the embedded route is unavailable and ExtractModBundle
        /// throws when there is no cached archive.
        /// </summary>
        private const string EmbeddedZipName = "mp3dmod.zip";
        /// <summary>
        /// Marker file in the mod folder holding the bundle version that was last extracted.
        /// IsCurrentVersion compares its trimmed text case-insensitively against the effective
        /// bundle version.
        /// </summary>
        private const string VersionFileName = ".mod_version";

        /// <summary>Есть ли в лаунчере встроенный архив 3D-мода.</summary>
        public static bool HasEmbeddedMod()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has that name. The stream is
            // opened only to test that it exists, and the using block disposes it at once.
            using (Stream s = asm.GetManifestResourceStream(EmbeddedZipName))
            {
                return s != null;
            }
        }

        /// <summary>Путь к логу мода рядом с игрой (RF4MultiplayerMod\rf4_mp_mod.log).</summary>
        public static string GetModLogPath(string gameExePath)
        {
            // A missing input gives an empty string rather than null, so callers get a string in
            // every case.
            if (string.IsNullOrWhiteSpace(gameExePath))
            {
                return string.Empty;
            }

            // GetDirectoryName gives null for a root path and an empty string for a bare file
            // name; both count as having no log location.
            string gameDir = Path.GetDirectoryName(gameExePath);
            if (string.IsNullOrEmpty(gameDir))
            {
                return string.Empty;
            }

            // Example: "C:\Games\RF4\rf4_x64.exe" becomes
            // "C:\Games\RF4\RF4MultiplayerMod\rf4_mp_mod.log". The file's existence is not
            // checked.
            return Path.Combine(gameDir, @"RF4MultiplayerMod\rf4_mp_mod.log");
        }

        /// <summary>
        /// Доустановить/обновить 3D-мод: при необходимости распаковать архив мода целиком,
        /// записать конфиг rf4_mp_config.ini, выставить состояние winhttp.doorstop и разложить видео-заставку.
        /// Возвращает краткое описание результата для лога лаунчера.
        /// </summary>
        public static string EnsureModReady(string gameExePath, string serverHost, string playerName, bool enable3DPlayers, LauncherSettings settings)
        {
            // Precondition failures come back as message strings. Extraction failures are not
            // caught here, so IO errors or the missing-archive exception from ExtractModBundle
            // reach the caller.
            if (string.IsNullOrWhiteSpace(gameExePath))
            {
                return "Путь к игре не задан.";
            }

            string gameDir = Path.GetDirectoryName(gameExePath);
            if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
            {
                return "Папка игры не найдена.";
            }

            // Disabling only flips an existing doorstop config to enabled=false. The mod files
            // stay on disk, and no mod config is written.
            if (!enable3DPlayers)
            {
                SetDoorstopEnabled(gameExePath, false);
                return "3D-мод отключён пользователем.";
            }

            string modDir = Path.Combine(gameDir, "RF4MultiplayerMod");
            string doorstopDll = Path.Combine(gameDir, "winhttp.dll");
            string doorstopConfig = Path.Combine(gameDir, "doorstop_config.ini");
            string modDll = Path.Combine(modDir, "RF4MultiplayerMod.dll");
            string coreClr = Path.Combine(modDir, "coreclr.dll");
            string customLogo = Path.Combine(modDir, "custom_logo.png");
            string customVideo = Path.Combine(modDir, "OP_logo.mp4");
            string versionFile = Path.Combine(modDir, VersionFileName);

            // Any one missing file, or a stale or absent version marker, triggers a full
            // extraction of the whole archive. Example: if only custom_logo.png was deleted, every
            // entry is rewritten.
            bool needExtract = !File.Exists(doorstopDll)
                || !File.Exists(doorstopConfig)
                || !File.Exists(modDll)
                || !File.Exists(coreClr)
                || !File.Exists(customLogo)
                || !File.Exists(customVideo)
                || !IsCurrentVersion(versionFile);

            // Read once for the marker and the message. IsCurrentVersion reads the same source
            // separately, so both agree unless the cache changes between the two calls.
            string bundleVersion = GetEffectiveModBundleVersion();
            string detail;

            if (needExtract)
            {
                // Extraction runs before the marker is written. If extraction throws, the old
                // marker stays and the next call tries again.
                ExtractModBundle(gameDir);
                // Ensures the folder exists even if the archive had no entries under it, so the
                // marker write cannot fail on a missing directory. The marker is UTF-8 without a
                // BOM, so the trimmed read in IsCurrentVersion matches exactly.
                Directory.CreateDirectory(modDir);
                File.WriteAllText(versionFile, bundleVersion, new UTF8Encoding(false));
                detail = "3D-мод игроков установлен/обновлён автоматически (" + bundleVersion + ").";
            }
            else
            {
                detail = "3D-мод игроков актуален (" + bundleVersion + ").";
            }

            // Runs on every enabled call, overwriting any doorstop_config.ini from the archive and
            // undoing an earlier SetDoorstopEnabled(false).
            WriteDoorstopConfig(doorstopConfig, true);
            // The mod config is regenerated on each call, so manual edits to rf4_mp_config.ini do
            // not survive a launch.
            WriteModConfig(Path.Combine(modDir, "rf4_mp_config.ini"), serverHost, playerName, true, settings);
            // Runs after extraction so that a freshly extracted OP_logo.mp4 is the source.
            DeployCustomSplashVideo(gameDir, modDir);

            return detail;
        }

        /// <summary>
        /// Скопировать RF4MultiplayerMod\OP_logo.mp4 в языковые папки rf4_x64_Data\StreamingAssets
        /// (ru-RU, en-US и все, где заставка уже есть); оригинал сохраняется как *.orig.
        /// </summary>
        private static void DeployCustomSplashVideo(string gameDir, string modDir)
        {
            // Every failure is swallowed: the splash video is optional and must never make
            // EnsureModReady fail.
            try
            {
                string sourceVideo = Path.Combine(modDir, "OP_logo.mp4");
                if (!File.Exists(sourceVideo))
                {
                    return;
                }

                FileInfo sourceInfo = new FileInfo(sourceVideo);
                // A source under 1 KB is skipped and not treated as a usable video.
                if (sourceInfo.Length < 1024L)
                {
                    return;
                }

                string streamingAssets = Path.Combine(gameDir, @"rf4_x64_Data\StreamingAssets");
                if (!Directory.Exists(streamingAssets))
                {
                    return;
                }

                string[] dirs = Directory.GetDirectories(streamingAssets);
                for (int i = 0; i < dirs.Length; i++)
                {
                    string dirName = Path.GetFileName(dirs[i]);
                    string target = Path.Combine(dirs[i], "OP_logo.mp4");
                    // ru-RU and en-US always receive the video, even without an existing one.
                    // Other locale folders are touched only if they already contain OP_logo.mp4.
                    bool isKnownLocale = string.Equals(dirName, "ru-RU", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(dirName, "en-US", StringComparison.OrdinalIgnoreCase);
                    if (!isKnownLocale && !File.Exists(target))
                    {
                        continue;
                    }

                    string orig = target + ".orig";
                    // The backup is made once: an existing .orig is never overwritten. A target
                    // with the same length as the source is taken to be the mod video already, so
                    // it is not backed up.
                    if (File.Exists(target) && !File.Exists(orig))
                    {
                        try
                        {
                            FileInfo targetInfo = new FileInfo(target);
                            if (targetInfo.Length != sourceInfo.Length)
                            {
                                File.Copy(target, orig, false);
                            }
                        }
                        catch
                        {
                        }
                    }

                    bool needCopy = true;
                    if (File.Exists(target))
                    {
                        FileInfo existing = new FileInfo(target);
                        // The copy is skipped when the target matches the source size and is at
                        // least as new, so repeated launches do not rewrite identical files.
                        if (existing.Length == sourceInfo.Length && existing.LastWriteTimeUtc >= sourceInfo.LastWriteTimeUtc)
                        {
                            needCopy = false;
                        }
                    }

                    if (needCopy)
                    {
                        try
                        {
                            // Overwrites the target; a failure (for example a file in use) affects
                            // only this folder, and the loop continues.
                            File.Copy(sourceVideo, target, true);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Быстро включить/выключить winhttp.doorstop (без перераспаковки файлов).</summary>
        public static void SetDoorstopEnabled(string gameExePath, bool enabled)
        {
            // Every failure, including a null path or an unwritable config, ends silently as a
            // no-op.
            try
            {
                if (string.IsNullOrWhiteSpace(gameExePath))
                {
                    return;
                }

                string gameDir = Path.GetDirectoryName(gameExePath);
                if (string.IsNullOrEmpty(gameDir))
                {
                    return;
                }

                string doorstopConfig = Path.Combine(gameDir, "doorstop_config.ini");
                // A config is never created here, so disabling on a game where the mod was never
                // installed does nothing.
                if (!File.Exists(doorstopConfig))
                {
                    return;
                }

                WriteDoorstopConfig(doorstopConfig, enabled);
            }
            catch
            {
            }
        }

        /// <summary>Версия архива мода: скачанного в кеш обновлений, иначе встроенного.</summary>
        public static string GetEffectiveModBundleVersion()
        {
            // A cached version counts only when both the cached ZIP and its version file exist.
            // This is the same test ExtractModBundle uses, so the reported version and the
            // extracted archive come from the same source.
            try
            {
                string zipPath = UpdateManager.GetCachedModZipPath();
                string verPath = UpdateManager.GetCachedModVersionPath();
                if (File.Exists(zipPath) && File.Exists(verPath))
                {
                    string cached = File.ReadAllText(verPath, Encoding.UTF8).Trim();
                    if (!string.IsNullOrEmpty(cached))
                    {
                        return cached;
                    }
                }
            }
            catch
            {
            }

            // Fallback version for the embedded archive. It is the same literal as
            // UpdateManager.EmbeddedModVersion, which the update check compares against.
            return "BC8CA033B97D";
        }

        private static bool IsCurrentVersion(string versionPath)
        {
            try
            {
                if (!File.Exists(versionPath))
                {
                    return false;
                }

                string value = File.ReadAllText(versionPath, Encoding.UTF8).Trim();
                // A missing or unreadable marker gives false, which forces extraction in
                // EnsureModReady.
                return string.Equals(value, GetEffectiveModBundleVersion(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The cached archive wins over the embedded one whenever both cache files are present.
        /// </summary>
        private static void ExtractModBundle(string gameDir)
        {
            string cachedZip = UpdateManager.GetCachedModZipPath();
            string cachedVer = UpdateManager.GetCachedModVersionPath();
            if (File.Exists(cachedZip) && File.Exists(cachedVer))
            {
                using (FileStream fileStream = File.OpenRead(cachedZip))
                {
                    ExtractZipStream(fileStream, gameDir);
                }
            }
            else
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream resStream = asm.GetManifestResourceStream(EmbeddedZipName))
                {
                    if (resStream == null)
                    {
                        throw new InvalidOperationException("В лаунчер не встроен архив 3D-мода (mp3dmod.zip).");
                    }

                    ExtractZipStream(resStream, gameDir);
                }
            }
        }

        private static void ExtractZipStream(Stream zipStream, string gameDir)
        {
            // A trailing separator is added so the prefix test below cannot match a sibling
            // folder: "C:\Games\RF4\" is not a prefix of "C:\Games\RF4Mod\x".
            string gameDirFull = Path.GetFullPath(gameDir);
            if (!gameDirFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                gameDirFull += Path.DirectorySeparatorChar;
            }

            using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                for (int i = 0; i < zip.Entries.Count; i++)
                {
                    ZipArchiveEntry entry = zip.Entries[i];
                    // ZIP entry names use '/', which is converted to the platform separator before
                    // combining.
                    string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    if (string.IsNullOrEmpty(relative))
                    {
                        continue;
                    }

                    // GetFullPath resolves ".." segments, so the prefix check compares the real
                    // target location.
                    string destination = Path.GetFullPath(Path.Combine(gameDirFull, relative));
                    if (!destination.StartsWith(gameDirFull, StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // защита от path traversal в zip
                    }

                    // Entry names ending in a separator are directory entries; they create a
                    // folder and carry no data.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                        entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    string parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // FileMode.Create truncates existing files. A file locked by a running game
                    // throws, aborts the rest of the extraction and propagates out of
                    // EnsureModReady.
                    using (Stream entryStream = entry.Open())
                    using (FileStream outStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        entryStream.CopyTo(outStream);
                    }
                }
            }
        }

        /// <summary>
        /// Regenerates the whole file on each call; only the enabled value varies. The paths are
        /// relative to the game folder.
        /// </summary>
        private static void WriteDoorstopConfig(string path, bool enabled)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[General]");
            sb.AppendLine("enabled=" + (enabled ? "true" : "false"));
            // Points the loader at the same mod DLL whose presence EnsureModReady checks.
            sb.AppendLine(@"target_assembly=RF4MultiplayerMod\RF4MultiplayerMod.dll");
            sb.AppendLine("redirect_output_log=false");
            sb.AppendLine("boot_config_override=");
            sb.AppendLine("ignore_disable_switch=false");
            sb.AppendLine();
            sb.AppendLine("[UnityMono]");
            sb.AppendLine("dll_search_path_override=");
            sb.AppendLine("debug_enabled=false");
            sb.AppendLine("debug_address=127.0.0.1:10000");
            sb.AppendLine("debug_suspend=false");
            sb.AppendLine();
            sb.AppendLine("[Il2Cpp]");
            sb.AppendLine(@"coreclr_path=RF4MultiplayerMod\coreclr.dll");
            sb.AppendLine(@"corlib_dir=RF4MultiplayerMod\");

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// A null settings object enables every module. Each flag below is the inverse of the
        /// matching Disable setting.
        /// </summary>
        private static void WriteModConfig(string path, string serverHost, string playerName, bool enabled, LauncherSettings settings)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A blank host falls back to a fixed default address; a blank name becomes "Auto".
            string host = string.IsNullOrWhiteSpace(serverHost) ? "203.0.113.52" : serverHost.Trim();
            string name = string.IsNullOrWhiteSpace(playerName) ? "Auto" : playerName.Trim();

            bool mapOverlay = settings == null || !settings.DisableMapOverlay;
            bool radio = settings == null || !settings.DisableRadio;
            bool voice = settings == null || !settings.DisableVoiceChat;
            bool boatPassenger = settings == null || !settings.DisableBoatPassenger;
            bool photoAndShores = settings == null || !settings.DisablePhotoAndShores;
            bool baitBoatAndSonar = settings == null || !settings.DisableBaitBoatAndSonar;
            bool rpgMenu = settings == null || !settings.DisableRpgMenu;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Автоматически настроено лаунчером RF4_Launcher v29");
            sb.AppendLine("server_host=" + host);
            // The port comes from BuildDefaults and cannot be overridden through this method.
            sb.AppendLine("server_port=" + BuildDefaults.MpSyncPort);
            sb.AppendLine("player_name=" + name);
            sb.AppendLine("enabled=" + (enabled ? "true" : "false"));
            sb.AppendLine("show_nameplates=true");
            sb.AppendLine("eye_height_offset=1.65");
            sb.AppendLine("model_scale=1.0");
            sb.AppendLine("send_interval_ms=50");
            sb.AppendLine("character_prefab=characters/pers_m_1");
            sb.AppendLine(@"custom_obj_path=models\player.obj");
            sb.AppendLine(@"custom_texture_path=models\player.png");
            sb.AppendLine();
            sb.AppendLine("# Модули v29 (Этапы 1-3)");
            sb.AppendLine("map_overlay=" + (mapOverlay ? "true" : "false"));
            sb.AppendLine("radio=" + (radio ? "true" : "false"));
            sb.AppendLine("radio_volume=45");
            sb.AppendLine("voice=" + (voice ? "true" : "false"));
            sb.AppendLine("voice_volume=85");
            sb.AppendLine("boat_passenger=" + (boatPassenger ? "true" : "false"));
            // One setting drives three keys here (photo mode, open shores, smart boat rent), and
            // baitBoatAndSonar drives the next two.
            sb.AppendLine("photo_mode=" + (photoAndShores ? "true" : "false"));
            sb.AppendLine("open_shores=" + (photoAndShores ? "true" : "false"));
            sb.AppendLine("smart_boat_rent=" + (photoAndShores ? "true" : "false"));
            sb.AppendLine("bait_boat=" + (baitBoatAndSonar ? "true" : "false"));
            sb.AppendLine("castable_sonar=" + (baitBoatAndSonar ? "true" : "false"));
            sb.AppendLine("rpg_menu=" + (rpgMenu ? "true" : "false"));

            // Written without a BOM, like the other files this class produces.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
