/*
 * Runs a steerable bait boat, its bait hopper, drop spots, splash effects and a forward depth
 * sonar for the local player, and shows other peers' boats from their sync packets. A toggle
 * spawns the boat on the water in front of the player and pins the fisher at an anchor.
 * UpdateFrame is then called every frame with the outgoing local packet and the remote packets. It
 * steers the boat from arrow keys, writes the boat pose and any live drop spot into the local
 * packet, and animates splashes, remote boats and the sonar. Loading the hopper only changes local
 * counters; a Space press consumes one item on the server in a background task, which sets the
 * drop spot and a pending-splash flag for the next frame. All state is static and shared, and
 * OnSceneReset destroys spawned objects and clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RF4MultiplayerMod
{
    internal static class FeatureBaitBoatAndSonar
    {
        /// <summary>
        /// Process id of the game itself, compared with the owner of the foreground window to
        /// decide whether polled keys should steer the boat.
        /// </summary>
        static readonly uint MyPid = (uint)Process.GetCurrentProcess().Id;

        // --------------------------------------------------------------------
        // STATE
        // --------------------------------------------------------------------
        private static string _baseDir = "";
        
        // Bait boat model and texture
        private static ObjMeshData? _baitBoatMesh;
        /// <summary>
        /// Stays null unless bait_boat.png exists next to a loaded OBJ; it is passed as-is to the
        /// custom mesh spawner.
        /// </summary>
        private static string? _baitBoatTexPath;
        /// <summary>
        /// Makes EnsureBaitBoatMeshLoaded do its file work at most once, even when the OBJ was
        /// missing or loading threw, so later spawns use the cube fallback without retrying.
        /// </summary>
        private static bool _modelLoadAttempted;

        // Hopper state, loaded from the real backpack inventory
        public const int HopperCapacity = 5;
        /// <summary>
        /// May be out of range after the backpack list shrinks; GetSelectedBackpackItem wraps it
        /// back into range whenever it is read.
        /// </summary>
        private static int _selectedInvIdx;          // index into the backpack baits[] list
        /// <summary>
        /// Compared ordinally with the selected item's Guid to decide whether a load tops up the
        /// current hopper or replaces its contents.
        /// </summary>
        private static string _loadedGuid = "";      // which bait/worm we loaded + consumed
        private static string _loadedName = "";
        /// <summary>
        /// Raised only by LoadFromBackpack, which caps it at the smaller of HopperCapacity and the
        /// backpack quantity; lowered by the drop task.
        /// </summary>
        private static int _hopperCount;             // items sitting in the 5-slot bin, not yet cast
        /// <summary>
        /// Set before the consume task starts and cleared in its finally block, so no second
        /// consume starts while one is pending.
        /// </summary>
        private static bool _dropInFlight;           // guards against concurrent use-outs
        /// <summary>
        /// Time of the last accepted Space press; presses within 0.8 s of it are ignored.
        /// </summary>
        private static float _lastDropReqTime;

        // Local bait boat actor state
        private static bool _baitBoatActive;
        private static Vector3 _bbPos;                 // transform position (x, hullY, z)
        private static float _bbYaw;
        /// <summary>
        /// Serves as the water plane for the shore check while steering and as the Y of drop
        /// splashes.
        /// </summary>
        private static float _bbExactWaterY;           // exact lake surface Y (sampled on spawn)
        /// <summary>
        /// Water level plus 0.08; the model and the sync packet use this height, and the bob
        /// animation is added on top for display only.
        /// </summary>
        private static float _bbHullY;
        /// <summary>
        /// Root object of the local boat model and its transform; DestroyLocalBaitBoat destroys the
        /// root and zeroes both handles.
        /// </summary>
        private static nint _bbRoot;
        private static nint _bbRootTr;
        
        // Anchor & locked fisher to prevent walking around camp
        private static nint _lockedFisherTr;
        /// <summary>
        /// Player position at launch; each frame the fisher is pulled back to its X/Z, and the
        /// boat's 120 m leash is measured from it.
        /// </summary>
        private static Vector3 _anchorFisherPos;
        /// <summary>
        /// Space state on the previous frame, so a held key triggers only one drop per press.
        /// </summary>
        private static bool _spaceWasDown;

        // Active bait drop state & pending splash effect queues
        private static bool _dropActive;
        /// <summary>
        /// Water-surface point of the last successful drop; sent to peers until _dropExpireTime
        /// passes.
        /// </summary>
        private static Vector3 _dropPos;
        private static float _dropExpireTime;
        /// <summary>
        /// Item name plus distance from the anchor with no decimals, e.g. a drop 23.6 m out shows
        /// as 24.
        /// </summary>
        private static string _dropLabel = "";

        /// <summary>
        /// Raised by the background consume task and consumed by UpdateFrame, which creates the
        /// splash objects; the task itself creates nothing.
        /// </summary>
        private static bool _pendingSplash;
        private static Vector3 _pendingSplashPos;

        // --------------------------------------------------------------------
        // SPLASH VFX & REMOTE BOAT TRACKING
        // --------------------------------------------------------------------
        private sealed class WaterSplashEffect
        {
            /// <summary>
            /// Start of the effect; ring and droplet motion is computed from the age since this
            /// time, not by accumulating per-frame steps.
            /// </summary>
            public float StartTime;
            public Vector3 Origin;
            /// <summary>
            /// Three ripple rings; slots whose creation failed stay zero and are skipped by the
            /// IsAlive checks.
            /// </summary>
            public readonly nint[] RingGos = new nint[3];
            public readonly nint[] RingTrs = new nint[3];
            public readonly nint[] DropGos = new nint[12];
            public readonly nint[] DropTrs = new nint[12];
            /// <summary>
            /// Launch velocity of each droplet, fixed at spawn; positions are recomputed from it in
            /// closed form every frame.
            /// </summary>
            public readonly Vector3[] DropVels = new Vector3[12];
        }
        /// <summary>
        /// Live splashes in creation order; index 0 is the oldest and is removed first when the cap
        /// is reached.
        /// </summary>
        private static readonly List<WaterSplashEffect> _splashes = new List<WaterSplashEffect>();
        private static readonly Random _rng = new Random();

        /// <summary>
        /// Per-peer smoothing state: the last network pose, a velocity estimate from successive
        /// packets, and the displayed pose that eases toward a dead-reckoned target.
        /// </summary>
        private sealed class RemoteBaitBoatState
        {
            public nint Root;
            public nint Tr;
            public Vector3 CurPos;          // displayed (smoothed) position
            public float CurYaw;            // displayed (smoothed) yaw
            public Vector3 TargetPos;       // last received network position
            public float TargetYaw;         // last received network yaw
            public Vector3 Velocity;        // estimated velocity (for dead-reckoning between packets)
            public float LastPacketNow;     // time the last fresh packet arrived
            /// <summary>
            /// False until a packet pose has been applied; false makes the next update snap instead
            /// of ease.
            /// </summary>
            public bool Init;
            public Vector3 LastDropPos;     // last seen drop position (for splash detection)
            public bool HasLastDrop;
        }
        /// <summary>
        /// Keyed by SyncPacket.Id; an entry is dropped once that peer's packet shows neither a boat
        /// nor a drop.
        /// </summary>
        private static readonly Dictionary<string, RemoteBaitBoatState> _remoteBaitBoats = new Dictionary<string, RemoteBaitBoatState>();

        // Sonar state
        private static bool _sonarActive;
        /// <summary>
        /// Time of the last ScanSonarProfile run; scans are throttled to one per 0.35 s.
        /// </summary>
        private static float _lastSonarScanTime;

        // --------------------------------------------------------------------
        // EXTERNAL APIS & PUBLIC UI ACCESSORS
        // --------------------------------------------------------------------
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        // Whether the actual game window has OS focus (vs. the console/explorer/alt-tab)
        internal static bool IsGameWindowFocused()
        {
            // No foreground window counts as unfocused; otherwise the window's owning process id
            // is compared with this process.
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            GetWindowThreadProcessId(fg, out uint pid);
            return pid == MyPid;
        }
        private const int VK_UP = 0x26;    // Forward
        private const int VK_DOWN = 0x28;  // Reverse
        private const int VK_LEFT = 0x25;  // Yaw left
        private const int VK_RIGHT = 0x27; // Yaw right
        private const int VK_SPACE = 0x20; // Drop bait

        // Backpack hopper controls
        public static ExtraHopperItem? GetSelectedBackpackItem(ExtraApiClient? api)
        {
            var items = api?.BackpackHopperItems;
            if (items == null || items.Count == 0)
            {
                return null;
            }

            // Double modulo wraps any index, negative ones included, into 0..Count-1; index 7 with
            // 3 items becomes 1. The wrapped value is stored so later cycling starts from it.
            _selectedInvIdx = ((_selectedInvIdx % items.Count) + items.Count) % items.Count;
            return items[_selectedInvIdx];
        }

        public static string GetSelectedInventoryLabel(ExtraApiClient? api)
        {
            var item = GetSelectedBackpackItem(api);
            if (item == null)
            {
                // HopperLoadedOnce tells an inventory that was fetched and holds no baits apart
                // from one that is still loading.
                return api != null && api.HopperLoadedOnce
                    ? "Нет прикормки в рюкзаке"
                    : "Загрузка рюкзака...";
            }
            return $"{item.Name} (x{item.Qty})";
        }

        public static void CycleBackpackItem(ExtraApiClient? api)
        {
            var items = api?.BackpackHopperItems;
            if (items == null || items.Count == 0)
            {
                // An empty list starts a background refresh, so a later press may find items.
                api?.RefreshHopperInventoryAsync();
                FeatureOverlayUI.ShowToast("В рюкзаке нет прикормки/наживки! Купите или замешайте в игре и обновите список.", 4f);
                return;
            }
            // Advances one step with wraparound; with 3 items, index 2 moves to 0.
            _selectedInvIdx = (_selectedInvIdx + 1) % items.Count;
            var item = items[_selectedInvIdx];
            FeatureOverlayUI.ShowToast($"Выбрано из рюкзака: {item.Name} (в наличии: {item.Qty} шт.)", 4f);
        }

        public static void LoadFromBackpack(ExtraApiClient? api, bool fillUpToCap)
        {
            if (api == null)
            {
                return;
            }

            var item = GetSelectedBackpackItem(api);
            // Zero quantity is rejected too, so nothing can be loaded from an empty stack.
            if (item == null || item.Qty <= 0)
            {
                api.RefreshHopperInventoryAsync();
                FeatureOverlayUI.ShowToast("В рюкзаке нет прикормки или наживки! Купите в магазине и нажмите «Обновить рюкзак» в F11.", 4f);
                return;
            }

            // If the hopper already holds a different item than the one selected,
            // switch the hopper over to the newly selected one.
            if (!string.Equals(_loadedGuid, item.Guid, StringComparison.Ordinal))
            {
                _loadedGuid = item.Guid;
                _loadedName = item.Name;
                // Switching items discards the old count; those units were only counted locally
                // and were never consumed on the server.
                _hopperCount = 0;
            }

            // Capacity is the smaller of 5 and the backpack quantity, so with 3 in the backpack
            // the hopper holds at most 3.
            int cap = (int)Math.Min(HopperCapacity, item.Qty);
            if (_hopperCount >= cap)
            {
                FeatureOverlayUI.ShowToast($"В бункере уже максимум ({_hopperCount}/{cap}) — {item.Name}. Пробел = сбросить в воду", 4f);
                return;
            }

            // fillUpToCap jumps straight to the cap, otherwise one unit is added; with cap 5 and
            // count 2, a fill gives 5 and a single load gives 3.
            _hopperCount = fillUpToCap ? cap : Math.Min(cap, _hopperCount + 1);
            FeatureOverlayUI.ShowToast($"Загружено из рюкзака: {item.Name} ({_hopperCount}/{HopperCapacity}, в рюкзаке {item.Qty} шт.)", 4f);
            ModLog.Info($"[BaitBoat] Loaded real backpack item '{item.Name}' ({item.ItemId}) -> hopper {_hopperCount}/{cap}");
        }

        /// <summary>
        /// Read-only views used by the overlay UI.
        /// </summary>
        public static bool IsBaitBoatActive => _baitBoatActive;
        public static bool IsSonarActive => _sonarActive;
        public static int HopperCount => _hopperCount;
        public static string LoadedHopperName => _loadedName;
        public static bool HasActiveDropSpot => _dropActive;
        public static Vector3 ActiveDropPos => _dropPos;
        public static string ActiveDropLabel => _dropLabel;

        // --------------------------------------------------------------------
        // ASSET & LIFECYCLE LOADING (Lazy Texture & Model Decoder)
        // --------------------------------------------------------------------
        public static void Initialize(string baseDir)
        {
            _baseDir = baseDir;
            // Tries the model load at startup; ToggleBaitBoat and SpawnBaitBoatModel call it
            // again, which returns at once after the first attempt.
            EnsureBaitBoatMeshLoaded();
        }

        private static void EnsureBaitBoatMeshLoaded()
        {
            if (_modelLoadAttempted) return;
            _modelLoadAttempted = true;

            try
            {
                // 3D .obj mesh with optional texture
                string objPath = Path.Combine(_baseDir, "models", "bait_boat.obj");
                // The texture path is recorded only when the OBJ exists; a PNG on its own is
                // ignored.
                string pngPath = Path.Combine(_baseDir, "models", "bait_boat.png");

                if (File.Exists(objPath))
                {
                    _baitBoatMesh = ObjMeshLoader.Load(objPath);
                    if (File.Exists(pngPath))
                    {
                        _baitBoatTexPath = pngPath;
                    }
                    // A null result leaves _baitBoatMesh null, so SpawnBaitBoatModel builds the
                    // cube fallback.
                    if (_baitBoatMesh != null)
                    {
                        ModLog.Info($"[BaitBoat] Loaded REAL 3D boat model '{objPath}': {_baitBoatMesh.Vertices.Length} verts, {_baitBoatMesh.Triangles.Length / 3} tris, tex={(_baitBoatTexPath != null)}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; because _modelLoadAttempted is already set, no
                // retry happens.
                ModLog.Error("[BaitBoat] Failed to load models\\bait_boat.obj", ex);
            }
        }

        public static void OnSceneReset()
        {
            // Destroying the local boat also lets the fisher walk again before the remaining state
            // is cleared.
            DestroyLocalBaitBoat();
            ClearDropState();
            ClearAllSplashes();
            ClearRemoteBaitBoats();
            _sonarActive = false;
        }

        // --------------------------------------------------------------------
        // CONTROLS: TOGGLES & LAUNCHES
        // --------------------------------------------------------------------
        public static void ToggleBaitBoat(nint localFisherTr, Vector3 playerPos, float playerYaw, ModConfig cfg, ExtraApiClient? api)
        {
            if (!cfg.EnableBaitBoat) return;

            // A second toggle acts as recall: the model is destroyed and the fisher released,
            // while the hopper contents stay as they are.
            if (_baitBoatActive)
            {
                DestroyLocalBaitBoat();
                FeatureOverlayUI.ShowToast("Прикормочный кораблик возвращён на берег", 4f);
                return;
            }

            // Refresh backpack inventory parallel in background when opening boat
            if (api != null) api.RefreshHopperInventoryAsync();

            EnsureBaitBoatMeshLoaded();

            // Yaw is in degrees and forward is (sin, 0, cos), so yaw 0 faces +Z and yaw 90 faces
            // +X.
            float yawRad = playerYaw * (MathF.PI / 180f);
            Vector3 forward = new Vector3(MathF.Sin(yawRad), 0f, MathF.Cos(yawRad));
            
            // Spawn target position 4.5m in front of player
            Vector3 target = playerPos + forward * 4.5f;
            
            // 1. Lock onto the game water surface level
            float wy;
            // Prefers the game's exact water level and falls back to a waterline estimate near the
            // player.
            if (UnityBridge.TryGetExactWaterLevel(out float exactWy))
            {
                wy = exactWy;
            }
            else
            {
                wy = RemotePlayerAvatar.GetSafeBoatWaterlineY(playerPos);
            }

            _bbExactWaterY = wy;
            _bbHullY = wy + 0.08f; // float slightly on the surface

            // 2. Terrain bank/beach avoidance
            if (UnityBridge.TrySampleTerrainHeight(target, out float th) && th > wy)
            {
                // When the terrain at the 4.5 m point is above the water, a point 8.5 m out is
                // tried and used only if its terrain lies below the surface; otherwise the boat
                // still spawns at 4.5 m.
                Vector3 waterTarget = playerPos + forward * 8.5f;
                if (UnityBridge.TrySampleTerrainHeight(waterTarget, out float th2) && th2 < wy)
                {
                    target = waterTarget;
                }
            }

            // Spawn height is the hull height on the water, not the player's Y.
            _bbPos = new Vector3(target.x, _bbHullY, target.z);
            _bbYaw = playerYaw;
            _baitBoatActive = true;

            // 3. Lock the player character in place
            _lockedFisherTr = localFisherTr;
            _anchorFisherPos = playerPos;
            // The transform is stored even when it is not alive, but walking is only disabled on a
            // live fisher; UpdateFrame reapplies the lock every frame.
            if (UnityBridge.IsAlive(localFisherTr))
            {
                UnityBridge.SetLocalFisherWalkingAllowed(localFisherTr, false);
            }

            // The out fields receive the new root and transform; UpdateFrame poses the root every
            // frame afterwards.
            SpawnBaitBoatModel(out _bbRoot, out _bbRootTr, true);

            string hopperInfo = _hopperCount > 0
                ? $"Бункер: {_hopperCount}/{HopperCapacity} ({_loadedName})"
                : "Бункер пуст — нажмите Insert или F11, чтобы загрузить прикормку из рюкзака";
            FeatureOverlayUI.ShowToast("Кораблик на воде! Стрелки = рулить, Пробел = сброс, F4 = вернуть | " + hopperInfo, 4f);
            ModLog.Info($"[BaitBoat] Launched REAL 3D boat at ({_bbPos.x:F1}, {_bbPos.y:F2}, {_bbPos.z:F1}) [waterY={wy:F2}]");
        }

        // --------------------------------------------------------------------
        // SONAR / ECHO PROFILE SCANNING (Range & Focus)
        // --------------------------------------------------------------------
        public static float[] SonarDepths { get; private set; } = new float[32];
        /// <summary>
        /// Both arrays hold 32 samples filled in place by ScanSonarProfile and read directly by the
        /// overlay; a fish depth of 0 means no fish at that sample.
        /// </summary>
        public static float[] SonarFishDepths { get; private set; } = new float[32];
        /// <summary>
        /// Graph scale; starts at 6 and is recomputed on every scan.
        /// </summary>
        public static float SonarMaxDepth { get; private set; } = 6.0f;
        public static float SonarScanRange { get; private set; } = 45f;
        public static float SonarCurrentDepth { get; private set; }
        public static int SonarFishCount { get; private set; }

        public static void ToggleSonar(ModConfig cfg)
        {
            if (!cfg.EnableCastableSonar) return;
            // Only flips the flag; the scanning itself happens in UpdateFrame.
            _sonarActive = !_sonarActive;
            FeatureOverlayUI.ShowToast(_sonarActive ? "Эхолот ВКЛ (график дна в правом нижнем углу)" : "Эхолот ВЫКЛ", 4f);
        }

        // --------------------------------------------------------------------
        // CONTINUOUS SIMULATION & ACTOR LOOP
        // --------------------------------------------------------------------
        public static void UpdateFrame(
            ModConfig cfg,
            ExtraApiClient? extraApi,
            nint localFisherTr,
            nint localAnimator,
            Vector3 playerPos,
            float playerYaw,
            SyncPacket localPkt,
            List<SyncPacket> remotePlayers,
            float dt,
            float now)
        {
            // Clamp dt for robustness (e.g. frame hitches after alt-tab).
            dt = Math.Clamp(dt, 0.001f, 0.1f);

            // 1. Process splash trigger
            if (_pendingSplash)
            {
                _pendingSplash = false;
                SpawnWaterSplash(_pendingSplashPos, now);
            }

            // 2. Simulate boat on local peer
            if (_baitBoatActive)
            {
                // While photo mode is on, release the locked-fisher hold.
                if (FeatureWorldAndQoL.IsPhotoMode)
                {
                    // Photo mode frees the fisher but keeps the boat active; while it lasts the
                    // boat is not steered or posed and no boat fields are written to the packet.
                    // The next normal frame locks the fisher again.
                    if (UnityBridge.IsAlive(_lockedFisherTr))
                    {
                        UnityBridge.SetLocalFisherWalkingAllowed(_lockedFisherTr, true);
                    }
                }
                else
                {
                    if (UnityBridge.IsAlive(localFisherTr))
                    {
                        // Takes the current fisher transform every frame, so a respawned fisher is
                        // also locked, and reapplies the walking lock each time.
                        _lockedFisherTr = localFisherTr;
                        UnityBridge.SetLocalFisherWalkingAllowed(localFisherTr, false);
                        Vector3 bodyPos = UnityBridge.GetPosition(localFisherTr);
                        // Squared horizontal distance from the anchor; any drift above 0.0001 (1
                        // cm) snaps X/Z back while keeping the body's own Y.
                        float xzDrift = (bodyPos.x - _anchorFisherPos.x) * (bodyPos.x - _anchorFisherPos.x) +
                                        (bodyPos.z - _anchorFisherPos.z) * (bodyPos.z - _anchorFisherPos.z);
                        if (xzDrift > 0.0001f)
                        {
                            UnityBridge.SetPosition(localFisherTr, new Vector3(_anchorFisherPos.x, bodyPos.y, _anchorFisherPos.z));
                        }
                    }
                    if (UnityBridge.IsAlive(localAnimator))
                    {
                        // Zeroes locomotion parameters so the pinned fisher does not play a walk
                        // animation.
                        UnityBridge.AnimatorSetFloat(localAnimator, "moveSpeed", 0f);
                        UnityBridge.AnimatorSetFloat(localAnimator, "input_fwd", 0f);
                        UnityBridge.AnimatorSetFloat(localAnimator, "input_right", 0f);
                    }
                    // The outgoing packet is overwritten to show a standing fisher at the anchor,
                    // whatever the character controller reported.
                    localPkt.Speed = 0f;
                    localPkt.MoveSpeed = 0f;
                    localPkt.State = 0;
                    localPkt.InputFwd = 0f;
                    localPkt.InputRight = 0f;
                    localPkt.X = _anchorFisherPos.x;
                    localPkt.Z = _anchorFisherPos.z;

                    // Boat movement controls (gated to the game window & to when no in-game menu is open
                    // so that steering/dropping keys don't fire while the game is not focused or a menu is open).
                    bool uiOpen = FeatureOverlayUI.IsMenuOpen;
                    bool gameFocused = IsGameWindowFocused();
                    if (gameFocused && !uiOpen)
                    {
                        // Turbo upgrade in inventory boosts the boat's movement speed.
                        float boatSpeedMul = (extraApi?.HasBaitBoatTurbo == true) ? 1.6f : 1f;
                        float sailSpeed = 5.5f * boatSpeedMul * dt;
                        // Turning rate is 95 degrees per second.
                        float yawRate = 95f * dt;

                        // Yaw
                        if ((GetAsyncKeyState(VK_LEFT) & 0x8000) != 0) _bbYaw -= yawRate;
                        if ((GetAsyncKeyState(VK_RIGHT) & 0x8000) != 0) _bbYaw += yawRate;

                        float bRad = _bbYaw * (MathF.PI / 180f);
                        Vector3 fwdDir = new Vector3(MathF.Sin(bRad), 0f, MathF.Cos(bRad));

                        Vector3 nextPos = _bbPos;
                        bool moved = false;
                        if ((GetAsyncKeyState(VK_UP) & 0x8000) != 0)
                        {
                            nextPos += fwdDir * sailSpeed;
                            moved = true;
                        }
                        // Holding both arrows adds a forward step and subtracts 0.6 of it, so the
                        // boat creeps forward at 0.4 speed.
                        if ((GetAsyncKeyState(VK_DOWN) & 0x8000) != 0)
                        {
                            nextPos -= fwdDir * (sailSpeed * 0.6f);
                            moved = true;
                        }

                        // Validate leash limit radius (120m)
                        if (moved && Vector3.Distance(nextPos, _anchorFisherPos) < 120f)
                        {
                            // Land/bank collision check against real terrain below (no terrain = open water)
                            if (!UnityBridge.TrySampleTerrainHeight(nextPos, out float floorH) || floorH <= (_bbExactWaterY - 0.03f))
                            {
                                // A step is taken only if it stays within 120 m of the anchor and
                                // the terrain under it is absent or at least 3 cm below the water.
                                // A rejected step leaves the boat in place, so it stops at shores
                                // and at the leash edge.
                                _bbPos = nextPos;
                            }
                        }

                        // Drop spot drop
                        bool spaceDown = (GetAsyncKeyState(VK_SPACE) & 0x8000) != 0;
                        // Fires on the press edge only, when no consume is pending and at least
                        // 0.8 s after the last accepted press.
                        if (spaceDown && !_spaceWasDown && !_dropInFlight && (now - _lastDropReqTime) >= 0.8f)
                        {
                            // The time is stored before the request, so failed attempts are
                            // throttled too.
                            _lastDropReqTime = now;
                            TryDropFromRealInventory(extraApi, now);
                        }
                        _spaceWasDown = spaceDown;
                    }
                    else
                    {
                        // Not controlling the boat right now - don't let a held key fire the moment focus returns.
                        _spaceWasDown = false;
                    }

                    // Boat drifting bob animation
                    float bob = MathF.Sin(now * 4.5f) * 0.025f;
                    // The ±0.025 m bob and the small pitch and roll sway are display only; _bbPos
                    // and the packet keep the plain hull height.
                    if (UnityBridge.IsAlive(_bbRootTr))
                    {
                        UnityBridge.SetPosition(_bbRootTr, new Vector3(_bbPos.x, _bbHullY + bob, _bbPos.z));
                        UnityBridge.SetRotation(_bbRootTr, Quaternion.Euler(
                            MathF.Sin(now * 3.1f) * 2.2f,
                            _bbYaw,
                            MathF.Cos(now * 2.7f) * 1.5f
                        ));
                    }

                    // Pack local boat state onto packet (with raw boat Y for remote network smoothing)
                    localPkt.BaitBoatActive = true;
                    localPkt.BaitBoatX = _bbPos.x;
                    localPkt.BaitBoatY = _bbHullY;
                    localPkt.BaitBoatZ = _bbPos.z;
                    localPkt.BaitBoatYaw = _bbYaw;
                }
            }

            // 3. Bait drop spot tracker
            if (_dropActive)
            {
                // While alive, the drop spot goes into every outgoing packet; peers compare its
                // position with the last one they saw and spawn a splash only once.
                if (now > _dropExpireTime)
                {
                    ClearDropState();
                }
                else
                {
                    localPkt.BaitBoatDrop = true;
                    localPkt.BaitBoatDropX = _dropPos.x;
                    localPkt.BaitBoatDropY = _dropPos.y;
                    localPkt.BaitBoatDropZ = _dropPos.z;
                }
            }

            // 4. Update animations & remote bait boats
            UpdateSplashes(dt, now);
            // Runs even when the local boat is inactive, so peer boats keep updating.
            UpdateRemoteBaitBoats(remotePlayers, dt, now);

            // 5. Update local sonar profile array
            if (_sonarActive && (now - _lastSonarScanTime) >= 0.35f)
            {
                // Between scans the arrays keep the values of the last scan.
                _lastSonarScanTime = now;
                ScanSonarProfile(playerPos, playerYaw, extraApi?.HasSonarPro == true, now);
            }
        }

        private static void TryDropFromRealInventory(ExtraApiClient? api, float now)
        {
            // A drop needs both a count and a loaded item id; otherwise the press only shows a
            // hint and refreshes the inventory.
            if (_hopperCount <= 0 || string.IsNullOrEmpty(_loadedGuid))
            {
                FeatureOverlayUI.ShowToast("Бункер пуст! Загрузите прикормку из рюкзака (Insert или F11 → Радио и Гаджеты)", 4f);
                api?.RefreshHopperInventoryAsync();
                return;
            }
            if (api == null)
            {
                FeatureOverlayUI.ShowToast("Нет связи с сервером инвентаря!", 4f);
                return;
            }

            // Values are copied before the task starts, so it works on the state at press time
            // even if another item is loaded or the boat moves meanwhile.
            string guid = _loadedGuid;
            string itemName = _loadedName;
            // The splash lies on the exact water surface under the boat; the distance is measured
            // from the anchor, height difference included.
            Vector3 splashPos = new Vector3(_bbPos.x, _bbExactWaterY, _bbPos.z);
            float dist = Vector3.Distance(splashPos, _anchorFisherPos);

            // Consume real item from backpack server in background thread (no game freeze!)
            string dropId = Guid.NewGuid().ToString("N").Substring(0, 12);
            _dropInFlight = true;
            // The task runs off the frame loop and creates no scene objects; it writes state
            // fields and flags that UpdateFrame acts on.
            Task.Run(async () =>
            {
                try
                {
                    var (ok, name, remQty, err) = await api.ConsumeHopperItemAsync(guid, dropId);
                    if (!ok)
                    {
                        FeatureOverlayUI.ShowToast("Сброс отменён: " + err, 4f);
                        if (err.Contains("закончилась", StringComparison.OrdinalIgnoreCase) && _loadedGuid == guid)
                        {
                            // An "out of stock" error text empties the hopper, unless another item
                            // was loaded meanwhile. Other errors leave the hopper as it was.
                            _hopperCount = 0;
                        }
                        return;
                    }

                    // Falls back to the name captured at press time when the server returns none.
                    string dropName = !string.IsNullOrEmpty(name) ? name : itemName;
                    // Decrement by one, but never above what the server still holds, and never
                    // below zero. With hopper 4 and remQty 2 the result is 2. An item loaded in
                    // place of the dropped one meanwhile is left as it is.
                    if (_loadedGuid == guid) _hopperCount = Math.Max(0, Math.Min(_hopperCount - 1, (int)remQty));
                    // A remaining quantity of zero unloads the item entirely, so the next load
                    // must pick a new one.
                    if (remQty <= 0 && _loadedGuid == guid)
                    {
                        _loadedGuid = "";
                        _loadedName = "";
                        _hopperCount = 0;
                    }

                    // Each successful drop replaces the previous drop spot.
                    _dropPos = splashPos;
                    _dropLabel = $"{dropName} ({dist:F0}м)";
                    _dropExpireTime = now + 300f; // Lasts 5 minutes on water surface
                    _dropActive = true;

                    _pendingSplashPos = splashPos;
                    _pendingSplash = true;

                    FeatureOverlayUI.ShowToast($"Сброшено из рюкзака: {dropName} ({dist:F1}м) • В бункере: {_hopperCount}, в рюкзаке: {remQty} шт.", 4f);
                    ModLog.Info($"[BaitBoat] Consumed real backpack item '{dropName}' (remQty={remQty}), dropped at ({splashPos.x:F1}, {splashPos.z:F1}) dist={dist:F1}m");
                }
                finally
                {
                    // Runs after success, failure and exceptions alike, so Space can trigger a
                    // drop again.
                    _dropInFlight = false;
                }
            });
        }

        // --------------------------------------------------------------------
        // SPLASHES, DROPS & REMOTE BOAT SMOOTHING
        // --------------------------------------------------------------------
        private static void SpawnWaterSplash(Vector3 waterPos, float now)
        {
            // Cap max splashes to 4 active simultaneously to save CPU/GPU
            while (_splashes.Count >= 4)
            {
                // The oldest splashes are destroyed first until fewer than 4 remain, so adding the
                // new one makes at most 4.
                DestroySplash(_splashes[0]);
                _splashes.RemoveAt(0);
            }

            var fx = new WaterSplashEffect
            {
                StartTime = now,
                Origin = waterPos
            };

            // 3x expanding ripple rings
            for (int i = 0; i < fx.RingGos.Length; i++)
            {
                // Rings start hidden at a small scale, 1.5 cm above the water; UpdateSplashes
                // shows each one once its stagger delay has passed.
                nint go = UnityBridge.CreateWaterRippleRing($"RF4MP_Ripple_{i}", new Color(0.92f, 0.96f, 1f, 0.55f));
                if (UnityBridge.IsAlive(go))
                {
                    nint tr = UnityBridge.GetTransformFromGameObject(go);
                    UnityBridge.SetPosition(tr, new Vector3(waterPos.x, waterPos.y + 0.015f, waterPos.z));
                    UnityBridge.SetRotation(tr, Quaternion.Identity);
                    UnityBridge.SetLocalScale(tr, new Vector3(0.08f, 1f, 0.08f));
                    UnityBridge.SetActive(go, false);
                    fx.RingGos[i] = go;
                    fx.RingTrs[i] = tr;
                }
            }

            // 12 decaying ballistic water spray droplets
            for (int i = 0; i < fx.DropGos.Length; i++)
            {
                nint go = UnityBridge.CreatePrimitive(0); // Sphere
                if (UnityBridge.IsAlive(go))
                {
                    // Droplets get no collider, so they take no part in physics.
                    UnityBridge.RemoveCollider(go);
                    UnityBridge.SetRendererAlphaColor(go, new Color(0.88f, 0.95f, 1f, 0.72f));
                    nint tr = UnityBridge.GetTransformFromGameObject(go);
                    UnityBridge.SetPosition(tr, new Vector3(waterPos.x, waterPos.y + 0.04f, waterPos.z));
                    UnityBridge.SetLocalScale(tr, new Vector3(0.032f, 0.032f, 0.032f));

                    fx.DropGos[i] = go;
                    fx.DropTrs[i] = tr;

                    // Radial ballistic velocity vectors
                    float angle = (float)(_rng.NextDouble() * Math.PI * 2.0);
                    float speed = 0.7f + (float)_rng.NextDouble() * 1.4f;
                    float upVel = 2.0f + (float)_rng.NextDouble() * 1.8f;
                    fx.DropVels[i] = new Vector3(
                        MathF.Cos(angle) * speed,
                        upVel,
                        MathF.Sin(angle) * speed
                    );
                }
            }

            _splashes.Add(fx);
        }

        private static void UpdateSplashes(float dt, float now)
        {
            // Iterates backwards so that RemoveAt does not skip entries.
            for (int i = _splashes.Count - 1; i >= 0; i--)
            {
                var fx = _splashes[i];
                float age = now - fx.StartTime;
                // By 2.9 s every part has finished: the last ring starts at 0.32 s and lives 2.3
                // s, ending at 2.62 s, and droplets stop at 0.85 s.
                if (age > 2.9f) 
                {
                    DestroySplash(fx);
                    _splashes.RemoveAt(i);
                    continue;
                }

                // Ripple rings expand with quad ease-out & fade out
                for (int r = 0; r < fx.RingGos.Length; r++)
                {
                    if (!UnityBridge.IsAlive(fx.RingGos[r])) continue;

                    // Each ring starts 0.16 s after the previous one.
                    float rAge = age - (r * 0.16f);
                    float life = 2.3f;
                    if (rAge < 0f || rAge > life)
                    {
                        UnityBridge.SetActive(fx.RingGos[r], false);
                        continue;
                    }
                    UnityBridge.SetActive(fx.RingGos[r], true);

                    float p = rAge / life;
                    // Quadratic ease-out: at p 0.5 the ring has covered 0.75 of its growth, so its
                    // scale is 0.15 + 0.75·2.15 ≈ 1.76.
                    float ease = 1f - (1f - p) * (1f - p);
                    float sz = 0.15f + ease * 2.15f;

                    // Fade the ripple rings out
                    float alpha = Math.Max(0f, (1f - p) * (1f - p) * 0.52f);

                    // Alpha falls as (1-p)² from 0.52, so at p 0.5 it is 0.13.
                    UnityBridge.SetLocalScale(fx.RingTrs[r], new Vector3(sz, 1f, sz));
                    UnityBridge.UpdateRendererMaterialColor(fx.RingGos[r], new Color(0.92f, 0.96f, 1f, alpha));
                }

                // Ballistic spray water drops decay parabolically & fall
                for (int d = 0; d < fx.DropGos.Length; d++)
                {
                    if (!UnityBridge.IsAlive(fx.DropGos[d])) continue;

                    // Droplets are hidden after 0.85 s whatever their height.
                    if (age > 0.85f)
                    {
                        UnityBridge.SetActive(fx.DropGos[d], false);
                        continue;
                    }

                    Vector3 vel = fx.DropVels[d];
                    float dx = fx.Origin.x + vel.x * age;
                    // Height follows y0 + v·t − 4.9·t², i.e. gravity 9.8; with an upward speed of
                    // 3 a droplet peaks about 0.31 s in, 0.46 m above its start.
                    float dy = fx.Origin.y + 0.04f + (vel.y * age) - (4.9f * age * age); // Parabolic arc gravity
                    float dz = fx.Origin.z + vel.z * age;

                    // Particle dropped back into water
                    if (dy < (fx.Origin.y - 0.02f))
                    {
                        // Hidden once it falls 2 cm below the water; nothing sets a droplet active
                        // again, so it stays hidden.
                        UnityBridge.SetActive(fx.DropGos[d], false);
                        continue;
                    }

                    UnityBridge.SetPosition(fx.DropTrs[d], new Vector3(dx, dy, dz));
                }
            }
        }

        /// <summary>
        /// Destroys only the parts still alive; the caller removes the effect from the list.
        /// </summary>
        private static void DestroySplash(WaterSplashEffect fx)
        {
            for (int i = 0; i < fx.RingGos.Length; i++)
            {
                if (UnityBridge.IsAlive(fx.RingGos[i])) UnityBridge.Destroy(fx.RingGos[i]);
            }
            for (int i = 0; i < fx.DropGos.Length; i++)
            {
                if (UnityBridge.IsAlive(fx.DropGos[i])) UnityBridge.Destroy(fx.DropGos[i]);
            }
        }

        private static void ClearAllSplashes()
        {
            // Used on scene reset: every effect's objects are destroyed before the list is
            // emptied.
            foreach (var fx in _splashes) DestroySplash(fx);
            _splashes.Clear();
        }

        private static void ScanSonarProfile(Vector3 playerPos, float playerYaw, bool proMode, float now)
        {
            // Pro mode extends the scan from 45 m to 65 m and lowers the fish threshold from 0.86
            // to 0.78.
            float range = proMode ? 65f : 45f;
            SonarScanRange = range;

            float yawRad = playerYaw * (MathF.PI / 180f);
            Vector3 fwdDir = new Vector3(MathF.Sin(yawRad), 0f, MathF.Cos(yawRad));

            // Lake surface level
            float wy;
            if (UnityBridge.TryGetExactWaterLevel(out float exactWy))
            {
                wy = exactWy;
            }
            else
            {
                wy = RemotePlayerAvatar.GetSafeBoatWaterlineY(playerPos);
            }

            // Starting at 2.0, together with the 3.0 floor below, keeps the graph scale from
            // collapsing over shallow water.
            float deepest = 2.0f;
            int fishCount = 0;

            // Linear navigation scan
            for (int i = 0; i < 32; i++)
            {
                // Samples are spread evenly from 3 m to 3 m plus the range; with range 45, sample
                // 0 is at 3 m, sample 31 at 48 m and sample 16 at about 26.2 m.
                float dist = 3.0f + ((i / 31f) * range);
                Vector3 sample = playerPos + fwdDir * dist;

                float depth = 0.5f;
                if (UnityBridge.TrySampleTerrainHeight(sample, out float floorH))
                {
                    // Depth is surface height minus terrain height, at least 0.2 m, so land above
                    // the water also reads 0.2.
                    depth = MathF.Max(0.2f, wy - floorH);
                }
                else
                {
                    // Fallback depth when terrain can't be sampled
                    depth = 1.5f + MathF.Sin(i * 0.25f) * 1.2f;
                }

                // Every sample gets a depth; the fallback pattern varies between 0.3 and 2.7 m
                // along the profile.
                SonarDepths[i] = depth;
                if (depth > deepest) deepest = depth;

                // Pseudo-random fish school tracking
                float blobAlpha = MathF.Abs(MathF.Sin(MathF.Floor(sample.x * 0.25f) * 12.9898f + MathF.Floor(sample.z * 0.25f) * 78.233f + MathF.Floor(now * 0.2f)));
                // blobAlpha is an absolute sine hash in 0..1 of 4 m grid cells and of a time
                // bucket that changes every 5 s, so a result holds for a cell for up to 5 s.
                // Samples deeper than 1.4 m whose hash exceeds the threshold show a fish.
                float threshold = proMode ? 0.78f : 0.86f;
                if (depth > 1.4f && blobAlpha > threshold)
                {
                    // Fish depth scales with how far the hash clears the threshold: with threshold
                    // 0.86, depth 4 and hash 0.96, the fish shows at 4·(0.45+0.2) = 2.6 m.
                    SonarFishDepths[i] = depth * (0.45f + (blobAlpha - threshold) * 2.0f);
                    fishCount++;
                }
                else
                {
                    SonarFishDepths[i] = 0f;
                }
            }

            // Graph maximum is 15% beyond the deepest sample and at least 3 m; a deepest sample of
            // 4 m gives 4.6.
            SonarMaxDepth = MathF.Max(3.0f, deepest * 1.15f);
            // The middle sample stands for the current depth.
            SonarCurrentDepth = SonarDepths[16];
            SonarFishCount = fishCount;
        }

        private static void SpawnBaitBoatModel(out nint root, out nint rootTr, bool isLocal)
        {
            EnsureBaitBoatMeshLoaded();

            // The root is an empty object that every part is parented to, so posing the root moves
            // the whole boat.
            root = UnityBridge.CreateGameObject(isLocal ? "RF4MP_LocalBaitBoat" : "RF4MP_RemoteBaitBoat");
            rootTr = UnityBridge.GetTransformFromGameObject(root);
            // If the transform is not alive, the root is returned as created, with no parts.
            if (!UnityBridge.IsAlive(rootTr)) return;

            if (_baitBoatMesh != null)
            {
                // Spawn the loaded mesh model
                nint meshGo = UnityBridge.CreateCustomMeshObject(isLocal ? "RF4MP_BaitBoatMesh" : "RF4MP_RemoteBaitBoatMesh", _baitBoatMesh, _baitBoatTexPath, isLocal ? new Color(0.26f, 0.34f, 0.25f, 1f) : new Color(0.20f, 0.32f, 0.45f, 1f));
                if (UnityBridge.IsAlive(meshGo))
                {
                    nint meshTr = UnityBridge.GetTransformFromGameObject(meshGo);
                    UnityBridge.SetParent(meshTr, rootTr, false);
                    UnityBridge.SetLocalPosition(meshTr, Vector3.Zero);
                    UnityBridge.SetLocalRotation(meshTr, Quaternion.Identity);
                    UnityBridge.SetLocalScale(meshTr, Vector3.One);
                }
            }
            else
            {
                // Cube fallback layout
                nint hull = UnityBridge.CreatePrimitive(3); // Cube
                // The fallback hull is a 0.46 × 0.16 × 0.85 box raised by half its height, so its
                // base sits at the root.
                if (UnityBridge.IsAlive(hull))
                {
                    UnityBridge.RemoveCollider(hull);
                    nint tr = UnityBridge.GetTransformFromGameObject(hull);
                    UnityBridge.SetParent(tr, rootTr, false);
                    UnityBridge.SetLocalPosition(tr, new Vector3(0f, 0.08f, 0f));
                    UnityBridge.SetLocalScale(tr, new Vector3(0.46f, 0.16f, 0.85f));
                    UnityBridge.SetRendererUnlitColor(hull, new Color(0.14f, 0.20f, 0.16f, 1f));
                }
            }

            // Green bow indicator
            nint green = UnityBridge.CreatePrimitive(0); // Sphere
            if (UnityBridge.IsAlive(green))
            {
                UnityBridge.RemoveCollider(green);
                nint tr = UnityBridge.GetTransformFromGameObject(green);
                UnityBridge.SetParent(tr, rootTr, false);
                // Positive local Z is the bow, matching the steering direction (sin yaw, 0, cos
                // yaw).
                UnityBridge.SetLocalPosition(tr, new Vector3(0f, 0.18f, 0.42f));
                UnityBridge.SetLocalScale(tr, new Vector3(0.055f, 0.055f, 0.055f));
                UnityBridge.SetRendererUnlitColor(green, new Color(0.15f, 1.0f, 0.45f, 1f));
            }

            // Red stern indicator
            nint red = UnityBridge.CreatePrimitive(0); // Sphere
            if (UnityBridge.IsAlive(red))
            {
                UnityBridge.RemoveCollider(red);
                nint tr = UnityBridge.GetTransformFromGameObject(red);
                UnityBridge.SetParent(tr, rootTr, false);
                UnityBridge.SetLocalPosition(tr, new Vector3(0f, 0.18f, -0.40f));
                UnityBridge.SetLocalScale(tr, new Vector3(0.05f, 0.05f, 0.05f));
                UnityBridge.SetRendererUnlitColor(red, new Color(1f, 0.20f, 0.20f, 1f));
            }

            // Mast whip antenna
            nint whip = UnityBridge.CreatePrimitive(2); // Cylinder
            if (UnityBridge.IsAlive(whip))
            {
                UnityBridge.RemoveCollider(whip);
                nint tr = UnityBridge.GetTransformFromGameObject(whip);
                UnityBridge.SetParent(tr, rootTr, false);
                UnityBridge.SetLocalPosition(tr, new Vector3(0.12f, 0.28f, -0.18f));
                UnityBridge.SetLocalScale(tr, new Vector3(0.01f, 0.16f, 0.01f));
                UnityBridge.SetRendererUnlitColor(whip, new Color(0.85f, 0.85f, 0.88f, 1f));
            }
        }

        private static void ClearDropState()
        {
            // Only the flag and label are reset; _dropPos keeps its old value but is no longer
            // sent.
            _dropActive = false;
            _dropLabel = "";
        }

        private static void DestroyLocalBaitBoat()
        {
            // Hopper contents and the drop spot are left untouched by a recall.
            _baitBoatActive = false;
            if (UnityBridge.IsAlive(_lockedFisherTr))
            {
                UnityBridge.SetLocalFisherWalkingAllowed(_lockedFisherTr, true);
            }
            _lockedFisherTr = nint.Zero;
            if (UnityBridge.IsAlive(_bbRoot))
            {
                UnityBridge.Destroy(_bbRoot);
            }
            _bbRoot = nint.Zero;
            _bbRootTr = nint.Zero;
        }

        private static void UpdateRemoteBaitBoats(List<SyncPacket> remotePlayers, float dt, float now)
        {
            // Peers seen this frame with a boat or a drop; any stored peer missing from this set
            // is removed at the end.
            var activePeers = new HashSet<string>();
            foreach (var pk in remotePlayers)
            {
                if (pk.BaitBoatActive || pk.BaitBoatDrop)
                {
                    activePeers.Add(pk.Id);
                    if (!_remoteBaitBoats.TryGetValue(pk.Id, out var rb))
                    {
                        rb = new RemoteBaitBoatState();
                        _remoteBaitBoats[pk.Id] = rb;
                    }

                    if (pk.BaitBoatActive)
                    {
                        // A missing or destroyed model is respawned and Init is reset, so the pose
                        // snaps instead of gliding from the old spot.
                        if (!UnityBridge.IsAlive(rb.Root))
                        {
                            SpawnBaitBoatModel(out rb.Root, out rb.Tr, false);
                            rb.Init = false;
                        }

                        Vector3 tgt = new Vector3(pk.BaitBoatX, pk.BaitBoatY, pk.BaitBoatZ);
                        float tgtYaw = pk.BaitBoatYaw;

                        // Jumps of more than 18 m snap instead of gliding.
                        if (!rb.Init || Vector3.Distance(rb.CurPos, tgt) > 18f)
                        {
                            // Snap when first seen or after a big discontinuity (e.g. teleport)
                            rb.CurPos = tgt;
                            rb.CurYaw = tgtYaw;
                            rb.TargetPos = tgt;
                            rb.TargetYaw = tgtYaw;
                            rb.Velocity = Vector3.Zero;
                            rb.LastPacketNow = now;
                            rb.Init = true;
                        }
                        else
                        {
                            // Estimate velocity from fresh packets (finite difference)
                            if (Vector3.Distance(tgt, rb.TargetPos) > 0.002f)
                            {
                                // The packet gap is clamped to 0.02..0.35 s; moving 0.5 m in 0.1 s
                                // gives 5 m/s, and the speed is then capped at 14 m/s.
                                float gap = Math.Clamp(now - rb.LastPacketNow, 0.02f, 0.35f);
                                Vector3 instVel = (tgt - rb.TargetPos) * (1f / gap);
                                float speed = instVel.Magnitude;
                                if (speed > 14f) instVel *= (14f / speed);
                                // The new estimate is blended 55% into the previous velocity to
                                // damp jitter.
                                rb.Velocity = Vector3.Lerp(rb.Velocity, instVel, 0.55f);
                                rb.TargetPos = tgt;
                                rb.LastPacketNow = now;
                            }
                            else if (now - rb.LastPacketNow > 0.14f)
                            {
                                // Stationary for a while -> kill residual velocity
                                rb.Velocity = rb.Velocity * MathF.Exp(-14f * dt);
                            }

                            rb.TargetYaw = tgtYaw;

                            // Dead-reckon forward by the time since the last packet (capped so we don't
                            // overshoot badly into lag spikes), then ease the display onto the target.
                            float dr = Math.Clamp(now - rb.LastPacketNow, 0f, 0.12f);
                            Vector3 drTarget = rb.TargetPos + rb.Velocity * dr;

                            // k = 1 − e^(−14·dt) makes the easing independent of frame rate; at 60
                            // fps k is about 0.21.
                            float k = 1f - MathF.Exp(-14f * dt);
                            rb.CurPos = Vector3.Lerp(rb.CurPos, drTarget, k);
                            rb.CurYaw = Quaternion.LerpAngle(rb.CurYaw, rb.TargetYaw, k);
                        }

                        if (UnityBridge.IsAlive(rb.Tr))
                        {
                            // A per-peer phase offset from the id's hash, between 0 and 12.75,
                            // keeps several boats from bobbing in step.
                            float boatSeed = (pk.Id.GetHashCode() & 0xFF) * 0.05f;
                            float bob = MathF.Sin(now * 4.2f + boatSeed) * 0.025f;
                            
                            UnityBridge.SetPosition(rb.Tr, new Vector3(rb.CurPos.x, rb.CurPos.y + bob, rb.CurPos.z));
                            UnityBridge.SetRotation(rb.Tr, Quaternion.Euler(
                                MathF.Sin(now * 3.1f + boatSeed) * 2.2f,
                                rb.CurYaw,
                                MathF.Cos(now * 2.7f + boatSeed) * 1.5f
                            ));
                        }
                    }
                    else if (UnityBridge.IsAlive(rb.Root))
                    {
                        // A peer with only a drop spot loses its model but keeps its state entry,
                        // so drop splashes are still tracked.
                        UnityBridge.Destroy(rb.Root);
                        rb.Root = nint.Zero;
                        rb.Tr = nint.Zero;
                        rb.Init = false;
                    }

                    // Splash on drop
                    if (pk.BaitBoatDrop)
                    {
                        Vector3 dropPos = new Vector3(pk.BaitBoatDropX, pk.BaitBoatDropY, pk.BaitBoatDropZ);
                        // One splash per new drop position; repeated packets for the same spot,
                        // within 0.5 m, do nothing.
                        if (!rb.HasLastDrop || Vector3.Distance(rb.LastDropPos, dropPos) > 0.5f)
                        {
                            rb.LastDropPos = dropPos;
                            rb.HasLastDrop = true;
                            float wLevel;
                            // Uses the local exact water level when known, else the sender's drop
                            // Y.
                            float waterY = UnityBridge.TryGetExactWaterLevel(out wLevel) ? wLevel : dropPos.y;
                            SpawnWaterSplash(new Vector3(dropPos.x, waterY, dropPos.z), now);
                        }
                    }
                    else
                    {
                        // Cleared once the drop ends, so a later drop at the same spot splashes
                        // again.
                        rb.HasLastDrop = false;
                    }
                }
            }

            // Cleanup departed peer boats
            var toRemove = new List<string>();
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (var kvp in _remoteBaitBoats)
            {
                if (!activePeers.Contains(kvp.Key)) toRemove.Add(kvp.Key);
            }
            foreach (var rm in toRemove)
            {
                if (UnityBridge.IsAlive(_remoteBaitBoats[rm].Root))
                    UnityBridge.Destroy(_remoteBaitBoats[rm].Root);
                _remoteBaitBoats.Remove(rm);
            }
        }

        private static void ClearRemoteBaitBoats()
        {
            // Destroys every peer model and forgets all smoothing state; called from OnSceneReset.
            foreach (var kvp in _remoteBaitBoats)
            {
                if (UnityBridge.IsAlive(kvp.Value.Root))
                    UnityBridge.Destroy(kvp.Value.Root);
            }
            _remoteBaitBoats.Clear();
        }
    }
}
