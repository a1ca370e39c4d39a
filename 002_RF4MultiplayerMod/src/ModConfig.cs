/*
 * Holds the mod's settings, each starting at the default set in its initializer. LoadOrCreate
 * either writes those defaults out through ToIni when the file is missing, or reads the file line
 * by line and hands each lowercased key and trimmed value to Apply, which parses it into the
 * matching property. Numbers are parsed and written with the invariant culture, so the file reads
 * the same under any system locale. A value that fails to parse leaves the earlier value in place.
 * ResolvePlayerName is meant to be read after loading, since it depends on the stored raw name.
 */
using System.Globalization;
using System.Text;

namespace RF4MultiplayerMod;

/// <summary>
/// Settings from rf4_mp_config.ini beside the mod, in the launcher's form: key=value lines with #
/// comments. Unknown keys are ignored and a value that does not parse keeps its default.
/// </summary>
internal sealed class ModConfig
{
    private const string FileName = "rf4_mp_config.ini";

    /// <summary>
    /// Kept raw and private: ToIni writes it back exactly as stored, and only ResolvePlayerName
    /// turns "Auto" or a blank value into a usable name.
    /// </summary>
    private string _playerName = "Auto";

    public string ServerHost { get; set; } = "203.0.113.52";
    public int ServerPort { get; set; } = 9342;
    public bool Enabled { get; set; } = true;
    public bool ShowNameplates { get; set; } = true;
    public float EyeHeightOffset { get; set; } = 1.65f;
    public float ModelScale { get; set; } = 1.0f;
    public int SendIntervalMs { get; set; } = 50;
    public string CharacterPrefab { get; set; } = "characters/pers_m_1";
    public string CustomObjPath { get; set; } = @"models\player.obj";
    public string CustomTexturePath { get; set; } = @"models\player.png";
    public bool EnableMapOverlay { get; set; } = true;
    public bool EnableRadio { get; set; } = true;
    public int RadioVolume { get; set; } = 45;
    public bool EnableVoiceChat { get; set; } = true;
    public int VoiceVolume { get; set; } = 85;
    public bool EnableBoatPassenger { get; set; } = true;
    public bool EnablePhotoMode { get; set; } = true;
    public bool EnableOpenShores { get; set; } = true;
    public bool EnableSmartBoatRent { get; set; } = true;
    public bool EnableBaitBoat { get; set; } = true;
    public bool EnableCastableSonar { get; set; } = true;
    public bool EnableRpgMenu { get; set; } = true;

    /// <summary>
    /// Reads the file in baseDir. A missing file is first written with the defaults, the same
    /// ones the launcher writes.
    /// </summary>
    public static ModConfig LoadOrCreate(string baseDir)
    {
        var cfg = new ModConfig();
        string path = Path.Combine(baseDir, FileName);
        if (!File.Exists(path))
        {
            // UTF8Encoding(false) writes no byte order mark. The defaults are returned at once,
            // without reading the new file back.
            File.WriteAllText(path, cfg.ToIni(), new UTF8Encoding(false));
            return cfg;
        }

        // Apply only assigns, so when a key appears twice the later line wins.
        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            string line = raw.Trim();
            // Only whole-line comments are skipped; a '#' after a value stays part of it, so
            // "radio=true # x" yields "true # x", which bool.TryParse rejects, keeping the
            // default.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int eq = line.IndexOf('=');
            // Drops lines with no '=' and lines whose key would be empty, such as "=5".
            if (eq <= 0) continue;
            // The split is at the first '=', so "player_name=a=b" stores "a=b"; lowercasing lets
            // "Server_Port" match too.
            cfg.Apply(line[..eq].Trim().ToLowerInvariant(), line[(eq + 1)..].Trim());
        }
        return cfg;
    }

    /// <summary>
    /// player_name as written; "Auto" or an empty name takes the machine's user name, and
    /// "Player" when that is empty too.
    /// </summary>
    public string ResolvePlayerName()
    {
        string name = _playerName.Trim();
        // The comparison ignores case, so "auto" or "AUTO" also falls through to the user name.
        if (name.Length > 0 && !name.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return name;
        string user = (Environment.UserName ?? "").Trim();
        return user.Length > 0 ? user : "Player";
    }

    private void Apply(string key, string value)
    {
        switch (key)
        {
            // An empty host is ignored and the previous host kept, while the path and prefab keys
            // below accept an empty value as given.
            case "server_host": if (value.Length > 0) ServerHost = value; break;
            // No range check follows: zero or a negative port parses and is stored.
            case "server_port": if (ParseInt(value, out int port)) ServerPort = port; break;
            case "player_name": _playerName = value; break;
            // bool.TryParse takes "true" or "false" in any letter case; "1", "0", "yes" or "no"
            // fail and keep the earlier value.
            case "enabled": if (bool.TryParse(value, out bool en)) Enabled = en; break;
            case "show_nameplates": if (bool.TryParse(value, out bool np)) ShowNameplates = np; break;
            case "eye_height_offset": if (ParseFloat(value, out float eye)) EyeHeightOffset = eye; break;
            case "model_scale": if (ParseFloat(value, out float scale)) ModelScale = scale; break;
            case "send_interval_ms": if (ParseInt(value, out int ms)) SendIntervalMs = ms; break;
            case "character_prefab": CharacterPrefab = value; break;
            case "custom_obj_path": CustomObjPath = value; break;
            case "custom_texture_path": CustomTexturePath = value; break;
            case "map_overlay": if (bool.TryParse(value, out bool map)) EnableMapOverlay = map; break;
            case "radio": if (bool.TryParse(value, out bool radio)) EnableRadio = radio; break;
            case "radio_volume": if (ParseInt(value, out int rv)) RadioVolume = rv; break;
            case "voice": if (bool.TryParse(value, out bool voice)) EnableVoiceChat = voice; break;
            case "voice_volume": if (ParseInt(value, out int vv)) VoiceVolume = vv; break;
            case "boat_passenger": if (bool.TryParse(value, out bool bp)) EnableBoatPassenger = bp; break;
            case "photo_mode": if (bool.TryParse(value, out bool photo)) EnablePhotoMode = photo; break;
            case "open_shores": if (bool.TryParse(value, out bool shores)) EnableOpenShores = shores; break;
            case "smart_boat_rent": if (bool.TryParse(value, out bool rent)) EnableSmartBoatRent = rent; break;
            case "bait_boat": if (bool.TryParse(value, out bool bb)) EnableBaitBoat = bb; break;
            case "castable_sonar": if (bool.TryParse(value, out bool sonar)) EnableCastableSonar = sonar; break;
            case "rpg_menu": if (bool.TryParse(value, out bool rpg)) EnableRpgMenu = rpg; break;
        }
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, but no thousands
    /// separators.
    /// </summary>
    private static bool ParseInt(string s, out int v) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// With the invariant culture "1.65" parses everywhere, while "1,65" fails and the earlier
    /// value stays.
    /// </summary>
    private static bool ParseFloat(string s, out float v) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private string ToIni()
    {
        // Lowercase text is written because bool.ToString would give "True"; either form parses
        // back.
        static string B(bool b) => b ? "true" : "false";
        var sb = new StringBuilder();
        // Lines starting with '#' are skipped when the file is read again.
        sb.AppendLine("# Создано модом с настройками по умолчанию");
        sb.AppendLine("server_host=" + ServerHost);
        sb.AppendLine("server_port=" + ServerPort.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("player_name=" + _playerName);
        sb.AppendLine("enabled=" + B(Enabled));
        sb.AppendLine("show_nameplates=" + B(ShowNameplates));
        // "0.0#" keeps one to two decimals: 1.65 gives "1.65", 1.0 gives "1.0", 1.234 gives
        // "1.23".
        sb.AppendLine("eye_height_offset=" + EyeHeightOffset.ToString("0.0#", CultureInfo.InvariantCulture));
        sb.AppendLine("model_scale=" + ModelScale.ToString("0.0#", CultureInfo.InvariantCulture));
        sb.AppendLine("send_interval_ms=" + SendIntervalMs.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("character_prefab=" + CharacterPrefab);
        sb.AppendLine("custom_obj_path=" + CustomObjPath);
        sb.AppendLine("custom_texture_path=" + CustomTexturePath);
        // Blank lines are skipped on reading, so this only separates the groups.
        sb.AppendLine();
        sb.AppendLine("# Модули");
        sb.AppendLine("map_overlay=" + B(EnableMapOverlay));
        sb.AppendLine("radio=" + B(EnableRadio));
        sb.AppendLine("radio_volume=" + RadioVolume.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("voice=" + B(EnableVoiceChat));
        sb.AppendLine("voice_volume=" + VoiceVolume.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("boat_passenger=" + B(EnableBoatPassenger));
        sb.AppendLine("photo_mode=" + B(EnablePhotoMode));
        sb.AppendLine("open_shores=" + B(EnableOpenShores));
        sb.AppendLine("smart_boat_rent=" + B(EnableSmartBoatRent));
        sb.AppendLine("bait_boat=" + B(EnableBaitBoat));
        sb.AppendLine("castable_sonar=" + B(EnableCastableSonar));
        sb.AppendLine("rpg_menu=" + B(EnableRpgMenu));
        return sb.ToString();
    }
}
