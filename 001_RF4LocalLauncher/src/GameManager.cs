/*
 * Finds, checks and starts the game client rf4_x64.exe. AutoDetectGamePath builds an ordered list
 * of candidate paths and returns the first file that exists. The list holds fixed folders on
 * drives C: to G: first, then install locations that AddRegistryCandidates reads from uninstall
 * registry keys. LaunchGame runs ValidateGamePath and NormalizeRegion, calls EnsureGameLanguage to
 * write the locale, and only then starts the process. Validation problems come back as message
 * strings, which LaunchGame turns into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RF4LocalLauncher
{
    /// <summary>
    /// Менеджер для управления игрой
    /// Обрабатывает проверку, валидацию и запуск клиента RF4
    /// </summary>
    public static class GameManager
    {
        /// <summary>
        /// Region codes listed as known values; NormalizeRegion does not check against this list,
        /// so any code matching RegionRegex passes through.
        /// </summary>
        public static readonly string[] KnownRegions = new string[]
        {
            "RU", "CN", "EN", "DE", "PL", "FR", "US", "JP", "KR"
        };

        /// <summary>
        /// Accepts 1 to 16 ASCII letters, digits, underscores or hyphens; a space inside the code
        /// fails the match.
        /// </summary>
        private static readonly Regex RegionRegex = new Regex("^[A-Za-z0-9_-]{1,16}$", RegexOptions.Compiled);

        /// <summary>
        /// Auto-detects the full path to rf4_x64.exe across common drives and the Windows Registry.
        /// Returns empty string if not found.
        /// </summary>
        public static string AutoDetectGamePath()
        {
            var candidates = new List<string>();
            var drives = new[] { "C:", "D:", "E:", "F:", "G:" };
            var subPaths = new[]
            {
                "Games\\RF4\\Game\\rf4_x64.exe",
                "Games\\RF4RU\\Game\\rf4_x64.exe",
                "Games\\RF4EN\\Game\\rf4_x64.exe",
                "Games\\Russian Fishing 4\\Game\\rf4_x64.exe",
                "RF4\\Game\\rf4_x64.exe",
                "Program Files (x86)\\Steam\\steamapps\\common\\Russian Fishing 4\\Game\\rf4_x64.exe",
                "Program Files\\Steam\\steamapps\\common\\Russian Fishing 4\\Game\\rf4_x64.exe",
                "SteamLibrary\\steamapps\\common\\Russian Fishing 4\\Game\\rf4_x64.exe",
                "Steam\\steamapps\\common\\Russian Fishing 4\\Game\\rf4_x64.exe"
            };
            // Every drive is paired with every sub path, giving 45 fixed candidates that come
            // before any registry entry, so a fixed location wins over an install location.
            foreach (var drive in drives)
            {
                foreach (var sub in subPaths)
                {
                    candidates.Add(Path.Combine(drive + "\\", sub));
                }
            }

            // Keys are searched in this order: machine-wide, the 32-bit machine-wide view under
            // WOW6432Node, then per-user; their candidates are appended after the fixed ones.
            AddRegistryCandidates(candidates, Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            AddRegistryCandidates(candidates, Registry.LocalMachine,
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            AddRegistryCandidates(candidates, Registry.CurrentUser,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            // Returns the first existing candidate in list order; an exception while checking or
            // normalizing one candidate only skips it.
            for (int i = 0; i < candidates.Count; i++)
            {
                try
                {
                    if (!string.IsNullOrEmpty(candidates[i]) && File.Exists(candidates[i]))
                    {
                        return Path.GetFullPath(candidates[i]);
                    }
                }
                catch { }
            }

            return string.Empty;
        }

        /// <summary>
        /// Appends two candidates for each uninstall entry whose DisplayName contains the English
        /// or Russian game name or "RF4", ignoring case: the exe under InstallLocation\Game and the
        /// exe directly under InstallLocation. An error in one entry skips only that entry, while
        /// an error opening the parent key adds nothing.
        /// </summary>
        private static void AddRegistryCandidates(List<string> candidates, RegistryKey root, string subKeyPath)
        {
            try
            {
                using (var key = root.OpenSubKey(subKeyPath))
                {
                    if (key == null) return;
                    var subNames = key.GetSubKeyNames();
                    for (int i = 0; i < subNames.Length; i++)
                    {
                        try
                        {
                            using (var sub = key.OpenSubKey(subNames[i]))
                            {
                                if (sub == null) continue;
                                var displayObj = sub.GetValue("DisplayName");
                                string display = displayObj as string;
                                if (string.IsNullOrEmpty(display)) continue;

                                bool isRf4 = display.IndexOf("Russian Fishing 4", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                             display.IndexOf("Русская Рыбалка 4", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                             display.IndexOf("RF4", StringComparison.OrdinalIgnoreCase) >= 0;
                                if (!isRf4) continue;

                                var loc = sub.GetValue("InstallLocation") as string;
                                if (!string.IsNullOrEmpty(loc))
                                {
                                    // Strips surrounding quotes and spaces, e.g. "D:\RF4" with its
                                    // quotes and a trailing space becomes D:\RF4 before combining.
                                    loc = loc.Trim('"', ' ');
                                    candidates.Add(Path.Combine(loc, "Game\\rf4_x64.exe"));
                                    candidates.Add(Path.Combine(loc, "rf4_x64.exe"));
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null on success, with normalized set to the full path; otherwise it returns a
        /// user-facing message and leaves normalized empty. Checks run in order (blank input,
        /// relative path, missing file, wrong file name), so the first failure decides the message.
        /// </summary>
        public static string ValidateGamePath(string rawPath, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return "Укажите путь к файлу rf4_x64.exe.";
            }

            // Removes surrounding whitespace and then leading and trailing quote characters, so a
            // path pasted inside quotes becomes the bare path.
            string trimmed = rawPath.Trim().Trim('"', '\'');
            if (!Path.IsPathRooted(trimmed))
            {
                return "Путь к игре должен быть абсолютным (например, C:\\Games\\RF4\\Game\\rf4_x64.exe).";
            }

            if (!File.Exists(trimmed))
            {
                return "Файл не найден: " + trimmed;
            }

            string fileName = Path.GetFileName(trimmed);
            // Only the file name is compared, ignoring case, so RF4_X64.EXE in any folder passes.
            if (!string.Equals(fileName, "rf4_x64.exe", StringComparison.OrdinalIgnoreCase))
            {
                return "Необходимо выбрать именно Game\\rf4_x64.exe (выбран файл: " + fileName + ").";
            }

            normalized = Path.GetFullPath(trimmed);
            return null;
        }

        /// <summary>
        /// Upper-cases the trimmed input and falls back to RU for blank or non-matching input, e.g.
        /// " de " gives DE while "en us" or a 17-character code gives RU.
        /// </summary>
        public static string NormalizeRegion(string rawRegion)
        {
            if (string.IsNullOrWhiteSpace(rawRegion))
            {
                return "RU";
            }

            string normalized = rawRegion.Trim().ToUpperInvariant();
            if (!RegionRegex.IsMatch(normalized))
            {
                return "RU";
            }

            return normalized;
        }

        /// <summary>
        /// Sets the locale to ru-RU for the RU region only, in two places: a binary registry value
        /// under the current user and the locale entry in Settings.dat under the roaming AppData
        /// folder.
        /// </summary>
        private static void EnsureGameLanguage(string region)
        {
            try
            {
                string localeTarget = null;
                if (string.Equals(region, "RU", StringComparison.OrdinalIgnoreCase)) localeTarget = "ru-RU";

                if (localeTarget == null) return; // Для остальных регионов значения не меняются

                using (var key = Registry.CurrentUser.CreateSubKey("Software\\Russian Fishing LLC\\Russian Fishing 4"))
                {
                    if (key != null)
                    {
                        // Записываем с null-терминатором
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(localeTarget + "\0");
                        // The value is stored as raw bytes, e.g. ru-RU becomes six ASCII bytes
                        // including the trailing zero.
                        key.SetValue("Language_h3872303031", data, RegistryValueKind.Binary);
                    }
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string settingsDir = Path.Combine(appData, "RussianFishingLLC\\RussianFishing4");
                string settingsPath = Path.Combine(settingsDir, "Settings.dat");

                if (File.Exists(settingsPath))
                {
                    string content = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
                    
                    string newContent;
                    // The file is edited as text rather than parsed. An existing locale string is
                    // replaced; otherwise a locale line goes right after the opening brace of
                    // appearance. With neither present, the content stays unchanged.
                    if (Regex.IsMatch(content, "\"locale\"\\s*:\\s*\"[^\"]*\""))
                    {
                        newContent = Regex.Replace(content, "\"locale\"\\s*:\\s*\"[^\"]*\"", "\"locale\": \"" + localeTarget + "\"");
                    }
                    else if (content.IndexOf("\"appearance\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Вставляем locale в секцию appearance
                        newContent = Regex.Replace(content, "(\"appearance\"\\s*:\\s*\\{)", "$1\r\n    \"locale\": \"" + localeTarget + "\",");
                    }
                    else
                    {
                        newContent = content;
                    }

                    // Writes only when the text changed, as UTF-8 without a byte order mark.
                    if (!string.Equals(content, newContent, StringComparison.Ordinal))
                    {
                        File.WriteAllText(settingsPath, newContent, new System.Text.UTF8Encoding(false));
                    }
                }
                else
                {
                    // With no settings file, creates the folder and a minimal file holding only
                    // appearance.locale.
                    Directory.CreateDirectory(settingsDir);
                    string minimalJson = "{\r\n  \"appearance\": {\r\n    \"locale\": \"" + localeTarget + "\"\r\n  }\r\n}";
                    File.WriteAllText(settingsPath, minimalJson, new System.Text.UTF8Encoding(false));
                }
            }
            catch { } // Не валим запуск, если права доступа к папкам отсутствуют
        }

        /// <summary>
        /// Throws InvalidOperationException carrying the validation message when the path fails.
        /// Language settings are written before the process starts, and the exe gets a -region
        /// argument, e.g. region "de" gives "-region DE". The caller receives and owns the started
        /// Process.
        /// </summary>
        public static Process LaunchGame(string gamePath, string region)
        {
            string normalizedPath;
            string validationError = ValidateGamePath(gamePath, out normalizedPath);
            if (validationError != null)
            {
                throw new InvalidOperationException(validationError);
            }

            string normalizedRegion = NormalizeRegion(region);

            EnsureGameLanguage(normalizedRegion);
            string arguments = "-region " + normalizedRegion;

            // The working directory is the exe's own folder, so relative paths resolve against the
            // Game folder rather than the launcher's; UseShellExecute is false, so the exe is
            // started directly.
            var startInfo = new ProcessStartInfo
            {
                FileName = normalizedPath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(normalizedPath),
                UseShellExecute = false,
            };

            var process = Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("Не удалось запустить процесс игры.");
            }

            return process;
        }
    }
}
