/*
 * Checks an update server for a newer launcher or 3D-mod archive, downloads it, checks its SHA-256
 * and applies it. CheckAndApplyAsync runs the check on the thread pool. It resolves the server to
 * IPv4 through HostsManager, requests by IP with an explicit Host header, and accepts a
 * certificate with policy errors only if its thumbprint matches the expected one. A newer launcher
 * version takes priority. It is saved as `.update.tmp`, the mod cache is cleared, and a cmd script
 * swaps the executable once this process releases it. Otherwise a new mod archive is moved into
 * the per-user cache beside a version file, which ModManager reads. Failures become
 * SkippedOrFailed results rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace RF4LocalLauncher
{
    /// <summary>
    /// DataContractJsonSerializer maps these JSON keys; a missing key leaves null for strings and 0
    /// for sizes.
    /// </summary>
    [DataContract]
    public class UpdateManifest
    {
        [DataMember(Name = "launcher_version")]
        public string LauncherVersion { get; set; }

        [DataMember(Name = "launcher_sha256")]
        public string LauncherSha256 { get; set; }

        /// <summary>
        /// Used only as the progress total when the response has no Content-Length.
        /// </summary>
        [DataMember(Name = "launcher_size")]
        public long LauncherSize { get; set; }

        [DataMember(Name = "mod_version")]
        public string ModVersion { get; set; }

        [DataMember(Name = "mod_sha256")]
        public string ModSha256 { get; set; }

        [DataMember(Name = "mod_size")]
        public long ModSize { get; set; }

        [DataMember(Name = "notes")]
        public string Notes { get; set; }
    }

    /// <summary>
    /// NewVersion is set only for the LauncherRestartRequired and ModUpdated outcomes.
    /// </summary>
    public class UpdateResult
    {
        public UpdateOutcome Outcome { get; set; }
        public string Message { get; set; }
        public string NewVersion { get; set; }
    }

    /// <summary>
    /// Автообновление через API сервера обновлений (прямой IP + SNI + SHA256).
    /// Если сервер/манифест недоступны — тихо пропускаем (оффлайн-режим).
    /// </summary>
    public static class UpdateManager
    {
        /// <summary>
        /// Compared with the manifest through Version parsing; it must stay parseable by
        /// ParseSimpleVersion or no launcher update is ever detected.
        /// </summary>
        private const string CurrentLauncherVersion = "1.3.3";
        /// <summary>
        /// Same literal as ModManager's fallback version. A remote mod version equal to this means
        /// the built-in archive is current.
        /// </summary>
        private const string EmbeddedModVersion = "BC8CA033B97D";
        /// <summary>
        /// Sent as the Host header when the configured server is given as a raw IPv4 address.
        /// </summary>
        private const string ApiHost = "api.rf4game.ru";
        private const int HttpsApiPort = 443;

        public static string GetUpdatesCacheDir()
        {
            // Per-user application-data folder; ModManager reads the cached archive from here too.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, @"RF4LocalLauncher\updates");
        }

        public static string GetCachedModZipPath()
        {
            return Path.Combine(GetUpdatesCacheDir(), "mp3dmod.zip");
        }

        public static string GetCachedModVersionPath()
        {
            return Path.Combine(GetUpdatesCacheDir(), "mp3dmod.ver");
        }

        /// <summary>Удалить артефакты прошлых обновлений лаунчера рядом с exe.</summary>
        public static void CleanupOldUpdateFiles()
        {
            try
            {
                // Same base path that CheckAndApplySync uses for .update.tmp and the helper script
                // uses for .old.
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                if (string.IsNullOrEmpty(exe))
                {
                    return;
                }
                string oldExe = exe + ".old";
                string tmpExe = exe + ".update.tmp";
                if (File.Exists(oldExe))
                {
                    // The delete can fail while the old file is still locked; the next start tries
                    // again.
                    try { File.Delete(oldExe); } catch { }
                }
                if (File.Exists(tmpExe))
                {
                    try { File.Delete(tmpExe); } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both files are removed. Since ModManager needs both before it uses the cache, removing
        /// either one already sends it back to the embedded archive.
        /// </summary>
        public static void ClearCachedMod()
        {
            try
            {
                string zip = GetCachedModZipPath();
                string ver = GetCachedModVersionPath();
                if (File.Exists(zip))
                {
                    File.Delete(zip);
                }
                if (File.Exists(ver))
                {
                    File.Delete(ver);
                }
            }
            catch
            {
            }
        }

        public static Task<UpdateResult> CheckAndApplyAsync(
            string serverHost,
            string expectedCertThumbprint,
            Action<string> onProgress,
            Action<string> onLog)
        {
            // Work runs on a thread-pool thread, so onProgress and onLog are also called there; UI
            // callers must marshal to their own thread.
            return Task.Run(delegate
            {
                return CheckAndApplySync(serverHost, expectedCertThumbprint, onProgress, onLog);
            });
        }

        private static UpdateResult CheckAndApplySync(
            string serverHost,
            string expectedCertThumbprint,
            Action<string> onProgress,
            Action<string> onLog)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing protocols already
                // enabled.
                EnsureTls12();

                string connectIp;
                string resolveDetail;
                if (!HostsManager.ResolveHostToIPv4(serverHost, out connectIp, out resolveDetail))
                {
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.SkippedOrFailed,
                        Message = "Автообновление: не удалось определить IP (" + resolveDetail + ")."
                    };
                }

                string normalizedThumb = NormalizeThumbprint(expectedCertThumbprint);
                string ipPart;
                // An IP literal has no name to send, so the Host header falls back to ApiHost;
                // otherwise the trimmed server name is used.
                bool hostIsIp = HostsManager.IsValidIPv4(serverHost, out ipPart);
                string sniHost = hostIsIp ? ApiHost : serverHost.Trim();

                string manifestUrl = string.Format(
                    "https://{0}:{1}/api/launcher/manifest.json",
                    connectIp,
                    HttpsApiPort);

                // The manifest gets a short 5-second connect timeout, so an unreachable server
                // does not hold up the launch for long.
                byte[] rawManifest = DownloadBytes(manifestUrl, sniHost, normalizedThumb, 5000);
                // A non-200 or empty manifest is a silent skip, shown by an empty Message.
                if (rawManifest == null || rawManifest.Length == 0)
                {
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.SkippedOrFailed,
                        Message = string.Empty
                    };
                }

                UpdateManifest manifest = ParseManifest(rawManifest);
                if (manifest == null)
                {
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.SkippedOrFailed,
                        Message = "Автообновление: некорректный manifest.json на сервере."
                    };
                }

                // --- Самообновление лаунчера (высший приоритет) ---
                if (!string.IsNullOrWhiteSpace(manifest.LauncherVersion) &&
                    IsRemoteVersionNewer(manifest.LauncherVersion, CurrentLauncherVersion))
                {
                    if (onLog != null)
                    {
                        onLog(string.Format(
                            "Найдено обновление лаунчера: {0} -> {1}",
                            CurrentLauncherVersion,
                            manifest.LauncherVersion.Trim()));
                    }

                    if (onProgress != null)
                    {
                        onProgress("Скачивание обновления лаунчера v" + manifest.LauncherVersion.Trim() + "...");
                    }

                    string currentExe = Process.GetCurrentProcess().MainModule.FileName;
                    string downloadedTmp = currentExe + ".update.tmp";
                    string launcherUrl = string.Format(
                        "https://{0}:{1}/api/launcher/RF4_Launcher.exe",
                        connectIp,
                        HttpsApiPort);

                    // The download goes to a temporary file next to the executable, which
                    // CleanupOldUpdateFiles removes on a later start.
                    DownloadFileWithProgress(
                        launcherUrl,
                        sniHost,
                        normalizedThumb,
                        downloadedTmp,
                        manifest.LauncherSize,
                        "Обновление лаунчера",
                        onProgress);

                    // A hash is compared only when the manifest supplies one. ComputeFileSha256
                    // returns uppercase hex, so the comparison ignores case.
                    if (!string.IsNullOrWhiteSpace(manifest.LauncherSha256))
                    {
                        string actual = ComputeFileSha256(downloadedTmp);
                        if (!string.Equals(actual, manifest.LauncherSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(downloadedTmp); } catch { }
                            return new UpdateResult
                            {
                                Outcome = UpdateOutcome.SkippedOrFailed,
                                Message = "Ошибка проверки SHA256 нового лаунчера — обновление отменено."
                            };
                        }
                    }

                    // Перед перезапуском очищаем кеш мода (будет перескачан со сверкой SHA256).
                    ClearCachedMod();

                    if (onProgress != null)
                    {
                        onProgress("Применение обновления лаунчера и перезапуск...");
                    }

                    // The helper starts before this method returns. The caller is expected to exit
                    // on LauncherRestartRequired so the helper can move the executable.
                    LaunchSelfReplaceHelper(currentExe, downloadedTmp);

                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.LauncherRestartRequired,
                        NewVersion = manifest.LauncherVersion.Trim(),
                        Message = "Лаунчер обновлён до v" + manifest.LauncherVersion.Trim() + " — перезапуск..."
                    };
                }

                // With no mod version in the manifest, only the launcher check applies.
                if (string.IsNullOrWhiteSpace(manifest.ModVersion))
                {
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.UpToDate,
                        Message = "Лаунчер и 3D-мод актуальны (v1.3.3)."
                    };
                }

                string remoteModVersion = manifest.ModVersion.Trim();
                // The remote version matches the built-in archive, so the cache is dropped and
                // ModManager extracts the embedded archive again.
                if (string.Equals(remoteModVersion, EmbeddedModVersion, StringComparison.OrdinalIgnoreCase))
                {
                    ClearCachedMod();
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.UpToDate,
                        Message = "Лаунчер и 3D-мод актуальны (v1.3.3)."
                    };
                }

                // This is the cached version if one exists, otherwise the built-in one. Example:
                // cache "A1", remote "A1" means up to date with no download.
                string localModVersion = ModManager.GetEffectiveModBundleVersion();
                if (string.Equals(remoteModVersion, localModVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.UpToDate,
                        Message = "Лаунчер и 3D-мод актуальны (v1.3.3)."
                    };
                }

                if (onLog != null)
                {
                    onLog(string.Format(
                        "Найдено обновление 3D-мода: {0} -> {1}",
                        localModVersion,
                        remoteModVersion));
                }

                if (onProgress != null)
                {
                    onProgress("Скачивание обновления 3D-мода...");
                }

                string cacheDir = GetUpdatesCacheDir();
                Directory.CreateDirectory(cacheDir);
                string zipPath = GetCachedModZipPath();
                // The download goes to .tmp, so a failed download or hash check leaves the
                // existing cached archive untouched.
                string tmpPath = zipPath + ".tmp";

                string zipUrl = string.Format(
                    "https://{0}:{1}/api/launcher/mp3dmod.zip",
                    connectIp,
                    HttpsApiPort);

                DownloadFileWithProgress(
                    zipUrl,
                    sniHost,
                    normalizedThumb,
                    tmpPath,
                    manifest.ModSize,
                    "Обновление 3D-мода",
                    onProgress);

                if (!string.IsNullOrWhiteSpace(manifest.ModSha256))
                {
                    string actualSha = ComputeFileSha256(tmpPath);
                    if (!string.Equals(actualSha, manifest.ModSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(tmpPath); } catch { }
                        return new UpdateResult
                        {
                            Outcome = UpdateOutcome.SkippedOrFailed,
                            Message = "Ошибка проверки SHA256 обновления мода — обновление отменено."
                        };
                    }
                }

                // File.Move throws when the destination exists, so the old archive is deleted
                // first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                File.Move(tmpPath, zipPath);
                // The version file is written last. ModManager treats the cache as valid only when
                // both files exist.
                File.WriteAllText(GetCachedModVersionPath(), remoteModVersion, new UTF8Encoding(false));

                return new UpdateResult
                {
                    Outcome = UpdateOutcome.ModUpdated,
                    NewVersion = remoteModVersion,
                    Message = "3D-мод обновлён (" + remoteModVersion + ") — можно нажимать «ИГРАТЬ»."
                };
            }
            catch (WebException weEx)
            {
                // A 404 counts as having no update published and is skipped silently. Other web
                // errors report their message.
                HttpWebResponse resp = weEx.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                {
                    return new UpdateResult { Outcome = UpdateOutcome.SkippedOrFailed, Message = string.Empty };
                }

                return new UpdateResult
                {
                    Outcome = UpdateOutcome.SkippedOrFailed,
                    Message = "Автообновление недоступно: " + weEx.Message
                };
            }
            catch (Exception ex)
            {
                return new UpdateResult
                {
                    Outcome = UpdateOutcome.SkippedOrFailed,
                    Message = "Ошибка автообновления: " + ex.Message
                };
            }
        }

        #region HTTP / TLS

        private static void EnsureTls12()
        {
            try
            {
                // The |= keeps protocols already enabled. Failures are ignored and the existing
                // setting stays.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        private static string NormalizeThumbprint(string thumb)
        {
            if (string.IsNullOrWhiteSpace(thumb))
            {
                return string.Empty;
            }

            // Example: "ab:cd ef" becomes "ABCDEF", matching the uppercase hex form of
            // X509Certificate2.Thumbprint.
            return thumb.Replace(" ", string.Empty).Replace(":", string.Empty).Trim().ToUpperInvariant();
        }

        private static HttpWebRequest CreatePinnedRequest(string url, string hostHeader, string expectedThumb, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            // The read/write timeout is at least 30 s whatever the connect timeout: both 5000 and
            // 15000 give 30000.
            req.ReadWriteTimeout = Math.Max(timeoutMs, 30000);
            req.KeepAlive = false;
            req.UserAgent = "RF4LocalLauncher/1.3.3";

            if (!string.IsNullOrWhiteSpace(hostHeader))
            {
                req.Host = hostHeader;
            }

            // A certificate with no policy errors is accepted. Otherwise only a certificate whose
            // normalized thumbprint equals expectedThumb passes, and an empty expected thumbprint
            // rejects every certificate that has errors.
            req.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            {
                if (errors == SslPolicyErrors.None)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(expectedThumb) && cert != null)
                {
                    X509Certificate2 cert2 = cert as X509Certificate2 ?? new X509Certificate2(cert);
                    string actual = NormalizeThumbprint(cert2.Thumbprint);
                    if (string.Equals(actual, expectedThumb, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            };

            return req;
        }

        private static byte[] DownloadBytes(string url, string hostHeader, string expectedThumb, int timeoutMs)
        {
            HttpWebRequest req = CreatePinnedRequest(url, hostHeader, expectedThumb, timeoutMs);
            // GetResponse throws WebException for error status codes, which CheckAndApplySync
            // handles. The status check below covers other non-200 successes.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    return null;
                }

                using (Stream stream = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static void DownloadFileWithProgress(
            string url,
            string hostHeader,
            string expectedThumb,
            string destPath,
            long expectedSize,
            string label,
            Action<string> onProgress)
        {
            HttpWebRequest req = CreatePinnedRequest(url, hostHeader, expectedThumb, 15000);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    throw new InvalidOperationException("Сервер вернул код " + (int)resp.StatusCode);
                }

                // Content-Length is preferred, then the manifest size. If neither is positive, no
                // progress is reported.
                long total = resp.ContentLength > 0 ? resp.ContentLength : expectedSize;
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    if (input == null)
                    {
                        throw new InvalidOperationException("Пустой ответ от сервера.");
                    }

                    byte[] buffer = new byte[65536];
                    long totalRead = 0;
                    int lastReportedPct = -1;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        totalRead += read;

                        if (onProgress != null && total > 0)
                        {
                            // Example: 3 MB read of 10 MB gives 30. Math.Min clamps to 100 when
                            // the real size exceeds the total.
                            int pct = (int)Math.Min(100L, (totalRead * 100L) / total);
                            // A report is made only after a gain of at least 2 points, or at 100.
                            // Starting from -1, 0% is skipped and the first report comes at 1%.
                            if (pct != lastReportedPct && (pct == 100 || pct - lastReportedPct >= 2))
                            {
                                lastReportedPct = pct;
                                double mbDone = totalRead / (1024.0 * 1024.0);
                                double mbTotal = total / (1024.0 * 1024.0);
                                onProgress(string.Format(
                                    "{0}: {1}% ({2:0.0} / {3:0.0} МБ)",
                                    label,
                                    pct,
                                    mbDone,
                                    mbTotal));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any parse failure returns null, which the caller reports as an invalid manifest.
        /// </summary>
        private static UpdateManifest ParseManifest(byte[] raw)
        {
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(UpdateManifest));
                using (MemoryStream ms = new MemoryStream(raw))
                {
                    return ser.ReadObject(ms) as UpdateManifest;
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Version compare

        /// <summary>
        /// If either side cannot be parsed, the result is false, so an unreadable remote version
        /// never triggers a launcher update.
        /// </summary>
        public static bool IsRemoteVersionNewer(string remoteStr, string localStr)
        {
            Version remote = ParseSimpleVersion(remoteStr);
            Version local = ParseSimpleVersion(localStr);
            if (remote == null || local == null)
            {
                return false;
            }

            return remote > local;
        }

        private static Version ParseSimpleVersion(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            string trimmed = raw.Trim();
            // A suffix after a dash is dropped: "1.4.0-beta" becomes "1.4.0". A dash at position 0
            // is kept, so parsing fails.
            int dash = trimmed.IndexOf('-');
            if (dash > 0)
            {
                trimmed = trimmed.Substring(0, dash);
            }

            Version result;
            // Version.TryParse needs two to four numeric parts, so "2" alone gives null.
            if (!Version.TryParse(trimmed, out result))
            {
                return null;
            }

            return result;
        }

        private static string ComputeFileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // The hash is written as 64 uppercase hex characters, two per byte.
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        #endregion

        private static void LaunchSelfReplaceHelper(string targetExe, string downloadedTmpExe)
        {
            // The process id in the script name keeps helpers from concurrent launchers from
            // clashing.
            int pid = Process.GetCurrentProcess().Id;
            string oldExe = targetExe + ".old";
            string helperPath = Path.Combine(
                Path.GetTempPath(),
                "rf4_update_" + pid.ToString() + ".cmd");

            StringBuilder script = new StringBuilder();
            script.AppendLine("@echo off");
            // The script is written as UTF-8 without a BOM; switching to code page 65001 lets cmd
            // read non-ASCII paths correctly.
            script.AppendLine("chcp 65001 >nul");
            // '%' is doubled so cmd does not expand parts of a path as variables.
            script.AppendLine("set \"TARGET=" + targetExe.Replace("%", "%%") + "\"");
            script.AppendLine("set \"NEWEXE=" + downloadedTmpExe.Replace("%", "%%") + "\"");
            script.AppendLine("set \"OLDEXE=" + oldExe.Replace("%", "%%") + "\"");
            script.AppendLine("set /a TRIES=0");
            script.AppendLine(":waitloop");
            script.AppendLine("set /a TRIES+=1");
            script.AppendLine("if exist \"%OLDEXE%\" del /F /Q \"%OLDEXE%\" >nul 2>&1");
            // Moving the running executable fails while it is locked. The loop retries up to 40
            // times, about one second apart through the ping delay, so it waits roughly 40 seconds
            // before giving up.
            script.AppendLine("move /Y \"%TARGET%\" \"%OLDEXE%\" >nul 2>&1");
            script.AppendLine("if errorlevel 1 (");
            script.AppendLine("  if %TRIES% GEQ 40 goto fail");
            script.AppendLine("  ping 127.0.0.1 -n 2 >nul");
            script.AppendLine("  goto waitloop");
            script.AppendLine(")");
            // If installing the new file fails, the old executable is moved back so the launcher
            // stays runnable.
            script.AppendLine("move /Y \"%NEWEXE%\" \"%TARGET%\" >nul 2>&1");
            script.AppendLine("if errorlevel 1 (");
            script.AppendLine("  move /Y \"%OLDEXE%\" \"%TARGET%\" >nul 2>&1");
            script.AppendLine("  goto fail");
            script.AppendLine(")");
            // After a successful swap, the new launcher starts. Both paths then reach the line
            // that deletes the script itself through %~f0.
            script.AppendLine("start \"\" \"%TARGET%\"");
            script.AppendLine(":fail");
            script.AppendLine("del /F /Q \"%~f0\" >nul 2>&1");

            File.WriteAllText(helperPath, script.ToString(), new UTF8Encoding(false));

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "cmd.exe";
            // The extra outer quotes keep cmd's /c quote handling from breaking a temp path that
            // contains spaces.
            psi.Arguments = "/c \"\"" + helperPath + "\"\"";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }
    }
}
