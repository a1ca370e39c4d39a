/*
 * Holds the launcher's choices and stores them as JSON through DataContractJsonSerializer, with
 * each JSON key taken from its DataMember name. Load gives back either the stored object or a
 * fresh default one. Save rewrites the whole file, so a property changed in memory lasts only once
 * Save runs.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RF4LocalLauncher
{
    /// <summary>
    /// Настройки лаунчера между запусками: %AppData%\RF4LocalLauncher\settings.json.
    /// </summary>
    [DataContract]
    public class LauncherSettings
    {
        [DataMember(Name = "game_path")]
        public string GamePath { get; set; } = string.Empty;

        [DataMember(Name = "server_host")]
        public string ServerHost { get; set; } = BuildDefaults.DefaultServerHost;

        [DataMember(Name = "region")]
        public string Region { get; set; } = BuildDefaults.DefaultRegion;

        [DataMember(Name = "player_name")]
        public string PlayerName { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the Disable* flags below, this one is positive and starts on for a new object.
        /// </summary>
        [DataMember(Name = "enable_3d_players")]
        public bool Enable3DPlayers { get; set; } = true;

        [DataMember(Name = "cert_thumbprint")]
        public string CertThumbprint { get; set; } = string.Empty;

        /// <summary>
        /// Each Disable* flag is false on a new object, so every module starts enabled; the window
        /// shows these flags inverted as on/off switches.
        /// </summary>
        [DataMember(Name = "disable_map_overlay")]
        public bool DisableMapOverlay { get; set; }

        [DataMember(Name = "disable_radio")]
        public bool DisableRadio { get; set; }

        [DataMember(Name = "disable_voice_chat")]
        public bool DisableVoiceChat { get; set; }

        [DataMember(Name = "disable_boat_passenger")]
        public bool DisableBoatPassenger { get; set; }

        [DataMember(Name = "disable_photo_and_shores")]
        public bool DisablePhotoAndShores { get; set; }

        [DataMember(Name = "disable_bait_boat_and_sonar")]
        public bool DisableBaitBoatAndSonar { get; set; }

        [DataMember(Name = "disable_rpg_menu")]
        public bool DisableRpgMenu { get; set; }

        /// <summary>
        /// Per-user path under the roaming ApplicationData folder, inside a RF4LocalLauncher
        /// subfolder.
        /// </summary>
        public static string GetSettingsPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "RF4LocalLauncher", "settings.json");
        }

        /// <summary>Нет файла или он повреждён — настройки по умолчанию.</summary>
        public static LauncherSettings Load()
        {
            try
            {
                string path = GetSettingsPath();
                // A missing file falls through to the default object at the end.
                if (File.Exists(path))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LauncherSettings));
                    using (FileStream fs = File.OpenRead(path))
                    {
                        // The as cast gives null for a JSON document of another shape, and null
                        // also falls through to defaults.
                        LauncherSettings loaded = ser.ReadObject(fs) as LauncherSettings;
                        if (loaded != null)
                        {
                            return loaded;
                        }
                    }
                }
            }
            catch
            {
            }

            // Any read or parse error is swallowed above, so a damaged file yields defaults and is
            // overwritten by the next Save.
            return new LauncherSettings();
        }

        public void Save()
        {
            string path = GetSettingsPath();
            // Creates the RF4LocalLauncher folder on first save; does nothing if it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LauncherSettings));
            // FileMode.Create truncates an existing file, so a shorter JSON leaves no old trailing
            // bytes; FileShare.None locks it while writing.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                ser.WriteObject(fs, this);
            }
        }
    }
}
