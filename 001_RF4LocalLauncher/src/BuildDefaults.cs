/*
 * Compile-time constants supply the launcher's default server address and display name, its login,
 * realtime and sync ports, region code, own version and mod bundle version; C# const values are
 * copied into each caller when it is built.
 */
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RF4LocalLauncher
{
    /// <summary>Built-in defaults.</summary>
    public static class BuildDefaults
    {
        public const string DefaultServerHost = "203.0.113.52";
        public const string ServerDisplayName = "RF4_566";
        public const int LoginPort = 443;
        public const int RealtimePort = 9341;
        public const int MpSyncPort = 9342;
        public const string DefaultRegion = "RU";

        public const string AppVersion = "1.3.3";

        public const string ModBundleVersion = "BC8CA033B97D";
    }
}
