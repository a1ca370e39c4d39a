/*
 * Draws the multiplayer menu, short notices and the sonar readout as text on three TextMesh
 * objects attached to the camera. The menu is driven by polled keyboard state. Each frame,
 * DrainUnityThreadActions runs queued work, rebuilds the current tab's rows from cached server and
 * feature state, applies key presses to those rows, and sends only changed text to the engine. A
 * row holds an action, a text field index, or both. Enter runs the action, and server calls made
 * inside actions run on a pool thread and report back through ShowToast. Until Initialize supplies
 * an API client, only the Status and Gadgets tabs exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace RF4MultiplayerMod;

/// <summary>
/// The F11 menu and the toasts are two TextMesh blocks parented to the main camera, so they stay
/// in front of the view. All engine work happens in DrainUnityThreadActions on the game thread;
/// ShowToast may be called from any thread.
/// </summary>
internal static class FeatureOverlayUI
{
    /// <summary>
    /// GetAsyncKeyState reads the live key state; the high bit 0x8000 is set while the key is held
    /// down.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Windows virtual-key codes read by the menu.
    /// </summary>
    private const int VK_BACK = 0x08;
    private const int VK_RETURN = 0x0D;
    private const int VK_SHIFT = 0x10;
    private const int VK_ESCAPE = 0x1B;
    private const int VK_SPACE = 0x20;
    private const int VK_LEFT = 0x25;
    private const int VK_UP = 0x26;
    private const int VK_RIGHT = 0x27;
    private const int VK_DOWN = 0x28;
    /// <summary>
    /// A fifth toast pushes out the oldest one.
    /// </summary>
    private const int MaxToasts = 4;
    /// <summary>
    /// At most this many rows are drawn; longer lists scroll around the cursor.
    /// </summary>
    private const int MaxVisibleRows = 14;

    /// <summary>
    /// Work from pool threads that has to run on the game thread; it is drained at the start of
    /// each frame.
    /// </summary>
    private static readonly ConcurrentQueue<Action> _unityActions = new();
    /// <summary>
    /// Guards _toasts, because ShowToast is called from pool threads while the game thread trims
    /// and reads the list.
    /// </summary>
    private static readonly object _toastLock = new();
    // Message and expiry in Environment.TickCount64 milliseconds, oldest first.
    private static readonly List<(string Text, long ExpireMs)> _toasts = new();

    private static ModConfig _config = new ModConfig();
    private static ExtraApiClient? _api;
    private static MultiplayerClient? _client;

    /// <summary>
    /// volatile so a write made on one thread is seen by reads on another.
    /// </summary>
    private static volatile bool _menuOpen;
    private static int _tab;
    /// <summary>
    /// Index into the current tab's rows, or -1 for none; it is reset on tab change and re-picked
    /// in BuildRows.
    /// </summary>
    private static int _cursor = -1;
    /// <summary>
    /// Held state of each virtual key at its last poll, used by Pressed for edge detection.
    /// </summary>
    private static readonly bool[] _keyWasDown = new bool[256];

    // Typed text buffers, indexed by the Field* constants.
    private const int FieldClanName = 0, FieldClanTag = 1, FieldChat = 2, FieldMarkLabel = 3, FieldMarkNote = 4;
    /// <summary>
    /// The buffers persist across frames and tabs; typed text stays until an action clears or
    /// overwrites it.
    /// </summary>
    private static readonly string[] _fields = { "", "", "", "", "" };
    /// <summary>
    /// An empty string means no mark is selected.
    /// </summary>
    private static string _selectedMarkId = "";

    /// <summary>
    /// Camera transform the text meshes hang from; a different one causes the meshes to be rebuilt.
    /// </summary>
    private static nint _camTr;
    private static nint _menuTm;
    private static nint _toastTm;
    private static nint _sonarTm;
    /// <summary>
    /// The last text sent to each mesh; null forces a resend after the meshes are rebuilt.
    /// </summary>
    private static string? _shownMenu;
    private static string? _shownToasts;
    private static string? _shownSonar;
    /// <summary>
    /// Camera position from the last drawn frame, used to sort players by distance.
    /// </summary>
    private static Vector3 _camPos;

    /// <summary>
    /// Text is the label. Act runs on Enter. Field selects a _fields buffer that is shown after the
    /// label and edited while the cursor is on the row.
    /// </summary>
    private readonly record struct Row(string Text, Action? Act = null, int Field = -1)
    {
        public bool Selectable => Act != null || Field >= 0;
    }

    /// <summary>
    /// Tab ids index TabNames, so both lists must keep the same order.
    /// </summary>
    private const int TabStatus = 0, TabClans = 1, TabCases = 2, TabFair = 3, TabJunk = 4, TabGadgets = 5, TabMarks = 6;
    private static readonly string[] TabNames = { "Статус", "Кланы", "Кейсы", "Ярмарка", "Скупщик", "Радио и Гаджеты", "Метки" };

    public static bool IsMenuOpen => _menuOpen;

    /// <summary>The foreground window belongs to this process.</summary>
    public static bool IsGameWindowFocused => FeatureBaitBoatAndSonar.IsGameWindowFocused();

    public static void Initialize(ModConfig config, ExtraApiClient? extraApi, MultiplayerClient? client)
    {
        _config = config;
        _api = extraApi;
        _client = client;
    }

    public static void ShowToast(string message, float seconds)
    {
        lock (_toastLock)
        {
            // Expiry is absolute: a 4 s toast expires at the current TickCount64 plus 4000.
            _toasts.Add((message, Environment.TickCount64 + (long)(seconds * 1000f)));
            // Only the latest messages are kept; the oldest goes first.
            if (_toasts.Count > MaxToasts) _toasts.RemoveAt(0);
        }
    }

    public static void ToggleMenu()
    {
        _menuOpen = !_menuOpen;
        if (!_menuOpen || _api == null) return;
        // Opening the menu fetches fresh server state; the rows read the cached values as they
        // arrive.
        _ = _api.RefreshStatusAsync();
        if (_config.EnableRpgMenu)
        {
            _ = _api.RefreshClansAsync();
            _ = _api.RefreshJunkQuoteAsync();
        }
    }

    /// <summary>
    /// Runs every frame on the game thread: queued actions first, then the menu keys, then the
    /// toast and menu text.
    /// </summary>
    public static void DrainUnityThreadActions()
    {
        // One failing action is logged and the rest of the queue still runs.
        while (_unityActions.TryDequeue(out var action))
        {
            try { action(); }
            catch (Exception ex) { ModLog.Error("[Overlay] Queued action failed", ex); }
        }

        string toastText;
        lock (_toastLock)
        {
            long nowMs = Environment.TickCount64;
            // Expired toasts are dropped every frame; what is left is joined oldest first, one per
            // line.
            _toasts.RemoveAll(t => t.ExpireMs <= nowMs);
            toastText = string.Join("\n", _toasts.Select(t => t.Text));
        }

        string menuText = "";
        if (_menuOpen)
        {
            var rows = BuildRows();
            // Keys are handled against the rows just built; Esc may close the menu here, so
            // _menuOpen is checked again before composing.
            HandleMenuKeys(rows);
            if (_menuOpen) menuText = ComposeMenu(rows);
        }

        string sonarText = FeatureBaitBoatAndSonar.IsSonarActive ? ComposeSonar() : "";

        // With nothing to show and nothing shown, no engine calls are made.
        if (toastText.Length == 0 && menuText.Length == 0 && sonarText.Length == 0
            && string.IsNullOrEmpty(_shownToasts) && string.IsNullOrEmpty(_shownMenu) && string.IsNullOrEmpty(_shownSonar))
            return;
        nint cam = UnityBridge.GetMainCamera();
        nint camTr = UnityBridge.IsAlive(cam) ? UnityBridge.GetTransformFromComponent(cam) : 0;
        // With no camera, for example while a scene loads, nothing is drawn; the shown texts are
        // unchanged, so they are sent once a camera exists.
        if (!UnityBridge.IsAlive(camTr)) return;
        // Kept for the distances in the next frame's rows.
        _camPos = UnityBridge.GetPosition(camTr);
        EnsureTextMeshes(camTr);
        // Text goes to the engine only when it differs from what is already shown.
        if (toastText != _shownToasts)
        {
            _shownToasts = toastText;
            UnityBridge.SetTextMeshText(_toastTm, toastText);
        }
        if (menuText != _shownMenu)
        {
            _shownMenu = menuText;
            UnityBridge.SetTextMeshText(_menuTm, menuText);
        }
        if (sonarText != _shownSonar)
        {
            _shownSonar = sonarText;
            UnityBridge.SetTextMeshText(_sonarTm, sonarText);
        }
    }

    /// <summary>
    /// The sonar's bottom profile as text rows: each column is one scan sample, each row a depth
    /// band from the surface down to SonarMaxDepth; █ is the bottom, ◆ a fish.
    /// </summary>
    private static string ComposeSonar()
    {
        const int bands = 5;
        float[] depths = FeatureBaitBoatAndSonar.SonarDepths, fish = FeatureBaitBoatAndSonar.SonarFishDepths;
        // Example with SonarMaxDepth 10: band is 2 m and row r spans [2r, 2r+2). A column with
        // bottom at 5 m shows █ in rows 2 to 4, since 5 < 6. A fish at 3 m in that column shows ◆
        // in row 1.
        float band = FeatureBaitBoatAndSonar.SonarMaxDepth / bands;
        var sb = new StringBuilder();
        sb.Append($"Эхолот: {FeatureBaitBoatAndSonar.SonarCurrentDepth:F1} м, рыб {FeatureBaitBoatAndSonar.SonarFishCount}, обзор {FeatureBaitBoatAndSonar.SonarScanRange:F0} м");
        for (int r = 0; r < bands; r++)
        {
            sb.Append('\n');
            for (int i = 0; i < depths.Length; i++)
            {
                // A fish depth of zero or less means no fish in that column, and the bottom mark
                // wins over a fish in the same cell.
                bool fishHere = fish[i] > 0f && fish[i] >= r * band && fish[i] < (r + 1) * band;
                sb.Append(depths[i] < (r + 1) * band ? '█' : fishHere ? '◆' : '·');
            }
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Text objects
    // ------------------------------------------------------------------
    private static void EnsureTextMeshes(nint camTr)
    {
        // Nothing to do while the camera is the same and all three meshes are still alive.
        if (camTr == _camTr && UnityBridge.IsAlive(_menuTm) && UnityBridge.IsAlive(_toastTm) && UnityBridge.IsAlive(_sonarTm)) return;
        // A new camera (scene change) gets fresh text objects; the old ones go with their game
        // objects.
        if (UnityBridge.IsAlive(_menuTm)) UnityBridge.Destroy(UnityBridge.GetGameObjectFromComponent(_menuTm));
        if (UnityBridge.IsAlive(_toastTm)) UnityBridge.Destroy(UnityBridge.GetGameObjectFromComponent(_toastTm));
        if (UnityBridge.IsAlive(_sonarTm)) UnityBridge.Destroy(UnityBridge.GetGameObjectFromComponent(_sonarTm));
        _camTr = camTr;
        // Positions are in camera space, 0.6 units ahead on the local z axis; toasts sit above
        // centre and the menu just below.
        _toastTm = CreateText(camTr, new Color(1f, 0.92f, 0.55f, 1f), new Vector3(0f, 0.25f, 0.6f));
        _menuTm = CreateText(camTr, new Color(1f, 1f, 1f, 1f), new Vector3(0f, -0.06f, 0.6f));
        // The sonar panel sits at the lower right of the view.
        _sonarTm = CreateText(camTr, new Color(0.55f, 0.9f, 1f, 1f), new Vector3(0.3f, -0.2f, 0.6f));
        // Clearing the shown texts makes this frame write all three new meshes.
        _shownMenu = null;
        _shownToasts = null;
        _shownSonar = null;
    }

    private static nint CreateText(nint camTr, Color color, Vector3 localPos)
    {
        nint tm = UnityBridge.CreateTextMesh(camTr, "", color, 0.1f, 64);
        // A failed creation returns 0, which fails IsAlive, so EnsureTextMeshes tries again next
        // frame.
        if (!UnityBridge.IsAlive(tm)) return 0;
        nint tr = UnityBridge.GetTransformFromComponent(tm);
        UnityBridge.SetLocalPosition(tr, localPos);
        UnityBridge.SetLocalRotation(tr, Quaternion.Identity);
        // The small scale shrinks the glyphs so the text fits the view at that distance.
        UnityBridge.SetLocalScale(tr, new Vector3(0.03f, 0.03f, 0.03f));
        return tm;
    }

    // ------------------------------------------------------------------
    // Input
    // ------------------------------------------------------------------
    private static bool Pressed(int vk)
    {
        // True only on the poll where the key goes from up to down, so holding a key does not
        // repeat.
        bool down = (GetAsyncKeyState(vk) & 0x8000) != 0;
        bool edge = down && !_keyWasDown[vk];
        _keyWasDown[vk] = down;
        return edge;
    }

    private static void HandleMenuKeys(List<Row> rows)
    {
        // F11 itself is read by ModMain.HandleHotkeys, which calls ToggleMenu.
        if (Pressed(VK_ESCAPE))
        {
            _menuOpen = false;
            return;
        }

        var tabs = VisibleTabs();
        // When _tab is not in the list, IndexOf gives -1, which is clamped to the first tab.
        int tabPos = Math.Max(0, tabs.IndexOf(_tab));
        bool left = Pressed(VK_LEFT), right = Pressed(VK_RIGHT);
        if (left || right)
        {
            // Wraps around: with 3 tabs at position 0, Left gives (0+2)%3 = 2, the last tab; if
            // both arrows are pressed, Right wins.
            _tab = tabs[(tabPos + (right ? 1 : tabs.Count - 1)) % tabs.Count];
            _cursor = -1;
            return;
        }

        // Up and Down are both read, so pressing both in one frame can move twice.
        if (Pressed(VK_UP)) _cursor = Step(rows, _cursor, -1);
        if (Pressed(VK_DOWN)) _cursor = Step(rows, _cursor, 1);
        // With no selectable row there is nothing to type into or run.
        if (_cursor < 0 || _cursor >= rows.Count) return;
        var row = rows[_cursor];

        if (row.Field >= 0)
        {
            bool shift = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
            var sb = new StringBuilder(_fields[row.Field]);
            // Virtual-key codes 0x30 to 0x39 are digits and 0x41 to 0x5A are letters, equal to
            // their ASCII upper-case characters. Letters are lowered unless Shift is held, and
            // several keys in one frame are added in code order.
            for (int vk = 0x30; vk <= 0x5A; vk++)
            {
                if (vk > 0x39 && vk < 0x41) continue;
                if (!Pressed(vk)) continue;
                char c = (char)vk;
                sb.Append(vk >= 0x41 && !shift ? char.ToLowerInvariant(c) : c);
            }
            if (Pressed(VK_SPACE)) sb.Append(' ');
            if (Pressed(VK_BACK) && sb.Length > 0) sb.Length--;
            _fields[row.Field] = sb.ToString();
        }

        // Enter runs after this frame's typing, so letters typed in the same frame are already in
        // the field.
        if (Pressed(VK_RETURN)) row.Act?.Invoke();
    }

    /// <summary>
    /// Walks from 'from' in direction dir to the next selectable row and stays put if none exists;
    /// from -1 with dir 1 finds the first selectable row, or returns -1.
    /// </summary>
    private static int Step(List<Row> rows, int from, int dir)
    {
        for (int i = from + dir; i >= 0 && i < rows.Count; i += dir)
            if (rows[i].Selectable) return i;
        return from;
    }

    // ------------------------------------------------------------------
    // Menu contents
    // ------------------------------------------------------------------
    private static List<int> VisibleTabs()
    {
        // Status and Gadgets always appear; the RPG tabs need both the config flag and an API
        // client, and Marks needs only the client.
        var tabs = new List<int> { TabStatus };
        if (_config.EnableRpgMenu && _api != null)
            tabs.AddRange(new[] { TabClans, TabCases, TabFair, TabJunk });
        tabs.Add(TabGadgets);
        if (_api != null) tabs.Add(TabMarks);
        return tabs;
    }

    private static string ComposeMenu(List<Row> rows)
    {
        var tabs = VisibleTabs();
        var sb = new StringBuilder();
        sb.Append("Меню мультиплеера (F11 / Esc — закрыть)\n");
        sb.Append(string.Join("  ", tabs.Select(t => t == _tab ? $"[{TabNames[t]}]" : TabNames[t]))).Append('\n');
        sb.Append("————————————————\n");
        // Long lists scroll so the cursor row stays in view.
        int first = Math.Clamp(_cursor - MaxVisibleRows / 2, 0, Math.Max(0, rows.Count - MaxVisibleRows));
        for (int i = first; i < rows.Count && i < first + MaxVisibleRows; i++)
        {
            var r = rows[i];
            sb.Append(i == _cursor ? "> " : "  ").Append(r.Text);
            // Field rows show their typed text, plus an underscore as caret on the selected row.
            if (r.Field >= 0) sb.Append(_fields[r.Field]).Append(i == _cursor ? "_" : "");
            sb.Append('\n');
        }
        sb.Append("————————————————\n");
        sb.Append("←/→ вкладка  ↑/↓ выбор  Enter — выполнить");
        return sb.ToString();
    }

    private static List<Row> BuildRows()
    {
        var tabs = VisibleTabs();
        // A tab no longer visible falls back to Status.
        if (!tabs.Contains(_tab)) _tab = tabs[0];
        var rows = new List<Row>();
        switch (_tab)
        {
            case TabStatus: BuildStatus(rows); break;
            // These tabs are visible only when _api is set, as VisibleTabs ensures.
            case TabClans: BuildClans(rows, _api!); break;
            case TabCases: BuildCases(rows, _api!); break;
            case TabFair: BuildFair(rows, _api!); break;
            case TabJunk: BuildJunk(rows, _api!); break;
            case TabGadgets: BuildGadgets(rows); break;
            case TabMarks: BuildMarks(rows, _api!); break;
        }
        // A cursor out of range or on a plain label moves to the first selectable row.
        if (_cursor < 0 || _cursor >= rows.Count || !rows[_cursor].Selectable)
            _cursor = Step(rows, -1, 1);
        return rows;
    }

    /// <summary>Runs a server call off the game thread and shows its answer as a toast.</summary>
    private static void RunAndToast(Func<Task<string>> call)
    {
        // The call runs on a pool thread, and its returned text becomes a 4-second toast.
        _ = Task.Run(async () => ShowToast(await call(), 4));
    }

    private static void BuildStatus(List<Row> rows)
    {
        if (_config.EnableRpgMenu && _api != null)
        {
            rows.Add(new Row($"Серебро: {_api.Silver}   Золото: {_api.Gold}   Уровень: {_api.Level}"));
            var clan = _api.MyClan;
            rows.Add(new Row("Клан: " + (clan != null ? $"[{clan.Tag}] {clan.Name}" : "нет")));
        }
        // Without a multiplayer client, the online count shows 1.
        rows.Add(new Row($"Онлайн всего: {_client?.TotalOnline ?? 1}"));
        var counts = _client?.GetSceneCountsSnapshot() ?? new Dictionary<string, int>();
        // Scenes are listed with the most players first.
        foreach (var kv in counts.OrderByDescending(kv => kv.Value))
            rows.Add(new Row($"   {kv.Key}: {kv.Value}"));
    }

    private static void BuildClans(List<Row> rows, ExtraApiClient api)
    {
        var my = api.MyClan;
        if (my != null)
        {
            rows.Add(new Row($"Мой клан: [{my.Tag}] {my.Name} ({my.Members.Count} чел.)"));
            // ToArray takes a snapshot before the last six lines are picked.
            foreach (var line in my.Chat.ToArray().TakeLast(6))
                rows.Add(new Row("   " + line));
            rows.Add(new Row("Чат: ", () =>
            {
                string text = _fields[FieldChat].Trim();
                // Empty text is ignored; otherwise the field is cleared before the send starts.
                if (text.Length == 0) return;
                _fields[FieldChat] = "";
                RunAndToast(async () => (await api.SendClanChatAsync(text)).msg);
            }, FieldChat));
            rows.Add(new Row("[Выйти из клана]", () => RunAndToast(async () => (await api.LeaveClanAsync()).msg)));
            return;
        }

        rows.Add(new Row("Вы не в клане"));
        rows.Add(new Row("Название: ", null, FieldClanName));
        rows.Add(new Row("Тег: ", null, FieldClanTag));
        rows.Add(new Row("[Создать клан]", () =>
        {
            // Name and tag are read when Enter is pressed, not when the row is built.
            string name = _fields[FieldClanName].Trim(), tag = _fields[FieldClanTag].Trim();
            RunAndToast(async () => (await api.CreateClanAsync(name, tag)).msg);
        }));
        foreach (var c in api.AllClans.ToArray())
        {
            // Copied into a local so each row's lambda keeps its own clan id.
            string id = c.Id;
            rows.Add(new Row($"Вступить: [{c.Tag}] {c.Name} ({c.Members.Count} чел.)", () => RunAndToast(async () => (await api.JoinClanAsync(id)).msg)));
        }
    }

    private static void BuildCases(List<Row> rows, ExtraApiClient api)
    {
        rows.Add(new Row($"Серебро: {api.Silver}   Золото: {api.Gold}"));
        foreach (var t in api.CaseTiers.ToArray())
        {
            string id = t.Id;
            rows.Add(new Row($"Открыть «{t.Name}» — {t.Price} {t.Currency}", () => RunAndToast(async () =>
            {
                var r = await api.OpenCaseAsync(id);
                // The toast shows the win on success, otherwise the server error, otherwise a
                // fixed fallback text.
                return r.Ok && r.Win != null ? $"Выпало: {r.Win.Name} ({r.Win.Rarity}, {r.Win.Value})" : r.Error ?? "Не удалось открыть кейс";
            })));
        }
        var wins = api.RecentWins.ToArray();
        if (wins.Length > 0) rows.Add(new Row("Последние выигрыши:"));
        foreach (var w in wins.Take(5))
            rows.Add(new Row($"   {w.Name} ({w.Rarity}, {w.Value})"));
    }

    private static void BuildFair(List<Row> rows, ExtraApiClient api)
    {
        rows.Add(new Row($"Серебро: {api.Silver}   Золото: {api.Gold}"));
        foreach (var o in api.FairOffers.ToArray())
        {
            string id = o.Id;
            // Marks offers already owned; the buy row is still offered.
            string owned = api.OwnedPurchases.Contains(id) ? " (куплено)" : "";
            rows.Add(new Row($"Купить «{o.Name}» — {o.Price} {o.Currency}{owned}", () => RunAndToast(async () => (await api.BuyFairOfferAsync(id)).msg)));
        }
    }

    private static void BuildJunk(List<Row> rows, ExtraApiClient api)
    {
        rows.Add(new Row($"Рыбы в садке: {api.KeepnetCount}   Серебро: {api.Silver}"));
        rows.Add(new Row("[Узнать у скупщика]", () => RunAndToast(async () =>
        {
            await api.RefreshJunkQuoteAsync();
            // The count is read after the refresh has completed.
            return $"Скупщик: в садке {api.KeepnetCount} шт.";
        })));
        rows.Add(new Row("[Продать улов]", () =>
        {
            // The cached keepnet count is captured when Enter is pressed.
            int count = api.KeepnetCount;
            RunAndToast(async () => (await api.SellJunkAsync(count)).msg);
        }));
    }

    private static void BuildGadgets(List<Row> rows)
    {
        if (_config.EnableRadio)
        {
            rows.Add(new Row($"Радио: {(FeatureRadio.IsPlaying ? "играет" : "выкл")} — {FeatureRadio.CurrentStationName}, громкость {FeatureRadio.Volume}%"));
            var stations = FeatureRadio.GetStationsSnapshot();
            for (int i = 0; i < stations.Count; i++)
            {
                // Copied so each lambda selects its own station.
                int idx = i;
                rows.Add(new Row($"{(i == FeatureRadio.CurrentIndex ? "▶" : "  ")} {stations[i].Name} ({stations[i].Genre})", () => FeatureRadio.SelectStation(idx)));
            }
            rows.Add(new Row("[Громкость радио +10]", () => FeatureRadio.AdjustVolume(10)));
            rows.Add(new Row("[Громкость радио −10]", () => FeatureRadio.AdjustVolume(-10)));
        }

        if (_config.EnableBaitBoat)
        {
            var api = _api;
            if (api != null)
            {
                rows.Add(new Row($"[Обновить рюкзак] — {FeatureBaitBoatAndSonar.GetSelectedInventoryLabel(api)}", () => _ = Task.Run(async () =>
                {
                    await api.RefreshHopperInventoryAsync();
                    // The backpack load is queued so it runs on the game thread instead of the
                    // pool thread.
                    _unityActions.Enqueue(() => FeatureBaitBoatAndSonar.LoadFromBackpack(api, fillUpToCap: true));
                })));
            }
            rows.Add(new Row(FeatureBaitBoatAndSonar.IsBaitBoatActive ? "[Кораблик: вернуть]" : "[Кораблик: запустить]", ModMain.TriggerBaitBoatFromUi));
        }
        if (_config.EnableCastableSonar)
            rows.Add(new Row(FeatureBaitBoatAndSonar.IsSonarActive ? "[Эхолот: выключить]" : "[Эхолот: включить]", ModMain.TriggerSonarFromUi));
        // The nearest players by distance to the camera.
        var near = (_client?.GetRemotePlayersSnapshot() ?? new List<SyncPacket>())
            .OrderBy(p => Vector3.Distance(new Vector3(p.X, p.Y, p.Z), _camPos)).Take(5).ToList();
        if (_config.EnableBoatPassenger)
        {
            rows.Add(new Row("[Пассажир лодки / квадроцикла]", ModMain.TriggerBoatPassengerFromUi));
            string myId = _client?.PlayerId ?? "";
            foreach (var p in near)
            {
                string id = p.Id, name = p.Name;
                // A player riding as my passenger gets the row that puts them ashore instead.
                rows.Add(myId.Length > 0 && p.BoatDriverId == myId
                    ? new Row($"[Высадить с борта: {name}]", () => FeatureWorldAndQoL.KickBoatPassenger(id, name))
                    : new Row($"[Пригласить на борт: {name}]", () => FeatureWorldAndQoL.InvitePlayerToBoat(id, name)));
            }
        }
        if (_config.EnablePhotoMode)
            rows.Add(new Row("[Фоторежим]", ModMain.TriggerPhotoModeFromUi));
        rows.Add(new Row("[На базу]", ModMain.TriggerReturnToBaseFromUi));

        // Voice rows appear only while voice chat is enabled; returning here ends the list.
        if (!FeatureVoiceChat.IsEnabled) return;
        rows.Add(new Row("Микрофон: " + FeatureVoiceChat.CurrentInputDeviceName, FeatureVoiceChat.CycleInputDevice));
        rows.Add(new Row("Динамики: " + FeatureVoiceChat.CurrentOutputDeviceName, FeatureVoiceChat.CycleOutputDevice));
        rows.Add(new Row("Тест микрофона: " + (FeatureVoiceChat.IsEchoTest ? "ВКЛ" : "ВЫКЛ"), FeatureVoiceChat.ToggleEchoTest));
        rows.Add(new Row("Активация голосом: " + (FeatureVoiceChat.IsVoiceActivation ? "ВКЛ" : "ВЫКЛ"), FeatureVoiceChat.ToggleVoiceActivation));
        rows.Add(new Row($"[Громкость голоса +10] ({FeatureVoiceChat.VolumePct}%)", () => FeatureVoiceChat.AdjustVolume(10)));
        rows.Add(new Row("[Громкость голоса −10]", () => FeatureVoiceChat.AdjustVolume(-10)));
        foreach (var p in near)
        {
            string id = p.Id, name = p.Name;
            // The distance is shown rounded to whole metres.
            float dist = Vector3.Distance(new Vector3(p.X, p.Y, p.Z), _camPos);
            string verb = FeatureVoiceChat.IsPlayerMuted(id, name) ? "Вернуть голос" : "Заглушить";
            rows.Add(new Row($"{verb}: {name} ({dist:F0} м)", () => FeatureVoiceChat.ToggleMutePlayer(id, name)));
        }
        rows.Add(new Row($"[Включить голос всем] (заглушено: {FeatureVoiceChat.MutedPlayerCount})", FeatureVoiceChat.UnmuteAllPlayers));
    }

    private static void BuildMarks(List<Row> rows, ExtraApiClient api)
    {
        // Scene and marks are read when the rows are built, and the actions capture them.
        string scene = UnityBridge.GetActiveSceneName();
        var marks = api.CurrentSceneMarks.ToArray();
        rows.Add(new Row("3D-буи меток: " + (FeatureWorldAndQoL.ShowWorldBeacons ? "ВКЛ" : "ВЫКЛ"), FeatureWorldAndQoL.ToggleWorldBeacons));
        if (marks.Length == 0) rows.Add(new Row("Меток на этом водоёме нет"));
        foreach (var m in marks)
        {
            var mark = m;
            string note = string.IsNullOrEmpty(m.Note) ? "" : " — " + m.Note;
            rows.Add(new Row($"{(m.Id == _selectedMarkId ? "●" : "○")} {m.Label} ({m.X:F0}:{m.Z:F0}){(m.OnWater ? " [на воде]" : "")}{note}", () =>
            {
                // Selecting a mark copies its label and note into the edit fields, replacing
                // anything typed there.
                _selectedMarkId = mark.Id;
                _fields[FieldMarkLabel] = mark.Label ?? "";
                _fields[FieldMarkNote] = mark.Note ?? "";
            }));
        }

        // Edit rows appear only while the selected id is among the current scene's marks.
        var sel = marks.FirstOrDefault(m => m.Id == _selectedMarkId);
        if (sel == null) return;
        string id = sel.Id;
        rows.Add(new Row("Имя: ", null, FieldMarkLabel));
        rows.Add(new Row("Заметка: ", null, FieldMarkNote));
        rows.Add(new Row("[Сохранить]", () =>
        {
            string label = _fields[FieldMarkLabel], note = _fields[FieldMarkNote];
            // Saving keeps the mark's current on-water state.
            bool onWater = sel.OnWater;
            RunAndToast(async () => (await api.UpdateMarkAsync(scene, id, label, note, onWater)).msg);
        }));
        rows.Add(new Row(sel.OnWater ? "[Убрать с воды]" : "[Выставить на воду]", () =>
        {
            bool onWater = !sel.OnWater;
            RunAndToast(async () => (await api.ToggleMarkOnWaterAsync(scene, id, onWater)).msg);
        }));
        rows.Add(new Row("[Удалить]", () =>
        {
            string label = sel.Label;
            // The selection is cleared at once; the toast text is built from the label captured
            // before the call.
            _selectedMarkId = "";
            RunAndToast(async () =>
            {
                await api.RemoveMarkAsync(scene, id);
                return $"Метка «{label}» удалена";
            });
        }));
    }
}
