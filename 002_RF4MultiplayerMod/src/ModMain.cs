/*
 * Starts the multiplayer layer and runs its per-frame work. Bootstrap loads the config, waits for
 * the IL2CPP runtime and the Unity modules, creates the networking and extra-API clients,
 * initializes each feature module, and then installs a frame hook that calls OnPreUpdate and
 * OnUnityFrame. Each pre-update reads hotkeys and resets every cached handle when the scene
 * changes. It then spawns, updates or despawns remote avatars from the client's snapshot and
 * drives the boat-passenger logic. The other helpers push the local boat out of overlapping remote
 * boats, keep a keepnet list of recent catches, and place a held fish in front of the camera. All
 * state lives in static fields shared across the partial class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RF4MultiplayerMod
{
    internal static partial class ModMain
    {
        // ==================================================================
        // Win32 keyboard input detection bindings
        // ==================================================================
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Standard Win32 virtual-key codes passed to GetAsyncKeyState; mouse button 4, the
        /// modifiers, the arrows, letters and F2–F11 are the only keys polled here.
        /// </summary>
        private const int VK_XBUTTON1 = 0x05; // Mouse button 4 (push-to-talk)
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;    // Alt
        private const int VK_CAPITAL = 0x14; // CapsLock (push-to-talk)
        private const int VK_HOME = 0x24;    // Home
        private const int VK_LEFT = 0x25;    // Left arrow
        private const int VK_UP = 0x26;    // Up arrow
        private const int VK_RIGHT = 0x27;    // Right arrow
        private const int VK_DOWN = 0x28;    // Down arrow
        private const int VK_INSERT = 0x2D;    // Insert
        private const int VK_A = 0x41;
        private const int VK_B = 0x42;     // 'B'
        private const int VK_D = 0x44;     // 'D'
        private const int VK_E = 0x45;     // 'E' (quick map mark removal)
        private const int VK_K = 0x4B;     // 'K' (kick boat passengers)
        private const int VK_L = 0x4C;     // 'L'
        private const int VK_N = 0x4E;     // 'N'
        private const int VK_O = 0x4F;     // 'O'
        private const int VK_R = 0x52;     // 'R'
        private const int VK_S = 0x53;     // 'S'
        private const int VK_Y = 0x59;     // 'Y' (accept boat passenger request)
        private const int VK_F2 = 0x71;
        private const int VK_F3 = 0x72;
        private const int VK_F4 = 0x73;
        private const int VK_F5 = 0x74;
        private const int VK_F6 = 0x75;
        private const int VK_F7 = 0x76;
        private const int VK_F8 = 0x77;
        private const int VK_F9 = 0x78;
        private const int VK_F10 = 0x79;
        private const int VK_F11 = 0x7A;
        /// <summary>
        /// Folder of the loaded assembly; relative config paths such as the custom OBJ and texture
        /// are resolved against it.
        /// </summary>
        private static string _baseDir = "";
        private static ModConfig _config = new ModConfig();
        private static MultiplayerClient? _client;
        private static ExtraApiClient? _extraApi;
        /// <summary>
        /// Timestamps start at -100 rather than 0 so that they read as far in the past; the
        /// scene-change reset puts the bite and boat timestamps back to the same value.
        /// </summary>
        private static float _lastExtraStatusRefreshTime = -100f;
        private static float _lastLocalBiteAt = -100f;
        /// <summary>
        /// Reusable scratch lists with small starting capacities; they are cleared on every scene
        /// change so no entries from the previous scene survive.
        /// </summary>
        private static readonly List<RigAndRodSync.SampledStandRod> _tempStandRods = new List<RigAndRodSync.SampledStandRod>(4);
        private static readonly List<(IntPtr Transform, Vector3 Pos)> _tempSceneFish = new List<(IntPtr Transform, Vector3 Pos)>(8);
        /// <summary>
        /// Keyed by fish transform pointer, holding the last seen position and time for that fish;
        /// cleared on scene change because the pointers belong to the old scene.
        /// </summary>
        private static readonly Dictionary<IntPtr, (Vector3 Pos, float Time)> _prevFishMotion = new();
        private static string _activeLocalBoatKey = "";
        private static float _lastConfirmedInBoatAt = -100f;

        /// <summary>
        /// Snapshot of remote packets kept from the last pre-update, so hotkey and UI actions such
        /// as the F3 passenger toggle can use it outside that pass.
        /// </summary>
        private static List<SyncPacket> _lastRemoteList = new List<SyncPacket>();

        // Custom OBJ overrides
        private static ObjMeshData? _customObj;
        private static string? _customTexPath;

        /// <summary>
        /// One avatar per remote player id; an entry is replaced when its avatar is no longer valid
        /// and removed when the id leaves the snapshot or the scene.
        /// </summary>
        private static readonly Dictionary<string, RemotePlayerAvatar> _avatars = new Dictionary<string, RemotePlayerAvatar>();

        /// <summary>
        /// Last known local feet position and yaw, passed to the bait boat, passenger, mark and
        /// return-to-base actions.
        /// </summary>
        private static Vector3 _lastFeetPos;
        private static float _lastYaw;
        /// <summary>
        /// Camera transform cached by OnPreUpdate once it is confirmed alive; hotkeys and UI
        /// triggers use it because they run without looking the camera up again.
        /// </summary>
        private static IntPtr _lastCamTr;

        /// <summary>
        /// Native handles into the local player's rig. Every one of them is zeroed on a scene
        /// change and has to be found again afterwards.
        /// </summary>
        private static IntPtr _localAnimator;
        private static IntPtr _localFisherTr;
        private static IntPtr _localRodSocket;
        private static IntPtr _localRodSocketL;
        private static IntPtr _localLeftHandTr;
        private static IntPtr _localRightHandTr;
        private static IntPtr _localBoatTr;
        private static IntPtr _sceneBoatTr;
        private static Vector3 _sceneBoatHomePos;
        private static bool _sceneBoatTracked;
        private static float _localBoatHeadingYaw;
        private static bool _hasLocalBoatHeading;
        private static float _lastLocalAnimSearchTime;
        /// <summary>
        /// Starts empty and is reset to empty on each scene change.
        /// </summary>
        private static IntPtr[] _localUpperBones = Array.Empty<IntPtr>();

        private static float _lastBaitCheckTime;
        private static string _cachedBaitKey = "";
        private static string _cachedBobberKey = "";
        private static string _cachedLineColorHex = "F0F7FF";
        private static int _cachedBaitStyle = 0;
        private static float _lastFlashlightCheckTime;
        private static bool _cachedFlashlightOn;
        private static float _lastFishCheckTime;
        private static string _cachedFishKey = "";
        private static float _cachedFishScale = 0f;
        private static Vector3 _cachedFishWorldPos = Vector3.Zero;
        private static IntPtr _activeLocalFishTr = IntPtr.Zero;
        private static IntPtr _activeLocalFishMouthTr = IntPtr.Zero;
        private static bool _realFishSeenThisCast;
        private static float _fishLostAt = -100f;
        private static Vector3 _lastGoodHookPos;

        private static Vector3 _prevLocalPos;
        private static bool _hasPrevPos = false;

        /// <summary>
        /// Name of the active scene, compared ordinally every 50 ms to detect changes; empty or
        /// menu-like names pause gameplay processing.
        /// </summary>
        private static string _currentScene = "";
        private static float _lastScenePollTime;
        /// <summary>
        /// Realtime before which OnPreUpdate stays idle after a scene change, set to the change
        /// time plus 2.2 seconds.
        /// </summary>
        private static float _sceneReadyTime;

        /// <summary>
        /// Master switch seeded from config and flipped by F9; when false, OnPreUpdate clears
        /// avatars and stops after hotkeys, branding and queued UI actions.
        /// </summary>
        private static bool _enabled = true;
        private static float _lastStatusLogTime;

        /// <summary>
        /// Each *WasDown flag keeps the key state from the previous poll, so an action fires only
        /// on the press edge and holding a key never repeats it.
        /// </summary>
        private static bool _f6WasDown = false;
        /// <summary>
        /// F6 also has a 0.25 s cooldown measured from the last press that actually changed the
        /// held fish.
        /// </summary>
        private static float _lastF6PressTime = 0f;
        private static bool _f7WasDown = false;

        private static bool _f8WasDown = false;

        /// <summary>
        /// Recent catches, newest first, at most 50 entries; F6 cycles through them while holding a
        /// fish.
        /// </summary>
        private static readonly List<(string Key, float Scale)> _keepnetFish = new();
        private static bool _f9WasDown = false;
        /// <summary>
        /// _heldFishIdx indexes _keepnetFish and is only meaningful while _holdingKeepnetFish is
        /// true.
        /// </summary>
        private static bool _holdingKeepnetFish = false;
        private static int _heldFishIdx = 0;
        private static string _loadedLocalHeldFishKey = "";
        private static IntPtr _localHeldFishGo = IntPtr.Zero;
        private static IntPtr _localHeldFishTr = IntPtr.Zero;
        private static Vector3 _localHeldFishCenter = Vector3.Zero;
        /// <summary>
        /// Signature "key@scale" of the last recorded catch, used to drop an immediate repeat of
        /// the same catch.
        /// </summary>
        private static string _lastRecordedCatchSig = "";

        private static bool _ctrlNWasDown = false;
        private static bool _ctrlOWasDown = false;
        private static bool _ctrlRWasDown = false;
        private static bool _ctrlBWasDown = false;
        private static bool _eWasDown = false;
        private static bool _wasLocalInBoat = false;
        private static bool _altLeftWasDown = false;
        private static bool _altRightWasDown = false;
        /// <summary>
        /// Single packet instance reused every frame for the boat-passenger update; its driver id
        /// and animation bits are cleared before each use.
        /// </summary>
        private static readonly SyncPacket _prePassengerPkt = new SyncPacket();
        private static bool _altUpWasDown = false;
        private static bool _altDownWasDown = false;
        private static bool _altLWasDown = false;
        private static bool _altKWasDown = false;
        private static bool _altSWasDown = false;
        private static bool _altYWasDown = false;
        private static bool _altNWasDown = false;

        private static bool _f2WasDown = false;
        private static bool _f3WasDown = false;
        private static bool _f4WasDown = false;
        private static bool _f5WasDown = false;

        private static bool _insWasDown = false;
        private static bool _homeWasDown = false;

        private static bool _f10WasDown = false;
        private static bool _f11WasDown = false;
        /// <summary>
        /// State of the F8 test bot: whether it is active, where it was anchored and when it was
        /// spawned. The scene-change reset switches it off.
        /// </summary>
        private static bool _testBotActive = false;
        private static Vector3 _testBotAnchor = Vector3.Zero;
        private static float _testBotStartTime = 0f;
        private const string TestBotId = "__local_test_bot__";

        private static bool _localDrivingVehicle;
        public static bool IsLocalDrivingVehicle => _localDrivingVehicle;
        private static int _lastLocalAnimBits;
        /// <summary>
        /// Cleared at the start of each OnPreUpdate and set only when the pass reaches its end past
        /// every early return.
        /// </summary>
        private static bool _preUpdateRanThisFrame;
        private static int _lastLocalBiteBits;
        private static IntPtr _sceneAtvTr;
        private static float _localAtvHeadingYaw;
        private static bool _hasLocalAtvHeading;
        private static int _atvConfirmFrames;
        /// <summary>
        /// The local boat transform used as the capsule centre when resolving boat-to-boat
        /// collisions; zeroed on scene change.
        /// </summary>
        private static IntPtr _activeLocalBoatTr = IntPtr.Zero;
        private static float _activeLocalBoatLen;
        private static float _lastBoatScanTime;

        // ==================================================================
        // Initialization & Hooking
        // ==================================================================
        public static void Bootstrap()
        {
            // The whole startup runs under one catch, so any failure is logged and Bootstrap
            // returns without installing the frame hook.
            try
            {
                // Uses the assembly's own folder; if that yields null, the application base
                // directory is used instead.
                _baseDir = Path.GetDirectoryName(typeof(ModMain).Assembly.Location) ?? AppContext.BaseDirectory;
                ModLog.Init(_baseDir);
                _config = ModConfig.LoadOrCreate(_baseDir);
                // Initial enabled state comes from the config; F9 can later flip it for the
                // session.
                _enabled = _config.Enabled;

                ModLog.Info("BaseDir=" + _baseDir);
                ModLog.Info($"Config: server={_config.ServerHost}:{_config.ServerPort}, name={_config.ResolvePlayerName()}, enabled={_enabled}");

                // Load the native dependency if it ships next to the mod
                string stubPath = Path.Combine(_baseDir, "FASMX64.DLL");
                // The native library is optional: it is loaded only when present beside the
                // assembly, and the TryLoad result is ignored.
                if (File.Exists(stubPath))
                {
                    NativeLibrary.TryLoad(stubPath, out _);
                }

                // Attempt immediate single-shot custom OBJ load from disk if enabled
                TryLoadCustomObj();

                // Wait for IL2CPP domain & assemblies (retry up to ~90s)
                ModLog.Info("Waiting for IL2CPP domain & UnityEngine.CoreModule...");
                IntPtr domain = IntPtr.Zero;
                // Up to 180 attempts with a 500 ms sleep before each, about 90 seconds in total;
                // exceptions in an attempt are swallowed and the loop continues.
                for (int attempt = 0; attempt < 180; attempt++)
                {
                    System.Threading.Thread.Sleep(500);
                    try
                    {
                        domain = Il2CppApi.il2cpp_domain_get();
                        if (domain == IntPtr.Zero) continue;

                        IntPtr currentThread = Il2CppApi.il2cpp_thread_current();
                        // A thread that has not been attached to the domain must attach before it
                        // makes further IL2CPP calls, so this thread attaches itself once the
                        // domain exists.
                        if (currentThread == IntPtr.Zero)
                        {
                            Il2CppApi.il2cpp_thread_attach(domain);
                        }

                        // Check if CoreModule is loaded in memory
                        if (Il2CppApi.GetImage("UnityEngine.CoreModule.dll") != IntPtr.Zero &&
                            Il2CppApi.GetImage("UnityEngine.UIModule.dll") != IntPtr.Zero)
                        {
                            // Both the core and UI Unity modules must be loaded images before
                            // startup continues.
                            break;
                        }
                    }
                    catch { }
                }

                // Aborts only when no domain was ever obtained in any attempt.
                if (domain == IntPtr.Zero)
                {
                    ModLog.Error("Timed out waiting for IL2CPP domain.");
                    return;
                }

                // Give them an extra moment to initialize static classes/physics
                System.Threading.Thread.Sleep(1500);

                // Cache common UnityEngine class & method handles
                if (!UnityBridge.Initialize())
                {
                    ModLog.Error("UnityBridge initialization failed.");
                    return;
                }

                // Start Networking Client
                _client = new MultiplayerClient(_config);
                // The client is created and started before the feature modules because voice chat
                // and the overlay receive it in their Initialize calls.
                _client.Start();

                // Initialize modular feature subsystems
                _extraApi = new ExtraApiClient(_config, _baseDir);
                // Fire-and-forget: the status refresh is not awaited, so startup continues while
                // it runs.
                _extraApi.RefreshStatusAsync();

                // Each feature module gets its config, base directory or clients once here, before
                // the frame hook can call into them.
                FeatureRadio.Initialize(_config);
                FeatureVoiceChat.Initialize(_config, _client, _baseDir);
                FeatureWorldAndQoL.Initialize(_config, _baseDir);
                FeatureBaitBoatAndSonar.Initialize(_baseDir);
                FeatureBranding.Initialize(_baseDir);
                FeatureOverlayUI.Initialize(_config, _extraApi, _client);

                // Disposes the networking client when the process exits; any exception from
                // Dispose is ignored.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try { _client?.Dispose(); } catch { }
                };

                // Install native trampoline detour on MainCam.LateUpdate
                bool hooked = FrameHook.Install(OnPreUpdate, OnUnityFrame);
                // Without the hook neither OnPreUpdate nor OnUnityFrame would ever run, so a
                // failed install ends startup with an error.
                if (!hooked)
                {
                    ModLog.Error("FrameHook installation failed.");
                    return;
                }

                ModLog.Info("Настоящая Рыбалка 3D Multiplayer Mod v48 is ACTIVE! Hotkeys: F11=Menu, F2=Radio, N/CapsLock/Mouse4=Voice, F3=Boat/ATV Passenger (WASD=Walk, Alt+L/S/K/Y/N), F4=BaitBoat, F5=Sonar, F6/F7=Fish, F8=Bot, F9=Toggle, F10=PhotoMode, Ctrl+B=Base.");
            }
            catch (Exception ex)
            {
                ModLog.Error("Bootstrap fatal error", ex);
            }
        }

        /// <summary>
        /// Loads an optional replacement mesh for remote avatars, and optionally a texture, from
        /// paths in the config; every failure is logged and leaves the built-in model in use.
        /// </summary>
        private static void TryLoadCustomObj()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_config.CustomObjPath)) return;

                // Rooted paths are used as given; relative ones are combined with the assembly
                // folder.
                string objPath = Path.IsPathRooted(_config.CustomObjPath)
                    ? _config.CustomObjPath
                    : Path.Combine(_baseDir, _config.CustomObjPath);

                if (!File.Exists(objPath))
                {
                    ModLog.Info("No custom OBJ at '" + objPath + "' — using built-in animated 3D fisherman.");
                    return;
                }

                // If the loader returns null, _customObj stays null and the texture is never
                // considered.
                _customObj = ObjMeshLoader.Load(objPath);
                if (_customObj != null)
                {
                    ModLog.Info($"Loaded custom OBJ '{objPath}': {_customObj.Vertices.Length} verts, {_customObj.Triangles.Length / 3} tris.");

                    // The texture path is stored only when it names an existing file; otherwise
                    // _customTexPath stays null and no message is logged.
                    if (!string.IsNullOrWhiteSpace(_config.CustomTexturePath))
                    {
                        string texPath = Path.IsPathRooted(_config.CustomTexturePath)
                            ? _config.CustomTexturePath
                            : Path.Combine(_baseDir, _config.CustomTexturePath);

                        if (File.Exists(texPath))
                        {
                            _customTexPath = texPath;
                            ModLog.Info("Using custom texture '" + texPath + "'.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Error("Failed to load custom OBJ model", ex);
            }
        }

    // ==================================================================
    // Main Pre-Update Logic
    // ==================================================================
    private static void OnPreUpdate()
        {
            // Sample Delta Time & Realtime
            float dt = UnityBridge.GetDeltaTime();
            // Realtime drives every cooldown and timer in this pass; dt is only passed on to the
            // avatar vehicle and passenger updates.
            float now = UnityBridge.GetRealtime();

            // Reset first so that any early return below leaves the flag false for this frame.
            _preUpdateRanThisFrame = false;

            // Parse custom Win32 key inputs
            HandleHotkeys(now);
            // Hotkeys, queued UI actions and branding run before the enabled check, so F9 can
            // switch the feature back on while it is off.
            FeatureOverlayUI.DrainUnityThreadActions();
            FeatureBranding.Update(now);

            // While disabled, avatars are destroyed once and later frames return at once because
            // the dictionary stays empty.
            if (!_enabled)
            {
                if (_avatars.Count > 0) ClearAllAvatars();
                return;
            }

            // Poll Scene changes every 50ms
            if (now - _lastScenePollTime >= 0.05f)
            {
                // Scene name is polled at most every 50 ms rather than every frame.
                _lastScenePollTime = now;
                string scene = UnityBridge.GetActiveSceneName();
                if (!string.Equals(scene, _currentScene, StringComparison.Ordinal))
                {
                    ModLog.Info($"Scene changed: '{_currentScene}' -> '{scene}'");
                    _currentScene = scene;
                    // A 2.2 s grace period follows each change; for example a switch at now = 100
                    // keeps this method idle until realtime 102.2.
                    _sceneReadyTime = now + 2.2f;

                    // Every cached handle, heading, fish, boat and bite value is reset here so
                    // that nothing found in the previous scene is used in the new one; feature
                    // modules and bridge caches are reset in the same block.
                    ClearAllAvatars();
                    _localAnimator = IntPtr.Zero;
                    _localFisherTr = IntPtr.Zero;
                    _localRodSocket = IntPtr.Zero;
                    _localRodSocketL = IntPtr.Zero;
                    _localLeftHandTr = IntPtr.Zero;
                    _localRightHandTr = IntPtr.Zero;
                    UnityBridge.ResetFisherApiCache();
                    _localBoatTr = IntPtr.Zero;
                    _sceneBoatTr = IntPtr.Zero;
                    _sceneBoatHomePos = Vector3.Zero;
                    _sceneBoatTracked = false;
                    _hasLocalBoatHeading = false;
                    _wasLocalInBoat = false;
                    _localDrivingVehicle = false;
                    _sceneAtvTr = IntPtr.Zero;
                    _hasLocalAtvHeading = false;
                    _atvConfirmFrames = 0;
                    _activeLocalBoatTr = IntPtr.Zero;
                    _activeLocalBoatKey = "";
                    _activeLocalBoatLen = 0f;
                    _lastBoatScanTime = 0f;
                    _lastConfirmedInBoatAt = -100f;
                    _lastLocalBiteAt = -100f;
                    _lastLocalBiteBits = 0;
                    _tempStandRods.Clear();
                    _tempSceneFish.Clear();
                    _prevFishMotion.Clear();
                    _cachedBaitKey = "";
                    _cachedBobberKey = "";
                    _cachedBaitStyle = 0;
                    _cachedFishKey = "";
                    _cachedFishScale = 0f;
                    _cachedFishWorldPos = Vector3.Zero;
                    _activeLocalFishTr = IntPtr.Zero;
                    _activeLocalFishMouthTr = IntPtr.Zero;
                    _fishLostAt = -100f;
                    _realFishSeenThisCast = false;
                    _lastGoodHookPos = Vector3.Zero;
                    ClearLocalHeldFish();
                    FeatureBranding.OnSceneChanged(now);
                    FeatureWorldAndQoL.OnSceneReset();
                    FeatureBaitBoatAndSonar.OnSceneReset();
                    RemotePlayerAvatar.ResetSceneStatics();
                    UnityBridge.ResetSceneCaches();
                    _localUpperBones = Array.Empty<IntPtr>();
                    RigAndRodSync.ResetCache();
                    _testBotActive = false;
                    _hasPrevPos = false;
                    _lastLocalAnimSearchTime = 0f;

                    // Clears the client's local state and releases scene pins so the new scene
                    // starts without carried-over data.
                    _client?.ClearLocalState();
                    UnityBridge.ReleaseScenePins();

                    // Marks, status and inventory are requested only for scenes that are not menus
                    // or loading screens.
                    if (!IsMenuOrLoadingScene(_currentScene))
                    {
                        _extraApi?.LoadMarksAsync(_currentScene);
                        _extraApi?.RefreshStatusAsync();
                        _extraApi?.RefreshHopperInventoryAsync();
                    }
                }
            }

            // Skip gracefully during menu / loading transitions
            if (IsMenuOrLoadingScene(_currentScene) || now < _sceneReadyTime)
                return;

            // Find Main Camera & Transform
            IntPtr camComp = UnityBridge.GetMainCamera();
            // Without a live main camera and its transform the pass stops; the transform is cached
            // afterwards for hotkeys and UI triggers.
            if (!UnityBridge.IsAlive(camComp)) return;

            IntPtr camTr = UnityBridge.GetTransformFromComponent(camComp);
            if (!UnityBridge.IsAlive(camTr)) return;
            _lastCamTr = camTr;

            // Remote avatars are only managed once the local animator handle is live; this method
            // never assigns it.
            if (!UnityBridge.IsAlive(_localAnimator)) return;

            // Spawn / Update / Despawn Remote Avatars
            var remotes = _client?.GetRemotePlayersSnapshot() ?? new List<SyncPacket>();
            // An absent client gives an empty list, so every existing avatar is despawned below.
            _lastRemoteList = remotes;
            var activeIds = new HashSet<string>(remotes.Count);
            foreach (var p in remotes)
            {
                if (string.IsNullOrEmpty(p.Id)) continue;
                // A packet with an empty scene is accepted; one naming a different scene is
                // skipped and its avatar will be despawned.
                if (!string.IsNullOrEmpty(p.Scene) && !string.Equals(p.Scene, _currentScene, StringComparison.Ordinal))
                    continue;

                // NaN or infinite coordinates are skipped, and that player's avatar is treated as
                // gone this frame.
                if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z))
                    continue;

                activeIds.Add(p.Id);
                Vector3 pos = new Vector3(p.X, p.Y, p.Z);

                // Spawn if not found or destroyed
                if (!_avatars.TryGetValue(p.Id, out var avatar) || !avatar.IsValid)
                {
                    // avatar is null when the id was not found and non-null when the old avatar
                    // became invalid; the invalid one is destroyed before it is replaced.
                    avatar?.Destroy();
                    avatar = new RemotePlayerAvatar(p.Id, p.Name, pos, p.Yaw, _config.ModelScale, _config.ShowNameplates, _config.CharacterPrefab, _customObj, _customTexPath);
                    _avatars[p.Id] = avatar;
                    ModLog.Info($"Spawned 3D avatar for '{p.Name}' ({p.Id}) at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})");
                }

                // Every kept avatar gets the newest packet and a vehicle pre-update each frame,
                // new or not.
                avatar.SetTargetState(p);
                avatar.UpdateVehiclePreUpdate(dt, now);
            }

            // Removals are gathered first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<string>? toRemove = null;
            foreach (var kv in _avatars)
            {
                if (!activeIds.Contains(kv.Key))
                {
                    toRemove ??= new List<string>();
                    toRemove.Add(kv.Key);
                }
            }
            if (toRemove != null)
            {
                foreach (var id in toRemove)
                {
                    _avatars[id].Destroy();
                    _avatars.Remove(id);
                    ModLog.Info($"Despawned 3D avatar ({id})");
                }
            }

            // Boat passenger update relative to remote captains

            if (UnityBridge.IsAlive(_localFisherTr))
            {
                // The local player counts as in a real boat when the animator's "boat" bool is set
                // or its "boat_pose" integer is positive.
                bool realBoat = UnityBridge.AnimatorGetBool(_localAnimator, "boat")
                                 || UnityBridge.AnimatorGetInt(_localAnimator, "boat_pose") > 0;
                // Clears the fields of the reused packet that the passenger update may fill.
                _prePassengerPkt.BoatDriverId = null;
                _prePassengerPkt.AnimBools = 0;
                // Passes whether a local fish is active and whether a real boat is present; a
                // ghost boat rescue in progress cancels the real-boat flag.
                FeatureWorldAndQoL.UpdateBoatPassenger(_localFisherTr, camTr, _localAnimator, _currentScene,
                    remotes, _prePassengerPkt, _client?.PlayerId ?? "",
                    _activeLocalFishTr != IntPtr.Zero,
                    realBoat && !FeatureWorldAndQoL.IsGhostBoatRescueActive, dt, now);
            }

            // Reached only when the scene is ready, the camera and animator are live and avatars
            // are synced.
            _preUpdateRanThisFrame = true;
        }

        /// <summary>
        /// Scores how well a fish position matches a stand rod, lower meaning closer. With a real
        /// line end the score is the distance to the water-line end. Otherwise it is the horizontal
        /// distance from the line running out ahead of the rod tip plus 1.5, capped by that
        /// water-line distance.
        /// </summary>
        private static float ScoreFishAgainstStandRod(in RigAndRodSync.SampledStandRod s, Vector3 fishPos)
        {
            float wlDist = Vector3.Distance(fishPos, s.WaterLineEnd);
            if (s.HasRealLineEnd)
                return wlDist;
            Vector3 dirFull = s.TipWorld - s.AnchorWorld;
            var dir = new Vector3(dirFull.x, 0f, dirFull.z);
            // A rod whose tip and anchor nearly coincide in the horizontal plane has no usable
            // direction, so only the water-line distance is used.
            if (dir.Magnitude < 0.001f) return wlDist;
            dir = dir.Normalized;
            var toFish = new Vector3(fishPos.x - s.TipWorld.x, 0f, fishPos.z - s.TipWorld.z);
            float along = toFish.x * dir.x + toFish.z * dir.z;
            // More than 2 m behind the tip along the rod direction counts as behind the rod and
            // adds a 25 penalty.
            if (along < -2f) return wlDist + 25f; // behind the rod
            float clampAlong = MathF.Max(0f, along);
            // Squared horizontal distance minus the squared distance along the rod gives the
            // squared perpendicular offset. Example: tip at origin, direction +z, fish at (3, _,
            // 10): along 10, perpSq 109 − 100 = 9, beyond 3, score min(wlDist, 4.5).
            float perpSq = toFish.x * toFish.x + toFish.z * toFish.z - clampAlong * clampAlong;
            float beyond = MathF.Sqrt(MathF.Max(0f, perpSq));
            // For fish between 2 m behind the tip and the tip itself, along is clamped to 0, so
            // beyond is the full horizontal distance from the tip.
            return MathF.Min(wlDist, beyond + 1.5f);
        }

        internal static bool HasRemoteVisibleAtv(string driverId)
        {
            // True only for a non-empty id with a valid avatar that currently shows an ATV.
            return !string.IsNullOrEmpty(driverId) && _avatars.TryGetValue(driverId, out var av) && av.IsValid && av.HasVisibleAtv;
        }

        /// <summary>
        /// Returns the live pose of a remote driver's vehicle. Outputs are zeroed or emptied first,
        /// so on false they hold no stale data. The ATV branch leaves boatKey empty, and the boat
        /// branch requires the avatar to be driving a boat.
        /// </summary>
        internal static bool TryGetLiveRemoteVehiclePose(string driverId, bool isAtv, out Vector3 worldPos, out float yawDeg, out string boatKey)
        {
            worldPos = Vector3.Zero;
            yawDeg = 0f;
            boatKey = "";
            if (string.IsNullOrEmpty(driverId) || !_avatars.TryGetValue(driverId, out var av) || !av.IsValid)
                return false;

            if (isAtv)
            {
                if (!av.HasVisibleAtv) return false;
                worldPos = av.LiveAtvWorldPos;
                yawDeg = av.LiveAtvYaw;
                return true;
            }

            if (!av.IsDrivingBoat) return false;
            worldPos = av.LiveBoatWorldPos;
            yawDeg = av.LiveBoatYaw;
            boatKey = av.LoadedBoatKey;
            return true;
        }

        /// <summary>
        /// Half beam is the capsule radius and half segment length is half the length of its
        /// central axis, both taken from the deck profile for the boat key.
        /// </summary>
        private static void GetBoatCapsuleParams(string boatKey, out float halfBeam, out float halfSegLen)
        {
            var profile = UnityBridge.GetBoatDeckProfile(boatKey);
            halfBeam = profile.HalfBeam;
            halfSegLen = profile.HalfSegLen;
        }

        /// <summary>
        /// Finds the closest points between two 2D segments on the XZ plane; s and t are the
        /// clamped parameters along segments A and B. Example: A (0,0)→(2,0), B (1,1)→(1,3): s =
        /// 0.5, t = −0.5 is clamped to 0 and s recomputed as 0.5, giving (1,0) and (1,1).
        /// </summary>
        private static void ClosestPointsOnSegments2D(
            float a0x, float a0z, float a1x, float a1z,
            float b0x, float b0z, float b1x, float b1z,
            out float pax, out float paz, out float pbx, out float pbz)
        {
            float d1x = a1x - a0x, d1z = a1z - a0z;
            float d2x = b1x - b0x, d2z = b1z - b0z;
            float rx = a0x - b0x, rz = a0z - b0z;
            float a = d1x * d1x + d1z * d1z;
            float e = d2x * d2x + d2z * d2z;
            float f = d2x * rx + d2z * rz;
            float s, t;
            // Segments shorter than about 0.001 are treated as points, so the other segment's
            // parameter is the clamped projection of that point.
            if (a <= 1e-6f && e <= 1e-6f) { s = t = 0f; }
            else if (a <= 1e-6f) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = d1x * rx + d1z * rz;
                if (e <= 1e-6f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = d1x * d2x + d1z * d2z;
                    float denom = a * e - b * b;
                    // A zero denominator means parallel segments; s is then fixed at 0 and t
                    // follows from it.
                    s = denom != 0f ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    // When t leaves [0,1] it is clamped and s recomputed against that endpoint,
                    // which keeps both points on their segments.
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            pax = a0x + d1x * s;
            paz = a0z + d1z * s;
            pbx = b0x + d2x * t;
            pbz = b0z + d2z * t;
        }

        /// <summary>
        /// Pushes the local boat out of any remote boat it overlaps. Both boats are modelled as
        /// horizontal capsules along their headings; the push is summed over all overlaps from the
        /// boat's position at the start. The fisher and camera move along when they are not
        /// children of the boat, and the packet is updated with the result.
        /// </summary>
        private static void ResolveBoatToBoatCollisions(IntPtr camTr, SyncPacket localPkt)
        {
            if (!UnityBridge.IsAlive(_activeLocalBoatTr) || _avatars.Count == 0) return;

            var myPos = UnityBridge.GetPosition(_activeLocalBoatTr);
            float myYaw = Quaternion.YawFromQuaternion(UnityBridge.GetRotation(_activeLocalBoatTr));
            float myYawRad = myYaw * (MathF.PI / 180f);
            // Yaw in degrees becomes a forward vector (sin, cos) on XZ: yaw 0 faces +z and yaw 90
            // faces +x.
            float myFx = MathF.Sin(myYawRad), myFz = MathF.Cos(myYawRad);
            GetBoatCapsuleParams(_activeLocalBoatKey, out var myHalfBeam, out var myHalfSegLen);

            float pushX = 0f, pushZ = 0f;
            var lastNormal = Vector3.Zero;
            foreach (var kv in _avatars)
            {
                var av = kv.Value;
                if (!av.IsValid || !av.IsDrivingBoat) continue;

                var theirPos = av.LiveBoatWorldPos;
                float distDX = myPos.x - theirPos.x;
                float distDZ = myPos.z - theirPos.z;
                // Boats whose centres are more than 15 m apart (15² = 225) are skipped without the
                // segment test.
                if (distDX * distDX + distDZ * distDZ > 225f)
                    continue;

                float theirYawRad = av.LiveBoatYaw * (MathF.PI / 180f);
                float theirFx = MathF.Sin(theirYawRad), theirFz = MathF.Cos(theirYawRad);
                GetBoatCapsuleParams(av.LoadedBoatKey, out var theirHalfBeam, out var theirHalfSegLen);

                // Each capsule axis runs halfSegLen behind and ahead of the boat centre along its
                // heading.
                ClosestPointsOnSegments2D(
                    myPos.x - myFx * myHalfSegLen, myPos.z - myFz * myHalfSegLen,
                    myPos.x + myFx * myHalfSegLen, myPos.z + myFz * myHalfSegLen,
                    theirPos.x - theirFx * theirHalfSegLen, theirPos.z - theirFz * theirHalfSegLen,
                    theirPos.x + theirFx * theirHalfSegLen, theirPos.z + theirFz * theirHalfSegLen,
                    out float pax, out float paz,
                    out float pbx, out float pbz);

                float dx = pax - pbx, dz = paz - pbz;
                float d = MathF.Sqrt(dx * dx + dz * dz);
                // Overlap occurs when the axis gap is below the sum of the two half beams.
                float minD = myHalfBeam + theirHalfBeam;
                if (d >= minD) continue;

                float nx; float nz;
                // The push normal points from the remote boat toward the local one. If the axes
                // touch, the centre difference is used, and if the centres coincide too, a vector
                // perpendicular to the local heading is used.
                if (d > 1e-3f)
                {
                    nx = dx / d; nz = dz / d;
                }
                else
                {
                    float ddx = distDX, ddz = distDZ;
                    float dd = MathF.Sqrt(ddx * ddx + ddz * ddz);
                    if (dd > 1e-3f) { nx = ddx / dd; nz = ddz / dd; }
                    else { nx = myFz; nz = -myFx; }
                }

                // Correction is 58% of the overlap, capped at 0.55 per boat per frame. Example:
                // half beams 1.2 and 1.0 with a 1.5 gap give overlap 0.7 and push min(0.406, 0.55)
                // = 0.406.
                float push = MathF.Min((minD - d) * 0.58f, 0.55f);

                pushX += nx * push;
                pushZ += nz * push;
                lastNormal = new Vector3(nx, 0f, nz);
            }

            // A summed push below 0.0001 on both axes does nothing, including when pushes from
            // opposite sides cancel.
            if (MathF.Abs(pushX) < 0.0001f && MathF.Abs(pushZ) < 0.0001f) return;

            var push3 = new Vector3(pushX, 0f, pushZ);
            // The bounce direction passed here is the normal of the last overlapping boat, not an
            // average of all of them.
            UnityBridge.ApplyBoatCollisionPush(_activeLocalBoatTr, push3, lastNormal, bounceRestitution: 0.22f);

            // A fisher parented under the boat already moves with it, so only an unparented fisher
            // is shifted by the same offset.
            if (UnityBridge.IsAlive(_localFisherTr) && !UnityBridge.IsDescendantOf(_localFisherTr, _activeLocalBoatTr))
            {
                var fP = UnityBridge.GetPosition(_localFisherTr);
                UnityBridge.SetPosition(_localFisherTr, fP + push3);
                // The camera is shifted only when it is under neither the fisher nor the boat, so
                // it is never moved twice.
                if (UnityBridge.IsAlive(camTr) && !UnityBridge.IsDescendantOf(camTr, _localFisherTr) && !UnityBridge.IsDescendantOf(camTr, _activeLocalBoatTr))
                {
                    var cP = UnityBridge.GetPosition(camTr);
                    UnityBridge.SetPosition(camTr, cP + push3);
                }
            }

            // Overwrites the outgoing packet's horizontal boat and player coordinates with the
            // positions after the push.
            var finalBt = UnityBridge.GetPosition(_activeLocalBoatTr);
            localPkt.BoatPosX = finalBt.x;
            localPkt.BoatPosZ = finalBt.z;
            if (UnityBridge.IsAlive(_localFisherTr))
            {
                var lp = UnityBridge.GetPosition(_localFisherTr);
                localPkt.X = lp.x;
                localPkt.Z = lp.z;
            }
        }

        // ==================================================================
        // Keyboard Hotkey Logic
        // ==================================================================
        private static string FormatVec(Vector3 v) => $"{v.x.ToString("F3", CultureInfo.InvariantCulture)},{v.y.ToString("F3", CultureInfo.InvariantCulture)},{v.z.ToString("F3", CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Polls the keyboard through GetAsyncKeyState, where bit 0x8000 means the key is down now.
        /// Each binding compares this with its *WasDown flag to act on the press edge and always
        /// stores the new state. Gameplay bindings also need gameplayInputsValid and, where noted,
        /// their feature flag.
        /// </summary>
        private static void HandleHotkeys(float now)
        {
            // F6: Hold a keepnet fish (cycle through caught fish samples)
            bool f6 = (GetAsyncKeyState(VK_F6) & 0x8000) != 0;
            // F6 needs a fresh press, 0.25 s since the last accepted press, the feature enabled
            // and a gameplay scene; a rejected press does not restart the cooldown.
            if (f6 && !_f6WasDown && now - _lastF6PressTime >= 0.25f)
            {
                if (_enabled && !IsMenuOrLoadingScene(_currentScene))
                {
                    _lastF6PressTime = now;
                    // Guarantees at least one sample, so the modulo below never divides by zero.
                    EnsureDefaultKeepnetSamples();
                    if (!_holdingKeepnetFish)
                    {
                        _holdingKeepnetFish = true;
                        _heldFishIdx = 0;
                    }
                    else
                    {
                        // Each later press advances and wraps; with 3 samples the index runs 0, 1,
                        // 2, 0.
                        _heldFishIdx = (_heldFishIdx + 1) % _keepnetFish.Count;
                    }
                    var sample = _keepnetFish[_heldFishIdx];
                    ModLog.Info($"[Hotkey F6] Holding keepnet fish #{_heldFishIdx + 1}/{_keepnetFish.Count}: '{sample.Key}' (scale={sample.Scale:F2}) — F6=next fish, F7=stow");
                }
            }
            _f6WasDown = f6;

            // F7: Stow held fish
            bool f7 = (GetAsyncKeyState(VK_F7) & 0x8000) != 0;
            // F7 only acts while a fish is held and works in any scene or enabled state.
            if (f7 && !_f7WasDown && _holdingKeepnetFish)
            {
                ClearLocalHeldFish();
                ModLog.Info("[Hotkey F7] Stowed held fish back into keepnet.");
            }
            _f7WasDown = f7;

            // F9: Toggle entire Mod on/off
            bool f9 = (GetAsyncKeyState(VK_F9) & 0x8000) != 0;
            // F9 is not gated by scene or enabled state, so it can always re-enable the feature.
            if (f9 && !_f9WasDown)
            {
                _enabled = !_enabled;
                ModLog.Info($"[Hotkey F9] 3D Players Mod enabled = {_enabled}");
                if (!_enabled) ClearAllAvatars();
            }
            _f9WasDown = f9;

            // F8: Spawn / Remove Test Bot
            bool f8 = (GetAsyncKeyState(VK_F8) & 0x8000) != 0;
            // F8 toggles the bot flag first; if no live camera is found, the flag stays on with
            // the previous anchor.
            if (f8 && !_f8WasDown && _enabled)
            {
                _testBotActive = !_testBotActive;
                if (_testBotActive)
                {
                    // Spawn 3.5 meters in front of the camera
                    IntPtr cam = UnityBridge.GetMainCamera();
                    if (UnityBridge.IsAlive(cam))
                    {
                        IntPtr camTr = UnityBridge.GetTransformFromComponent(cam);
                        var camPosVec = UnityBridge.GetPosition(camTr);
                        var camRot = UnityBridge.GetRotation(camTr);
                        // Camera forward is flattened to the horizontal plane so the 3.5 m offset
                        // does not go up or down with camera pitch.
                        var fwd = camRot.Rotate(new Vector3(0, 0, 1));
                        fwd.y = 0f;
                        var unitFwd = fwd.Normalized;
                        // The anchor is lowered by the configured eye height offset from the
                        // camera height.
                        _testBotAnchor = new Vector3(
                            camPosVec.x + unitFwd.x * 3.5f,
                            camPosVec.y - _config.EyeHeightOffset,
                            camPosVec.z + unitFwd.z * 3.5f
                        );
                        _testBotStartTime = now;
                        ModLog.Info($"[Hotkey F8] Spawned local 3D Test Bot near ({_testBotAnchor.x:F1}, {_testBotAnchor.y:F1}, {_testBotAnchor.z:F1})");
                    }
                }
                else
                {
                    ModLog.Info("[Hotkey F8] Removed local 3D Test Bot");
                }
            }
            _f8WasDown = f8;

            // ------------------------------------------------------------------
            // Feature module keybinds
            // ------------------------------------------------------------------
            bool ctrlHeld = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
            // Alt and Ctrl are read once and shared by all combinations below.
            bool altHeld = (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
            // Gameplay bindings need the feature enabled and a scene that is not a menu or loading
            // screen.
            bool gameplayInputsValid = _enabled && !IsMenuOrLoadingScene(_currentScene);

            // F11: Toggle Native Integrated QoL Menu
            {
                // F11 ignores the enabled state and the scene, so the menu can always be toggled.
                bool f11 = (GetAsyncKeyState(VK_F11) & 0x8000) != 0;
                if (f11 && !_f11WasDown) FeatureOverlayUI.ToggleMenu();
                _f11WasDown = f11;
            }

            // F2: Toggle Retro Radio
            bool f2 = (GetAsyncKeyState(VK_F2) & 0x8000) != 0;
            // F2 depends only on the radio config flag, not on the scene.
            if (f2 && !_f2WasDown && _config.EnableRadio)
            {
                FeatureRadio.Toggle();
            }
            _f2WasDown = f2;

            // Alt + Left / Right Arrows: Cycle Radio stations | Alt + Up / Down: Adjust Volume
            if (altHeld && _config.EnableRadio)
            {
                bool left = (GetAsyncKeyState(VK_LEFT) & 0x8000) != 0;
                bool right = (GetAsyncKeyState(VK_RIGHT) & 0x8000) != 0;
                bool up = (GetAsyncKeyState(VK_UP) & 0x8000) != 0;
                bool down = (GetAsyncKeyState(VK_DOWN) & 0x8000) != 0;

                // Alt+Left/Right change station and Alt+Up/Down change volume by ±10, each on its
                // own press edge.
                if (left && !_altLeftWasDown) FeatureRadio.PrevStation();
                if (right && !_altRightWasDown) FeatureRadio.NextStation();
                if (up && !_altUpWasDown) FeatureRadio.AdjustVolume(10);
                if (down && !_altDownWasDown) FeatureRadio.AdjustVolume(-10);

                _altLeftWasDown = left; _altRightWasDown = right; _altUpWasDown = up; _altDownWasDown = down;
            }
            else
            {
                // Releasing Alt clears all four arrow flags, so the next Alt+arrow fires even if
                // the arrow was held the whole time.
                _altDownWasDown = false; _altUpWasDown = false; _altRightWasDown = false; _altLeftWasDown = false;
            }

            // F3: Boat / ATV Passenger
            bool f3 = (GetAsyncKeyState(VK_F3) & 0x8000) != 0;
            // F3 uses the camera, feet position and remote list cached from earlier passes.
            if (f3 && !_f3WasDown && gameplayInputsValid && _config.EnableBoatPassenger)
            {
                FeatureWorldAndQoL.ToggleBoatPassenger(_localFisherTr, _lastCamTr, _currentScene, _lastFeetPos, _lastRemoteList, _client?.PlayerId ?? "");
            }
            _f3WasDown = f3;

            // Alt + L: Boat Lock | Alt + S: Passenger Sit | Alt + K: Kick | Alt + Y/N: Accept/Reject
            bool modL = altHeld && !ctrlHeld && (GetAsyncKeyState(VK_L) & 0x8000) != 0;
            // Ctrl must be up for the Alt letter combos; when Alt is up each combo reads false,
            // which resets its flag.
            if (modL && !_altLWasDown && gameplayInputsValid) FeatureWorldAndQoL.ToggleBoatLock();
            _altLWasDown = modL;

            bool modS = altHeld && !ctrlHeld && (GetAsyncKeyState(VK_S) & 0x8000) != 0;
            if (modS && !_altSWasDown && gameplayInputsValid) FeatureWorldAndQoL.TogglePassengerSit();
            _altSWasDown = modS;

            bool modK = altHeld && !ctrlHeld && (GetAsyncKeyState(VK_K) & 0x8000) != 0;
            // Alt+K only kicks passengers while the local player is driving a vehicle.
            if (modK && !_altKWasDown && gameplayInputsValid && _localDrivingVehicle) FeatureWorldAndQoL.KickAllBoatPassengers();
            _altKWasDown = modK;

            bool modY = altHeld && !ctrlHeld && (GetAsyncKeyState(VK_Y) & 0x8000) != 0;
            if (modY && !_altYWasDown && gameplayInputsValid) FeatureWorldAndQoL.AcceptFirstPendingBoatRequest();
            _altYWasDown = modY;

            bool modN = altHeld && !ctrlHeld && (GetAsyncKeyState(VK_N) & 0x8000) != 0;
            if (modN && !_altNWasDown && gameplayInputsValid) FeatureWorldAndQoL.RejectFirstPendingBoatRequest();
            _altNWasDown = modN;

            // F4: Bait Boat AI Catch
            bool f4 = (GetAsyncKeyState(VK_F4) & 0x8000) != 0;
            // F4, Insert and Home all need the bait boat config flag as well as valid gameplay
            // input.
            if (f4 && !_f4WasDown && gameplayInputsValid && _config.EnableBaitBoat)
            {
                FeatureBaitBoatAndSonar.ToggleBaitBoat(_localFisherTr, _lastFeetPos, _lastYaw, _config, _extraApi);
            }
            _f4WasDown = f4;

            // Insert / Home: Bait Boat Backpack Logistics
            bool ins = (GetAsyncKeyState(VK_INSERT) & 0x8000) != 0;
            if (ins && !_insWasDown && gameplayInputsValid && _config.EnableBaitBoat)
            {
                // Insert loads from the backpack without filling up to capacity.
                FeatureBaitBoatAndSonar.LoadFromBackpack(_extraApi, fillUpToCap: false);
            }
            _insWasDown = ins;

            bool home = (GetAsyncKeyState(VK_HOME) & 0x8000) != 0;
            if (home && !_homeWasDown && gameplayInputsValid && _config.EnableBaitBoat)
            {
                // Home cycles the selected backpack item.
                FeatureBaitBoatAndSonar.CycleBackpackItem(_extraApi);
            }
            _homeWasDown = home;

            // F5: Castable Sonar Intel
            bool f5 = (GetAsyncKeyState(VK_F5) & 0x8000) != 0;
            if (f5 && !_f5WasDown && gameplayInputsValid && _config.EnableCastableSonar)
            {
                FeatureBaitBoatAndSonar.ToggleSonar(_config);
            }
            _f5WasDown = f5;

            // F10: Cinematic Photo Mode
            bool f10 = (GetAsyncKeyState(VK_F10) & 0x8000) != 0;
            if (f10 && !_f10WasDown && gameplayInputsValid && _config.EnablePhotoMode)
            {
                FeatureWorldAndQoL.TogglePhotoMode(_lastCamTr);
            }
            _f10WasDown = f10;

            // N / CapsLock / Mouse Button 4: Global Push-to-Talk Voice Chat
            bool pttN = (GetAsyncKeyState(VK_N) & 0x8000) != 0;               // N key
            // N, CapsLock and mouse button 4 are read every poll because push-to-talk follows the
            // level of these keys rather than press edges.
            bool pttCapsLock = (GetAsyncKeyState(VK_CAPITAL) & 0x8000) != 0;  // CapsLock
            bool pttMouse4 = (GetAsyncKeyState(VK_XBUTTON1) & 0x8000) != 0;   // Mouse Button 4

            // Ctrl + N: Mute / Unmute Voice Chat
            if (ctrlHeld)
            {
                // With Ctrl held, N toggles mute on its press edge and push-to-talk is forced off,
                // so Ctrl+N never transmits.
                if (pttN && !_ctrlNWasDown && _config.EnableVoiceChat) FeatureVoiceChat.ToggleMute();
                _ctrlNWasDown = pttN;
                FeatureVoiceChat.SetPushToTalk(false);
            }
            else
            {
                _ctrlNWasDown = false;
                // N counts for talking only without Alt, which keeps Alt+N free for rejecting
                // requests; talking also needs valid gameplay input and a closed menu.
                bool pttActive = ((!altHeld && pttN) || pttCapsLock || pttMouse4) && gameplayInputsValid && !FeatureOverlayUI.IsMenuOpen;
                FeatureVoiceChat.SetPushToTalk(pttActive);
            }

            // Ctrl + O: Toggle Open Shores
            bool ctrlO = ctrlHeld && (GetAsyncKeyState(VK_O) & 0x8000) != 0;
            if (ctrlO && !_ctrlOWasDown && gameplayInputsValid) FeatureWorldAndQoL.ToggleOpenShores();
            _ctrlOWasDown = ctrlO;

            // Ctrl + R: Custom Map Mark at current feet pos
            bool ctrlR = ctrlHeld && (GetAsyncKeyState(VK_R) & 0x8000) != 0;
            // Ctrl+R needs the extra-API client and the map overlay flag.
            if (ctrlR && !_ctrlRWasDown && gameplayInputsValid && _extraApi != null && _config.EnableMapOverlay)
            {
                // Position and scene are copied before Task.Run so the background task uses the
                // values from the moment of the press; the label is built from the coordinates
                // rounded to whole numbers.
                var posNow = _lastFeetPos;
                string scNow = _currentScene;
                _ = Task.Run(async () =>
                {
                    (bool ok, string msg) = await _extraApi.AddMarkAsync(scNow, posNow.x, posNow.z, $"Точка {posNow.x:F0}:{posNow.z:F0}", shared: true, "");
                    FeatureOverlayUI.ShowToast(msg, seconds: 4);
                });
            }
            _ctrlRWasDown = ctrlR;

            // Ctrl + B: Teleport to Base / Home Point
            bool ctrlB = ctrlHeld && (GetAsyncKeyState(VK_B) & 0x8000) != 0;
            if (ctrlB && !_ctrlBWasDown && gameplayInputsValid)
            {
                // Ctrl+B uses the same path as the UI button, including its checks.
                TriggerReturnToBaseFromUi();
            }
            _ctrlBWasDown = ctrlB;

            // E: Delete the nearest custom water mark
            bool eHeld = !ctrlHeld && !altHeld && !FeatureOverlayUI.IsMenuOpen && (GetAsyncKeyState(VK_E) & 0x8000) != 0;
            // E is ignored while Ctrl or Alt is held or the menu is open, and it only acts when a
            // nearest water mark exists.
            if (eHeld && !_eWasDown && gameplayInputsValid)
            {
                if (FeatureWorldAndQoL.NearestWaterMark != null)
                {
                    FeatureWorldAndQoL.TryRemoveNearestWaterMarkByKeyE(_extraApi, _currentScene);
                }
            }
            _eWasDown = eHeld;
        }

        /// <summary>
        /// Shared by Ctrl+B and the UI. In a menu or loading scene it shows a toast and returns;
        /// otherwise it passes driving, fish, lure-thrown and competition state to the feature,
        /// which decides.
        /// </summary>
        internal static void TriggerReturnToBaseFromUi()
        {
            if (IsMenuOrLoadingScene(_currentScene))
            {
                FeatureOverlayUI.ShowToast("«На базу» работает только на водоёме!", seconds: 4);
                return;
            }
            // Lure state is read from the animation bits of the last local update.
            bool lureThrown = (_lastLocalAnimBits & AnimBit.LureThrown) != 0;
            bool inCompetition = _extraApi?.InCompetition ?? false;
            FeatureWorldAndQoL.TryReturnToBase(
                _localFisherTr, _lastCamTr, _currentScene, _lastFeetPos,
                _localDrivingVehicle, _activeLocalFishTr != IntPtr.Zero,
                lureThrown, inCompetition, UnityBridge.GetRealtime());
        }

        /// <summary>
        /// UI entry points for bait boat, sonar, passenger and photo mode; each does nothing in a
        /// menu or loading scene, then makes the same call as its hotkey without the config-flag
        /// checks.
        /// </summary>
        internal static void TriggerBaitBoatFromUi()
        {
            if (IsMenuOrLoadingScene(_currentScene))
                return;
            FeatureBaitBoatAndSonar.ToggleBaitBoat(_localFisherTr, _lastFeetPos, _lastYaw, _config, _extraApi);
        }

        internal static void TriggerSonarFromUi()
        {
            if (IsMenuOrLoadingScene(_currentScene))
                return;
            FeatureBaitBoatAndSonar.ToggleSonar(_config);
        }

        internal static void TriggerBoatPassengerFromUi()
        {
            if (IsMenuOrLoadingScene(_currentScene))
                return;
            FeatureWorldAndQoL.ToggleBoatPassenger(_localFisherTr, _lastCamTr, _currentScene, _lastFeetPos, _lastRemoteList, _client?.PlayerId ?? "");
        }

        internal static void TriggerPhotoModeFromUi()
        {
            if (IsMenuOrLoadingScene(_currentScene))
                return;
            FeatureWorldAndQoL.TogglePhotoMode(_lastCamTr);
        }

        /// <summary>
        /// Null, empty or whitespace names count as menu scenes, so gameplay stays paused until a
        /// real scene name is known.
        /// </summary>
        private static bool IsMenuOrLoadingScene(string scene)
        {
            if (string.IsNullOrWhiteSpace(scene)) return true;
            string l = scene.ToLowerInvariant();
            // Case-insensitive substring match: a name containing any of these words anywhere
            // counts as a menu or loading scene, for example "MainMenu" through "menu".
            return l.Contains("menu") || l.Contains("login") || l.Contains("auth") || l.Contains("boot") || l.Contains("loading") || l.Contains("splash") || l.Contains("init") || l.Contains("start_scene") || l.Contains("root_scene") || l.Contains("transition");
        }

        /// <summary>
        /// Records a catch in the keepnet and reports clan points. Empty keys and scales of 0.05 or
        /// below are ignored.
        /// </summary>
        private static void RecordKeepnetCatch(string fishKey, float fishScale)
        {
            if (string.IsNullOrEmpty(fishKey) || fishScale <= 0.05f) return;
            var sig = $"{fishKey}@{fishScale:F2}";
            if (string.Equals(sig, _lastRecordedCatchSig, StringComparison.Ordinal)) return;
            _lastRecordedCatchSig = sig;

            // Prepend the newly caught fish to the keepnet list
            _keepnetFish.Insert(0, (fishKey, Math.Clamp(fishScale, 0.3f, 2.5f)));
            // Newest entries go to the front and the list is capped at 50 by dropping the last,
            // oldest one.
            if (_keepnetFish.Count > 50) _keepnetFish.RemoveAt(_keepnetFish.Count - 1);

            // Points use scale clamped to [0.3, 3.0] times 1800 and then truncated: 1.2 gives
            // 2160, 4.0 gives 5400, 0.1 gives 540.
            int pts = (int)(Math.Clamp(fishScale, 0.3f, 3.0f) * 1800f);
            _extraApi?.RecordClanCatchAsync(pts);
        }

        /// <summary>
        /// Adds three fixed samples only when the keepnet is empty, so F6 always has something to
        /// hold.
        /// </summary>
        private static void EnsureDefaultKeepnetSamples()
        {
            if (_keepnetFish.Count > 0) return;
            _keepnetFish.Add(("g_tench_m", 1.15f));
            _keepnetFish.Add(("c_carp_b", 1.35f));
            _keepnetFish.Add(("perch_b", 1.05f));
        }

        /// <summary>
        /// Keeps one instantiated fish in front of the camera. A new prefab is instantiated when
        /// the instance is gone or the key changes, ignoring case. The instance is then placed
        /// ahead and below the camera with a small bob and sway, offset by its mesh centre.
        /// </summary>
        private static void UpdateLocalHeldFish(Vector3 camPos, Quaternion camRot, float moveSpeed, float now, string fishKey, float fishScale)
        {
            if (!UnityBridge.IsAlive(_localHeldFishGo) || !string.Equals(fishKey, _loadedLocalHeldFishKey, StringComparison.OrdinalIgnoreCase))
            {
                if (UnityBridge.IsAlive(_localHeldFishGo))
                {
                    UnityBridge.Destroy(_localHeldFishGo);
                    _localHeldFishGo = IntPtr.Zero;
                    _localHeldFishTr = IntPtr.Zero;
                }
                // The key is stored before loading; if the prefab or instance is not live, the
                // transform stays zero, the method returns below, and the next call tries again.
                _loadedLocalHeldFishKey = fishKey;

                var prefab = UnityBridge.LoadRealFishPrefab(fishKey);
                if (UnityBridge.IsAlive(prefab))
                {
                    IntPtr inst = UnityBridge.Instantiate(prefab);
                    if (UnityBridge.IsAlive(inst))
                    {
                        // The clone is stripped, its renderers made visible and its animator
                        // enabled with root motion off, so the animator does not move the
                        // transform this method sets.
                        UnityBridge.StripCloneComponents(inst);
                        UnityBridge.EnsureRenderersVisible(inst);

                        IntPtr anim = UnityBridge.GetAnimatorInChildren(inst);
                        if (UnityBridge.IsAlive(anim))
                        {
                            UnityBridge.SetBehaviourEnabled(anim, true);
                            UnityBridge.AnimatorSetApplyRootMotion(anim, false);
                            UnityBridge.AnimatorSetUpdateMode(anim, 0);
                        }

                        UnityBridge.SetActive(inst, true);
                        // The local centre is kept so the fish can be positioned by its mesh
                        // centre rather than its pivot.
                        UnityBridge.ComputeFishLocalCenterAndLength(inst, out var center, out _, out _);
                        _localHeldFishCenter = center;
                        _localHeldFishGo = inst;
                        _localHeldFishTr = UnityBridge.GetTransformFromGameObject(inst);
                    }
                }
            }

            if (!UnityBridge.IsAlive(_localHeldFishTr)) return;

            var fwd = camRot.Rotate(new Vector3(0, 0, 1));
            var up = camRot.Rotate(new Vector3(0, 1, 0));

            // Breathing bob simulation inside keepnet bag
            float bobAmp = moveSpeed > 0.25f ? (MathF.Sin(now * 9.5f) * 0.018f) : (MathF.Sin(now * 2.2f) * 0.005f);

            // Scale is clamped to [0.35, 1.85]; the forward distance grows with it, for example
            // scale 1.0 gives 0.58 + 0.14 = 0.72 m ahead.
            float scale = Math.Clamp(fishScale, 0.35f, 1.85f);
            float hipY = 0.58f + (scale * 0.14f);
            hipY = Math.Clamp(hipY, 0.62f, 0.92f);

            // The fish sits 0.21 m below the camera line, raised or lowered by the bob: ±0.018 at
            // a quick rate above 0.25 movement speed, ±0.005 at a slow rate otherwise.
            var pos = camPos + fwd * hipY - up * (0.21f - bobAmp);

            // Dangle sway / twist flucts
            float swingYaw = MathF.Sin(now * 5.5f) * 6.0f;
            float swingLean = MathF.Sin(now * 4.2f) * 5.0f;
            // Camera rotation is followed by a fixed tilt and an 84° turn, with ±6° yaw swing and
            // ±5° lean, so the fish hangs sideways across the view.
            var rot = camRot * Quaternion.Euler(6f, 84f + swingYaw, swingLean);

            // Subtracting the rotated, scaled centre puts the mesh centre, not its pivot, at the
            // target point.
            UnityBridge.SetPosition(_localHeldFishTr, pos - rot.Rotate(_localHeldFishCenter * scale));
            UnityBridge.SetRotation(_localHeldFishTr, rot);
            UnityBridge.SetLocalScale(_localHeldFishTr, new Vector3(scale, scale, scale));
        }

        /// <summary>
        /// Stops holding and forgets the loaded key, so the next hold always instantiates a fresh
        /// fish; the instance is destroyed only if it is still live.
        /// </summary>
        private static void ClearLocalHeldFish()
        {
            _holdingKeepnetFish = false;
            _loadedLocalHeldFishKey = "";

            if (UnityBridge.IsAlive(_localHeldFishGo))
            {
                UnityBridge.Destroy(_localHeldFishGo);
                _localHeldFishGo = IntPtr.Zero;
                _localHeldFishTr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Along with destroying every avatar, clears the held fish, restores suppressed pier boats
        /// and hides dock boats; used by scene changes and by disabling.
        /// </summary>
        private static void ClearAllAvatars()
        {
            ClearLocalHeldFish();
            UnityBridge.RestoreAllSuppressedPierBoats();
            RemotePlayerAvatar.UpdateDockBoatVisibility(false, Vector3.Zero);
            foreach (var kv in _avatars) kv.Value.Destroy();
            _avatars.Clear();
        }
    }
}
