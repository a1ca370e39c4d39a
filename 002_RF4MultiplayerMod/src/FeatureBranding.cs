namespace RF4MultiplayerMod;

/// <summary>
/// Puts custom_logo.png from the mod folder in place of the game's logo images: UI Image sprites,
/// RawImage textures and NGUI UITexture textures whose object, sprite or texture is named like a
/// logo. Menus build their images some time after a scene loads, so the scan repeats every 0.5 s
/// for 6 s after each scene change.
/// </summary>
internal static class FeatureBranding
{
    private const float RetryWindowSeconds = 6f;
    private const float RetryIntervalSeconds = 0.5f;

    private static string _logoPath = "";
    private static bool _available;
    private static bool _loadAttempted;
    private static nint _logoTex;
    private static nint _logoSprite;
    private static float _retryUntil = -1f;
    private static float _nextScanAt;

    public static void Initialize(string baseDir)
    {
        _logoPath = Path.Combine(baseDir, "custom_logo.png");
        _available = File.Exists(_logoPath);
        if (!_available) ModLog.Info("[Branding] custom_logo.png not found, game logos stay as they are.");
    }

    public static void OnSceneChanged(float now)
    {
        _retryUntil = now + RetryWindowSeconds;
        _nextScanAt = now;
    }

    public static void Update(float now)
    {
        if (!_available || now > _retryUntil || now < _nextScanAt) return;
        _nextScanAt = now + RetryIntervalSeconds;

        // The file is loaded on the first scan, on the game thread. A failed load is not retried.
        if (!_loadAttempted)
        {
            _loadAttempted = true;
            if (!UnityBridge.LoadPersistentLogoTextureAndSprite(_logoPath, out _logoTex, out _logoSprite))
            {
                _available = false;
                ModLog.Warn("[Branding] custom_logo.png could not be loaded as a texture.");
                return;
            }
            ModLog.Info($"[Branding] Loaded custom_logo.png (sprite={_logoSprite != nint.Zero}).");
        }
        if (!UnityBridge.IsAlive(_logoTex)) return;

        // Images already showing the custom logo are skipped, so each one is replaced and logged
        // only once.
        if (UnityBridge.IsAlive(_logoSprite))
        {
            foreach (var img in UnityBridge.FindAllUiImages())
            {
                var current = UnityBridge.GetUiImageSprite(img);
                if (current == _logoSprite || !IsLogo(img, current, out string what)) continue;
                if (UnityBridge.SetUiImageSprite(img, _logoSprite, true))
                    ModLog.Info($"[Branding] Replaced UI Image logo {what}.");
            }
        }
        foreach (var raw in UnityBridge.FindAllUiRawImages())
        {
            var current = UnityBridge.GetUiRawImageTexture(raw);
            if (current == _logoTex || !IsLogo(raw, current, out string what)) continue;
            if (UnityBridge.SetUiRawImageTexture(raw, _logoTex))
                ModLog.Info($"[Branding] Replaced RawImage logo {what}.");
        }
        foreach (var uiTex in UnityBridge.FindAllNguiTextures())
        {
            var current = UnityBridge.GetNguiTextureMainTex(uiTex);
            if (current == _logoTex || !IsLogo(uiTex, current, out string what)) continue;
            if (UnityBridge.SetNguiTextureMainTex(uiTex, _logoTex))
                ModLog.Info($"[Branding] Replaced NGUI UITexture logo {what}.");
        }
    }

    /// <summary>
    /// A component counts as a logo when its GameObject or the sprite or texture it shows has
    /// "logo" in its name. what names both for the log.
    /// </summary>
    private static bool IsLogo(nint component, nint shown, out string what)
    {
        string goName = UnityBridge.GetObjectName(UnityBridge.GetGameObjectFromComponent(component));
        string shownName = UnityBridge.GetObjectName(shown);
        what = $"'{goName}' (was '{shownName}')";
        return goName.Contains("logo", StringComparison.OrdinalIgnoreCase)
            || shownName.Contains("logo", StringComparison.OrdinalIgnoreCase);
    }
}
