using System.Text;

namespace RF4MultiplayerMod;

/// <summary>
/// Writes rf4_mp_mod.log beside the mod, where the launcher looks for it. Every line carries a
/// timestamp and level and is flushed at once, so the log survives a game crash. Calls before Init,
/// or after the file failed to open, are dropped.
/// </summary>
internal static class ModLog
{
    private static readonly object _lock = new();
    private static StreamWriter? _writer;

    public static void Init(string baseDir)
    {
        lock (_lock)
        {
            try
            {
                _writer?.Dispose();
                // Shared for reading so the launcher can show the log while the game runs.
                var fs = new FileStream(Path.Combine(baseDir, "rf4_mp_mod.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                _writer = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch
            {
                _writer = null;
            }
        }
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

    private static void Write(string level, string message)
    {
        lock (_lock)
        {
            if (_writer == null) return;
            try
            {
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
            catch
            {
                // A full disk or a closed file must not take the game down with it.
            }
        }
    }
}
