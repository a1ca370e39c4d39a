/*
 * Talks to a server's extra-features HTTP API and caches the player's state from it: balances,
 * level, clan, cases, fair offers, purchases, hopper items and map marks. Each public method sends
 * a JSON request, either a GET or a POST through PostAsync. When the reply has Ok set, the method
 * overwrites the matching cached property; network and parse failures are swallowed, so the
 * previous values stay. Map marks are handled local-first: each edit is saved to a per-scene JSON
 * file before the server call, and any list the server returns replaces the cache. Boat rental
 * time counts down locally from the last status sync.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RF4MultiplayerMod;

internal sealed class ExtraApiClient
{
    /// <summary>
    /// One client is shared by every request, with a 5 second timeout; a timed-out call falls into
    /// the same catch blocks as an unreachable server.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    /// <summary>
    /// Sent as `player` in most requests; the marks list, update, toggle and remove calls omit it.
    /// </summary>
    private readonly string _playerName;
    /// <summary>
    /// One file holds the marks of all scenes as a dictionary keyed by scene name, so saving has to
    /// read the file, change one entry and write it all back.
    /// </summary>
    private readonly string _localMarksPath;
    /// <summary>
    /// Seconds remaining as of the last successful status refresh; only meaningful together with
    /// _boatRentSyncedUtc.
    /// </summary>
    private long _boatRentSyncedSec;
    /// <summary>Live boat rental seconds: synced from server + local elapsed since last sync.</summary>
    public long GetLiveBoatRentRemainingSec()
    {
        // Before the first status sync the timestamp is still MinValue, so this returns 0.
        if (_boatRentSyncedSec <= 0 || _boatRentSyncedUtc == DateTime.MinValue)
            return 0;
        long elapsed = (long)(DateTime.UtcNow - _boatRentSyncedUtc).TotalSeconds;
        // Example: 600 seconds synced and called 90 seconds later gives 510. Math.Max stops a
        // clock moved backwards from producing a negative elapsed time that would raise the value
        // above what the server reported.
        long live = _boatRentSyncedSec - Math.Max(0, elapsed);
        // Clamps at expiry: 700 seconds elapsed against 600 gives -100, which is returned as 0.
        return live > 0 ? live : 0;
    }
    private DateTime _boatRentSyncedUtc = DateTime.MinValue;

    /// <summary>
    /// Only AddMarkAsync checks this, against the cached count; a list that arrives from the server
    /// is taken as is.
    /// </summary>
    public const int MaxMarksPerScene = 30;
    public long Silver { get; private set; }
    public long Gold { get; private set; }
    /// <summary>
    /// Starts at 1, and RefreshStatusAsync clamps server values to at least 1.
    /// </summary>
    public long Level { get; private set; } = 1;
    public int KeepnetCount { get; private set; }
    public ExtraClan? MyClan { get; private set; }
    public List<ExtraClan> AllClans { get; private set; } = new();
    public List<ExtraCaseTier> CaseTiers { get; private set; } = new();
    public List<ExtraCaseWin> RecentWins { get; private set; } = new();
    public List<ExtraFairOffer> FairOffers { get; private set; } = new();
    /// <summary>
    /// The comparison ignores case, so "SONAR_PRO" also satisfies HasSonarPro. The set is replaced
    /// whole, never merged.
    /// </summary>
    public HashSet<string> OwnedPurchases { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ExtraMapMark> CurrentSceneMarks { get; private set; } = new();
    public List<ExtraHopperItem> BackpackHopperItems { get; private set; } = new();
    /// <summary>
    /// Lets callers tell a hopper that loaded empty from one that never loaded.
    /// </summary>
    public bool HopperLoadedOnce { get; private set; }
    /// <summary>
    /// Becomes true on the first good status reply; nothing here sets it back to false.
    /// </summary>
    public bool ServerExtraAvailable { get; private set; }
    public bool InCompetition { get; private set; }

    public ExtraApiClient(ModConfig cfg, string baseDir)
    {
        _playerName = cfg.ResolvePlayerName();
        _baseUrl = $"https://{cfg.ServerHost}/api/rf4extra";
        _localMarksPath = Path.Combine(baseDir, "rf4_map_marks.json");
        var h = new HttpClientHandler();
        _http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(5) };
    }

    public bool HasBaitBoatTurbo => OwnedPurchases.Contains("bait_boat_turbo");
    public bool HasSonarPro => OwnedPurchases.Contains("sonar_pro");
    public bool HasVipTitle => OwnedPurchases.Contains("vip_fisher");

    /// <summary>
    /// Uses GET with its own try/catch instead of PostAsync; any failure leaves every cached value
    /// as it was.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        try
        {
            var url = $"{_baseUrl}/status?player={Uri.EscapeDataString(_playerName)}";
            var json = await _http.GetStringAsync(url);
            var result = JsonSerializer.Deserialize<ExtraStatusResponse>(json);
            if (result != null && result.Ok)
            {
                ServerExtraAvailable = true;
                Silver = result.Silver;
                Gold = result.Gold;
                Level = Math.Max(1, result.Level);
                MyClan = result.MyClan;
                // When case or offer lists come back empty or missing, the old ones are kept.
                // RecentWins and Purchases are skipped only when null, so an empty reply does
                // clear them.
                if (result.Cases != null && result.Cases.Count > 0) CaseTiers = result.Cases;
                if (result.FairOffers != null && result.FairOffers.Count > 0) FairOffers = result.FairOffers;
                if (result.RecentWins != null) RecentWins = result.RecentWins;
                if (result.Purchases != null) OwnedPurchases = new HashSet<string>(result.Purchases, StringComparer.OrdinalIgnoreCase);
                // The station list goes to FeatureRadio only when it is non-empty.
                if (result.Stations != null && result.Stations.Count > 0)
                    FeatureRadio.SetStations(result.Stations);
                InCompetition = result.InCompetition;
                // The seconds and the UTC time are stored together, so the live countdown measures
                // elapsed time from this reply.
                _boatRentSyncedSec = result.BoatRentRemainingSec;
                _boatRentSyncedUtc = DateTime.UtcNow;
            }
        }
        catch { }
    }

    /// <summary>
    /// Reports no errors: a failed reply leaves AllClans and MyClan unchanged.
    /// </summary>
    public async Task RefreshClansAsync()
    {
        var resp = await PostAsync<ExtraClansResponse>("/clans", new { action = "list", player = _playerName });
        if (resp != null && resp.Ok)
        {
            AllClans = resp.Clans ?? new();
            MyClan = resp.MyClan;
        }
    }

    public async Task<(bool ok, string msg)> CreateClanAsync(string name, string tag)
    {
        // MyClan is set from the reply first. The following refresh then overwrites it with the
        // list call's MyClan, but only if that refresh succeeds.
        var resp = await PostAsync<ExtraClansResponse>("/clans", new { action = "create", player = _playerName, name, tag });
        if (resp != null && resp.Ok && resp.Clan != null)
        {
            MyClan = resp.Clan;
            await RefreshClansAsync();
            return (true, $"Клан [{resp.Clan.Tag}] {resp.Clan.Name} создан!");
        }
        // A null reply means PostAsync failed, so the fixed text is shown; a rejected reply shows
        // the server's Error when it has one.
        return (false, resp?.Error ?? "Сервер недоступен (обновите gateway.exe)");
    }

    public async Task<(bool ok, string msg)> JoinClanAsync(string clanId)
    {
        var resp = await PostAsync<ExtraClansResponse>("/clans", new { action = "join", player = _playerName, clanId });
        if (resp != null && resp.Ok && resp.Clan != null)
        {
            MyClan = resp.Clan;
            await RefreshClansAsync();
            return (true, $"Вы вступили в [{resp.Clan.Tag}] {resp.Clan.Name}!");
        }
        return (false, resp?.Error ?? "Не удалось вступить");
    }

    public async Task<(bool ok, string msg)> LeaveClanAsync()
    {
        var resp = await PostAsync<ExtraClansResponse>("/clans", new { action = "leave", player = _playerName });
        if (resp != null && resp.Ok)
        {
            // Cleared locally before the refresh, so MyClan stays null even if the refresh then
            // fails.
            MyClan = null;
            await RefreshClansAsync();
            return (true, "Вы вышли из клана.");
        }
        return (false, resp?.Error ?? "Ошибка выхода");
    }

    public async Task<(bool ok, string msg)> SendClanChatAsync(string text)
    {
        var resp = await PostAsync<ExtraClansResponse>("/clans", new { action = "chat", player = _playerName, text });
        if (resp != null && resp.Ok && resp.Clan != null)
        {
            // The clan in the reply replaces MyClan, so the caller sees the clan state returned
            // after sending.
            MyClan = resp.Clan;
            return (true, "Отправлено");
        }
        return (false, resp?.Error ?? "Ошибка чата");
    }

    /// <summary>
    /// Returns void and discards the task, so callers cannot await it, and the result is ignored;
    /// PostAsync's catch keeps failures from surfacing.
    /// </summary>
    public void RecordClanCatchAsync(int weightGrams)
    {
        _ = PostAsync<ExtraActionResponse>("/clans", new { action = "record_catch", player = _playerName, weightGrams });
    }

    public async Task<ExtraCaseOpenResponse> OpenCaseAsync(string caseId)
    {
        var resp = await PostAsync<ExtraCaseOpenResponse>("/cases", new { action = "open", player = _playerName, caseId });
        if (resp != null && resp.Ok)
        {
            // Balances are replaced by the server's totals, not adjusted locally by the case
            // price.
            Silver = resp.NewSilver;
            Gold = resp.NewGold;
            if (resp.Win != null)
            {
                // Newest win goes first and the list is capped at 25: a 25-entry list grows to 26
                // on insert, and the oldest entry is dropped.
                RecentWins.Insert(0, resp.Win);
                if (RecentWins.Count > 25) RecentWins.RemoveAt(RecentWins.Count - 1);
            }
            return resp;
        }
        // A rejected server reply is returned unchanged; a synthetic failure is built only when
        // the reply is null.
        return resp ?? new ExtraCaseOpenResponse { Ok = false, Error = "Сервер кейсов недоступен (обновите gateway.exe)" };
    }

    public async Task<(bool ok, string msg)> BuyFairOfferAsync(string offerId)
    {
        var resp = await PostAsync<ExtraActionResponse>("/fair", new { action = "buy", player = _playerName, offerId });
        if (resp != null && resp.Ok)
        {
            Silver = resp.NewSilver;
            Gold = resp.NewGold;
            // A purchase can unlock the Has* flags right away, because the server's purchase list
            // replaces the cached set.
            if (resp.Purchases != null) OwnedPurchases = new HashSet<string>(resp.Purchases, StringComparer.OrdinalIgnoreCase);
            return (true, resp.Message ?? "Покупка успешна!");
        }
        return (false, resp?.Error ?? "Сервер ярмарки недоступен");
    }

    public async Task RefreshJunkQuoteAsync()
    {
        var resp = await PostAsync<ExtraActionResponse>("/junk", new { action = "quote", player = _playerName });
        if (resp != null && resp.Ok)
        {
            // A quote changes only KeepnetCount; the balances stay as they are.
            KeepnetCount = resp.KeepnetCount;
        }
    }

    /// <summary>
    /// Uses GET with its own try/catch, like RefreshStatusAsync.
    /// </summary>
    public async Task RefreshHopperInventoryAsync()
    {
        try
        {
            var url = $"{_baseUrl}/hopper?player={Uri.EscapeDataString(_playerName)}";
            var json = await _http.GetStringAsync(url);
            var resp = JsonSerializer.Deserialize<ExtraHopperResponse>(json);
            if (resp != null && resp.Ok)
            {
                HopperLoadedOnce = true;
                // Null Items becomes an empty list, and the hopper still counts as loaded.
                BackpackHopperItems = resp.Items ?? new List<ExtraHopperItem>();
            }
        }
        catch { }
    }

    public async Task<(bool ok, string itemName, long remaining, string error)> ConsumeHopperItemAsync(string guid, string dropId)
    {
        var resp = await PostAsync<ExtraHopperResponse>("/hopper", new { action = "drop", player = _playerName, guid, dropId });
        if (resp != null && resp.Ok)
        {
            HopperLoadedOnce = true;
            // A successful drop without Items keeps the cached hopper list rather than clearing
            // it.
            if (resp.Items != null)
                BackpackHopperItems = resp.Items;
            return (true, resp.ItemName ?? "", resp.RemainingQty, "");
        }
        return (false, "", 0, resp?.Error ?? "Сервер бункера недоступен (обновите gateway.exe)");
    }

    public async Task<(bool ok, string msg)> SellJunkAsync(int fallbackCount)
    {
        // The count is at least 1: a fallbackCount of 0 or below sends 1.
        var resp = await PostAsync<ExtraActionResponse>("/junk", new { action = "sell", player = _playerName, count = Math.Max(1, fallbackCount) });
        if (resp != null && resp.Ok)
        {
            Silver = resp.NewSilver;
            Gold = resp.NewGold;
            // Zeroed locally after a sale, whatever count the server reply may hold.
            KeepnetCount = 0;
            return (true, resp.Message ?? $"Продано за +{resp.Payout} серебра!");
        }
        return (false, resp?.Error ?? "Скупщик недоступен");
    }

    public async Task LoadMarksAsync(string scene)
    {
        if (string.IsNullOrWhiteSpace(scene)) return;
        // The cache is filled from the local file first, so the scene's marks show even when the
        // server is unreachable. A server list then replaces it and is written back to the file.
        LoadLocalMarksFallback(scene);
        var resp = await PostAsync<ExtraMarksResponse>("/marks", new { action = "list", scene });
        if (resp != null && resp.Ok && resp.Marks != null)
        {
            CurrentSceneMarks = resp.Marks;
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
        }
    }

    public async Task<(bool ok, string msg)> AddMarkAsync(string scene, float x, float z, string label, bool shared = true, string note = "")
    {
        if (string.IsNullOrWhiteSpace(scene))
            return (false, "Локация не определена");
        // The limit is checked against the cached list before anything is built or sent.
        if (CurrentSceneMarks.Count >= MaxMarksPerScene)
            return (false, $"В журнале уже {MaxMarksPerScene} меток на этом водоёме — удалите ненужную");

        var cleanLabel = (label ?? "").Trim();
        // An empty label becomes rounded coordinates: x=12.6 and z=-3.2 give "Точка 13:-3".
        if (string.IsNullOrEmpty(cleanLabel)) cleanLabel = $"Точка {x:F0}:{z:F0}";
        // Labels are cut to 40 characters and notes to 300, with the same limits in
        // UpdateMarkAsync.
        if (cleanLabel.Length > 40) cleanLabel = cleanLabel[..40];
        var cleanNote = (note ?? "").Trim();
        if (cleanNote.Length > 300) cleanNote = cleanNote[..300];

        // The local Id is the first 8 hex characters of a new GUID; CreatedAt uses local time in
        // day.month hour:minute form.
        var local = new ExtraMapMark
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Scene = scene,
            X = x,
            Z = z,
            Label = cleanLabel,
            Note = cleanNote,
            Author = _playerName,
            Shared = shared,
            OnWater = true,
            Color = "#EF4444",
            CreatedAt = DateTime.Now.ToString("dd.MM HH:mm"),
        };
        // Added and saved before the server call, so the mark survives offline.
        CurrentSceneMarks.Add(local);
        SaveLocalMarksFallback(scene, CurrentSceneMarks);

        var resp = await PostAsync<ExtraMarksResponse>("/marks", new { action = "add", scene, x, z, label = local.Label, note = local.Note, player = _playerName, shared, onWater = true, color = "#EF4444" });
        if (resp != null && resp.Ok && resp.Marks != null)
        {
            // The server's list replaces the cache, so the locally made Id does not have to match
            // any entry in it.
            CurrentSceneMarks = resp.Marks;
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
            return (true, $"Метка «{local.Label}» добавлена на карту и воду!");
        }
        // Only an explicit rejection that carries error text rolls the local mark back and saves
        // the file again.
        if (resp != null && resp.Ok == false && !string.IsNullOrEmpty(resp.Error))
        {
            CurrentSceneMarks.RemoveAll(m => m.Id == local.Id);
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
            return (false, resp.Error!);
        }
        // Reached on a null reply, on a rejection without error text, or on Ok with no marks list;
        // the local mark is kept and success is reported.
        return (true, $"Метка «{local.Label}» сохранена локально!");
    }

    public async Task<(bool ok, string msg)> UpdateMarkAsync(string scene, string markId, string label, string note, bool onWater)
    {
        if (string.IsNullOrWhiteSpace(scene) || string.IsNullOrWhiteSpace(markId))
            return (false, "Метка не найдена");

        var cleanLabel = (label ?? "").Trim();
        if (cleanLabel.Length > 40) cleanLabel = cleanLabel[..40];
        var cleanNote = (note ?? "").Trim();
        if (cleanNote.Length > 300) cleanNote = cleanNote[..300];

        // Local changes apply only when the Id is in the cache, but the server request is sent
        // either way.
        var existing = CurrentSceneMarks.FirstOrDefault(m => m.Id == markId);
        if (existing != null)
        {
            // An empty label keeps the old one, while the note is always replaced, even with an
            // empty string.
            if (!string.IsNullOrEmpty(cleanLabel)) existing.Label = cleanLabel;
            existing.Note = cleanNote;
            existing.OnWater = onWater;
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
        }

        var resp = await PostAsync<ExtraMarksResponse>("/marks", new { action = "update", scene, markId, label = cleanLabel, note = cleanNote, onWater });
        if (resp != null && resp.Ok && resp.Marks != null)
        {
            CurrentSceneMarks = resp.Marks;
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
        }
        // Success is reported whatever the server did. With an empty label and no cached mark, the
        // label part of the text is empty.
        return (true, $"Метка «{(string.IsNullOrEmpty(cleanLabel) ? existing?.Label : cleanLabel)}» обновлена!");
    }

    public async Task<(bool ok, string msg)> ToggleMarkOnWaterAsync(string scene, string markId, bool onWater)
    {
        if (string.IsNullOrWhiteSpace(scene) || string.IsNullOrWhiteSpace(markId))
            return (false, "Метка не найдена");

        var existing = CurrentSceneMarks.FirstOrDefault(m => m.Id == markId);
        // The label is captured before a server list can replace the cached mark objects.
        var lbl = existing?.Label ?? "Точка";
        if (existing != null)
        {
            existing.OnWater = onWater;
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
        }

        var resp = await PostAsync<ExtraMarksResponse>("/marks", new { action = "toggle_water", scene, markId, onWater });
        if (resp != null && resp.Ok && resp.Marks != null)
        {
            CurrentSceneMarks = resp.Marks;
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
        }

        // Like update, this reports success no matter what the server replied.
        return (true, onWater ? $"Метка «{lbl}» выставлена на воду!" : $"Метка «{lbl}» убрана с воды (осталась в журнале)");
    }

    /// <summary>
    /// Unlike update and toggle, this checks for no blank scene or Id before editing the cache and
    /// writing the file.
    /// </summary>
    public async Task RemoveMarkAsync(string scene, string markId)
    {
        CurrentSceneMarks.RemoveAll(m => m.Id == markId);
        SaveLocalMarksFallback(scene, CurrentSceneMarks);
        var resp = await PostAsync<ExtraMarksResponse>("/marks", new { action = "remove", scene, markId });
        if (resp != null && resp.Ok && resp.Marks != null)
        {
            CurrentSceneMarks = resp.Marks;
            SaveLocalMarksFallback(scene, CurrentSceneMarks);
        }
    }

    /// <summary>
    /// A missing file, unreadable JSON or a scene with no entry all leave an empty cache, so the
    /// server list becomes the only source.
    /// </summary>
    private void LoadLocalMarksFallback(string scene)
    {
        try
        {
            if (!File.Exists(_localMarksPath))
            {
                CurrentSceneMarks = new();
                return;
            }
            var json = File.ReadAllText(_localMarksPath, Encoding.UTF8);
            var dict = JsonSerializer.Deserialize<Dictionary<string, List<ExtraMapMark>>>(json);
            if (dict != null && dict.TryGetValue(scene, out var list) && list != null)
                CurrentSceneMarks = list;
            else
                CurrentSceneMarks = new();
        }
        catch
        {
            CurrentSceneMarks = new();
        }
    }

    /// <summary>
    /// Other scenes' entries are kept by the read-merge-write step. If the existing file fails to
    /// parse, the exception reaches the catch and nothing is written.
    /// </summary>
    private void SaveLocalMarksFallback(string scene, List<ExtraMapMark> list)
    {
        try
        {
            Dictionary<string, List<ExtraMapMark>> dict = new();
            if (File.Exists(_localMarksPath))
            {
                var existing = File.ReadAllText(_localMarksPath, Encoding.UTF8);
                dict = JsonSerializer.Deserialize<Dictionary<string, List<ExtraMapMark>>>(existing) ?? new();
            }
            // Stores the list it is given, which callers pass as CurrentSceneMarks.
            dict[scene] = list;
            File.WriteAllText(_localMarksPath, JsonSerializer.Serialize(dict), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Serializes the anonymous body as JSON and posts it to the base URL plus path. Any exception,
    /// from the network or from parsing, returns null, and callers read null as the server being
    /// unavailable.
    /// </summary>
    private async Task<T?> PostAsync<T>(string path, object body) where T : class
    {
        try
        {
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var res = await _http.PostAsync(_baseUrl + path, content);
            // The HTTP status is not checked, so an error status whose body holds an Ok=false
            // reply still reaches callers with its Error text.
            var raw = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<T>(raw);
        }
        catch
        {
            return null;
        }
    }
}
