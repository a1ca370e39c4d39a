using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod
{
    /// <summary>
    /// Every member is static, so each feature has exactly one shared state per process; the Update
    /// methods take the frame delta and the current time as arguments instead of reading a clock,
    /// so all timers here compare against the caller's time values.
    /// </summary>
    internal static class FeatureWorldAndQoL
    {
        /// <summary>
        /// Win32 key query: the high bit (0x8000) of the result is set while the key is held down
        /// at the moment of the call, and it reports the global keyboard state regardless of which
        /// window has focus, which is why deck walking separately checks focus and open menus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Cameras switched off by photo mode, remembered so that leaving photo mode re-enables
        /// exactly these and no others.
        /// </summary>
        private static readonly List<nint> _hiddenUiCameras = new();
        /// <summary>
        /// Photo mode keeps its own camera position and yaw/pitch in degrees, accumulated across
        /// frames, and re-applies them to the camera every update instead of reading the camera's
        /// current pose.
        /// </summary>
        private static bool _photoMode;
        private static Vector3 _photoCamPos;
        private static float _photoYaw;
        private static float _photoPitch;

        /// <summary>
        /// Windows virtual-key codes polled with GetAsyncKeyState for photo flight and deck
        /// walking.
        /// </summary>
        private const int VK_W = 0x57, VK_A = 0x41, VK_S = 0x53, VK_D = 0x44;
        private const int VK_Q = 0x51, VK_E = 0x45, VK_SHIFT = 0x10;
        private const int VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;

        /// <summary>
        /// Primitive type ids passed to UnityBridge.CreatePrimitive for the buoy fallback, the
        /// ghost boat and the invisible deck.
        /// </summary>
        private const int PrimitiveSphere = 0, PrimitiveCylinder = 2, PrimitiveCube = 3;

        /// <summary>
        /// _openShoresEnabled is the user's wish (from config or the toggle); _openShoresApplied
        /// marks that the current scene has already been scanned, so the per-frame ensure call does
        /// the collider scan only once per scene.
        /// </summary>
        private static bool _openShoresEnabled = true;
        private static bool _openShoresApplied;
        /// <summary>
        /// Only colliders disabled by this class are listed here, so turning the feature off
        /// re-enables them and leaves every other collider as it was.
        /// </summary>
        private static readonly List<nint> _disabledBarrierColliders = new();

        public static bool IsPhotoMode => _photoMode;
        public static bool IsOpenShoresActive => _openShoresApplied;

        /// <summary>
        /// A non-empty driver id is the primary "riding as passenger" flag; name and ATV flag
        /// describe the same ride and are cleared together with it everywhere the ride ends.
        /// </summary>
        private static string _ridingDriverId = "";
        private static string _ridingDriverName = "";
        private static bool _ridingIsAtv;
        private static bool _passengerSeated;
        /// <summary>
        /// Feet position at the moment of boarding, used by DisembarkSafely as the landing spot
        /// when the passenger leaves a boat over water with no dry terrain below.
        /// </summary>
        private static Vector3 _boardSafeShorePos;
        private static bool _hasSafeShorePos;
        /// <summary>
        /// Camera height above the fisher transform, re-measured on boarding only when the
        /// measurement falls between 1.2 and 2.05; it is written to the boarding log line.
        /// </summary>
        private static float _boardEyeHeight = 1.66f;
        /// <summary>
        /// Key that selects the deck profile (stand/seat offsets, deck height, walk bounds) from
        /// UnityBridge.GetBoatDeckProfile; it is updated from live vehicle data while riding.
        /// </summary>
        private static string _lastRideBoatKey = "";

        /// <summary>
        /// Handles of an invisible cube placed just under the passenger's feet while riding; zero
        /// means none exists and EnsurePassengerDeck will create one.
        /// </summary>
        private static nint _passengerDeckGo = 0, _passengerDeckTr = 0;
        /// <summary>
        /// Cached controller root and its character-controller collider, found once and re-resolved
        /// when either handle is no longer alive.
        /// </summary>
        private static nint _cachedLocalCharController = 0, _cachedLocalControllerTr = 0;
        /// <summary>
        /// True while the character-controller collider is off because of this class, so
        /// ReleasePassengerMovementLocks only re-enables a collider it disabled itself.
        /// </summary>
        private static bool _ccDisabledByMod;
        private static bool _walkBlockedByPassenger;
        /// <summary>
        /// Passenger feet offset in the vehicle's local frame (x to the right, z forward); y is
        /// always written as zero and heights come from the deck profile instead.
        /// </summary>
        private static Vector3 _passengerLocalOffset;
        /// <summary>
        /// Exponentially smoothed vehicle pose used when no live remote vehicle pose is available;
        /// _fallbackSmoothInit false makes the next sample snap instead of blend.
        /// </summary>
        private static Vector3 _fallbackSmoothVehPos;
        private static float _fallbackSmoothVehYaw;
        private static bool _fallbackSmoothInit;
        private static float _lastRideBoatLength;
        /// <summary>
        /// Time the driver was first seen not driving; -1 means the driver is currently driving,
        /// and UpdateBoatPassenger measures its 2-second hold from this value.
        /// </summary>
        private static float _driverLostBoatSince = -1f;

        private static bool _ghostBoatRescueActive;
        private static float _ghostBoatEndGraceAt = -1f;
        private static Vector3 _lastRidePos;
        private static float _lastRideYaw;
        /// <summary>
        /// Deck height stored alongside the last pose so the 2-second hold can keep the passenger
        /// at the same height while the driver is missing.
        /// </summary>
        private static float _lastRideDeckY;
        private static nint _ghostBoatGo = 0, _ghostBoatTr = 0;

        /// <summary>
        /// Also true during ghost rescue, so every per-frame passenger path keeps running after the
        /// driver has stopped driving.
        /// </summary>
        public static bool IsRidingAsPassenger => !string.IsNullOrEmpty(_ridingDriverId) || _ghostBoatRescueActive;
        public static bool IsRidingAtv => _ridingIsAtv;
        public static bool IsPassengerSeated => _passengerSeated;

        /// <summary>
        /// Driver-side boarding control: the lock flag and allowed ids are published in the local
        /// packet, and requests from remote packets are collected into the pending list each sync.
        /// </summary>
        private static bool _boatLocked;
        private static readonly HashSet<string> _allowedPassengerIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Player id to the time until which boarding requests from that player are ignored after a
        /// rejection.
        /// </summary>
        private static readonly Dictionary<string, float> _rejectedUntil = new(StringComparer.Ordinal);
        private static readonly List<(string Id, string Name)> _pendingBoatRequests = new();
        /// <summary>
        /// Ids already announced with a toast, so one continuous request produces a single toast
        /// rather than one per sync.
        /// </summary>
        private static readonly HashSet<string> _notifiedRequestIds = new(StringComparer.Ordinal);

        /// <summary>
        /// Kick broadcast: a player id, or "*" for everyone, published in BoatKickId until
        /// _activeKickUntil; -1 means no kick is running.
        /// </summary>
        private static string _activeKickId = "";
        private static float _activeKickUntil = -1f;

        /// <summary>
        /// Passenger-side outgoing boarding request to a locked driver, published in BoatRequestTo
        /// until _pendingRequestUntil.
        /// </summary>
        private static string _pendingRequestToDriverId = "";
        private static string _pendingRequestToDriverName = "";
        private static bool _pendingRequestIsAtv;
        private static float _pendingRequestUntil = -1f;

        /// <summary>
        /// Id of the driver whose invite was last toasted; cleared when no invite is in range so a
        /// later invite toasts again.
        /// </summary>
        private static string _lastNotifiedInviteDriverId = "";
        private static string _incomingInviteDriverName = "";
        private static bool _incomingInviteIsAtv;

        public static bool IsBoatLocked => _boatLocked;
        public static bool IsGhostBoatRescueActive => _ghostBoatRescueActive;
        public static string RidingDriverId => _ridingDriverId;
        public static string RidingDriverName => _ridingDriverName;
        public static string IncomingInviteDriverName => _incomingInviteDriverName;
        public static bool IncomingInviteIsAtv => _incomingInviteIsAtv;

        /// <summary>
        /// Returns a copy, because the live list is cleared and rebuilt on every
        /// UpdateDriverAndInviteSync call.
        /// </summary>
        public static List<(string Id, string Name)> GetPendingBoatRequestsSnapshot() => new(_pendingBoatRequests);

        /// <summary>
        /// Time passed to the last UpdateDriverAndInviteSync call; reject and kick handlers, which
        /// receive no time argument, compute their expiry from it.
        /// </summary>
        private static float _lastFrameNow;
        /// <summary>
        /// Reused lists for the pier-boat suppression pass, so the per-frame scan allocates no new
        /// lists.
        /// </summary>
        private static readonly List<nint> _tempPierBoatsToRestore = new List<nint>(4);
        private static readonly List<nint> _tempNearPierBoats = new List<nint>(4);
        /// <summary>
        /// Starts far in the past so the first suppression pass scans immediately; BoardDriverNow
        /// resets it for the same reason.
        /// </summary>
        private static float _lastPierSuppressScanAt = -100f;
        private static string _baseSpawnScene = "";

        /// <summary>
        /// Smart boat rent remembers where the player was while fighting a fish in a boat, to put
        /// them back if they end up far away with the fish still on.
        /// </summary>
        private static Vector3 _lastFightBoatPos;
        private static bool _wasFightingInBoat;
        private static float _lastSmartRentNotice;

        /// <summary>
        /// The buoy model is loaded at most once per process; a null mesh after the attempt makes
        /// the buoys fall back to primitives.
        /// </summary>
        private static ObjMeshData _buoyMesh;
        private static string _buoyTexPath;
        private static bool _buoyLoadAttempted;
        private static string _baseDir = "";

        /// <summary>
        /// Engine objects and cached text for one buoy: Root owns everything, so destroying it
        /// removes the model and the label together.
        /// </summary>
        private sealed class WaterBuoyVisual
        {
            public nint Root;
            public nint RootTr;
            public nint LabelTm;
            public nint LabelTr;
            public Vector3 BasePos;
            /// <summary>
            /// Label is compared with the mark's current label to detect a rename, which rebuilds
            /// the whole visual.
            /// </summary>
            public string Label = "";
            public string LastDisplayedText = "";
            /// <summary>
            /// Starts 10 seconds in the past so the distance text is written on the first update.
            /// </summary>
            public float LastTextUpdateAt = -10f;
        }
        /// <summary>
        /// Buoys keyed by mark id; entries whose mark is no longer on water are destroyed in the
        /// sweep at the end of UpdateMapMarkBeacons.
        /// </summary>
        private static readonly Dictionary<string, WaterBuoyVisual> _markBeacons = new(StringComparer.Ordinal);
        private static bool _showWorldBeacons = true;
        /// <summary>
        /// Closest on-water mark within 6.5 m horizontally of the player, recomputed on every
        /// beacon update and read by TryRemoveNearestWaterMarkByKeyE.
        /// </summary>
        private static ExtraMapMark _nearestWaterMark;
        private static float _nearestWaterMarkDist = float.MaxValue;
        public static bool ShowWorldBeacons => _showWorldBeacons;
        public static ExtraMapMark NearestWaterMark => _nearestWaterMark;
        public static float NearestWaterMarkDist => _nearestWaterMarkDist;

        /// <summary>
        /// Starts at -100 so the 10-second return cooldown never blocks the first use.
        /// </summary>
        private static float _lastReturnBaseAt = -100f;
        public static bool HasBaseSpawn => _hasBaseSpawn;

        /// <summary>
        /// An empty baseDir keeps any directory set earlier, so a later call without one does not
        /// stop the buoy model from being found.
        /// </summary>
        public static void Initialize(ModConfig cfg, string baseDir = "")
        {
            _openShoresEnabled = cfg.EnableOpenShores;
            if (!string.IsNullOrEmpty(baseDir)) _baseDir = baseDir;
        }

        /// <summary>
        /// The attempted flag is set before anything can fail, so a missing directory, missing file
        /// or parse error is tried once and never retried each frame.
        /// </summary>
        private static void EnsureBuoyMeshLoaded()
        {
            if (_buoyLoadAttempted) return;
            _buoyLoadAttempted = true;
            try
            {
                // With no base directory the mesh stays null and buoys are built from primitives.
                if (string.IsNullOrEmpty(_baseDir)) return;
                string modelPath = Path.Combine(_baseDir, "models", "mark_buoy.obj");
                string texPath = Path.Combine(_baseDir, "models", "mark_buoy.png");
                if (File.Exists(modelPath))
                {
                    _buoyMesh = ObjMeshLoader.Load(modelPath);
                    // The texture path is kept only when the model exists too; without the model
                    // the texture is never used.
                    if (File.Exists(texPath)) _buoyTexPath = texPath;
                    if (_buoyMesh != null)
                        ModLog.Info($"[Journal] Loaded REAL 3D RF4 buoy model '{modelPath}': {_buoyMesh.Vertices.Length} verts, {_buoyMesh.Triangles.Length / 3} tris, tex={_buoyTexPath != null}");
                }
            }
            catch (Exception ex) { ModLog.Error("[Journal] Failed loading mark_buoy.obj", ex); }
        }

        /// <summary>
        /// Clears per-scene state. The lock flag, the open-shores wish and the beacon toggle are
        /// not touched, so those choices carry over to the next scene.
        /// </summary>
        public static void OnSceneReset()
        {
            // Photo mode is switched off with a zero camera handle; the off path only restores UI
            // cameras and never reads the camera.
            if (_photoMode) TogglePhotoMode(0);
            // The list is dropped without re-enabling its colliders; clearing the applied flag
            // makes EnsureOpenShoresApplied scan the new scene.
            _disabledBarrierColliders.Clear();
            _openShoresApplied = false;
            _ridingDriverId = "";
            _ridingDriverName = "";
            _ridingIsAtv = false;
            _passengerSeated = false;
            _hasSafeShorePos = false;
            _cachedLocalCharController = 0;
            _cachedLocalControllerTr = 0;
            _ccDisabledByMod = false;
            _walkBlockedByPassenger = false;
            _passengerLocalOffset = Vector3.Zero;
            _fallbackSmoothInit = false;
            _lastRideBoatKey = "";
            _lastRideBoatLength = 0f;
            _driverLostBoatSince = -1f;

            _ghostBoatRescueActive = false;
            _ghostBoatEndGraceAt = -1f;
            // Helper objects are destroyed after the flags are cleared, and their handles are
            // zeroed so Ensure calls recreate them when needed.
            DestroyPassengerDeck();
            DestroyGhostBoat();

            _allowedPassengerIds.Clear();
            _rejectedUntil.Clear();
            _pendingBoatRequests.Clear();
            _notifiedRequestIds.Clear();
            _activeKickId = "";
            _activeKickUntil = -1f;
            _pendingRequestToDriverId = "";
            _pendingRequestToDriverName = "";
            _pendingRequestUntil = -1f;
            _lastNotifiedInviteDriverId = "";
            _incomingInviteDriverName = "";
            _wasFightingInBoat = false;
            _hasBaseSpawn = false;
            _baseSpawnScene = "";

            // The stability counter restarts so the new scene needs its own run of still frames
            // before a base is recorded.
            _baseSpawnStableFrames = 0;

            _nearestWaterMark = null;
            _nearestWaterMarkDist = float.MaxValue;
            ClearAllMarkBeacons();
        }

        private static Vector3 _baseSpawnPos;
        private static Vector3 _baseSpawnCandidate;
        private static int _baseSpawnStableFrames;
        private static bool _hasBaseSpawn;

        /// <summary>
        /// Captures the first position where the player stands still on foot: the feet must stay
        /// within 0.25 m of a candidate for 12 calls. For example, samples at x = 10.0, 10.1, 10.2…
        /// stay within range, so the count climbs to 12 and records the base; a jump to 10.3 from a
        /// 10.0 candidate restarts the count at 1. Distances are measured from the candidate, not
        /// the previous sample, so slow drift also restarts it.
        /// </summary>
        public static void RecordBaseSpawnIfNeeded(string scene, Vector3 feetPos, bool inBoat, bool isPassenger)
        {
            if (string.IsNullOrEmpty(scene)) return;
            if (inBoat || isPassenger) return;
            // Once a base exists for this scene it is never replaced until OnSceneReset clears it.
            if (_hasBaseSpawn && string.Equals(_baseSpawnScene, scene, StringComparison.Ordinal)) return;

            // Non-finite coordinates are skipped without touching the counter.
            if (!float.IsFinite(feetPos.x) || !float.IsFinite(feetPos.y) || !float.IsFinite(feetPos.z)) return;
            // Positions with both x and z within 0.05 of the origin are ignored, so a player still
            // at the world origin is never taken as a base.
            if (MathF.Abs(feetPos.x) < 0.05f && MathF.Abs(feetPos.z) < 0.05f) return;

            if (_baseSpawnStableFrames == 0 || Vector3.Distance(_baseSpawnCandidate, feetPos) > 0.25f)
            {
                _baseSpawnCandidate = feetPos;
                _baseSpawnStableFrames = 1;
                return;
            }

            _baseSpawnStableFrames++;
            // The 12th consecutive stable call is the first one that reaches this point with a
            // count of 12.
            if (_baseSpawnStableFrames < 12) return;

            _baseSpawnPos = feetPos;
            _baseSpawnScene = scene;
            _hasBaseSpawn = true;
            ModLog.Info($"[BaseReturn] Captured stable base spawn for '{scene}' at ({feetPos.x:F1}, {feetPos.y:F1}, {feetPos.z:F1})");
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one shows its toast and returns, so
        /// the player sees only one reason at a time; the cooldown is checked last and only starts
        /// after a successful teleport.
        /// </summary>
        public static void TryReturnToBase(nint localFisherTr, nint camTr, string scene, Vector3 curPos,
            bool localDrivingVehicle, bool hasHookedFish, bool lureThrown, bool inCompetition, float now)
        {
            // The base must belong to the scene passed in, so a base from an earlier scene is
            // never used after a scene change that skipped OnSceneReset.
            if (!UnityBridge.IsAlive(localFisherTr) || !_hasBaseSpawn || !string.Equals(_baseSpawnScene, scene, StringComparison.Ordinal))
            {
                ModLog.Info($"[BaseReturn] Blocked: alive={UnityBridge.IsAlive(localFisherTr)}, hasBase={_hasBaseSpawn}, scene='{scene}' vs '{_baseSpawnScene}'");
                FeatureOverlayUI.ShowToast("«На базу» работает только после загрузки на водоёме!", 4);
                return;
            }
            if (localDrivingVehicle)
            {
                ModLog.Info("[BaseReturn] Blocked: player is driving boat/ATV.");
                FeatureOverlayUI.ShowToast("Сначала выйдите из лодки / квадроцикла!", 4);
                return;
            }
            if (hasHookedFish)
            {
                ModLog.Info("[BaseReturn] Blocked: hooked fish active.");
                FeatureOverlayUI.ShowToast("Сначала вытащите рыбу!", 4);
                return;
            }
            if (lureThrown)
            {
                ModLog.Info("[BaseReturn] Blocked: lureThrown=true.");
                FeatureOverlayUI.ShowToast("Сначала смотайте снасть!", 4);
                return;
            }
            if (inCompetition)
            {
                ModLog.Info("[BaseReturn] Blocked: inCompetition=true.");
                FeatureOverlayUI.ShowToast("Во время состязания «На базу» нельзя!", 4);
                return;
            }

            // 10-second cooldown with 0.2 s tolerance: last return at 100, now 105 gives 5 and a
            // toast showing 5 seconds; now 109.85 gives 0.15, which passes.
            float cooldown = 10f - (now - _lastReturnBaseAt);
            if (cooldown > 0.2f)
            {
                FeatureOverlayUI.ShowToast($"«На базу» — подождите ещё {MathF.Ceiling(cooldown):F0} сек.", 4);
                return;
            }

            // Ending any ride first stops UpdateBoatPassenger from pulling the player back onto
            // the deck after the teleport.
            if (IsRidingAsPassenger)
            {
                _ridingDriverId = "";
                _ridingDriverName = "";
                _ridingIsAtv = false;
                _passengerSeated = false;
                _ghostBoatRescueActive = false;
                _ghostBoatEndGraceAt = -1f;
                DestroyPassengerDeck();
                DestroyGhostBoat();
                UnityBridge.RestoreAllSuppressedPierBoats();
            }

            Vector3 target = _baseSpawnPos;
            // Sampling from 3 m above finds terrain over the saved feet; the target is raised only
            // when the ground is higher by less than 2.5 m. Base y 10 with ground at 11 gives
            // 11.14; ground at 13 (3 m higher) is treated as a roof or cliff and gives 10.14.
            if (UnityBridge.TrySampleTerrainHeight(target + new Vector3(0f, 3f, 0f), out float dryY) && dryY > target.y && dryY - target.y < 2.5f)
            {
                target.y = dryY + 0.14f;
            }
            else
            {
                target.y += 0.14f;
            }

            // False re-enables the character controller right after the move, unlike passenger
            // placement.
            TeleportLocalPlayer(localFisherTr, camTr, target, false);
            _lastReturnBaseAt = now;
            FeatureOverlayUI.ShowToast("Вы вернулись на базу водоёма!", 4);
            ModLog.Info($"[BaseReturn] Teleported controller root from ({curPos.x:F1},{curPos.y:F1},{curPos.z:F1}) -> base ({target.x:F1},{target.y:F1},{target.z:F1})");
        }

        /// <summary>
        /// Entering photo mode captures the camera's current pose so flight starts where the view
        /// already is; if the camera handle is dead, the pose from the previous session is reused.
        /// </summary>
        public static void TogglePhotoMode(nint camTr)
        {
            _photoMode = !_photoMode;
            if (_photoMode)
            {
                if (UnityBridge.IsAlive(camTr))
                {
                    _photoCamPos = UnityBridge.GetPosition(camTr);
                    var q = UnityBridge.GetRotation(camTr);
                    _photoYaw = Quaternion.YawFromQuaternion(q);
                    _photoPitch = Quaternion.PitchFromQuaternion(q);
                }
                HideUiCameras(true);
                FeatureOverlayUI.ShowToast("Фото-режим ВКЛ (WASD/QE + стрелки, F10 = выход)", 4);
                ModLog.Info("[PhotoMode] Enabled");
            }
            else
            {
                HideUiCameras(false);
                FeatureOverlayUI.ShowToast("Фото-режим ВЫКЛ", 4);
                ModLog.Info("[PhotoMode] Disabled");
            }
        }

        /// <summary>
        /// Arrows turn at 75 degrees per second; pitch turns at 70% of that (52.5 degrees per
        /// second) and is clamped to ±80 so the view never flips over. The forward vector includes
        /// pitch, so W flies where the camera looks, while Q/E move straight down/up in world
        /// space.
        /// </summary>
        public static void UpdatePhotoMode(nint camTr, float dt)
        {
            if (!_photoMode || !UnityBridge.IsAlive(camTr)) return;
            try
            {
                const float turnSpeed = 75f;
                float turn = turnSpeed * dt;
                if ((GetAsyncKeyState(VK_LEFT) & 0x8000) != 0) _photoYaw -= turn;
                if ((GetAsyncKeyState(VK_RIGHT) & 0x8000) != 0) _photoYaw += turn;
                if ((GetAsyncKeyState(VK_UP) & 0x8000) != 0) _photoPitch = Math.Clamp(_photoPitch - turn * 0.7f, -80f, 80f);
                if ((GetAsyncKeyState(VK_DOWN) & 0x8000) != 0) _photoPitch = Math.Clamp(_photoPitch + turn * 0.7f, -80f, 80f);

                var rot = Quaternion.Euler(_photoPitch, _photoYaw, 0f);
                var forward = rot.Rotate(new Vector3(0f, 0f, 1f));
                var right = rot.Rotate(new Vector3(1f, 0f, 0f));

                // 6 m/s normally, 18 m/s with Shift: at dt 0.016 a Shift+W frame moves 0.288 m.
                float speed = ((GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0 ? 18f : 6f) * dt;
                if ((GetAsyncKeyState(VK_W) & 0x8000) != 0) _photoCamPos += forward * speed;
                if ((GetAsyncKeyState(VK_S) & 0x8000) != 0) _photoCamPos -= forward * speed;
                if ((GetAsyncKeyState(VK_D) & 0x8000) != 0) _photoCamPos += right * speed;
                if ((GetAsyncKeyState(VK_A) & 0x8000) != 0) _photoCamPos -= right * speed;
                if ((GetAsyncKeyState(VK_E) & 0x8000) != 0) _photoCamPos += Vector3.Up * speed;
                if ((GetAsyncKeyState(VK_Q) & 0x8000) != 0) _photoCamPos -= Vector3.Up * speed;

                // The stored pose is written every call, so the camera is held at the photo pose
                // even if other code moves it between calls.
                UnityBridge.SetPosition(camTr, _photoCamPos);
                UnityBridge.SetRotation(camTr, rot);
            }
            catch { }
        }

        /// <summary>
        /// Hiding disables every live non-main camera whose object name contains one of the UI-like
        /// substrings, compared in lower case, and records it; showing re-enables only the recorded
        /// cameras that are still alive, then forgets them all.
        /// </summary>
        private static void HideUiCameras(bool hide)
        {
            try
            {
                if (hide)
                {
                    // The record is replaced on each hide, so a restore affects only cameras from
                    // the most recent hide.
                    _hiddenUiCameras.Clear();
                    nint mainCam = UnityBridge.GetMainCamera();
                    nint[] cams = UnityBridge.FindAllCameras();
                    foreach (var cam in cams)
                    {
                        if (UnityBridge.IsAlive(cam) && cam != mainCam)
                        {
                            nint go = UnityBridge.GetGameObjectFromComponent(cam);
                            string name = UnityBridge.GetObjectName(go).ToLowerInvariant();
                            if (name.Contains("ui") || name.Contains("hud") || name.Contains("ngui") || name.Contains("gui") || name.Contains("canvas"))
                            {
                                UnityBridge.SetBehaviourEnabled(cam, false);
                                _hiddenUiCameras.Add(cam);
                            }
                        }
                    }
                }
                else
                {
                    foreach (var cam in _hiddenUiCameras)
                    {
                        if (UnityBridge.IsAlive(cam)) UnityBridge.SetBehaviourEnabled(cam, true);
                    }
                    _hiddenUiCameras.Clear();
                }
            }
            catch { }
        }

        /// <summary>
        /// Turning on re-scans and reports the count; turning off restores only the colliders this
        /// class disabled and marks the scene unapplied so a later enable scans again.
        /// </summary>
        public static void ToggleOpenShores()
        {
            _openShoresEnabled = !_openShoresEnabled;
            if (_openShoresEnabled)
            {
                ApplyOpenShoresNow(true);
            }
            else
            {
                foreach (var col in _disabledBarrierColliders)
                {
                    if (UnityBridge.IsAlive(col)) UnityBridge.SetColliderEnabled(col, true);
                }
                _disabledBarrierColliders.Clear();
                _openShoresApplied = false;
                FeatureOverlayUI.ShowToast("Открытые берега: ВЫКЛ (барьеры возвращены)", 4);
            }
        }

        /// <summary>
        /// Cheap per-frame guard: returns at once when the feature is off or the current scene has
        /// already been scanned.
        /// </summary>
        public static void EnsureOpenShoresApplied()
        {
            if (!_openShoresEnabled || _openShoresApplied) return;
            ApplyOpenShoresNow(false);
        }

        /// <summary>
        /// The applied flag is set before scanning, so a scan that throws is not retried every
        /// frame. A collider is disabled only when its object, parent or grandparent name matches a
        /// barrier pattern, no fish-fence name appears in that chain, and its object has no
        /// renderers, so visible fences and walls keep their collision.
        /// </summary>
        private static void ApplyOpenShoresNow(bool forceToast)
        {
            try
            {
                _openShoresApplied = true;
                _disabledBarrierColliders.Clear();
                nint[] cols = UnityBridge.FindAllColliders();
                int count = 0;
                foreach (var col in cols)
                {
                    if (!UnityBridge.IsAlive(col)) continue;
                    nint go = UnityBridge.GetGameObjectFromComponent(col);
                    if (!UnityBridge.IsAlive(go)) continue;
                    nint tr = UnityBridge.GetTransformFromGameObject(go);
                    string name = UnityBridge.GetObjectName(go).ToLowerInvariant();
                    string parentName = "";
                    string grandParentName = "";
                    if (UnityBridge.IsAlive(tr))
                    {
                        nint p = UnityBridge.GetTransformParent(tr);
                        if (UnityBridge.IsAlive(p))
                        {
                            parentName = UnityBridge.GetObjectName(p).ToLowerInvariant();
                            nint gp = UnityBridge.GetTransformParent(p);
                            if (UnityBridge.IsAlive(gp)) grandParentName = UnityBridge.GetObjectName(gp).ToLowerInvariant();
                        }
                    }
                    // Fish fences are excluded before the barrier test, even when another name in
                    // the chain would match a barrier pattern.
                    if (name.Contains("fishfence") || parentName.Contains("fishfence") || grandParentName.Contains("fishfence"))
                        continue;
                    bool isBarrier =
                        parentName.StartsWith("colliderfence", StringComparison.Ordinal) ||
                        grandParentName.StartsWith("colliderfence", StringComparison.Ordinal) ||
                        name.StartsWith("colliderfence", StringComparison.Ordinal) ||
                        parentName.Contains("cube_colliders") ||
                        parentName.Contains("swamp_colliders") ||
                        name.Contains("barrier") ||
                        name.Contains("invisible") || name.Contains("invis_wall") ||
                        name.Contains("shore_block") || name.Contains("border_wall") ||
                        name.Contains("level_border") || name.Contains("map_border") ||
                        name.Contains("outofbounds") || name.Contains("water_wall") || name.Contains("blocker_shore");
                    if (!isBarrier) continue;
                    nint[] renderers = UnityBridge.GetComponentsInChildren(go, UnityBridge.RendererTypeObj, false);
                    // A renderer anywhere under the object marks it as visible scenery, so only
                    // invisible blockers lose collision.
                    if (renderers.Length == 0)
                    {
                        UnityBridge.SetColliderEnabled(col, false);
                        _disabledBarrierColliders.Add(col);
                        count++;
                    }
                }
                // The toast only appears for the manual toggle; the automatic per-scene apply only
                // logs.
                if (forceToast) FeatureOverlayUI.ShowToast($"Открытые берега: ВКЛ (снято барьеров: {count})", 4);
                ModLog.Info($"[OpenShores] Disabled {count} invisible barrier colliders.");
            }
            catch (Exception ex) { ModLog.Error("[OpenShores] Failed", ex); }
        }

        /// <summary>
        /// Matches an id against a comma-separated list with entries trimmed and empty entries
        /// dropped; "*" as the whole list or as any entry matches every id. Example: "a, b" with id
        /// "b" gives tokens a and b and returns true; an empty list or empty id returns false.
        /// </summary>
        private static bool ContainsIdToken(string? csv, string id)
        {
            if (string.IsNullOrEmpty(csv) || string.IsNullOrEmpty(id)) return false;
            if (string.Equals(csv, "*", StringComparison.Ordinal)) return true;
            foreach (var t in csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(t, id, StringComparison.Ordinal) || string.Equals(t, "*", StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Only flips the flag; it reaches other players through the next
        /// UpdateDriverAndInviteSync, which copies it into the local packet.
        /// </summary>
        public static void ToggleBoatLock()
        {
            _boatLocked = !_boatLocked;
            FeatureOverlayUI.ShowToast(_boatLocked
                ? "Замок лодки/квадроцикла: ЗАКРЫТО (только по приглашению или запросу)"
                : "Замок лодки/квадроцикла: ОТКРЫТО (друзья могут садиться по F3)", 4);
            ModLog.Info($"[BoatControl] BoatLocked={_boatLocked}");
        }

        /// <summary>
        /// ATV passengers are always seated. On a boat, sitting and standing swap the local offset
        /// to the profile's seat or stand point, so any walked position is lost when toggling.
        /// </summary>
        public static void TogglePassengerSit()
        {
            if (!IsRidingAsPassenger)
            {
                FeatureOverlayUI.ShowToast("Сесть/встать доступно, когда вы пассажир в лодке!", 4);
                return;
            }
            if (_ridingIsAtv)
            {
                FeatureOverlayUI.ShowToast("На квадроцикле пассажир всегда сидит сзади!", 4);
                return;
            }
            _passengerSeated = !_passengerSeated;
            var profile = UnityBridge.GetBoatDeckProfile(_lastRideBoatKey);
            _passengerLocalOffset = _passengerSeated ? profile.SeatOffset : profile.StandOffset;
            FeatureOverlayUI.ShowToast(_passengerSeated
                ? "Вы присели в лодке (Alt+S = встать и ходить по палубе)"
                : "Вы встали — можно ходить по лодке друга (WASD, Alt+S = сесть)", 4);
        }

        /// <summary>
        /// Adding the id also lifts any rejection block; the invite list is published only while
        /// the local player is driving.
        /// </summary>
        public static void InvitePlayerToBoat(string playerId, string playerName)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            _allowedPassengerIds.Add(playerId);
            _rejectedUntil.Remove(playerId);
            FeatureOverlayUI.ShowToast("Приглашение на борт отправлено игроку " + playerName + "!", 4);
            ModLog.Info($"[BoatControl] Invited '{playerName}' ({playerId}) to boat/ATV.");
        }

        /// <summary>
        /// FirstOrDefault on the tuple list yields a tuple with a null name when the id is not
        /// pending, so the id itself is shown instead.
        /// </summary>
        public static void AcceptBoatRequest(string playerId)
        {
            var reqTuple = _pendingBoatRequests.FirstOrDefault(r => r.Id == playerId);
            string playerName = string.IsNullOrEmpty(reqTuple.Name) ? playerId : reqTuple.Name;

            _allowedPassengerIds.Add(playerId);
            _rejectedUntil.Remove(playerId);
            _pendingBoatRequests.RemoveAll(r => r.Id == playerId);
            _notifiedRequestIds.Remove(playerId);
            FeatureOverlayUI.ShowToast("Вы впустили игрока " + playerName + " на борт!", 4);
            ModLog.Info($"[BoatControl] Accepted request from '{playerName}' ({playerId})");
        }

        /// <summary>
        /// Blocks new requests from this player for 15 seconds and broadcasts a 3-second kick
        /// naming them, which the requester reads as a rejection of the pending request.
        /// </summary>
        public static void RejectBoatRequest(string playerId)
        {
            var reqTuple = _pendingBoatRequests.FirstOrDefault(r => r.Id == playerId);
            string playerName = string.IsNullOrEmpty(reqTuple.Name) ? playerId : reqTuple.Name;

            _allowedPassengerIds.Remove(playerId);
            // Times are based on _lastFrameNow, the time of the last sync call, because these
            // handlers get no time of their own.
            _rejectedUntil[playerId] = _lastFrameNow + 15f;
            _activeKickId = playerId;
            _activeKickUntil = _lastFrameNow + 3f;
            _pendingBoatRequests.RemoveAll(r => r.Id == playerId);
            _notifiedRequestIds.Remove(playerId);
            FeatureOverlayUI.ShowToast("Запрос игрока " + playerName + " отклонён", 4);
            ModLog.Info($"[BoatControl] Rejected request from '{playerName}' ({playerId})");
        }

        /// <summary>
        /// The first entry is whichever requester came first in the remote player list at the last
        /// sync.
        /// </summary>
        public static bool AcceptFirstPendingBoatRequest()
        {
            if (_pendingBoatRequests.Count == 0) return false;
            AcceptBoatRequest(_pendingBoatRequests[0].Id);
            return true;
        }

        public static bool RejectFirstPendingBoatRequest()
        {
            if (_pendingBoatRequests.Count == 0) return false;
            RejectBoatRequest(_pendingBoatRequests[0].Id);
            return true;
        }

        /// <summary>
        /// "*" matches every player in ContainsIdToken, so for 3.5 seconds every passenger and
        /// every pending requester reads this as a kick; the allowed list is emptied so no one
        /// re-boards by invite.
        /// </summary>
        public static void KickAllBoatPassengers()
        {
            _allowedPassengerIds.Clear();
            _activeKickId = "*";
            _activeKickUntil = _lastFrameNow + 3.5f;
            FeatureOverlayUI.ShowToast("Команда высадки отправлена всем пассажирам!", 4);
            ModLog.Info("[BoatControl] Kicked all boat/ATV passengers.");
        }

        public static void KickBoatPassenger(string playerId, string playerName)
        {
            _allowedPassengerIds.Remove(playerId);
            _activeKickId = playerId;
            _activeKickUntil = _lastFrameNow + 3.5f;
            FeatureOverlayUI.ShowToast("Пассажир " + playerName + " высажен с борта!", 4);
        }

        /// <summary>
        /// When already riding, the same key disembarks. Otherwise it picks the nearest player
        /// within 16 m who is driving a boat or ATV and is not a passenger, then either boards at
        /// once or, when that driver is locked and has not invited us, sends a 15-second request
        /// instead.
        /// </summary>
        public static void ToggleBoatPassenger(nint localFisherTr, nint camTr, string currentScene, Vector3 localPos,
            List<SyncPacket> remotePlayers, string localPlayerId)
        {
            if (IsRidingAsPassenger)
            {
                string transportName = _ridingIsAtv ? "квадроцикла" : "лодки";
                DisembarkSafely(localFisherTr, camTr, localPos, "Вы сошли с " + transportName + " игрока " + _ridingDriverName);
                return;
            }

            SyncPacket? bestDriver = null;
            bool bestIsAtv = false;
            float bestDist = 16.0f;
            foreach (var p in remotePlayers)
            {
                // Players in a different scene are skipped only when the local scene is known.
                if (!string.IsNullOrEmpty(currentScene) && !string.Equals(p.Scene, currentScene, StringComparison.Ordinal)) continue;
                // A set BoatDriverId marks a player who is a passenger, so passengers are never
                // picked as drivers.
                if (!string.IsNullOrEmpty(p.BoatDriverId)) continue;

                bool drivingAtvLive = ModMain.TryGetLiveRemoteVehiclePose(p.Id, true, out Vector3 atvPos, out _, out _);
                bool isAtvPassenger = p.InAtv || p.BoatPose == 2 || drivingAtvLive;
                bool drivingBoatLive = (p.AnimBools & AnimBit.Boat) != 0 || p.BoatPose > 0;
                if (!isAtvPassenger && !drivingBoatLive && !drivingAtvLive) continue;

                // The live ATV pose is preferred because it follows the visible vehicle; boats use
                // the packet position of the player.
                Vector3 driverPos = (isAtvPassenger && drivingAtvLive) ? atvPos : new Vector3(p.X, p.Y, p.Z);
                float d = Vector3.Distance(localPos, driverPos);
                // Strictly closer than the best so far, so a driver at exactly 16 m is not picked
                // and ties keep the earlier player.
                if (d < bestDist)
                {
                    bestDist = d;
                    bestDriver = p;
                    bestIsAtv = isAtvPassenger;
                }
            }

            if (bestDriver == null)
            {
                FeatureOverlayUI.ShowToast("Рядом (до 16м) нет друга в лодке или на квадроцикле!", 4);
                return;
            }

            if (bestDriver.BoatLocked && !ContainsIdToken(bestDriver.BoatInviteTo, localPlayerId))
            {
                _pendingRequestToDriverId = bestDriver.Id;
                _pendingRequestToDriverName = bestDriver.Name;
                _pendingRequestIsAtv = bestIsAtv;
                _pendingRequestUntil = _lastFrameNow + 15f;
                string vt = bestIsAtv ? "квадроцикл" : "лодку";
                FeatureOverlayUI.ShowToast($"Замок закрыт — отправлен запрос в {vt} к {bestDriver.Name}!", 4);
                ModLog.Info($"[BoatPassenger] Sent boarding request to locked driver '{bestDriver.Name}' ({bestDriver.Id})");
                return;
            }

            BoardDriverNow(bestDriver, bestIsAtv, localPos, localFisherTr, camTr);
        }

        /// <summary>
        /// Also called from the sync path when a request is granted; there the camera and fisher
        /// handles are zero, so the eye height is not re-measured and the previous value stays.
        /// </summary>
        private static void BoardDriverNow(SyncPacket driver, bool isAtv, Vector3 localPos,
            nint localFisherTr = 0, nint camTr = 0)
        {
            // Boarding ends any outgoing request and clears the invite prompt.
            _pendingRequestToDriverId = "";
            _pendingRequestToDriverName = "";
            _pendingRequestUntil = -1f;
            _incomingInviteDriverName = "";

            if (UnityBridge.IsAlive(camTr) && UnityBridge.IsAlive(localFisherTr))
            {
                float measured = UnityBridge.GetPosition(camTr).y - UnityBridge.GetPosition(localFisherTr).y;
                // Camera height above the fisher is accepted only between 1.2 and 2.05 m; other
                // readings keep the previous value (1.66 by default).
                if (float.IsFinite(measured) && measured > 1.2f && measured < 2.05f)
                    _boardEyeHeight = measured;
            }

            _boardSafeShorePos = localPos;
            _hasSafeShorePos = true;
            _ridingDriverId = driver.Id;
            _ridingDriverName = driver.Name;
            _ridingIsAtv = isAtv;
            // ATV passengers start seated; boat passengers start standing so they can walk the
            // deck.
            _passengerSeated = isAtv;
            _fallbackSmoothInit = false;
            _driverLostBoatSince = -1f;

            string liveKey = "";
            if (!isAtv)
            {
                ModMain.TryGetLiveRemoteVehiclePose(driver.Id, false, out _, out _, out liveKey);
            }
            // The live remote boat's key is preferred over the packet key so the deck profile
            // matches the boat actually shown.
            _lastRideBoatKey = string.IsNullOrEmpty(liveKey) ? (driver.BoatKey ?? "") : liveKey;
            var profile = UnityBridge.GetBoatDeckProfile(_lastRideBoatKey);
            // ATV passengers sit 1.02 m behind the vehicle's centre; boat passengers start at the
            // profile's stand point.
            _passengerLocalOffset = isAtv ? new Vector3(0f, 0f, -1.02f) : profile.StandOffset;
            // Resetting the scan time makes the first passenger frame hide nearby pier boats at
            // once.
            _lastPierSuppressScanAt = -100f;
            _ghostBoatRescueActive = false;
            _ghostBoatEndGraceAt = -1f;
            DestroyGhostBoat();
            EnsurePassengerDeck();
            FeatureOverlayUI.ShowToast(isAtv
                ? "Вы сели на квадроцикл к " + driver.Name + "! (F3 = слезть)"
                : "Вы на борту у " + driver.Name + "! (WASD = ходить по палубе, Alt+S = сесть/встать, F3 = сойти)", 4);
            ModLog.Info($"[BoatPassenger] Boarded {(isAtv ? "ATV" : "boat")} of '{driver.Name}' ({driver.Id}), boatKey='{_lastRideBoatKey}', eyeH={_boardEyeHeight:F2}, shore=({localPos.x:F1},{localPos.y:F1},{localPos.z:F1})");
        }

        /// <summary>
        /// Runs every frame before other packet-dependent work. It publishes the lock, invite list
        /// and kick into the local packet, rebuilds the pending-request list from remote packets,
        /// advances the outgoing request and detects an incoming invite. Storing now here is what
        /// gives reject and kick timers their time base.
        /// </summary>
        public static void UpdateDriverAndInviteSync(bool localDrivingVehicle, string localPlayerId, Vector3 localPos,
            List<SyncPacket> remotePlayers, SyncPacket localPkt, float now)
        {
            _lastFrameNow = now;

            localPkt.BoatLocked = _boatLocked;
            // The invite list is published only while driving; otherwise it is null even if ids
            // are allowed.
            if (localDrivingVehicle && _allowedPassengerIds.Count > 0)
                localPkt.BoatInviteTo = string.Join(",", _allowedPassengerIds);
            else
                localPkt.BoatInviteTo = null;

            // A kick is published until its expiry, then dropped; one kick id is sent at a time,
            // so a new kick replaces an older one.
            if (!string.IsNullOrEmpty(_activeKickId) && now < _activeKickUntil)
                localPkt.BoatKickId = _activeKickId;
            else
            {
                _activeKickId = "";
                localPkt.BoatKickId = null;
            }

            // Rebuilding from scratch each call means a requester who stops asking disappears from
            // the list on the next sync.
            _pendingBoatRequests.Clear();
            if (localDrivingVehicle && !string.IsNullOrEmpty(localPlayerId))
            {
                var seenNow = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in remotePlayers)
                {
                    // Requests from players already allowed are ignored, because the allowed
                    // player can board without approval.
                    if (string.Equals(p.BoatRequestTo, localPlayerId, StringComparison.Ordinal) && !_allowedPassengerIds.Contains(p.Id))
                    {
                        if (_rejectedUntil.TryGetValue(p.Id, out float blockedUntil) && now < blockedUntil)
                            continue;
                        seenNow.Add(p.Id);
                        _pendingBoatRequests.Add((p.Id, p.Name));
                        if (_notifiedRequestIds.Add(p.Id))
                        {
                            FeatureOverlayUI.ShowToast(p.Name + " просится на борт! [Alt+Y] Принять  |  [Alt+N] Отклонить", 4);
                        }
                    }
                }
                // Forgetting ids that are no longer asking lets a new request from the same player
                // toast again.
                _notifiedRequestIds.RemoveWhere(id => !seenNow.Contains(id));
            }
            else
            {
                _notifiedRequestIds.Clear();
            }

            if (!string.IsNullOrEmpty(_pendingRequestToDriverId))
            {
                // A request ends after 15 seconds or once riding; the expiry toast appears only
                // when it timed out without boarding.
                if (now > _pendingRequestUntil || IsRidingAsPassenger)
                {
                    if (now > _pendingRequestUntil && !IsRidingAsPassenger)
                        FeatureOverlayUI.ShowToast("Запрос на борт к " + _pendingRequestToDriverName + " истёк", 4);
                    _pendingRequestToDriverId = "";
                    _pendingRequestToDriverName = "";
                }
                else
                {
                    localPkt.BoatRequestTo = _pendingRequestToDriverId;
                    SyncPacket? driverPkt = null;
                    foreach (var p in remotePlayers)
                    {
                        if (p.Id == _pendingRequestToDriverId) { driverPkt = p; break; }
                    }
                    if (driverPkt != null)
                    {
                        // Our id (or "*") in the driver's kick field means the request was turned
                        // down.
                        if (ContainsIdToken(driverPkt.BoatKickId, localPlayerId))
                        {
                            FeatureOverlayUI.ShowToast(driverPkt.Name + " отклонил запрос на посадку", 4);
                            _pendingRequestToDriverId = "";
                            _pendingRequestToDriverName = "";
                        }
                        else if (ContainsIdToken(driverPkt.BoatInviteTo, localPlayerId) || !driverPkt.BoatLocked)
                        {
                            bool driverIsAtv = driverPkt.InAtv || driverPkt.BoatPose == 2;
                            bool isDriving = driverIsAtv ||
                                             ((driverPkt.AnimBools & AnimBit.Boat) != 0) ||
                                             driverPkt.BoatPose > 0;
                            if (isDriving)
                            {
                                BoardDriverNow(driverPkt, driverIsAtv, localPos);
                            }
                        }
                    }
                }
            }

            // The invite prompt is recomputed every call: the first driving, non-passenger player
            // in the list who invites us and is within 22 m sets it, and the toast appears once
            // per driver id.
            _incomingInviteDriverName = "";
            _incomingInviteIsAtv = false;
            if (!IsRidingAsPassenger && !localDrivingVehicle && !string.IsNullOrEmpty(localPlayerId))
            {
                foreach (var p in remotePlayers)
                {
                    bool driverIsAtv = p.InAtv || p.BoatPose == 2;
                    bool isDriving = driverIsAtv ||
                                     ((p.AnimBools & AnimBit.Boat) != 0) ||
                                     p.BoatPose > 0;
                    if (!isDriving) continue;
                    if (!string.IsNullOrEmpty(p.BoatDriverId)) continue;
                    if (!ContainsIdToken(p.BoatInviteTo, localPlayerId)) continue;
                    Vector3 dPos = new Vector3(p.X, p.Y, p.Z);
                    if (Vector3.Distance(localPos, dPos) <= 22f)
                    {
                        _incomingInviteDriverName = p.Name;
                        _incomingInviteIsAtv = driverIsAtv;
                        if (_lastNotifiedInviteDriverId != p.Id)
                        {
                            _lastNotifiedInviteDriverId = p.Id;
                            FeatureOverlayUI.ShowToast(p.Name + " приглашает вас в " + (driverIsAtv ? "квадроцикл" : "лодку") + "! Нажмите [F3]", 4);
                        }
                        break;
                    }
                }
                // With no invite in range, the notified id is cleared so the same driver's next
                // invite toasts again.
                if (string.IsNullOrEmpty(_incomingInviteDriverName))
                    _lastNotifiedInviteDriverId = "";
            }
        }

        /// <summary>
        /// Undoes only what passenger placement changed: walking is re-allowed unless the bait boat
        /// feature is active, and the character-controller collider is re-enabled only when this
        /// class turned it off.
        /// </summary>
        private static void ReleasePassengerMovementLocks(nint localFisherTr)
        {
            if (_walkBlockedByPassenger)
            {
                _walkBlockedByPassenger = false;
                if (!FeatureBaitBoatAndSonar.IsBaitBoatActive && UnityBridge.IsAlive(localFisherTr))
                {
                    UnityBridge.SetLocalFisherWalkingAllowed(localFisherTr, true);
                }
            }
            if (_ccDisabledByMod && UnityBridge.IsAlive(_cachedLocalCharController))
            {
                UnityBridge.SetColliderEnabled(_cachedLocalCharController, true);
                _ccDisabledByMod = false;
            }
        }

        /// <summary>
        /// Walking is disabled once per ride, then the player is teleported onto the deck every
        /// frame with the character controller kept off. The drop shifts the target height: -0.34
        /// lowers a seated boat passenger and 0.10 raises an ATV passenger.
        /// </summary>
        private static void PlacePassengerLocked(nint localFisherTr, nint camTr, Vector3 worldDeckFeetPos, float sitCameraDrop)
        {
            if (!UnityBridge.IsAlive(localFisherTr)) return;

            if (!_walkBlockedByPassenger)
            {
                UnityBridge.SetLocalFisherWalkingAllowed(localFisherTr, false);
                _walkBlockedByPassenger = true;
            }

            Vector3 teleportPos = new Vector3(worldDeckFeetPos.x, worldDeckFeetPos.y + sitCameraDrop, worldDeckFeetPos.z);
            TeleportLocalPlayer(localFisherTr, camTr, teleportPos, true);
        }

        /// <summary>
        /// Hides scene boats within 15 m of the passenger and restores them once they are more than
        /// 22 m away horizontally; the gap between the two distances stops a boat near the edge
        /// from flickering. New scans run at most four times a second, and everything hidden is
        /// restored as soon as the caller reports no active boat passenger.
        /// </summary>
        public static void UpdatePassengerPierBoatSuppression(bool activeBoatPassenger, Vector3 passengerPos, float now)
        {
            if (!activeBoatPassenger)
            {
                UnityBridge.RestoreAllSuppressedPierBoats();
                return;
            }

            if (UnityBridge.SuppressedPierBoats.Count > 0)
            {
                _tempPierBoatsToRestore.Clear();
                foreach (nint b in UnityBridge.SuppressedPierBoats)
                {
                    // Dead handles are dropped from the suppressed set without being reactivated.
                    if (!UnityBridge.IsAlive(b))
                    {
                        _tempPierBoatsToRestore.Add(b);
                        continue;
                    }

                    nint bTr = UnityBridge.GetTransformFromGameObject(b);
                    if (UnityBridge.IsAlive(bTr))
                    {
                        Vector3 bPos = UnityBridge.GetPosition(bTr);
                        float dx = bPos.x - passengerPos.x;
                        float dz = bPos.z - passengerPos.z;
                        if (dx * dx + dz * dz > 22.0f * 22.0f)
                        {
                            _tempPierBoatsToRestore.Add(b);
                        }
                    }
                }
                // Collecting first and removing afterwards keeps the set unchanged while it is
                // being enumerated.
                for (int i = 0; i < _tempPierBoatsToRestore.Count; i++)
                {
                    nint b = _tempPierBoatsToRestore[i];
                    if (UnityBridge.IsAlive(b)) UnityBridge.SetActive(b, true);
                    UnityBridge.SuppressedPierBoats.Remove(b);
                }
            }

            if (now - _lastPierSuppressScanAt >= 0.25f)
            {
                _lastPierSuppressScanAt = now;
                UnityBridge.FindPlayableSceneBoatsNear(passengerPos, 15f, _tempNearPierBoats);
                for (int i = 0; i < _tempNearPierBoats.Count; i++)
                {
                    nint b = _tempNearPierBoats[i];
                    // The ghost boat is never hidden; Add returning true ensures each boat is
                    // hidden and logged only once.
                    if (UnityBridge.IsAlive(b) && b != _ghostBoatGo && UnityBridge.SuppressedPierBoats.Add(b))
                    {
                        UnityBridge.SetActive(b, false);
                        ModLog.Info($"[BoatPassenger] Temporarily hid overlapping pier boat '{UnityBridge.GetObjectName(b)}' while riding as passenger.");
                    }
                }
            }
        }

        /// <summary>
        /// Moves the passenger's deck offset with WASD relative to the camera heading, then clamps
        /// it to the boat's walkable area. It does nothing when on an ATV, seated, in photo mode,
        /// or while a menu, unfocused window or visible cursor is taking input. The out values
        /// drive the walk animation and are zero unless the feet actually moved.
        /// </summary>
        private static void UpdatePassengerDeckWalk(nint camTr, float vehYawDeg, in UnityBridge.BoatDeckProfile profile, float dt,
            out float outMoveSpeed, out float outFwd, out float outRight)
        {
            outMoveSpeed = 0f; outFwd = 0f; outRight = 0f;
            if (_ridingIsAtv || _passengerSeated || _photoMode || !UnityBridge.IsAlive(camTr))
                return;

            bool uiCapturingInput = FeatureOverlayUI.IsMenuOpen ||
                                    !FeatureOverlayUI.IsGameWindowFocused ||
                                    UnityBridge.IsGameCursorVisible();
            if (uiCapturingInput)
                return;

            float inF = 0f, inS = 0f;
            if ((GetAsyncKeyState(VK_W) & 0x8000) != 0) inF += 1f;
            if ((GetAsyncKeyState(VK_S) & 0x8000) != 0) inF -= 1f;
            if ((GetAsyncKeyState(VK_D) & 0x8000) != 0) inS += 1f;
            if ((GetAsyncKeyState(VK_A) & 0x8000) != 0) inS -= 1f;
            // Diagonal input is normalised so W+D is no faster than W alone.
            float ilen = MathF.Sqrt(inS * inS + inF * inF);
            if (ilen < 0.05f) return;

            inS /= ilen;
            inF /= ilen;
            // Walking speed is 1.55 m/s, or 2.4 m/s with Shift.
            float rootSpeed = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0 ? 2.4f : 1.55f;
            float camYaw = Quaternion.YawFromQuaternion(UnityBridge.GetRotation(camTr));
            // Input is rotated by the camera yaw relative to the boat: with the camera aligned to
            // the boat, sin is 0 and cos is 1, so W moves +z along the boat; with the camera
            // turned 90 degrees right, W moves along the boat's +x.
            float relYawRad = (camYaw - vehYawDeg) * (MathF.PI / 180f);
            float sinY = MathF.Sin(relYawRad), cosY = MathF.Cos(relYawRad);
            float worldX = inF * sinY + inS * cosY;
            float worldZ = inF * cosY - inS * sinY;

            float nextWorldDx = worldX * rootSpeed * dt;
            float nextWorldDz = worldZ * rootSpeed * dt;

            float nextX = _passengerLocalOffset.x + nextWorldDx;
            float nextZ = _passengerLocalOffset.z + nextWorldDz;

            // This profile uses a stepped outline instead of a rectangle: z from -2.85 to 0.05, a
            // narrow x band of -0.22..0.18 forward of z = -1.55 and a wider -0.55..0.76 band
            // behind it.
            if (profile.IsSeaCutter)
            {
                nextZ = Math.Clamp(nextZ, -2.85f, 0.05f);
                float allowedMinX = (nextZ > -1.55f) ? -0.22f : -0.55f;
                float allowedMaxX = (nextZ > -1.55f) ? 0.18f : 0.76f;
                nextX = Math.Clamp(nextX, allowedMinX, allowedMaxX);

                // The corner with x below -0.22 and z below -1.95 is blocked. Coming from z at or
                // above -1.95, the move stops at z = -1.95; already behind that line, x is held at
                // -0.22. Example: from (-0.1, -1.9) a step to (-0.4, -2.0) becomes (-0.4, -1.95).
                if (nextX < -0.22f && nextZ < -1.95f)
                {
                    if (_passengerLocalOffset.z >= -1.95f)
                    {
                        nextZ = -1.95f;
                    }
                    else
                    {
                        nextX = -0.22f;
                    }
                }
            }
            else
            {
                nextX = Math.Clamp(nextX, profile.WalkMinX, profile.WalkMaxX);
                nextZ = Math.Clamp(nextZ, profile.WalkMinZ, profile.WalkMaxZ);
            }

            // Speed is taken from the clamped step, so pushing against an edge registers as little
            // or no movement.
            float actualDx = nextX - _passengerLocalOffset.x;
            float actualDz = nextZ - _passengerLocalOffset.z;
            float moved = MathF.Sqrt(actualDx * actualDx + actualDz * actualDz);

            _passengerLocalOffset = new Vector3(nextX, 0f, nextZ);
            // Below 0.12 m/s the animation stays idle; above it the speed is clamped to 0.25..1.45
            // for the animator.
            if (dt > 0.0001f && (moved / dt) > 0.12f)
            {
                outMoveSpeed = Math.Clamp(moved / dt, 0.25f, 1.45f);
                outFwd = inF;
                outRight = inS;
            }
        }

        /// <summary>
        /// Each frame, keeps the local player standing or sitting on the driver's vehicle. It
        /// releases everything when not riding, drops the ride when the player boards a vehicle of
        /// their own, and runs the ghost-boat branch if active. Otherwise it finds the driver,
        /// obeys kicks, holds the last pose for 2 seconds if the driver stops, then rescues or
        /// disembarks. While the driver drives, it places the player from the live or smoothed
        /// vehicle pose.
        /// </summary>
        public static void UpdateBoatPassenger(nint localFisherTr, nint camTr, nint localAnimator, string currentScene,
            List<SyncPacket> remotePlayers, SyncPacket localPkt, string localPlayerId, bool hasHookedFish, bool localEnteredOwnNativeVehicle, float dt, float now)
        {
            if (!IsRidingAsPassenger)
            {
                ReleasePassengerMovementLocks(localFisherTr);
                UnityBridge.RestoreAllSuppressedPierBoats();
                return;
            }

            if (!UnityBridge.IsAlive(localFisherTr)) return;

            // Boarding one's own vehicle ends the ride without a disembark teleport, so the native
            // vehicle keeps the player's position.
            if (localEnteredOwnNativeVehicle)
            {
                _ridingDriverId = "";
                _ridingDriverName = "";
                _ridingIsAtv = false;
                _passengerSeated = false;
                _ghostBoatRescueActive = false;
                _ghostBoatEndGraceAt = -1f;
                ReleasePassengerMovementLocks(localFisherTr);
                DestroyPassengerDeck();
                DestroyGhostBoat();
                UnityBridge.RestoreAllSuppressedPierBoats();
                return;
            }

            // While a fish is hooked the grace timer stays cleared; once it is off, a 2.5-second
            // timer starts and then the passenger is returned ashore. Example: fish landed at 50
            // sets the timer to 52.5, and re-hooking at 51 clears it again.
            if (_ghostBoatRescueActive)
            {
                if (hasHookedFish)
                {
                    _ghostBoatEndGraceAt = -1f;
                }
                else if (_ghostBoatEndGraceAt < 0f)
                {
                    _ghostBoatEndGraceAt = now + 2.5f;
                }
                else if (now >= _ghostBoatEndGraceAt)
                {
                    Vector3 curPos = UnityBridge.GetPosition(localFisherTr);
                    DisembarkSafely(localFisherTr, camTr, curPos, "Вываживание завершено — возвращаем вас на берег!");
                    return;
                }

                var rideProfile = UnityBridge.GetBoatDeckProfile(_lastRideBoatKey);
                UpdatePassengerDeckWalk(camTr, _lastRideYaw, in rideProfile, dt, out float wMove, out float wFwd, out float wRight);
                float bob = MathF.Sin(now * 2.2f) * 0.015f;

                // The exact water level is used when available; otherwise the waterline estimate
                // at the last ride position.
                float safeWaterY = UnityBridge.TryGetExactWaterLevel(out float exactWaterY)
                    ? exactWaterY
                    : RemotePlayerAvatar.GetSafeBoatWaterlineY(_lastRidePos);

                Vector3 bobPos = new Vector3(
                    _lastRidePos.x,
                    safeWaterY + bob,
                    _lastRidePos.z);
                Quaternion rot = Quaternion.Euler(0f, _lastRideYaw, 0f);

                EnsurePassengerDeck();
                EnsureGhostBoat(bobPos, _lastRideYaw, _lastRideBoatKey);

                if (UnityBridge.IsAlive(_ghostBoatTr))
                {
                    UnityBridge.SetPosition(_ghostBoatTr, bobPos);
                    UnityBridge.SetRotation(_ghostBoatTr, rot);
                }

                // The walked offset is kept during rescue, so the passenger can still move around
                // the ghost boat's deck.
                float rideDeckY = bobPos.y + rideProfile.DeckY;
                Vector3 off = rot.Rotate(_passengerLocalOffset);
                Vector3 worldFeet = new Vector3(bobPos.x + off.x, rideDeckY, bobPos.z + off.z);

                if (UnityBridge.IsAlive(_passengerDeckTr))
                {
                    // The invisible deck cube is centred 0.18 m below the feet; scaled 0.3 m high,
                    // its top sits 0.03 m under them.
                    UnityBridge.SetPosition(_passengerDeckTr, new Vector3(worldFeet.x, rideDeckY - 0.18f, worldFeet.z));
                    UnityBridge.SetRotation(_passengerDeckTr, rot);
                }

                float drop = _passengerSeated ? -0.34f : 0f;
                // The seated pose uses the profile's seat height, while placement uses the deck
                // height plus the -0.34 drop.
                float finalFeetY = _passengerSeated ? bobPos.y + rideProfile.SeatY : rideDeckY;

                PlacePassengerLocked(localFisherTr, camTr, worldFeet, drop);
                UpdatePassengerPierBoatSuppression(true, worldFeet, now);
                ApplyPassengerIdlePose(localAnimator, localPkt, new Vector3(worldFeet.x, finalFeetY, worldFeet.z), _lastRideYaw, false, wMove, wFwd, wRight);
                return;
            }

            // Drivers in another scene are ignored when the local scene is known, which counts as
            // the driver stopping.
            SyncPacket? driverPkt = null;
            foreach (var p in remotePlayers)
            {
                if (!string.IsNullOrEmpty(currentScene) && !string.Equals(p.Scene, currentScene, StringComparison.Ordinal)) continue;
                if (p.Id == _ridingDriverId) { driverPkt = p; break; }
            }

            // A kick naming us or "*" ends the ride at the current position.
            if (driverPkt != null && ContainsIdToken(driverPkt.BoatKickId, localPlayerId))
            {
                Vector3 curPos = UnityBridge.GetPosition(localFisherTr);
                DisembarkSafely(localFisherTr, camTr, curPos, $"Хозяин {(_ridingIsAtv ? "квадроцикла" : "лодки")} {_ridingDriverName} высадил вас");
                return;
            }

            // The check depends on the ride type: an ATV ride needs an ATV signal, while a boat
            // ride needs the boat bit or pose and no ATV signal, so a driver who switches vehicle
            // type counts as stopped.
            bool driverStillDrivingAtv = _ridingIsAtv && driverPkt != null && ModMain.HasRemoteVisibleAtv(_ridingDriverId);
            bool driverIsDriving = driverPkt != null && (_ridingIsAtv
                ? (driverPkt.InAtv || driverPkt.BoatPose == 2 || driverStillDrivingAtv)
                : (!driverPkt.InAtv && driverPkt.BoatPose != 2 && ((driverPkt.AnimBools & AnimBit.Boat) != 0 || driverPkt.BoatPose > 0)));

            if (!driverIsDriving)
            {
                // Only the first lost frame sets the time; a frame where the driver drives again
                // resets it to -1 further down, resuming the ride.
                if (_driverLostBoatSince < 0f)
                    _driverLostBoatSince = now;

                // For 2 seconds the passenger is held at the last pose instead of leaving; a zero
                // last position means nothing has been recorded yet, so placement is skipped.
                if (now - _driverLostBoatSince < 2.0f)
                {
                    if (_lastRidePos.Magnitude > 0.1f)
                    {
                        Quaternion rot = Quaternion.Euler(0f, _lastRideYaw, 0f);
                        Vector3 off = _ridingIsAtv ? rot.Rotate(new Vector3(0f, 0f, -1.02f)) : rot.Rotate(_passengerLocalOffset);
                        Vector3 worldDeckFeet = new Vector3(_lastRidePos.x + off.x, _lastRideDeckY, _lastRidePos.z + off.z);
                        float dropHold = _ridingIsAtv ? 0.10f : (_passengerSeated ? -0.34f : 0f);
                        PlacePassengerLocked(localFisherTr, camTr, worldDeckFeet, dropHold);

                        Vector3 seatOff = _ridingIsAtv ? rot.Rotate(new Vector3(0f, 0f, -0.74f)) : off;
                        float seatY = _ridingIsAtv ? _lastRideDeckY + 0.52f : _lastRideDeckY;
                        ApplyPassengerIdlePose(localAnimator, localPkt,
                            new Vector3(_lastRidePos.x + seatOff.x, seatY, _lastRidePos.z + seatOff.z),
                            _lastRideYaw, _ridingIsAtv, 0f, 0f, 0f);
                    }
                    return;
                }

                // Only boat passengers with a hooked fish get the ghost boat; the next frame takes
                // the rescue branch.
                if (!_ridingIsAtv && hasHookedFish)
                {
                    _ghostBoatRescueActive = true;
                    _ghostBoatEndGraceAt = -1f;
                    EnsureGhostBoat(_lastRidePos, _lastRideYaw, _lastRideBoatKey);
                    FeatureOverlayUI.ShowToast("Хозяин лодки вышел — держим лодку на воде, пока вы вываживаете рыбу!", 4);
                    ModLog.Info($"[BoatPassenger] Activated Ghost Boat Fight Rescue while passenger fights hooked fish!");
                    return;
                }

                Vector3 curPos = UnityBridge.GetPosition(localFisherTr);
                string transportName = _ridingIsAtv ? "Квадроцикл" : "Лодка";
                DisembarkSafely(localFisherTr, camTr, curPos, transportName + " игрока " + _ridingDriverName + " остановился — вы сошли");
                return;
            }

            _driverLostBoatSince = -1f;
            Vector3 effectiveVehPos;
            float effectiveVehYaw;
            // The live remote vehicle pose is used directly; its boat key wins, then the packet's
            // key.
            if (ModMain.TryGetLiveRemoteVehiclePose(_ridingDriverId, _ridingIsAtv, out Vector3 livePos, out float liveYaw, out string liveBoatKey))
            {
                effectiveVehPos = livePos;
                effectiveVehYaw = liveYaw;
                if (!string.IsNullOrEmpty(liveBoatKey))
                    _lastRideBoatKey = liveBoatKey;
                else if (!string.IsNullOrEmpty(driverPkt!.BoatKey))
                    _lastRideBoatKey = driverPkt.BoatKey;
            }
            else
            {
                // A heading near zero falls back to the packet's plain yaw; the boat position
                // fields are used unless both x and z are near zero, then the player position.
                float smoothedYaw = MathF.Abs(driverPkt!.ThrowSpeedMult) > 0.01f ? driverPkt.ThrowSpeedMult : driverPkt.Yaw;
                Vector3 rawNetworkVehPos = MathF.Abs(driverPkt.BoatPosX) > 0.01f || MathF.Abs(driverPkt.BoatPosZ) > 0.01f
                    ? new Vector3(driverPkt.BoatPosX, driverPkt.BoatPosY, driverPkt.BoatPosZ)
                    : new Vector3(driverPkt.X, driverPkt.Y, driverPkt.Z);
                // First use, or a jump over 15 m, snaps to the new sample instead of gliding
                // across the lake.
                if (!_fallbackSmoothInit || Vector3.Distance(_fallbackSmoothVehPos, rawNetworkVehPos) > 15.0f)
                {
                    _fallbackSmoothVehPos = rawNetworkVehPos;
                    _fallbackSmoothVehYaw = smoothedYaw;
                    _fallbackSmoothInit = true;
                }
                else
                {
                    // Frame-rate independent blend at rate 14: dt 0.016 gives 1 - e^-0.224 ≈ 0.20
                    // of the way per frame; dt is floored at 0.001, so even a zero-dt frame blends
                    // about 1.4%.
                    float pa = 1.0f - MathF.Exp(-14.0f * Math.Max(0.001f, dt));
                    _fallbackSmoothVehPos = Vector3.Lerp(_fallbackSmoothVehPos, rawNetworkVehPos, pa);
                    _fallbackSmoothVehYaw = Quaternion.LerpAngle(_fallbackSmoothVehYaw, smoothedYaw, pa);
                }
                effectiveVehPos = _fallbackSmoothVehPos;
                effectiveVehYaw = _fallbackSmoothVehYaw;
                _lastRideBoatKey = driverPkt.BoatKey ?? "";
            }

            _lastRideBoatLength = driverPkt.BoatLength;
            string effectiveBoatKey = string.IsNullOrEmpty(_lastRideBoatKey) ? (driverPkt.BoatKey ?? "") : _lastRideBoatKey;
            var profile = UnityBridge.GetBoatDeckProfile(effectiveBoatKey);
            Quaternion vehRot = Quaternion.Euler(0f, effectiveVehYaw, 0f);

            UpdatePassengerDeckWalk(camTr, effectiveVehYaw, in profile, dt, out float moveMagnitude, out float moveFwd, out float moveRight);

            float localDrop = 0f;
            float deckY;
            Vector3 worldDeckFeetPos;
            Vector3 worldSeatFeetPos;

            if (_ridingIsAtv)
            {
                // ATV ground height comes from a terrain sample taken 2.5 m above the vehicle,
                // used only when within 2.5 m of the reported height and only to raise it.
                float atvHeight = effectiveVehPos.y;
                if (UnityBridge.TrySampleTerrainHeight(new Vector3(effectiveVehPos.x, atvHeight + 2.5f, effectiveVehPos.z), out float ty)
                    && MathF.Abs(ty - atvHeight) < 2.5f)
                {
                    atvHeight = MathF.Max(atvHeight, ty);
                }

                deckY = atvHeight;
                // Placement uses a point 1.02 m behind the vehicle centre; the pose seat sits 0.74
                // m behind and 0.52 m above the ground.
                Vector3 localDriverBackSeat = vehRot.Rotate(new Vector3(0f, 0f, -1.02f));
                Vector3 localPassengerSeat = vehRot.Rotate(new Vector3(0f, 0f, -0.74f));
                worldDeckFeetPos = new Vector3(effectiveVehPos.x + localDriverBackSeat.x, deckY, effectiveVehPos.z + localDriverBackSeat.z);
                worldSeatFeetPos = new Vector3(effectiveVehPos.x + localPassengerSeat.x, deckY + 0.52f, effectiveVehPos.z + localPassengerSeat.z);
                localDrop = 0.1f;
                // An ATV ride restores any pier boats hidden earlier, since suppression applies
                // only on water.
                UpdatePassengerPierBoatSuppression(false, worldDeckFeetPos, now);
            }
            else
            {
                float vehY = effectiveVehPos.y;
                // The boat height is clamped within 1.25 m of the water level: water at 5 with a
                // reported 8 gives 6.25.
                if (UnityBridge.TryGetExactWaterLevel(out float wy))
                    vehY = Math.Clamp(vehY, wy - 1.25f, wy + 1.25f);

                deckY = vehY + profile.DeckY;
                Vector3 off = vehRot.Rotate(_passengerLocalOffset);
                worldDeckFeetPos = new Vector3(effectiveVehPos.x + off.x, deckY, effectiveVehPos.z + off.z);

                if (_passengerSeated)
                {
                    float seatFeetY = vehY + profile.SeatY;
                    worldSeatFeetPos = new Vector3(worldDeckFeetPos.x, seatFeetY, worldDeckFeetPos.z);
                    localDrop = -0.34f;
                }
                else
                {
                    worldSeatFeetPos = worldDeckFeetPos;
                    localDrop = 0f;
                }
                UpdatePassengerPierBoatSuppression(true, worldDeckFeetPos, now);
            }

            // The pose saved here feeds the 2-second hold and the ghost boat; its y is the deck
            // height, but the ghost branch recomputes height from the water.
            _lastRidePos = new Vector3(effectiveVehPos.x, deckY, effectiveVehPos.z);
            _lastRideYaw = effectiveVehYaw;
            _lastRideDeckY = deckY;

            EnsurePassengerDeck();
            if (UnityBridge.IsAlive(_passengerDeckTr))
            {
                UnityBridge.SetPosition(_passengerDeckTr, new Vector3(worldDeckFeetPos.x, deckY - 0.18f, worldDeckFeetPos.z));
                UnityBridge.SetRotation(_passengerDeckTr, vehRot);
            }

            // Placement happens before the packet pose is written, so the sent position matches
            // the frame's final placement.
            PlacePassengerLocked(localFisherTr, camTr, worldDeckFeetPos, localDrop);
            ApplyPassengerIdlePose(localAnimator, localPkt, worldSeatFeetPos, effectiveVehYaw, _ridingIsAtv, moveMagnitude, moveFwd, moveRight);
        }

        /// <summary>
        /// Drives the local walk animation and rewrites the outgoing packet so other clients show a
        /// passenger, not a driver. The boat bit and boat pose are cleared, so the driver checks in
        /// this class never treat a passenger as a driver. BoatDriverId carries the driver id, or a
        /// fixed marker during ghost rescue.
        /// </summary>
        private static void ApplyPassengerIdlePose(nint localAnimator, SyncPacket localPkt, Vector3 pos, float headingDeg,
            bool isAtv, float walkMoveSpeed, float walkFwd, float walkRight)
        {
            if (UnityBridge.IsAlive(localAnimator))
            {
                UnityBridge.AnimatorSetFloat(localAnimator, "moveSpeed", walkMoveSpeed);
                UnityBridge.AnimatorSetFloat(localAnimator, "input_fwd", walkFwd);
                UnityBridge.AnimatorSetFloat(localAnimator, "input_right", walkRight);
            }
            localPkt.BoatDriverId = _ghostBoatRescueActive ? "__ghost_rescue__" : _ridingDriverId;
            localPkt.AnimBools &= ~AnimBit.Boat;
            localPkt.BoatPose = 0;
            localPkt.InAtv = isAtv;
            localPkt.PassengerSeated = _passengerSeated || isAtv;
            localPkt.SitOrStand = 1.0f;
            localPkt.Speed = walkMoveSpeed;
            localPkt.MoveSpeed = walkMoveSpeed;
            // State 1 while moving faster than 0.12 m/s, matching the walk threshold.
            localPkt.State = walkMoveSpeed > 0.12f ? 1 : 0;
            localPkt.InputFwd = walkFwd;
            localPkt.InputRight = walkRight;
            localPkt.X = pos.x;
            localPkt.Y = pos.y;
            localPkt.Z = pos.z;
            // The heading travels in ThrowSpeedMult. UpdateBoatPassenger reads it back on the
            // receiving side.
            localPkt.ThrowSpeedMult = headingDeg;
        }

        /// <summary>
        /// The ATV flag is read before the ride fields are cleared, because the landing rule
        /// differs by vehicle.
        /// </summary>
        private static void DisembarkSafely(nint localFisherTr, nint camTr, Vector3 curPos, string toast)
        {
            bool reasonIsAtv = _ridingIsAtv;

            _ridingDriverId = "";
            _ridingDriverName = "";
            _ridingIsAtv = false;
            _passengerSeated = false;
            _ghostBoatRescueActive = false;
            _ghostBoatEndGraceAt = -1f;
            ReleasePassengerMovementLocks(localFisherTr);
            UnityBridge.RestoreAllSuppressedPierBoats();

            if (UnityBridge.IsAlive(localFisherTr))
            {
                Vector3 hop = curPos;
                // ATV passengers step 1.35 m to the vehicle's right, since (cos, 0, -sin) of the
                // yaw is the rightward vector in the walk maths, and land on terrain 0.15 m up but
                // never below their current height.
                if (reasonIsAtv)
                {
                    float rad = _lastRideYaw * (MathF.PI / 180f);
                    Vector3 sideDir = new Vector3(MathF.Cos(rad), 0f, -MathF.Sin(rad));
                    hop = curPos + sideDir * 1.35f;
                    if (UnityBridge.TrySampleTerrainHeight(hop + new Vector3(0f, 3f, 0f), out float ty))
                        hop.y = MathF.Max(ty + 0.15f, curPos.y);
                }
                else
                {
                    // Boat passengers land on terrain under them if it is at least 0.05 m above
                    // the water; over water they are sent back to where they boarded, and with
                    // neither they stay where they are.
                    float waterY = UnityBridge.TryGetExactWaterLevel(out float exactWaterY)
                        ? exactWaterY
                        : RemotePlayerAvatar.GetSafeBoatWaterlineY(curPos);

                    if (UnityBridge.TrySampleTerrainHeight(curPos, out float dryTy) && dryTy >= waterY + 0.05f)
                    {
                        hop = new Vector3(curPos.x, dryTy + 0.15f, curPos.z);
                    }
                    else if (_hasSafeShorePos)
                    {
                        hop = _boardSafeShorePos + new Vector3(0f, 0.15f, 0f);
                        toast += " (возврат на причал)";
                    }
                }
                TeleportLocalPlayer(localFisherTr, camTr, hop, false);
            }
            // Deck and ghost boat are removed after the teleport, so the player never drops onto
            // nothing before the move.
            DestroyPassengerDeck();
            DestroyGhostBoat();
            ModLog.Info("[BoatPassenger] Disembarked (" + (reasonIsAtv ? "ATV" : "boat") + "): " + toast);
            FeatureOverlayUI.ShowToast(toast, 4);
        }

        /// <summary>
        /// Only one ghost boat exists at a time. A scene boat matching the key within 8000 m is
        /// cloned; if pier suppression hid it, it is briefly reactivated so the clone comes out
        /// active, and hidden again even when Instantiate throws. Failing that, a brown
        /// collider-less box (1.55 × 0.38 × 3.8) stands in. Any exception leaves no ghost boat and
        /// the rescue continues without one.
        /// </summary>
        private static void EnsureGhostBoat(Vector3 pos, float yawDeg, string boatKey)
        {
            if (UnityBridge.IsAlive(_ghostBoatGo)) return;
            try
            {
                nint sceneBoat = UnityBridge.FindSceneBoatRoot(pos, 8000f, out string _, boatKey);
                if (UnityBridge.IsAlive(sceneBoat))
                {
                    bool wasHidden = UnityBridge.SuppressedPierBoats.Contains(sceneBoat) && !UnityBridge.IsActiveInHierarchy(sceneBoat);
                    if (wasHidden) UnityBridge.SetActive(sceneBoat, true);
                    nint clone = 0;
                    try { clone = UnityBridge.Instantiate(sceneBoat); }
                    finally { if (wasHidden) UnityBridge.SetActive(sceneBoat, false); }
                    if (UnityBridge.IsAlive(clone))
                    {
                        UnityBridge.StripCloneComponents(clone);
                        UnityBridge.DisableAllAnimators(clone);
                        UnityBridge.SanitizeVehicleCloneRenderers(clone, false);
                        UnityBridge.SetActive(clone, true);
                        _ghostBoatGo = clone;
                        _ghostBoatTr = UnityBridge.GetTransformFromGameObject(clone);
                        UnityBridge.SetPosition(_ghostBoatTr, pos);
                        UnityBridge.SetRotation(_ghostBoatTr, Quaternion.Euler(0f, yawDeg, 0f));
                        return;
                    }
                }

                nint go = UnityBridge.CreatePrimitive(PrimitiveCube);
                if (UnityBridge.IsAlive(go))
                {
                    UnityBridge.RemoveCollider(go);
                    UnityBridge.SetRendererColor(go, new Color(0.42f, 0.27f, 0.16f, 1f));
                    _ghostBoatGo = go;
                    _ghostBoatTr = UnityBridge.GetTransformFromGameObject(go);
                    UnityBridge.SetLocalScale(_ghostBoatTr, new Vector3(1.55f, 0.38f, 3.8f));
                    UnityBridge.SetPosition(_ghostBoatTr, pos);
                    UnityBridge.SetRotation(_ghostBoatTr, Quaternion.Euler(0f, yawDeg, 0f));
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles are zeroed even when the object is already gone, so IsAlive fails and the next
        /// Ensure call builds a new one.
        /// </summary>
        private static void DestroyGhostBoat()
        {
            if (UnityBridge.IsAlive(_ghostBoatGo)) UnityBridge.Destroy(_ghostBoatGo);
            _ghostBoatGo = 0; _ghostBoatTr = 0;
        }

        /// <summary>
        /// The cube's renderers are turned off but its collider is kept, giving the character a
        /// solid surface under the feet on the moving deck.
        /// </summary>
        private static void EnsurePassengerDeck()
        {
            if (UnityBridge.IsAlive(_passengerDeckGo)) return;
            try
            {
                nint go = UnityBridge.CreatePrimitive(PrimitiveCube);
                if (!UnityBridge.IsAlive(go)) return;
                UnityBridge.SetRenderersEnabled(go, false);
                nint tr = UnityBridge.GetTransformFromGameObject(go);
                UnityBridge.SetLocalScale(tr, new Vector3(2.8f, 0.3f, 3.6f));
                _passengerDeckGo = go;
                _passengerDeckTr = tr;
            }
            catch { }
        }

        private static void DestroyPassengerDeck()
        {
            if (UnityBridge.IsAlive(_passengerDeckGo)) UnityBridge.Destroy(_passengerDeckGo);
            _passengerDeckGo = 0; _passengerDeckTr = 0;
        }

        /// <summary>
        /// Re-resolves whenever either cached handle is dead, so without a character controller the
        /// search runs on every call; with no root found, the fisher transform itself is moved.
        /// </summary>
        private static nint ResolveControllerRoot(nint localFisherTr, nint camTr)
        {
            if (!UnityBridge.IsAlive(_cachedLocalControllerTr) || !UnityBridge.IsAlive(_cachedLocalCharController))
            {
                _cachedLocalControllerTr = UnityBridge.FindLocalPlayerControllerRoot(localFisherTr, camTr, out _cachedLocalCharController);
                if (UnityBridge.IsAlive(_cachedLocalControllerTr))
                {
                    string rootName = UnityBridge.GetObjectName(_cachedLocalControllerTr);
                    ModLog.Info($"[PlayerRoot] Resolved real player controller root='{rootName}' (hasCC={UnityBridge.IsAlive(_cachedLocalCharController)}, sameAsFisher={_cachedLocalControllerTr == localFisherTr})");
                }
            }
            if (!UnityBridge.IsAlive(_cachedLocalControllerTr))
                return localFisherTr;
            return _cachedLocalControllerTr;
        }

        /// <summary>
        /// Moves the controller root so that the fisher transform lands on the target: fisher at y
        /// 1.0 over a root at 0.9 gives an offset of 0.1, so a target of 2.0 puts the root at 1.9.
        /// Offsets of 2.5 m or more are ignored and the root goes straight to the target. The
        /// character controller is off during the move, physics transforms are synced, and it is
        /// re-enabled afterwards unless keepCcDisabled is set.
        /// </summary>
        private static void TeleportLocalPlayer(nint localFisherTr, nint camTr, Vector3 targetFeetPos, bool keepCcDisabled)
        {
            try
            {
                nint controllerRoot = ResolveControllerRoot(localFisherTr, camTr);
                if (!UnityBridge.IsAlive(controllerRoot)) return;

                Vector3 placeRoot = targetFeetPos;
                if (UnityBridge.IsAlive(localFisherTr) && controllerRoot != localFisherTr)
                {
                    var fisherPos = UnityBridge.GetPosition(localFisherTr);
                    var rootPos = UnityBridge.GetPosition(controllerRoot);
                    var offset = fisherPos - rootPos;
                    if (offset.Magnitude < 2.5f)
                    {
                        placeRoot = targetFeetPos - offset;
                    }
                }

                // Finally re-enables the controller even if the move throws, unless passenger
                // placement wants it kept off.
                try
                {
                    if (UnityBridge.IsAlive(_cachedLocalCharController))
                    {
                        UnityBridge.SetColliderEnabled(_cachedLocalCharController, false);
                        _ccDisabledByMod = true;
                    }
                    UnityBridge.SetPosition(controllerRoot, placeRoot);
                    UnityBridge.SyncPhysicsTransforms();
                }
                finally
                {
                    if (!keepCcDisabled && UnityBridge.IsAlive(_cachedLocalCharController))
                    {
                        UnityBridge.SetColliderEnabled(_cachedLocalCharController, true);
                        _ccDisabledByMod = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Error("[TeleportLocalPlayer] Failed", ex);
                if (!keepCcDisabled && UnityBridge.IsAlive(_cachedLocalCharController))
                {
                    try { UnityBridge.SetColliderEnabled(_cachedLocalCharController, true); } catch { }
                    _ccDisabledByMod = false;
                }
            }
        }

        /// <summary>
        /// While in a boat with a fish hooked, the position is recorded; once out of the boat with
        /// the fish still on and more than 25 m away, the fisher is put back at that spot. The
        /// toast repeats at most every 5 seconds, and landing the fish clears the flag.
        /// </summary>
        public static void UpdateSmartBoatRent(ModConfig cfg, nint localFisherTr, Vector3 feetPos, bool inBoat, bool hasHookedFish, float now)
        {
            if (!cfg.EnableSmartBoatRent) return;
            if (!UnityBridge.IsAlive(localFisherTr)) return;

            if (inBoat && hasHookedFish)
            {
                _lastFightBoatPos = feetPos;
                _wasFightingInBoat = true;
                return;
            }

            if (_wasFightingInBoat && hasHookedFish)
            {
                float distFromPos = Vector3.Distance(feetPos, _lastFightBoatPos);
                if (distFromPos > 25.0f)
                {
                    UnityBridge.SetPosition(localFisherTr, _lastFightBoatPos);
                    if (now - _lastSmartRentNotice > 5.0f)
                    {
                        _lastSmartRentNotice = now;
                        FeatureOverlayUI.ShowToast("Умная аренда: удерживаем лодку, пока вываживаете рыбу!", 4);
                    }
                    return;
                }
            }

            if (!hasHookedFish) _wasFightingInBoat = false;
        }

        /// <summary>
        /// Turning beacons off destroys every buoy at once and forgets the nearest mark.
        /// </summary>
        public static void ToggleWorldBeacons()
        {
            _showWorldBeacons = !_showWorldBeacons;
            if (!_showWorldBeacons)
            {
                ClearAllMarkBeacons();
                _nearestWaterMark = null;
                _nearestWaterMarkDist = float.MaxValue;
            }
            FeatureOverlayUI.ShowToast(_showWorldBeacons ? "3D-буи меток: ВКЛ" : "3D-буи меток: ВЫКЛ", 4);
        }

        /// <summary>
        /// Removes the buoy locally right away and sends the server change in the background,
        /// returning true before the server answers; clearing OnWater on the shared mark keeps
        /// UpdateMapMarkBeacons from rebuilding it.
        /// </summary>
        public static bool TryRemoveNearestWaterMarkByKeyE(
            ExtraApiClient api,
            string scene)
        {
            ExtraMapMark? mark = _nearestWaterMark;
            if (mark == null || api == null || string.IsNullOrEmpty(scene)) return false;
            mark.OnWater = false;

            if (_markBeacons.TryGetValue(mark.Id, out var vis))
            {
                if (UnityBridge.IsAlive(vis.Root)) UnityBridge.Destroy(vis.Root);
                _markBeacons.Remove(mark.Id);
            }
            _nearestWaterMark = null;
            _nearestWaterMarkDist = float.MaxValue;

            // Id and label are copied before the async task so it does not depend on the mark
            // object afterwards.
            string markId = mark.Id;
            string markLabel = mark.Label;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var (_, waterMsg) = await api.ToggleMarkOnWaterAsync(scene, markId, false);
                FeatureOverlayUI.ShowToast(waterMsg, 4);
            });
            ModLog.Info($"[Journal] Removed 3D buoy from water via [E]: '{markLabel}' ({markId})");
            return true;
        }

        /// <summary>
        /// Each call picks the nearest on-water mark within 6.5 m horizontally, builds buoys for
        /// marks that lack a live one or whose label changed, animates each buoy, faces and scales
        /// its label toward the camera, and destroys buoys of marks no longer on water.
        /// </summary>
        public static void UpdateMapMarkBeacons(List<ExtraMapMark> marks, Vector3 playerPos, Vector3 camPos, float now)
        {
            if (!_showWorldBeacons || marks == null)
            {
                if (_markBeacons.Count > 0) ClearAllMarkBeacons();
                _nearestWaterMark = null;
                _nearestWaterMarkDist = float.MaxValue;
                return;
            }
            EnsureBuoyMeshLoaded();
            ExtraMapMark? closest = null;
            // When no mark is within range, the nearest mark becomes null and the stored distance
            // becomes 6.5, not float.MaxValue.
            float bestDist = 6.5f;
            var active = new HashSet<string>();
            foreach (var m in marks)
            {
                if (!m.OnWater) continue;
                active.Add(m.Id);

                float ddx = m.X - playerPos.x;
                float ddz = m.Z - playerPos.z;
                float dist = MathF.Sqrt(ddx * ddx + ddz * ddz);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    closest = m;
                }

                // A dead root or a changed label rebuilds the whole visual, destroying any old
                // root first.
                if (!_markBeacons.TryGetValue(m.Id, out var vis) || !UnityBridge.IsAlive(vis.Root) || !string.Equals(vis.Label, m.Label, StringComparison.Ordinal))
                {
                    if (_markBeacons.TryGetValue(m.Id, out var old) && UnityBridge.IsAlive(old.Root)) UnityBridge.Destroy(old.Root);
                    nint root = UnityBridge.CreateGameObject("RF4MP_Mark_" + m.Id);
                    // Without a root the mark gets no entry this call, so creation is retried next
                    // call.
                    if (!UnityBridge.IsAlive(root)) continue;
                    nint rootTr = UnityBridge.GetTransformFromGameObject(root);
                    float surfaceY = playerPos.y;
                    // Height comes from terrain sampled 20 m above the player's height, falling
                    // back to the player's height, then is raised to the waterline estimate if
                    // that is higher, so buoys float on the water.
                    if (UnityBridge.TrySampleTerrainHeight(new Vector3(m.X, playerPos.y + 20f, m.Z), out float ty)) surfaceY = ty;
                    float safeBoatWaterlineY = RemotePlayerAvatar.GetSafeBoatWaterlineY(new Vector3(m.X, surfaceY, m.Z));
                    if (safeBoatWaterlineY > surfaceY) surfaceY = safeBoatWaterlineY;
                    Vector3 basePos = new Vector3(m.X, surfaceY, m.Z);
                    UnityBridge.SetPosition(rootTr, basePos);

                    bool usedRealModel = false;
                    if (_buoyMesh != null)
                    {
                        nint meshGo = UnityBridge.CreateCustomMeshObject("BuoyMesh", _buoyMesh, _buoyTexPath, new Color(0.85f, 0.25f, 0.22f, 1f));
                        if (UnityBridge.IsAlive(meshGo))
                        {
                            nint meshTr = UnityBridge.GetTransformFromGameObject(meshGo);
                            UnityBridge.SetParent(meshTr, rootTr, false);
                            UnityBridge.SetLocalPosition(meshTr, Vector3.Zero);
                            UnityBridge.SetLocalRotation(meshTr, Quaternion.Identity);
                            UnityBridge.SetLocalScale(meshTr, Vector3.One);
                            usedRealModel = true;
                        }
                    }

                    if (!usedRealModel)
                    {
                        nint cylinder = UnityBridge.CreatePrimitive(PrimitiveCylinder);
                        if (UnityBridge.IsAlive(cylinder))
                        {
                            UnityBridge.RemoveCollider(cylinder);
                            nint cylTr = UnityBridge.GetTransformFromGameObject(cylinder);
                            UnityBridge.SetParent(cylTr, rootTr, false);
                            UnityBridge.SetLocalPosition(cylTr, new Vector3(0f, 0.14f, 0f));
                            UnityBridge.SetLocalScale(cylTr, new Vector3(0.32f, 0.16f, 0.32f));
                            UnityBridge.SetRendererUnlitColor(cylinder, new Color(0.76f, 0.18f, 0.16f, 1f));
                        }
                        nint sphere = UnityBridge.CreatePrimitive(PrimitiveSphere);
                        if (UnityBridge.IsAlive(sphere))
                        {
                            UnityBridge.RemoveCollider(sphere);
                            nint sphereTr = UnityBridge.GetTransformFromGameObject(sphere);
                            UnityBridge.SetParent(sphereTr, rootTr, false);
                            UnityBridge.SetLocalPosition(sphereTr, new Vector3(0f, 0.56f, 0f));
                            UnityBridge.SetLocalScale(sphereTr, new Vector3(0.11f, 0.11f, 0.11f));
                            UnityBridge.SetRendererUnlitColor(sphere, new Color(1f, 0.30f, 0.20f, 1f));
                        }
                    }

                    nint textGo = UnityBridge.CreateTextMesh(rootTr, m.Label, new Color(1f, 0.94f, 0.72f, 1f), 0.10f, 64);
                    nint textTr = 0;
                    if (UnityBridge.IsAlive(textGo))
                    {
                        textTr = UnityBridge.GetTransformFromComponent(textGo);
                        UnityBridge.SetLocalPosition(textTr, new Vector3(0f, 0.92f, 0f));
                        UnityBridge.SetLocalScale(textTr, new Vector3(0.055f, 0.055f, 0.055f));
                    }
                    vis = new WaterBuoyVisual { Root = root, RootTr = rootTr, LabelTm = textGo, LabelTr = textTr, BasePos = basePos, Label = m.Label, LastDisplayedText = m.Label };
                    _markBeacons[m.Id] = vis;
                }
                if (UnityBridge.IsAlive(vis.RootTr))
                {
                    // A position-derived phase offset keeps neighbouring buoys from bobbing in
                    // step: ±0.028 m bob, ±4.5 degrees tilt and ±3.5 degrees spin.
                    float offset = m.X * 0.31f + m.Z * 0.17f;
                    float bob = MathF.Sin(now * 2.1f + offset) * 0.028f;
                    float tilt = MathF.Sin(now * 1.6f + offset) * 4.5f;
                    float spin = MathF.Cos(now * 1.3f + offset) * 3.5f;
                    UnityBridge.SetPosition(vis.RootTr, vis.BasePos + new Vector3(0f, bob, 0f));
                    UnityBridge.SetRotation(vis.RootTr, Quaternion.Euler(spin, 0f, tilt));
                }
                if (UnityBridge.IsAlive(vis.LabelTr) && UnityBridge.IsAlive(vis.LabelTm))
                {
                    Vector3 labelWorld = vis.BasePos + new Vector3(0f, 0.95f, 0f);
                    Vector3 toCam = labelWorld - camPos;
                    float camDist = toCam.Magnitude;
                    // The label is rotated to the heading pointing from the camera to the label,
                    // so it turns with the viewer around the vertical axis only.
                    float yaw = MathF.Atan2(toCam.x, toCam.z) * (180f / MathF.PI);
                    UnityBridge.SetRotation(vis.LabelTr, Quaternion.Euler(0f, yaw, 0f));
                    // Label scale grows 0.0016 per metre from 0.055 and caps at 0.14: at 30 m it
                    // is 0.103, and from about 53 m on it stays at the cap.
                    float s = Math.Clamp(0.055f + camDist * 0.0016f, 0.055f, 0.14f);
                    UnityBridge.SetLocalScale(vis.LabelTr, new Vector3(s, s, s));
                    // Text is refreshed at most every 0.45 seconds and written only when the
                    // rounded distance changes.
                    if (now - vis.LastTextUpdateAt > 0.45f)
                    {
                        vis.LastTextUpdateAt = now;
                        string newText = $"{vis.Label} ({dist:F0}м)";
                        if (newText != vis.LastDisplayedText)
                        {
                            vis.LastDisplayedText = newText;
                            UnityBridge.SetTextMeshText(vis.LabelTm, newText);
                        }
                    }
                }
            }

            _nearestWaterMark = closest;
            _nearestWaterMarkDist = bestDist;

            // Stale ids are collected first, because the dictionary cannot be modified while it is
            // being enumerated.
            var stale = new List<string>();
            foreach (var kv in _markBeacons) if (!active.Contains(kv.Key)) stale.Add(kv.Key);
            foreach (var id in stale)
            {
                if (UnityBridge.IsAlive(_markBeacons[id].Root)) UnityBridge.Destroy(_markBeacons[id].Root);
                _markBeacons.Remove(id);
            }
        }

        /// <summary>
        /// Destroys each buoy's root, which removes its model and label with it, then empties the
        /// map.
        /// </summary>
        private static void ClearAllMarkBeacons()
        {
            foreach (var v in _markBeacons.Values) if (UnityBridge.IsAlive(v.Root)) UnityBridge.Destroy(v.Root);
            _markBeacons.Clear();
        }
    }
}
