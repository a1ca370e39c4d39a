/*
 * Checks whether a game server answers by resolving the host and timing TCP connections to the
 * login and realtime ports from BuildDefaults. CheckAsync runs both probes at once through
 * ProbeTcpAsync, which reports elapsed milliseconds or -1. It then folds the two results into a
 * ProbeResult with a status summary.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RF4LocalLauncher
{
    public class ProbeResult
    {
        public bool LoginPortOpen { get; set; } // TCP 443
        public bool RealtimePortOpen { get; set; } // TCP 9341
        /// <summary>
        /// -1 when nothing connected or the host did not resolve.
        /// </summary>
        public int LatencyMs { get; set; }
        public string ResolvedIP { get; set; }
        public string Summary { get; set; }
    }

    public static class ServerProbe
    {
        /// <summary>
        /// Проверяет доступность RF4-сервера на TCP-портах 443 (Login) и 9341 (Realtime)
        /// </summary>
        public static async Task<ProbeResult> CheckAsync(string hostOrIp, int timeoutMs)
        {
            string resolvedIp = string.Empty;
            string resolveErr = null;
            // Resolution is a synchronous call, so it runs on a pool thread to keep the caller's
            // thread free.
            bool resolved = await Task.Run(() =>
                HostsManager.ResolveHostToIPv4(hostOrIp, out resolvedIp, out resolveErr))
                .ConfigureAwait(false);

            if (!resolved)
            {
                return new ProbeResult
                {
                    LoginPortOpen = false,
                    RealtimePortOpen = false,
                    LatencyMs = -1,
                    ResolvedIP = string.Empty,
                    Summary = "Сервер не найден"
                };
            }

            // Both probes start before either is awaited, so the total wait is about one timeout,
            // not two.
            Task<int> loginTask = ProbeTcpAsync(resolvedIp, BuildDefaults.LoginPort, timeoutMs);
            Task<int> realtimeTask = ProbeTcpAsync(resolvedIp, BuildDefaults.RealtimePort, timeoutMs);

            await Task.WhenAll(loginTask, realtimeTask).ConfigureAwait(false);

            int loginMs = loginTask.Result;
            int realtimeMs = realtimeTask.Result;

            // Latency prefers the login port and falls back to realtime. For example, login -1 and
            // realtime 35 gives LatencyMs 35 with only RealtimePortOpen set, and both -1 gives -1.
            var res = new ProbeResult
            {
                ResolvedIP = resolvedIp,
                LoginPortOpen = loginMs >= 0,
                RealtimePortOpen = realtimeMs >= 0,
                LatencyMs = loginMs >= 0 ? loginMs : realtimeMs
            };

            if (res.LoginPortOpen && res.RealtimePortOpen)
            {
                // A 0 ms connect is shown as 1 ms.
                res.Summary = $"Онлайн • {Math.Max(1, res.LatencyMs)} мс";
            }
            else if (res.LoginPortOpen)
            {
                res.Summary = "Порт " + BuildDefaults.RealtimePort + " закрыт";
            }
            else if (res.RealtimePortOpen)
            {
                res.Summary = "Порт " + BuildDefaults.LoginPort + " закрыт";
            }
            else
            {
                res.Summary = "Сервер оффлайн";
            }

            return res;
        }

        /// <summary>
        /// Returns connect time in milliseconds, or -1 on timeout or any connection error; the
        /// client is closed on every path, including a connect still pending after a timeout.
        /// </summary>
        private static async Task<int> ProbeTcpAsync(string ip, int port, int timeoutMs)
        {
            // Timing starts before the client is created, so the figure includes setup as well as
            // the handshake.
            var stopwatch = Stopwatch.StartNew();
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                Task connectTask = client.ConnectAsync(ip, port);
                Task completedTask = await Task.WhenAny(connectTask, Task.Delay(timeoutMs)).ConfigureAwait(false);

                if (completedTask != connectTask)
                {
                    return -1; // Timeout
                }

                await connectTask.ConfigureAwait(false);
                stopwatch.Stop();
                return (int)stopwatch.ElapsedMilliseconds;
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (client != null)
                {
                    try { client.Close(); } catch { }
                }
            }
        }
    }
}
