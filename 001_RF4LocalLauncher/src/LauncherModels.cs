/*
 * Two enums name states the launcher reports: where the hosts entry stands (official, managed by
 * the launcher, set up beforehand by the user, or in error) and how an update attempt ended.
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
    public enum HostsRedirectMode
    {
        Official,
        /// <summary>Launcher manages hosts entry.</summary>
        ManagedRedirect,
        /// <summary>Hosts already points to our IP (user pre-configured)</summary>
        ExternalRedirect,
        Error,
    }

    public enum UpdateOutcome
    {
        UpToDate,
        ModUpdated,
        LauncherRestartRequired,
        SkippedOrFailed,
    }
}
