/*
 * Creates and animates the in-scene copy of one remote player. That copy is a cloned character or
 * custom mesh, plus the rod, reel, line, bobber, held fish, headlamp, boat or ATV clone, parked
 * and boat-holder rods, and bite alarm pod. The constructor builds the root and its child parts
 * once. SetTargetState stores each received SyncPacket as targets. Each frame,
 * UpdateVehiclePreUpdate must run before UpdateFrame: it records the previous position, eases
 * position and vehicles, and sets IsDrivingAtv. UpdateFrame then places the body, drives the
 * animator and bones, and calls the rod, stand, holder, alarm, line and fish updates. Static
 * fields hold scene caches shared by every avatar until ResetSceneStatics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace RF4MultiplayerMod
{
    internal sealed partial class RemotePlayerAvatar
    {
        /// <summary>
        /// Root GameObject of the avatar. IsValid tests it, so every per-frame update returns early
        /// once it is gone or was never created.
        /// </summary>
        private nint _rootGo;
        private nint _rootTr;
        /// <summary>
        /// Transform under the root that holds the visible model, either the custom mesh holder or
        /// the cloned character.
        /// </summary>
        private nint _visualTr;
        /// <summary>
        /// Animator found in the cloned character. It stays zero for custom mesh avatars, and the
        /// animator block in UpdateFrame then does nothing.
        /// </summary>
        private nint _animator;
        /// <summary>
        /// The nameplate TextMesh and its transform exist only when BuildAvatar was asked to show a
        /// nameplate.
        /// </summary>
        private nint _nameplateTr;
        private nint _textMesh;

        /// <summary>
        /// True only when the character prefab clone path succeeded. UpdateFrame gates animator
        /// driving and bone sync on it, so a custom mesh avatar never gets bone poses.
        /// </summary>
        private bool _usesNativePrefab;

        // Native RF4 upper-body bone sync (mirrors the sender's local pose)
        private nint[] _upperBones = Array.Empty<nint>();
        /// <summary>
        /// Current (eased) and target bone rotations, one per name in RigAndRodSync.UpperBoneNames.
        /// The code treats indices 3 to 5 and 7 to 9 as the two arm chains (upper arm, forearm,
        /// hand) and uses index 1 for the head and torso twist. The current rotation eases toward
        /// the target every frame.
        /// </summary>
        private readonly Quaternion[] _curBoneRots = new Quaternion[RigAndRodSync.UpperBoneNames.Length];
        private readonly Quaternion[] _tgtBoneRots = new Quaternion[RigAndRodSync.UpperBoneNames.Length];
        /// <summary>
        /// Per-bone flag from the last unpacked pose. A bone without a valid entry is neither eased
        /// nor swung.
        /// </summary>
        private readonly bool[] _boneValid = new bool[RigAndRodSync.UpperBoneNames.Length];
        /// <summary>
        /// Set once any packet delivers a usable bone pose. Until then UpdateFrame leaves the bones
        /// to the animator.
        /// </summary>
        private bool _hasBonePose;
        /// <summary>
        /// Makes the first received pose copy straight into the current rotations, so the arms do
        /// not ease in from identity.
        /// </summary>
        private bool _bonesInitialized;

        // Bending rod
        private const int SmoothRodSegCount = 18;
        /// <summary>
        /// Number of guide ring primitives built along the procedural rod. SmoothRodSegCount (18)
        /// matches the SegRadii table length.
        /// </summary>
        private const int GuideRingCount = 8;
        private nint _remoteRodSocket; // DTF_R_GUN_out (right hand) on the remote's model
        private nint _remoteRodSocketL; // DTF_L_GUN_out (left hand) on the remote's model
        /// <summary>
        /// Container for the procedural rod parts, the reel holder and the cloned real rod. It is
        /// created with no parent, so these parts are placed in world space rather than following
        /// the avatar root's scale.
        /// </summary>
        private nint _rodContainerGo;
        private nint _rodRearGripGo;
        private nint _rodRearGripTr;
        private nint _rodForeGripGo;
        private nint _rodForeGripTr;
        private nint _rodFerruleGo;
        private nint _rodFerruleTr;
        private nint _rodReelGo;
        private nint _rodReelTr;
        /// <summary>
        /// Holder of the primitive reel built in BuildBendingRodAndLine. It is switched off
        /// whenever a cloned real reel is alive.
        /// </summary>
        private nint _fallbackReelPartsGo;
        /// <summary>
        /// GameObjects and transforms of the 18 procedural rod segments and the 8 guide rings,
        /// filled once at build.
        /// </summary>
        private readonly nint[] _rodSegGos = new nint[SmoothRodSegCount];
        private readonly nint[] _rodSegTrs = new nint[SmoothRodSegCount];
        private readonly nint[] _guideRingGos = new nint[GuideRingCount];
        private readonly nint[] _guideRingTrs = new nint[GuideRingCount];

        // REAL 3D RF4 rod + reel meshes (cloned from the game's prefabs) for remote players
        private nint _realRodGo;
        private nint _realRodTr;
        private nint _realRodReelSocketTr; // rod's own reel seat bone (world)
        /// <summary>
        /// Bones, rest rotations, rest axes, hand offset and rest span of the cloned rod, all taken
        /// from RigAndRodSync.AnalyzeRealRodPrefab. They are reset together whenever the rod key
        /// changes.
        /// </summary>
        private nint[] _realRodBones = Array.Empty<nint>();
        private Quaternion[] _realRodRestLocalRots = Array.Empty<Quaternion>();
        /// <summary>
        /// Defaults used until a rod has been analysed: forward is up and down is negative z.
        /// </summary>
        private Vector3 _realRodRestFwd = Vector3.Up;
        private Vector3 _realRodRestDown = new Vector3(0, 0, -1);
        private Vector3 _realRodHandOffset;
        /// <summary>
        /// Mirrors the last value passed to SetProceduralRodPartsVisible.
        /// </summary>
        private bool _proceduralRodPartsShown = true;
        private float _realRodRestSpan; // straight rest length of the cloned rod prefab
        /// <summary>
        /// True only while a cloned rod passed analysis with a span of at least 0.85 m.
        /// </summary>
        private bool _realRodValid;
        /// <summary>
        /// Key of the rod currently loaded. A case-insensitive change triggers a destroy and reload
        /// in EnsureRealRodAndReel.
        /// </summary>
        private string _loadedRodKey = "";
        private nint _realReelGo;
        private nint _realReelHandleTr;
        private nint _realReelRotorTr;
        private nint _realReelSpoolTr;
        private Vector3 _realReelSpoolBasePos; // rest-pose spool world position (read once at attach)
        /// <summary>
        /// Rest local rotations of the reel handle and rotor. UpdateReelCrankSpin restores them
        /// each frame before adding the crank angles, so rotations never accumulate.
        /// </summary>
        private Quaternion _realReelHandleBaseRot = Quaternion.Identity;
        private Quaternion _realReelRotorBaseRot = Quaternion.Identity;
        private string _loadedReelKey = "";
        /// <summary>
        /// Part of the reel reload condition. A reel stays the same key but is rebuilt if it
        /// switches between top mount and underneath.
        /// </summary>
        private bool _reelIsTopMount;

        // Reel crank animation
        private float _reelCrankAngle;
        private float _reelRotorAngle;
        private bool _hasPrevHandAngle;
        /// <summary>
        /// Hand angle on the previous tracked frame. It is valid only while _hasPrevHandAngle is
        /// true.
        /// </summary>
        private float _prevHandAngleDeg;
        /// <summary>
        /// Vector from the handle pivot to the handle tip in the handle's local space, found once
        /// per reel by ResolveCrankArm.
        /// </summary>
        private Vector3 _crankArmLocal;
        private bool _hasCrankArm;
        /// <summary>
        /// Running estimate of the circle the cranking hand moves on, in the reel's forward and up
        /// axes. _orbitInit is cleared whenever tracking stops.
        /// </summary>
        private float _orbitCenterFwd;
        private float _orbitCenterUp;
        private float _orbitRadius;
        private bool _orbitInit;

        // Rod stands, parked rods and boat rod holders
        private readonly RodStand _mainStand = new RodStand();
        /// <summary>
        /// Three parked-rod slots and two boat-holder slots. The array lengths cap how many packet
        /// entries are drawn; further entries are ignored.
        /// </summary>
        private readonly ParkedStandRodSlot[] _parkedSlots = { new ParkedStandRodSlot(), new ParkedStandRodSlot(), new ParkedStandRodSlot() };
        private readonly BoatHolderRodSlot[] _boatHolderSlots = { new BoatHolderRodSlot(), new BoatHolderRodSlot() };

        // Bite alarm pod
        private nint _bitePodRootGo;
        /// <summary>
        /// Bite alarm pod, built on first need. _biteActiveColorMode is 0 for no LED lit, 1 for
        /// cyan and 2 for red.
        /// </summary>
        private nint _bitePodRootTr;
        private nint _biteCyanLedGo;
        private nint _biteRedLedGo;
        private bool _bitePodShown;
        private int _biteActiveColorMode;

        private Vector3 _lastRodTipWorld;
        private bool _hasRodCurve;
        private bool _rodCurveInit;
        /// <summary>
        /// Rod curve points, current and target, sized by RigAndRodSync.RodPointCount.
        /// SetTargetState copies the first target straight into the current array.
        /// </summary>
        private readonly Vector3[] _curRodRelPts = new Vector3[RigAndRodSync.RodPointCount];
        private readonly Vector3[] _tgtRodRelPts = new Vector3[RigAndRodSync.RodPointCount];

        /// <summary>
        /// Line points, current and target. _lastLinePtsAt lets them survive a short gap in
        /// packets.
        /// </summary>
        private readonly Vector3[] _curLinePts = new Vector3[RigAndRodSync.LinePointCount];
        private readonly Vector3[] _tgtLinePts = new Vector3[RigAndRodSync.LinePointCount];
        private bool _hasLinePts;
        private bool _linePtsInit;
        private bool _lineShown;
        private bool _leaderShown;
        /// <summary>
        /// Timestamps start at -100 s, so any "seconds since" test treats them as long ago on the
        /// first frame.
        /// </summary>
        private float _lastFishSeenAt = -100f;
        private float _lastLinePtsAt = -100f;
        private float _fishLoadFailUntil = -100f;
        private bool _rodShown;
        private bool _reelShown;

        // Procedural swing
        private float _armSwingPhase;
        /// <summary>
        /// Arm swing phase in radians, the eased swing weight (0 to 1), the eased sprint blend (0
        /// to 1), and a hysteresis flag for starting and stopping the swing.
        /// </summary>
        private float _armSwingWeight;
        private float _sprintBlend;
        private bool _armSwingActive;

        // Dynamic rod/line colors (brand + line-HEX) — applied from the packed BaitName field, cached per-avatar.
        private int _appliedRodColor = -1;
        private int _appliedRodStyle = -1;
        private string _appliedRodSkinKey = "";
        private string _loadedBobberKey = "";
        private string _loadedBaitKey = "";
        private string _appliedLineHex = "";
        /// <summary>
        /// Bait size class last applied. BuildBendingRodAndLine sets it to -2.
        /// </summary>
        private int _appliedBaitSizeClass = -1;
        private float _lastFishScale;
        private bool _ringsShown;
        private nint _lineLr;
        private nint _lineGo;
        private nint _leaderLr;
        private nint _leaderGo;
        private nint _bobberGo;
        private nint _bobberTr;
        private nint _fallbackBobberGo;
        private nint _realBobberGo;
        private nint _hookGo;
        private nint _hookTr;
        private nint _sinkerGo;
        private nint _hookMetalLr;
        private nint _hookMetalGo;
        private nint _wormLr;
        private nint _wormGroupGo;
        private nint _pelletGo;
        private nint _realBaitGo;
        private bool _floatHookPartsShown = true;

        // Headlamp
        private nint _headlampGo;
        /// <summary>
        /// Headlamp root. _currentPitch eases toward the clamped packet pitch and tilts the lamp.
        /// </summary>
        private nint _headlampTr;
        private bool _headlampShown;
        private float _currentPitch;

        // Hooked / held fish — real RF4 fish prefab with a procedural fallback.
        private nint _fishGo;
        /// <summary>
        /// Procedural fish root and its tail pivot, used as a fallback to the cloned fish prefab.
        /// </summary>
        private nint _fishTr;
        private nint _fishTailTr;
        private nint _realFishGo;
        private nint _realFishTr;
        /// <summary>
        /// Mouth offset, body center and length, and bottom height of the cloned fish in its local
        /// space. They are measured in LoadRealFish; the defaults hold until then.
        /// </summary>
        private Vector3 _realFishMouthLocal;
        private Vector3 _realFishCenterLocal;
        private float _realFishLengthLocal = 0.36f;
        private float _realFishBottomYLocal = -0.04f;
        /// <summary>
        /// Smoothed pose state for the fish.
        /// </summary>
        private Vector3 _smoothFishPos;
        private float _smoothFishYaw;
        private float _smoothFishPitch;
        private bool _fishSmoothInit;
        private bool _fishShown;
        private string _loadedFishKey = "";

        // Boats
        private nint _boatGo;
        /// <summary>
        /// Boat clone of this avatar. _boatBuildAttempted and _lastBoatBuildTryAt limit rebuild
        /// attempts to one every 1.5 s while the clone is missing.
        /// </summary>
        private nint _boatTr;
        private bool _boatShown;
        private bool _boatBuildAttempted;
        private bool _boatIsNativeClone;
        private string _loadedBoatKey = "";
        /// <summary>
        /// Water height taken from the cloned scene boat. It is the fallback whenever the exact
        /// water level cannot be read.
        /// </summary>
        private float _boatWaterlineY;
        /// <summary>
        /// Smoothed boat yaw and position. They snap instead of easing on the first frame or after
        /// a jump of more than 15 m.
        /// </summary>
        private float _curBoatYaw;
        private Vector3 _curBoatPos;
        private bool _boatYawInit;
        private float _lastBoatBuildTryAt = -100f;

        // ATV
        private nint _atvGo;
        /// <summary>
        /// ATV clone of this avatar, built at most once per continuous stretch of ATV driving.
        /// </summary>
        private nint _atvTr;
        private bool _atvBuildAttempted;
        private bool _atvShown;
        /// <summary>
        /// Stays true after the player leaves the ATV, so the clone remains parked where it was.
        /// Entering a boat clears it.
        /// </summary>
        private bool _hasParkedAtvOnRoad;
        private float _curAtvYaw;
        private Vector3 _curAtvPos;
        private Vector3 _prevAtvWorldPos;
        private bool _atvYawInit;
        /// <summary>
        /// Accumulated wheel spin (degrees, kept under 360 in magnitude) and eased steering angle,
        /// applied by AnimateAtvWheelsAndSteering.
        /// </summary>
        private float _atvWheelSpinDeg;
        private float _atvSteerDeg;
        private nint _atvRudderTr;
        private Quaternion _atvRudderRestRot = Quaternion.Identity;
        /// <summary>
        /// Wheel transform, rest local rotation, and whether it is a front wheel (front wheels turn
        /// with the steering).
        /// </summary>
        private readonly List<(nint, Quaternion, bool)> _atvWheels = new List<(nint, Quaternion, bool)>(4);
        private readonly List<(nint, Quaternion)> _atvSteerPivots = new List<(nint, Quaternion)>(4);
        /// <summary>
        /// Smoothed body yaw for a seated or ATV passenger, taken from the packet's ThrowSpeedMult
        /// field.
        /// </summary>
        private float _atvPassengerBodyYaw;
        private bool _atvPassengerYawInit;

        // Network-driven movement state
        private Vector3 _currentPos;
        /// <summary>
        /// Network targets and the eased values that chase them.
        /// </summary>
        private Vector3 _targetPos;
        private float _currentYaw;
        private float _targetYaw;
        private float _targetPitch;
        private float _targetSpeed;
        /// <summary>
        /// The last packet received. It is null until SetTargetState runs, and every reader checks
        /// for that.
        /// </summary>
        private SyncPacket _latestPacket;
        /// <summary>
        /// Smoothed animator inputs, reset to zero while seated in a vehicle.
        /// </summary>
        private float _smoothSpeed;
        private float _smoothFwd;
        private float _smoothRight;
        private float _lastNameUpdateTime;
        private string _lastNameDisplayed = "";
        /// <summary>
        /// Position before this frame's easing, written by UpdateVehiclePreUpdate. UpdateFrame uses
        /// it to measure observed speed.
        /// </summary>
        private Vector3 _prevFramePos;

        // Scene dock boat / parked ATV cache shared by all remote avatars; renderer flags are kept so they can be restored.
        private static nint _sceneDockBoatGo;
        private static nint[] _dockBoatRenderers = Array.Empty<nint>();
        private static bool _dockBoatHidden;
        /// <summary>
        /// NaN means the scene boat waterline has not been measured yet.
        /// </summary>
        private static float _cachedSceneBoatWaterlineY = float.NaN;
        private static nint _sceneParkedAtvGo;
        private static nint[] _parkedAtvRenderers = Array.Empty<nint>();
        private static bool _parkedAtvHidden;
        /// <summary>
        /// Prefab cache keyed by the requested path, shared by every avatar.
        /// </summary>
        private static nint _cachedCharacterPrefab;
        private static string _cachedPrefabPath = "";

        /// <summary>
        /// Eight blank colors. Entry 0 paints the procedural segments at build; slots pick one by
        /// index modulo 8, and ResolveRodBrandColor uses them as a fallback.
        /// </summary>
        private static readonly Color[] RodBlankPalette =
        {
            new Color(0.11f, 0.13f, 0.17f, 1f),
            new Color(0.13f, 0.22f, 0.42f, 1f),
            new Color(0.36f, 0.12f, 0.12f, 1f),
            new Color(0.14f, 0.28f, 0.18f, 1f),
            new Color(0.28f, 0.22f, 0.14f, 1f),
            new Color(0.2f, 0.2f, 0.22f, 1f),
            new Color(0.38f, 0.28f, 0.1f, 1f),
            new Color(0.1f, 0.26f, 0.32f, 1f)
        };

        /// <summary>
        /// Eighteen radii, one per procedural rod segment, decreasing with the index from 0.0132 to
        /// 0.0032.
        /// </summary>
        private static readonly float[] SegRadii =
        {
            0.0132f, 0.0124f, 0.0116f, 0.0108f, 0.01f, 0.0092f, 0.0085f, 0.0078f, 0.0071f,
            0.0065f, 0.0059f, 0.0054f, 0.0049f, 0.0045f, 0.0041f, 0.0038f, 0.0035f, 0.0032f
        };

        /// <summary>
        /// Drops every shared scene reference and cached prefab without touching the objects
        /// themselves. The next lookups then search the scene and load prefabs again.
        /// </summary>
        public static void ResetSceneStatics()
        {
            _sceneDockBoatGo = IntPtr.Zero;
            _dockBoatRenderers = Array.Empty<nint>();
            _dockBoatHidden = false;
            _cachedSceneBoatWaterlineY = float.NaN;
            _sceneParkedAtvGo = IntPtr.Zero;
            _parkedAtvRenderers = Array.Empty<nint>();
            _parkedAtvHidden = false;
            _cachedCharacterPrefab = IntPtr.Zero;
            _cachedPrefabPath = "";
        }

        /// <summary>
        /// Re-enables parked ATV renderers only if an earlier pass left them hidden, and clears the
        /// flag so the restore happens once.
        /// </summary>
        public static void UpdateParkedAtvVisibility(bool hideParkedAtv, Vector3 searchOrigin, nint localExcludeAtvGo)
        {
            // Parked ATV is no longer suppressed — only restore renderers hidden by an earlier pass.
            if (_parkedAtvHidden)
            {
                _parkedAtvHidden = false;
                if (_parkedAtvRenderers.Length > 0) UnityBridge.SetRendererArrayEnabled(_parkedAtvRenderers, true);
            }
        }

        /// <summary>
        /// Returns the cached waterline once one has been measured; the cache lasts until
        /// ResetSceneStatics. Otherwise it searches for a scene boat within 900 m of nearPos and
        /// caches that boat's height. When no boat is found it returns 0.65 without caching, so the
        /// next call searches again.
        /// </summary>
        public static float GetSafeBoatWaterlineY(Vector3 nearPos)
        {
            if (float.IsFinite(_cachedSceneBoatWaterlineY)) return _cachedSceneBoatWaterlineY;
            // A dead or missing cached boat forces a new search. Its renderer list is emptied
            // because it belonged to the old boat.
            if (!UnityBridge.IsAlive(_sceneDockBoatGo))
            {
                _sceneDockBoatGo = UnityBridge.FindSceneBoatRoot(nearPos, 900f, out _, null);
                _dockBoatRenderers = Array.Empty<nint>();
            }

            if (UnityBridge.IsAlive(_sceneDockBoatGo))
            {
                var t = UnityBridge.GetTransformFromGameObject(_sceneDockBoatGo);
                if (UnityBridge.IsAlive(t))
                {
                    _cachedSceneBoatWaterlineY = UnityBridge.GetPosition(t).y;
                    return _cachedSceneBoatWaterlineY;
                }
            }
            return 0.65f;
        }

        /// <summary>
        /// Mirrors UpdateParkedAtvVisibility for the dock boat: it only restores renderers left
        /// hidden earlier and clears the flag.
        /// </summary>
        public static void UpdateDockBoatVisibility(bool hideDockBoat, Vector3 searchOrigin)
        {
            // Dock boat is no longer suppressed — only restore renderers hidden by an earlier pass.
            if (_dockBoatHidden)
            {
                _dockBoatHidden = false;
                if (_dockBoatRenderers.Length > 0) UnityBridge.SetRendererArrayEnabled(_dockBoatRenderers, true);
            }
        }

        /// <summary>
        /// True while the root object exists. Update methods test it first.
        /// </summary>
        public bool IsValid => UnityBridge.IsAlive(_rootGo);
        public nint AnimatorPtr => _animator;
        // Remote player has a boat clone on screen.
        public bool IsDrivingBoat => _boatShown && UnityBridge.IsAlive(_boatTr);
        // Remote player is driving an ATV.
        public bool IsDrivingAtv { get; private set; }
        // Remote ATV clone is on screen (driving or parked).
        public bool HasVisibleAtv => _atvShown && UnityBridge.IsAlive(_atvTr);
        public string Id { get; }
        public string Name { get; private set; }
        // Smoothed world position of this player's boat clone.
        public Vector3 LiveBoatWorldPos { get; private set; }
        public float LiveBoatYaw => _curBoatYaw; // boat yaw (degrees) from the smoothed drift state
        public string LoadedBoatKey => _loadedBoatKey;
        // Smoothed world position / yaw of this player's ATV clone.
        public Vector3 LiveAtvWorldPos => _curAtvPos;
        public float LiveAtvYaw => _curAtvYaw;

        /// <summary>
        /// Starts current and target at the same pose so there is no glide on the first frame.
        /// Bones start at identity, and a blank name falls back to "Fisher".
        /// </summary>
        public RemotePlayerAvatar(string id, string name, Vector3 initialPos, float initialYaw, float scale, bool showNameplate, string characterPrefabPath, ObjMeshData customObj, string customTexturePath)
        {
            Id = id;
            Name = string.IsNullOrWhiteSpace(name) ? "Fisher" : name;
            _currentPos = initialPos;
            _targetPos = initialPos;
            _currentYaw = initialYaw;
            _targetYaw = initialYaw;
            for (int i = 0; i < _curBoneRots.Length; i++)
            {
                _curBoneRots[i] = Quaternion.Identity;
                _tgtBoneRots[i] = Quaternion.Identity;
            }
            BuildAvatar(scale, showNameplate, characterPrefabPath, customObj, customTexturePath);
        }

        /// <summary>
        /// Returns the cached prefab when the same preferred path is asked for again. Otherwise it
        /// tries the preferred path, then three fixed character paths, in order. The cache is keyed
        /// by the preferred path even when a fallback loaded, so later requests with that path
        /// reuse the fallback. It returns zero when every candidate fails.
        /// </summary>
        private static nint ResolveCharacterPrefab(string preferredPath)
        {
            if (UnityBridge.IsAlive(_cachedCharacterPrefab) && string.Equals(_cachedPrefabPath, preferredPath, StringComparison.Ordinal))
                return _cachedCharacterPrefab;

            string[] candidates = { preferredPath, "characters/pers_m_1", "characters/pers_m_1_sea", "characters/pers_m_1_ui" };
            foreach (var path in candidates)
            {
                // A blank preferred path is skipped, so the fixed candidates are tried directly.
                if (string.IsNullOrWhiteSpace(path)) continue;
                var prefab = UnityBridge.LoadResourceGameObject(path);
                if (UnityBridge.IsAlive(prefab))
                {
                    _cachedCharacterPrefab = prefab;
                    _cachedPrefabPath = preferredPath;
                    ModLog.Info("Loaded native RF4 3D character prefab: '" + path + "'");
                    return prefab;
                }
            }
            ModLog.Warn("Could not load native RF4 character prefab from Resources.");
            return IntPtr.Zero;
        }

        /// <summary>
        /// Builds the root and scales it uniformly by the given scale, so every child under the
        /// root inherits that scale. A supplied OBJ mesh is used first. If none is given, or it
        /// fails to build, the character prefab is cloned instead, which alone gives an animator,
        /// bones, rod sockets and rod/line parts. The nameplate is added last.
        /// </summary>
        private void BuildAvatar(float scale, bool showNameplate, string characterPrefabPath, ObjMeshData customObj, string customTexturePath)
        {
            _rootGo = UnityBridge.CreateGameObject("RF4MP_Player_" + Id);
            // Without a root nothing else is built. IsValid then stays false and every update
            // returns at once.
            if (!UnityBridge.IsAlive(_rootGo)) return;

            _rootTr = UnityBridge.GetTransformFromGameObject(_rootGo);
            UnityBridge.SetPosition(_rootTr, _currentPos);
            UnityBridge.SetRotation(_rootTr, Quaternion.Euler(0f, _currentYaw, 0f));
            UnityBridge.SetLocalScale(_rootTr, new Vector3(scale, scale, scale));

            bool built = false;
            if (customObj != null)
            {
                var visualGo = UnityBridge.CreateGameObject("Visual");
                _visualTr = UnityBridge.GetTransformFromGameObject(visualGo);
                UnityBridge.SetParent(_visualTr, _rootTr, false);
                var customGo = UnityBridge.CreateCustomMeshObject("CustomModel", customObj, customTexturePath, new Color(0.8f, 0.8f, 0.8f, 1f));
                if (UnityBridge.IsAlive(customGo))
                {
                    var customTr = UnityBridge.GetTransformFromGameObject(customGo);
                    UnityBridge.SetParent(customTr, _visualTr, false);
                    UnityBridge.SetLocalPosition(customTr, Vector3.Zero);
                    built = true;
                }
            }

            // Prefab path, taken when there is no custom mesh or it failed to build.
            if (!built)
            {
                var prefab = ResolveCharacterPrefab(characterPrefabPath);
                if (UnityBridge.IsAlive(prefab))
                {
                    var clone = UnityBridge.Instantiate(prefab);
                    if (UnityBridge.IsAlive(clone))
                    {
                        // The clone is stripped, activated and forced visible before it is
                        // parented, so it renders as a plain visual.
                        UnityBridge.StripCloneComponents(clone);
                        UnityBridge.SetActive(clone, true);
                        UnityBridge.EnsureRenderersVisible(clone);
                        _visualTr = UnityBridge.GetTransformFromGameObject(clone);
                        UnityBridge.SetParent(_visualTr, _rootTr, false);
                        // Resets the local transform so the model sits exactly on the root, which
                        // carries the network position and yaw.
                        UnityBridge.SetLocalPosition(_visualTr, Vector3.Zero);
                        UnityBridge.SetLocalRotation(_visualTr, Quaternion.Identity);
                        UnityBridge.SetLocalScale(_visualTr, Vector3.One);

                        // Root motion is turned off because position comes from the network. The
                        // movement and boat parameters start at rest until the first packet.
                        _animator = UnityBridge.GetAnimatorInChildren(clone);
                        if (UnityBridge.IsAlive(_animator))
                        {
                            UnityBridge.SetBehaviourEnabled(_animator, true);
                            UnityBridge.AnimatorSetApplyRootMotion(_animator, false);
                            UnityBridge.AnimatorSetUpdateMode(_animator, 0);
                            UnityBridge.AnimatorSetFloat(_animator, "moveSpeed", 0f);
                            UnityBridge.AnimatorSetFloat(_animator, "input_fwd", 0f);
                            UnityBridge.AnimatorSetFloat(_animator, "input_right", 0f);
                            UnityBridge.AnimatorSetBool(_animator, "item_in_hands", false);
                            UnityBridge.AnimatorSetBool(_animator, "boat", false);
                            UnityBridge.AnimatorSetInt(_animator, "boat_pose", 0);
                        }

                        // liveBones only feeds the log line. Dead bones stay in the array, and
                        // later code checks each one before use.
                        _upperBones = RigAndRodSync.ResolveUpperBones(_visualTr);
                        int liveBones = 0;
                        for (int i = 0; i < _upperBones.Length; i++)
                        {
                            if (UnityBridge.IsAlive(_upperBones[i])) liveBones++;
                        }

                        // Right-hand rod socket: the out-socket first, then the base socket, then
                        // the hand bone, each searched up to depth 16. The left socket below
                        // follows the same chain.
                        _remoteRodSocket = UnityBridge.FindChildRecursive(_visualTr, "DTF_R_GUN_out", 16);
                        if (!UnityBridge.IsAlive(_remoteRodSocket))
                            _remoteRodSocket = UnityBridge.FindChildRecursive(_visualTr, "DTF_R_GUN", 16);
                        if (!UnityBridge.IsAlive(_remoteRodSocket))
                            _remoteRodSocket = UnityBridge.FindChildRecursive(_visualTr, "ex_RightHand", 16);

                        _remoteRodSocketL = UnityBridge.FindChildRecursive(_visualTr, "DTF_L_GUN_out", 16);
                        if (!UnityBridge.IsAlive(_remoteRodSocketL))
                            _remoteRodSocketL = UnityBridge.FindChildRecursive(_visualTr, "DTF_L_GUN", 16);
                        if (!UnityBridge.IsAlive(_remoteRodSocketL))
                            _remoteRodSocketL = UnityBridge.FindChildRecursive(_visualTr, "ex_LeftHand", 16);

                        // Rod, line, bobber, hook, fish and headlamp are built only for the prefab
                        // character, so a custom mesh avatar has none of them.
                        BuildBendingRodAndLine();
                        _usesNativePrefab = true;
                        built = true;
                        ModLog.Info($"Instantiated realistic RF4 character for '{Name}' (animator={UnityBridge.IsAlive(_animator)}, upperBones={liveBones}/{_upperBones.Length}, line={UnityBridge.IsAlive(_lineLr)})");
                    }
                }
            }

            // The nameplate is parented to the root, 1.98 local units above it. It scales with the
            // root, and UpdateFrame turns it toward the camera.
            if (showNameplate)
            {
                _textMesh = UnityBridge.CreateTextMesh(_rootTr, Name, new Color(1f, 1f, 1f, 1f), 0.1f, 64);
                if (UnityBridge.IsAlive(_textMesh))
                {
                    _nameplateTr = UnityBridge.GetTransformFromComponent(_textMesh);
                    UnityBridge.SetLocalPosition(_nameplateTr, new Vector3(0f, 1.98f, 0f));
                    UnityBridge.SetLocalScale(_nameplateTr, new Vector3(0.09f, 0.09f, 0.09f));
                }
            }
        }

        /// <summary>
        /// Creates every procedural fishing part hidden or inactive; the per-frame updates later
        /// show and place them. The container has no parent, so its parts are positioned in world
        /// space. Line and leader renderers are created without a parent for the same reason.
        /// </summary>
        private void BuildBendingRodAndLine()
        {
            _rodContainerGo = UnityBridge.CreateGameObject("RF4MP_BendingRod_" + Id);
            var containerTr = UnityBridge.GetTransformFromGameObject(_rodContainerGo);

            // Rear grip, fore grip and ferrule are cylinder primitives colored like cork and
            // metal. Their sizes are set per frame elsewhere.
            _rodRearGripGo = CreateStandalonePart(containerTr, UnityBridge.PrimitiveCylinder, new Color(0.58f, 0.43f, 0.25f, 1f));
            _rodRearGripTr = UnityBridge.GetTransformFromGameObject(_rodRearGripGo);
            _rodForeGripGo = CreateStandalonePart(containerTr, UnityBridge.PrimitiveCylinder, new Color(0.58f, 0.43f, 0.25f, 1f));
            _rodForeGripTr = UnityBridge.GetTransformFromGameObject(_rodForeGripGo);
            _rodFerruleGo = CreateStandalonePart(containerTr, UnityBridge.PrimitiveCylinder, new Color(0.75f, 0.78f, 0.82f, 1f));
            _rodFerruleTr = UnityBridge.GetTransformFromGameObject(_rodFerruleGo);

            // Reel holder under the container. A cloned real reel or the fallback primitives sit
            // under it.
            _rodReelGo = UnityBridge.CreateGameObject("RF4MP_Reel");
            _rodReelTr = UnityBridge.GetTransformFromGameObject(_rodReelGo);
            UnityBridge.SetParent(_rodReelTr, containerTr, false);

            _fallbackReelPartsGo = UnityBridge.CreateGameObject("FallbackReelParts");
            var fallbackReelTr = UnityBridge.GetTransformFromGameObject(_fallbackReelPartsGo);
            UnityBridge.SetParent(fallbackReelTr, _rodReelTr, false);

            // Fallback reel made of primitives offset along negative z: foot, a stem tilted -22°,
            // body, spool and handle.
            var reelFootTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(fallbackReelTr, UnityBridge.PrimitiveCube, new Color(0.22f, 0.24f, 0.28f, 1f)));
            UnityBridge.SetLocalPosition(reelFootTr, new Vector3(0f, 0f, -0.008f));
            UnityBridge.SetLocalScale(reelFootTr, new Vector3(0.014f, 0.065f, 0.01f));

            var reelStemTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(fallbackReelTr, UnityBridge.PrimitiveCube, new Color(0.45f, 0.48f, 0.54f, 1f)));
            UnityBridge.SetLocalPosition(reelStemTr, new Vector3(0f, -0.008f, -0.032f));
            UnityBridge.SetLocalRotation(reelStemTr, Quaternion.Euler(-22f, 0f, 0f));
            UnityBridge.SetLocalScale(reelStemTr, new Vector3(0.01f, 0.018f, 0.052f));

            var reelBodyTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(fallbackReelTr, UnityBridge.PrimitiveSphere, new Color(0.16f, 0.18f, 0.22f, 1f)));
            UnityBridge.SetLocalPosition(reelBodyTr, new Vector3(0f, -0.012f, -0.062f));
            UnityBridge.SetLocalScale(reelBodyTr, new Vector3(0.036f, 0.052f, 0.044f));

            var reelSpoolTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(fallbackReelTr, UnityBridge.PrimitiveCylinder, new Color(0.76f, 0.64f, 0.28f, 1f)));
            UnityBridge.SetLocalPosition(reelSpoolTr, new Vector3(0f, 0.022f, -0.062f));
            UnityBridge.SetLocalScale(reelSpoolTr, new Vector3(0.042f, 0.024f, 0.042f));

            var reelHandleTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(fallbackReelTr, UnityBridge.PrimitiveCube, new Color(0.68f, 0.72f, 0.76f, 1f)));
            UnityBridge.SetLocalPosition(reelHandleTr, new Vector3(-0.032f, -0.01f, -0.062f));
            UnityBridge.SetLocalScale(reelHandleTr, new Vector3(0.045f, 0.007f, 0.007f));

            // Segments start in palette entry 0. Color, style and sizes are applied later.
            for (int i = 0; i < _rodSegGos.Length; i++)
            {
                _rodSegGos[i] = CreateStandalonePart(containerTr, UnityBridge.PrimitiveCylinder, RodBlankPalette[0]);
                _rodSegTrs[i] = UnityBridge.GetTransformFromGameObject(_rodSegGos[i]);
            }
            // Guide rings start hidden. SetProceduralRodPartsVisible shows them only when a reel
            // is present.
            for (int i = 0; i < _guideRingGos.Length; i++)
            {
                _guideRingGos[i] = CreateStandalonePart(containerTr, UnityBridge.PrimitiveCylinder, new Color(0.28f, 0.3f, 0.34f, 1f));
                _guideRingTrs[i] = UnityBridge.GetTransformFromGameObject(_guideRingGos[i]);
                UnityBridge.SetActive(_guideRingGos[i], false);
            }

            // Rod hidden, reel flagged shown, rings hidden, and the whole container inactive until
            // a rod-visible packet arrives.
            _rodShown = false;
            _reelShown = true;
            _ringsShown = false;
            UnityBridge.SetActive(_rodContainerGo, false);

            // The main rod stand is built now. The parked slot stands are built on demand in
            // UpdateParkedRods.
            _mainStand.Build("RF4MP_RodStand_" + Id);

            _lineLr = UnityBridge.CreateLineRenderer(IntPtr.Zero, 0.0032f, new Color(0.94f, 0.97f, 1f, 0.86f));
            if (UnityBridge.IsAlive(_lineLr)) _lineGo = UnityBridge.GetGameObjectFromComponent(_lineLr);
            _leaderLr = UnityBridge.CreateLineRenderer(IntPtr.Zero, 0.002f, new Color(0.9f, 0.95f, 1f, 0.8f));
            if (UnityBridge.IsAlive(_leaderLr)) _leaderGo = UnityBridge.GetGameObjectFromComponent(_leaderLr);

            // Bobber
            _bobberGo = UnityBridge.CreateGameObject("RF4MP_Bobber_" + Id);
            // The fallback bobber is a white body, a dark band and an orange tip stacked along
            // local y under one holder. Unlit colors keep it bright regardless of scene light.
            _bobberTr = UnityBridge.GetTransformFromGameObject(_bobberGo);
            _fallbackBobberGo = UnityBridge.CreateGameObject("FallbackBobber");
            var fallbackBobberTr = UnityBridge.GetTransformFromGameObject(_fallbackBobberGo);
            UnityBridge.SetParent(fallbackBobberTr, _bobberTr, false);

            var bobberBodyGo = CreateStandalonePart(fallbackBobberTr, UnityBridge.PrimitiveSphere, new Color(0.98f, 0.98f, 0.98f, 1f));
            UnityBridge.SetRendererUnlitColor(bobberBodyGo, new Color(0.96f, 0.96f, 0.96f, 1f));
            var bobberBodyTr = UnityBridge.GetTransformFromGameObject(bobberBodyGo);
            UnityBridge.SetLocalPosition(bobberBodyTr, new Vector3(0f, 0.02f, 0f));
            UnityBridge.SetLocalScale(bobberBodyTr, new Vector3(0.038f, 0.082f, 0.038f));

            var bobberBandGo = CreateStandalonePart(fallbackBobberTr, UnityBridge.PrimitiveCylinder, new Color(0.08f, 0.08f, 0.1f, 1f));
            UnityBridge.SetRendererUnlitColor(bobberBandGo, new Color(0.08f, 0.08f, 0.1f, 1f));
            var bobberBandTr = UnityBridge.GetTransformFromGameObject(bobberBandGo);
            UnityBridge.SetLocalPosition(bobberBandTr, new Vector3(0f, 0.062f, 0f));
            UnityBridge.SetLocalScale(bobberBandTr, new Vector3(0.026f, 0.016f, 0.026f));

            var bobberTipGo = CreateStandalonePart(fallbackBobberTr, UnityBridge.PrimitiveCylinder, new Color(1f, 0.22f, 0.06f, 1f));
            UnityBridge.SetRendererUnlitColor(bobberTipGo, new Color(1f, 0.24f, 0.05f, 1f));
            var bobberTipTr = UnityBridge.GetTransformFromGameObject(bobberTipGo);
            UnityBridge.SetLocalPosition(bobberTipTr, new Vector3(0f, 0.135f, 0f));
            UnityBridge.SetLocalScale(bobberTipTr, new Vector3(0.014f, 0.075f, 0.014f));
            UnityBridge.SetActive(_bobberGo, false);

            // Hook, sinker and bait
            _hookGo = UnityBridge.CreateGameObject("RF4MP_Hook_" + Id);
            // Hook root. Sinker, hook wire, worm line and pellet hang under it, so moving the hook
            // moves all of them.
            _hookTr = UnityBridge.GetTransformFromGameObject(_hookGo);
            // A small sphere 4.8 cm above the hook stands in for the sinker.
            _sinkerGo = CreateStandalonePart(_hookTr, UnityBridge.PrimitiveSphere, new Color(0.22f, 0.25f, 0.3f, 1f));
            var sinkerTr = UnityBridge.GetTransformFromGameObject(_sinkerGo);
            UnityBridge.SetLocalPosition(sinkerTr, new Vector3(0f, 0.048f, 0f));
            UnityBridge.SetLocalScale(sinkerTr, new Vector3(0.005f, 0.006f, 0.005f));

            // Thin dark line renderer for the hook wire, left active under the hook root.
            _hookMetalLr = UnityBridge.CreateLineRenderer(_hookTr, 0.00065f, new Color(0.22f, 0.24f, 0.28f, 1f));
            if (UnityBridge.IsAlive(_hookMetalLr))
            {
                _hookMetalGo = UnityBridge.GetGameObjectFromComponent(_hookMetalLr);
                UnityBridge.SetActive(_hookMetalGo, true);
            }

            // Worm line tapers from 1.6 mm to 0.8 mm and starts hidden.
            _wormLr = UnityBridge.CreateLineRenderer(_hookTr, 0.0016f, new Color(0.58f, 0.24f, 0.2f, 1f));
            if (UnityBridge.IsAlive(_wormLr))
            {
                UnityBridge.SetLineWidths(_wormLr, 0.0016f, 0.0008f);
                _wormGroupGo = UnityBridge.GetGameObjectFromComponent(_wormLr);
                UnityBridge.SetActive(_wormGroupGo, false);
            }

            // Pellet bait sphere, hidden until a bait needs it.
            _pelletGo = CreateStandalonePart(_hookTr, UnityBridge.PrimitiveSphere, new Color(0.92f, 0.84f, 0.52f, 1f));
            var pelletTr = UnityBridge.GetTransformFromGameObject(_pelletGo);
            UnityBridge.SetLocalPosition(pelletTr, new Vector3(0f, -0.006f, 0f));
            UnityBridge.SetLocalScale(pelletTr, new Vector3(0.0085f, 0.0085f, 0.0085f));
            UnityBridge.SetActive(_pelletGo, false);
            // -2 never matches a real bait size class, so the first update always applies the bait
            // visuals.
            _appliedBaitSizeClass = -2;
            // The hook root stays inactive until the line update shows it.
            UnityBridge.SetActive(_hookGo, false);

            _lineShown = false;
            _leaderShown = false;

            // Fish and headlamp are built last. Both start inactive.
            BuildHookedFish();
            BuildHeadlamp();
        }

        /// <summary>
        /// Headlamp made of a dark housing, an unlit lens and a spot light child, all under one
        /// root. It is hidden until the flashlight bit appears in a packet.
        /// </summary>
        private void BuildHeadlamp()
        {
            _headlampGo = UnityBridge.CreateGameObject("RF4MP_Headlamp_" + Id);
            // If the root cannot be created the lamp is skipped. UpdateFrame then checks
            // _headlampGo and _headlampTr before using them.
            if (!UnityBridge.IsAlive(_headlampGo)) return;
            _headlampTr = UnityBridge.GetTransformFromGameObject(_headlampGo);

            var housingTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_headlampTr, UnityBridge.PrimitiveCube, new Color(0.14f, 0.15f, 0.18f, 1f)));
            UnityBridge.SetLocalPosition(housingTr, new Vector3(0f, 0f, -0.008f));
            UnityBridge.SetLocalScale(housingTr, new Vector3(0.044f, 0.026f, 0.022f));

            var lensGo = CreateStandalonePart(_headlampTr, UnityBridge.PrimitiveSphere, new Color(1f, 0.98f, 0.88f, 1f));
            UnityBridge.SetRendererUnlitColor(lensGo, new Color(1f, 0.98f, 0.88f, 1f));
            var lensTr = UnityBridge.GetTransformFromGameObject(lensGo);
            UnityBridge.SetLocalPosition(lensTr, new Vector3(0f, 0f, 0.006f));
            UnityBridge.SetLocalScale(lensTr, new Vector3(0.034f, 0.024f, 0.016f));

            UnityBridge.CreateSpotLight(_headlampTr, new Color(1f, 0.96f, 0.85f, 1f), 32f, 56f, 2.5f);
            UnityBridge.SetActive(_headlampGo, false);
            _headlampShown = false;
        }

        /// <summary>
        /// Procedural fish built from primitives. The eyes sit near local z 0 and the body extends
        /// toward negative z, so the head is at the origin. Tail fins hang under a separate pivot
        /// 0.49 back, so the tail can be rotated as one piece. It starts hidden and serves as the
        /// fallback to the cloned fish prefab.
        /// </summary>
        private void BuildHookedFish()
        {
            _fishGo = UnityBridge.CreateGameObject("RF4MP_HookedFish_" + Id);
            if (!UnityBridge.IsAlive(_fishGo)) return;
            _fishTr = UnityBridge.GetTransformFromGameObject(_fishGo);

            var bellyColor = new Color(0.76f, 0.8f, 0.78f, 1f);
            var flankColor = new Color(0.46f, 0.54f, 0.44f, 1f);
            var backColor = new Color(0.18f, 0.24f, 0.16f, 1f);
            var finColor = new Color(0.36f, 0.38f, 0.3f, 1f);
            var eyeColor = new Color(0.06f, 0.06f, 0.06f, 1f);

            var bodyTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveSphere, flankColor));
            UnityBridge.SetLocalPosition(bodyTr, new Vector3(0f, 0f, -0.24f));
            UnityBridge.SetLocalScale(bodyTr, new Vector3(0.1f, 0.2f, 0.58f));

            var bellyTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveSphere, bellyColor));
            UnityBridge.SetLocalPosition(bellyTr, new Vector3(0f, -0.045f, -0.23f));
            UnityBridge.SetLocalScale(bellyTr, new Vector3(0.088f, 0.11f, 0.5f));

            var backTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveSphere, backColor));
            UnityBridge.SetLocalPosition(backTr, new Vector3(0f, 0.055f, -0.24f));
            UnityBridge.SetLocalScale(backTr, new Vector3(0.085f, 0.11f, 0.5f));

            var eyeLTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveSphere, eyeColor));
            UnityBridge.SetLocalPosition(eyeLTr, new Vector3(-0.036f, 0.025f, -0.055f));
            UnityBridge.SetLocalScale(eyeLTr, new Vector3(0.018f, 0.018f, 0.018f));

            var eyeRTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveSphere, eyeColor));
            UnityBridge.SetLocalPosition(eyeRTr, new Vector3(0.036f, 0.025f, -0.055f));
            UnityBridge.SetLocalScale(eyeRTr, new Vector3(0.018f, 0.018f, 0.018f));

            var dorsalTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveCube, finColor));
            UnityBridge.SetLocalPosition(dorsalTr, new Vector3(0f, 0.125f, -0.26f));
            UnityBridge.SetLocalRotation(dorsalTr, Quaternion.Euler(-20f, 0f, 0f));
            UnityBridge.SetLocalScale(dorsalTr, new Vector3(0.01f, 0.075f, 0.2f));

            var pectoralLTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveCube, finColor));
            UnityBridge.SetLocalPosition(pectoralLTr, new Vector3(-0.065f, -0.045f, -0.15f));
            UnityBridge.SetLocalRotation(pectoralLTr, Quaternion.Euler(10f, 28f, -25f));
            UnityBridge.SetLocalScale(pectoralLTr, new Vector3(0.08f, 0.01f, 0.055f));

            var pectoralRTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTr, UnityBridge.PrimitiveCube, finColor));
            UnityBridge.SetLocalPosition(pectoralRTr, new Vector3(0.065f, -0.045f, -0.15f));
            UnityBridge.SetLocalRotation(pectoralRTr, Quaternion.Euler(10f, -28f, 25f));
            UnityBridge.SetLocalScale(pectoralRTr, new Vector3(0.08f, 0.01f, 0.055f));

            // Tail pivot transform. Rotating it moves both tail fins together.
            var tailPivotGo = UnityBridge.CreateGameObject("TailPivot");
            _fishTailTr = UnityBridge.GetTransformFromGameObject(tailPivotGo);
            UnityBridge.SetParent(_fishTailTr, _fishTr, false);
            UnityBridge.SetLocalPosition(_fishTailTr, new Vector3(0f, 0f, -0.49f));

            var tailUpperTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTailTr, UnityBridge.PrimitiveCube, finColor));
            UnityBridge.SetLocalPosition(tailUpperTr, new Vector3(0f, 0.055f, -0.09f));
            UnityBridge.SetLocalRotation(tailUpperTr, Quaternion.Euler(30f, 0f, 0f));
            UnityBridge.SetLocalScale(tailUpperTr, new Vector3(0.01f, 0.055f, 0.16f));

            var tailLowerTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_fishTailTr, UnityBridge.PrimitiveCube, finColor));
            UnityBridge.SetLocalPosition(tailLowerTr, new Vector3(0f, -0.055f, -0.09f));
            UnityBridge.SetLocalRotation(tailLowerTr, Quaternion.Euler(-30f, 0f, 0f));
            UnityBridge.SetLocalScale(tailLowerTr, new Vector3(0.01f, 0.055f, 0.16f));

            UnityBridge.SetActive(_fishGo, false);
            _fishShown = false;
        }

        /// <summary>
        /// Replaces this avatar's boat clone with a copy of the nearest matching scene boat within
        /// 8000 m. It records the waterline and leaves the clone inactive; UpdateVehiclePreUpdate
        /// shows it. When no boat is found or the clone fails, the old clone has already been
        /// destroyed, so IsDrivingBoat stays false.
        /// </summary>
        private void BuildRemoteBoat(string preferredBoatKey)
        {
            if (UnityBridge.IsAlive(_boatGo))
            {
                UnityBridge.Destroy(_boatGo);
                _boatGo = IntPtr.Zero;
                _boatTr = IntPtr.Zero;
                _boatShown = false;
            }

            // The key is normalized before the search and stored whether or not a boat is found,
            // so it is compared against later packets.
            _loadedBoatKey = UnityBridge.NormalizeBoatName(preferredBoatKey ?? "");
            nint sceneBoat = UnityBridge.FindSceneBoatRoot(_currentPos, 8000f, out string boatName, _loadedBoatKey);
            if (UnityBridge.IsAlive(sceneBoat))
            {
                // A different scene boat becomes the shared dock boat. Renderers hidden on the old
                // one are re-enabled first, so they are not left invisible.
                if (_sceneDockBoatGo != sceneBoat)
                {
                    if (_dockBoatHidden && _dockBoatRenderers.Length > 0)
                        UnityBridge.SetRendererArrayEnabled(_dockBoatRenderers, true);
                    _sceneDockBoatGo = sceneBoat;
                    _dockBoatRenderers = Array.Empty<nint>();
                    _dockBoatHidden = false;
                }

                var sceneBoatTr = UnityBridge.GetTransformFromGameObject(sceneBoat);
                // The boat's own height is clamped to within 1.5 m of the exact water level.
                // Example: boat at y 3.0 and water at 0.5 gives a waterline of 2.0.
                float waterline = UnityBridge.IsAlive(sceneBoatTr) ? UnityBridge.GetPosition(sceneBoatTr).y : 0f;
                if (UnityBridge.TryGetExactWaterLevel(out float waterY))
                    waterline = Math.Clamp(waterline, waterY - 1.5f, waterY + 1.5f);
                _boatWaterlineY = waterline;

                // A suppressed pier boat must be active while cloning, then goes back to hidden.
                bool reactivate = UnityBridge.SuppressedPierBoats.Contains(sceneBoat) && !UnityBridge.IsActiveInHierarchy(sceneBoat);
                if (reactivate) UnityBridge.SetActive(sceneBoat, true);
                // finally restores the suppressed boat's hidden state even if Instantiate throws.
                nint clone = IntPtr.Zero;
                try
                {
                    clone = UnityBridge.Instantiate(sceneBoat);
                }
                finally
                {
                    if (reactivate) UnityBridge.SetActive(sceneBoat, false);
                }

                if (UnityBridge.IsAlive(clone))
                {
                    // The clone is stripped of components and animators and its renderers are
                    // sanitized, so it is a static visual driven only by this code.
                    UnityBridge.StripCloneComponents(clone);
                    UnityBridge.DisableAllAnimators(clone);
                    UnityBridge.SanitizeVehicleCloneRenderers(clone, false);
                    _boatGo = clone;
                    _boatTr = UnityBridge.GetTransformFromGameObject(clone);
                    // The clone starts inactive. _boatShown follows, so the next pre-update
                    // toggles it on while the player is in a boat.
                    UnityBridge.SetActive(_boatGo, false);
                    _boatIsNativeClone = true;
                    _boatShown = false;
                    ModLog.Info($"Cloned real 3D RF4 boat '{boatName}' (pref='{_loadedBoatKey}') for remote player '{Name}' (waterlineY={_boatWaterlineY:F2})!");
                    return;
                }
            }

            // No clone was made: the native-clone flag and the shown flag are cleared.
            _boatIsNativeClone = false;
            _boatShown = false;
        }

        /// <summary>
        /// Creates a primitive without its collider, so the visual part adds no physics contact. It
        /// is parented without keeping world position, so its local transform starts at the
        /// parent's origin. It returns zero if the primitive could not be created.
        /// </summary>
        private static nint CreateStandalonePart(nint parentTr, int primitiveType, Color color)
        {
            var go = UnityBridge.CreatePrimitive(primitiveType);
            if (!UnityBridge.IsAlive(go)) return IntPtr.Zero;
            UnityBridge.RemoveCollider(go);
            UnityBridge.SetParent(UnityBridge.GetTransformFromGameObject(go), parentTr, false);
            UnityBridge.SetRendererColor(go, color);
            return go;
        }

        /// <summary>
        /// Stores one received packet as the new targets; the easing happens in the update methods.
        /// Rod curve and line points are accepted only while the rod is visible. Their "current"
        /// arrays snap to the first target after any gap, so nothing eases in from stale shapes.
        /// </summary>
        public void SetTargetState(SyncPacket pkt)
        {
            // A blank packet name keeps the previous name.
            if (!string.IsNullOrWhiteSpace(pkt.Name)) Name = pkt.Name;
            _latestPacket = pkt;
            _targetPos = new Vector3(pkt.X, pkt.Y, pkt.Z);
            _targetYaw = pkt.Yaw;
            // Pitch is clamped to ±45°. Only the headlamp uses it.
            _targetPitch = Math.Clamp(pkt.Pitch, -45f, 45f);
            _targetSpeed = pkt.Speed;

            // UnpackUpperBones fills the target rotations and validity flags. The first success
            // also copies the targets into the current rotations.
            if (!string.IsNullOrEmpty(pkt.BonesB64) && RigAndRodSync.UnpackUpperBones(pkt.BonesB64, _tgtBoneRots, _boneValid))
            {
                if (!_bonesInitialized)
                {
                    Array.Copy(_tgtBoneRots, _curBoneRots, _tgtBoneRots.Length);
                    _bonesInitialized = true;
                }
                _hasBonePose = true;
            }

            // Any rod-visible packet without a usable curve clears both flags, so the next valid
            // curve is copied in directly.
            if (pkt.RodVisible && !string.IsNullOrEmpty(pkt.RodPtsB64) && RigAndRodSync.UnpackVec3Array(pkt.RodPtsB64, _tgtRodRelPts))
            {
                if (!_rodCurveInit)
                {
                    Array.Copy(_tgtRodRelPts, _curRodRelPts, _tgtRodRelPts.Length);
                    _rodCurveInit = true;
                }
                _hasRodCurve = true;
            }
            else
            {
                _hasRodCurve = false;
                _rodCurveInit = false;
            }

            // Fresh line points stamp _lastLinePtsAt and return early, skipping the timeout below.
            if (pkt.RodVisible && !string.IsNullOrEmpty(pkt.LinePtsB64) && RigAndRodSync.UnpackVec3Array(pkt.LinePtsB64, _tgtLinePts))
            {
                if (!_linePtsInit)
                {
                    Array.Copy(_tgtLinePts, _curLinePts, _tgtLinePts.Length);
                    _linePtsInit = true;
                }
                _hasLinePts = true;
                _lastLinePtsAt = UnityBridge.GetRealtime();
                return;
            }

            // A rod-visible packet without line points keeps the last line for up to 0.55 s.
            // Example: points last came at t = 10.0; a packet at 10.4 keeps them and one at 10.6
            // clears them. A hidden rod clears them at once.
            if (!pkt.RodVisible || UnityBridge.GetRealtime() - _lastLinePtsAt > 0.55f)
            {
                _hasLinePts = false;
                _linePtsInit = false;
            }
        }

        /// <summary>
        /// First per-frame pass. It eases position and yaw, classifies the player as passenger, ATV
        /// driver or boat driver, builds or toggles the vehicle clones, and places them. It must
        /// run before UpdateFrame in the same frame, because UpdateFrame reads _prevFramePos,
        /// IsDrivingAtv, LiveBoatWorldPos and the ATV state set here.
        /// </summary>
        public void UpdateVehiclePreUpdate(float dt, float now)
        {
            if (!IsValid) return;
            // dt is clamped to [0.001, 0.1] s, so a stall does not overshoot the easing and a zero
            // dt does not divide by zero later.
            dt = Math.Clamp(dt, 0.001f, 0.1f);
            _prevFramePos = _currentPos;

            // A gap of more than 15 m is treated as a teleport and snaps instead of gliding.
            if (Vector3.Distance(_currentPos, _targetPos) > 15f)
            {
                _currentPos = _targetPos;
                _currentYaw = _targetYaw;
            }
            else
            {
                // Frame-rate independent easing with rate 14. At dt = 1/60, k = 1 − e^(−0.233) ≈
                // 0.21, so about a fifth of the remaining gap is closed each frame.
                float k = 1f - MathF.Exp(-14f * dt);
                _currentPos = Vector3.Lerp(_currentPos, _targetPos, k);
                _currentYaw = Quaternion.LerpAngle(_currentYaw, _targetYaw, k);
            }

            var pkt = _latestPacket;
            // The three roles exclude each other: a passenger is never the driver, and the ATV
            // check wins over the boat check. BoatPose 2 alone also counts as ATV.
            bool isPassenger = pkt != null && !string.IsNullOrEmpty(pkt.BoatDriverId);
            bool inAtv = pkt != null && !isPassenger && (pkt.InAtv || pkt.BoatPose == 2);
            bool inBoat = pkt != null && !isPassenger && !inAtv && ((pkt.AnimBools & AnimBit.Boat) != 0 || pkt.BoatPose > 0);
            IsDrivingAtv = inAtv;

            string boatKey = UnityBridge.NormalizeBoatName(pkt?.BoatKey ?? "");
            bool boatKeyChanged = !string.IsNullOrEmpty(boatKey) && boatKey != _loadedBoatKey;
            if (inBoat)
            {
                // The boat is rebuilt when the key changes, on the first boat frame, or when the
                // clone is gone and at least 1.5 s have passed since the last try.
                if (boatKeyChanged || !_boatBuildAttempted || (!UnityBridge.IsAlive(_boatGo) && now - _lastBoatBuildTryAt >= 1.5f))
                {
                    _boatBuildAttempted = true;
                    _lastBoatBuildTryAt = now;
                    BuildRemoteBoat(boatKey);
                }
            }
            // Visibility changes only on a state change and only while the clone is alive.
            if (inBoat != _boatShown && UnityBridge.IsAlive(_boatGo))
            {
                _boatShown = inBoat;
                UnityBridge.SetActive(_boatGo, inBoat);
            }

            // While driving the ATV, the parked flag is set and the clone is built once.
            // _atvBuildAttempted resets when the player leaves the ATV, so the next ride can
            // retry.
            if (inAtv)
            {
                _hasParkedAtvOnRoad = true;
                if (!UnityBridge.IsAlive(_atvGo) && !_atvBuildAttempted)
                {
                    _atvBuildAttempted = true;
                    BuildRemoteAtv();
                }
            }
            else
            {
                _atvBuildAttempted = false;
                // Getting into a boat clears the parked ATV. Simply walking away leaves it shown.
                if (inBoat) _hasParkedAtvOnRoad = false;
            }
            bool showAtv = inAtv || _hasParkedAtvOnRoad;
            if (showAtv != _atvShown && UnityBridge.IsAlive(_atvGo))
            {
                _atvShown = showAtv;
                UnityBridge.SetActive(_atvGo, showAtv);
            }

            // A gentle bob of ±1.5 cm at 2.2 rad/s. UpdateFrame uses the same formula so the
            // player and boat bob together.
            float bob = MathF.Sin(now * 2.2f) * 0.015f;
            bool hasWater = UnityBridge.TryGetExactWaterLevel(out float waterY);
            float baseY = hasWater ? waterY : _boatWaterlineY;
            // A packet BoatPosY near zero counts as "not sent", and the water level or waterline
            // is used instead. The result is clamped to within 1.5 m of the water.
            float boatY = pkt != null && MathF.Abs(pkt.BoatPosY) > 0.001f ? pkt.BoatPosY : baseY;
            if (hasWater) boatY = Math.Clamp(boatY, waterY - 1.5f, waterY + 1.5f);
            var boatPos = new Vector3(_currentPos.x, boatY + bob, _currentPos.z);

            if (inBoat && UnityBridge.IsAlive(_boatTr))
            {
                // For vehicles the packet's ThrowSpeedMult carries the yaw. A value near zero
                // falls back to the player's eased yaw.
                float targetBoatYaw = pkt != null && MathF.Abs(pkt.ThrowSpeedMult) > 0.001f ? pkt.ThrowSpeedMult : _currentYaw;
                // Vehicle X/Z come from BoatPosX/Z unless both are near zero, in which case the
                // player's own position is used.
                Vector3 targetBoatPos = pkt != null && (MathF.Abs(pkt.BoatPosX) > 0.01f || MathF.Abs(pkt.BoatPosZ) > 0.01f)
                    ? new Vector3(pkt.BoatPosX, boatY, pkt.BoatPosZ)
                    : new Vector3(_currentPos.x, boatY, _currentPos.z);
                if (!_boatYawInit || Vector3.Distance(_curBoatPos, targetBoatPos) > 15f)
                {
                    _curBoatYaw = targetBoatYaw;
                    _curBoatPos = targetBoatPos;
                    _boatYawInit = true;
                }
                else
                {
                    float k = 1f - MathF.Exp(-14f * dt);
                    _curBoatYaw = Quaternion.LerpAngle(_curBoatYaw, targetBoatYaw, k);
                    _curBoatPos = Vector3.Lerp(_curBoatPos, targetBoatPos, k);
                }
                boatPos = new Vector3(_curBoatPos.x, _curBoatPos.y + bob, _curBoatPos.z);
                // LiveBoatWorldPos includes the bob. UpdateFrame passes it to the boat holder
                // rods.
                LiveBoatWorldPos = boatPos;
                UnityBridge.SetPosition(_boatTr, boatPos);
                UnityBridge.SetRotation(_boatTr, Quaternion.Euler(0f, _curBoatYaw, 0f));
            }
            else
            {
                // Leaving the boat clears the init flag so the next boarding snaps.
                // LiveBoatWorldPos still tracks a point on the water under the player.
                _boatYawInit = false;
                LiveBoatWorldPos = boatPos;
            }

            // Only a driven ATV is moved. A parked one keeps its last pose but still goes through
            // the wheel and steering update below.
            if (showAtv && UnityBridge.IsAlive(_atvTr))
            {
                float prevAtvYaw = _curAtvYaw;
                if (inAtv)
                {
                    float targetAtvYaw = pkt != null && MathF.Abs(pkt.ThrowSpeedMult) > 0.001f ? pkt.ThrowSpeedMult : _currentYaw;
                    bool hasAtvPos = pkt != null && (MathF.Abs(pkt.BoatPosX) > 0.01f || MathF.Abs(pkt.BoatPosZ) > 0.01f);
                    Vector3 targetAtvPos = hasAtvPos ? new Vector3(pkt.BoatPosX, pkt.BoatPosY, pkt.BoatPosZ) : _currentPos;
                    // Without a packet position, the ground is sampled from 2 m above the player.
                    // The result is used only when it lies within 3.5 m of the player's height.
                    if (!hasAtvPos && UnityBridge.TrySampleTerrainHeight(_currentPos + new Vector3(0f, 2f, 0f), out float groundY) && MathF.Abs(groundY - _currentPos.y) < 3.5f)
                        targetAtvPos.y = groundY;

                    if (!_atvYawInit || Vector3.Distance(_curAtvPos, targetAtvPos) > 15f)
                    {
                        _curAtvYaw = targetAtvYaw;
                        _curAtvPos = targetAtvPos;
                        _prevAtvWorldPos = targetAtvPos;
                        _atvYawInit = true;
                    }
                    else
                    {
                        // The ATV eases slightly faster than the player (rate 15 against 14).
                        float k = 1f - MathF.Exp(-15f * dt);
                        _curAtvYaw = Quaternion.LerpAngle(_curAtvYaw, targetAtvYaw, k);
                        _curAtvPos = Vector3.Lerp(_curAtvPos, targetAtvPos, k);
                    }
                }

                UnityBridge.SetPosition(_atvTr, _curAtvPos);
                UnityBridge.SetRotation(_atvTr, Quaternion.Euler(0f, _curAtvYaw, 0f));

                // Wheel spin comes from the forward part of this frame's movement divided by a
                // 0.32 m wheel radius. Example: 0.05 m forward gives 0.05 / 0.32 × 57.3 ≈ 8.95°. A
                // parked ATV contributes nothing, and steps under 0.5 mm are ignored.
                Vector3 step = _curAtvPos - _prevAtvWorldPos;
                _prevAtvWorldPos = _curAtvPos;
                float atvYawRad = _curAtvYaw * 0.017453292f;
                var atvFwd = new Vector3(MathF.Sin(atvYawRad), 0f, MathF.Cos(atvYawRad));
                float forwardStep = inAtv ? step.x * atvFwd.x + step.z * atvFwd.z : 0f;
                if (MathF.Abs(forwardStep) < 0.0005f) forwardStep = 0f;
                _atvWheelSpinDeg = (_atvWheelSpinDeg + forwardStep / 0.32f * 57.295776f) % 360f;

                // Yaw change is wrapped to [-180, 180] so crossing north does not read as a 360°
                // turn.
                float yawDelta = _curAtvYaw - prevAtvYaw;
                while (yawDelta > 180f) yawDelta -= 360f;
                while (yawDelta < -180f) yawDelta += 360f;
                // Steering angle: player input × 28°, blended with the yaw rate × 0.25 when input
                // is significant, otherwise the yaw rate alone, clamped to ±30°. Example:
                // InputRight 0.5 and a turn of 1° in 1/60 s give 14 + 0.35 × 15 = 19.25°. The
                // result then eases toward that value at rate 14.
                float inputSteer = inAtv && pkt != null ? pkt.InputRight * 28f : 0f;
                float yawSteer = inAtv ? yawDelta / Math.Max(0.005f, dt) * 0.25f : 0f;
                float targetSteer = inAtv ? Math.Clamp(MathF.Abs(inputSteer) > 1f ? inputSteer + yawSteer * 0.35f : yawSteer, -30f, 30f) : 0f;
                _atvSteerDeg += (targetSteer - _atvSteerDeg) * (1f - MathF.Exp(-14f * dt));
                // Returns before the reset below so the ATV keeps its smoothing state while
                // visible.
                return;
            }

            // No visible ATV: the next appearance snaps to the packet pose.
            _atvYawInit = false;
        }

        /// <summary>
        /// Second per-frame pass. It sets body height and yaw for the seat or deck, feeds the
        /// animator from packet or observed motion, and eases and adjusts the synced upper-body
        /// bones. It then runs the rod, parked rod, boat holder, bite alarm, line and held fish
        /// updates in that order, and finally places the headlamp and nameplate. The order matters:
        /// the bite alarm reads slot positions written earlier in the same frame.
        /// </summary>
        public void UpdateFrame(float dt, Vector3 localCameraPos, float now)
        {
            if (!IsValid) return;
            dt = Math.Clamp(dt, 0.001f, 0.1f);
            Vector3 prevPos = _prevFramePos;
            SyncPacket pkt = _latestPacket;

            // The roles are recomputed from the same packet. The ATV flag is taken from the
            // pre-update so both passes agree.
            bool isPassenger = pkt != null && !string.IsNullOrEmpty(pkt.BoatDriverId);
            bool inAtv = IsDrivingAtv;
            bool inBoat = pkt != null && !isPassenger && !inAtv && ((pkt.AnimBools & AnimBit.Boat) != 0 || pkt.BoatPose > 0);
            // A passenger counts as walking only outside an ATV, not seated, and moving at 0.12
            // m/s or more. Every other vehicle occupant counts as seated.
            bool passengerWalking = isPassenger && pkt != null && !pkt.InAtv && !pkt.PassengerSeated && pkt.MoveSpeed >= 0.12f;
            bool seatedInVehicle = (inBoat || isPassenger || inAtv) && !passengerWalking;

            Vector3 renderPos = _currentPos;
            float bob = MathF.Sin(now * 2.2f) * 0.015f;
            float waterY = UnityBridge.TryGetExactWaterLevel(out float exactWaterY) ? exactWaterY : _boatWaterlineY;
            Vector3 boatWorldPos = LiveBoatWorldPos;
            // The deck profile is chosen by the loaded boat key, or by the packet's key while no
            // boat has been loaded.
            UnityBridge.BoatDeckProfile deck = UnityBridge.GetBoatDeckProfile(string.IsNullOrEmpty(_loadedBoatKey) ? pkt?.BoatKey : _loadedBoatKey);
            bool consoleBoat = deck.IsConsoleBoat;
            // On a console boat, pose 1 means seated at the console. On other boats the captain
            // seat is pose 3 or 1, or a body more than 0.28 m below the water.
            bool seatedAtConsole = inBoat && consoleBoat && pkt != null && pkt.BoatPose == 1;
            bool seatedAsCaptain = inBoat && !consoleBoat && pkt != null && (pkt.BoatPose == 3 || pkt.BoatPose == 1 || pkt.Y < waterY - 0.28f);

            // Body height on a boat depends on the deck type. A sea cutter keeps the body at least
            // at the captain height. A console boat uses the seat height when seated and otherwise
            // keeps the body at least at deck height. Other boats use exactly the captain or deck
            // height. Each adds the same bob as the boat.
            if (inBoat)
            {
                if (deck.IsSeaCutter)
                    renderPos.y = MathF.Max(renderPos.y, _curBoatPos.y + deck.CaptainMinY) + bob;
                else if (consoleBoat)
                    renderPos.y = (seatedAtConsole ? _curBoatPos.y + deck.SeatY : MathF.Max(renderPos.y, _curBoatPos.y + deck.DeckY)) + bob;
                else
                    renderPos.y = _curBoatPos.y + (seatedAsCaptain ? deck.CaptainMinY : deck.DeckY) + bob;
            }
            else if (inAtv && UnityBridge.IsAlive(_atvTr))
            {
                // On an ATV the body is never drawn below the ATV's position.
                renderPos.y = MathF.Max(renderPos.y, _curAtvPos.y);
            }

            // Wheels and steering are animated whenever the ATV is visible, parked included, so a
            // parked ATV keeps its last spin and steer angle.
            if (_atvShown && UnityBridge.IsAlive(_atvTr))
            {
                float atvYawRad = _curAtvYaw * 0.017453292f;
                var atvRight = new Vector3(MathF.Cos(atvYawRad), 0f, -MathF.Sin(atvYawRad));
                AnimateAtvWheelsAndSteering(atvRight, _atvWheelSpinDeg, _atvSteerDeg);
            }

            UnityBridge.SetPosition(_rootTr, renderPos);
            float bodyYaw = _currentYaw;
            // A passenger in an ATV, or seated without a rod, turns the body to the yaw in
            // ThrowSpeedMult. It snaps on the first frame and then eases at rate 15, while
            // _currentYaw still drives head twist and other look-dependent parts.
            bool usePassengerYaw = isPassenger && pkt != null && (pkt.InAtv || (pkt.PassengerSeated && !_rodShown)) && MathF.Abs(pkt.ThrowSpeedMult) > 0.001f;
            if (usePassengerYaw)
            {
                _atvPassengerBodyYaw = !_atvPassengerYawInit
                    ? pkt.ThrowSpeedMult
                    : Quaternion.LerpAngle(_atvPassengerBodyYaw, pkt.ThrowSpeedMult, 1f - MathF.Exp(-15f * dt));
                _atvPassengerYawInit = true;
                bodyYaw = _atvPassengerBodyYaw;
            }
            else
            {
                _atvPassengerYawInit = false;
            }
            UnityBridge.SetRotation(_rootTr, Quaternion.Euler(0f, bodyYaw, 0f));

            // Observed speed is this frame's eased movement divided by dt. It relies on
            // _prevFramePos set by the pre-update; if the pre-update is skipped, the speed reads
            // as zero.
            float velX = (_currentPos.x - prevPos.x) / dt;
            float velZ = (_currentPos.z - prevPos.z) / dt;
            float observedSpeed = MathF.Sqrt(velX * velX + velZ * velZ);
            // Walking passengers use the packet's MoveSpeed. Everyone else uses the larger of the
            // sent and observed speeds. Speeds under 0.08 m/s, or any seated state, count as zero.
            float moveSpeed = passengerWalking ? pkt?.MoveSpeed ?? 0f : MathF.Max(_targetSpeed, observedSpeed);
            if (moveSpeed < 0.08f || seatedInVehicle) moveSpeed = 0f;
            // Sprinting needs packet State 2 or more than 2.65 m/s, and never applies to seated
            // players or passengers.
            bool sprinting = !seatedInVehicle && !isPassenger && ((pkt != null && pkt.State == 2) || moveSpeed > 2.65f);

            if (_usesNativePrefab && UnityBridge.IsAlive(_animator))
            {
                // With animation data, the packet's bits go to the animator first. The vehicle
                // parameters are then overridden per role: boat_pose 2 for ATV, 3 for captain or
                // seated passenger, 1 for console seat, and 0 with boat false for standing aboard.
                if (pkt != null && pkt.HasAnim)
                {
                    AnimBit.ApplyToAnimator(_animator, pkt);
                    if (inAtv)
                    {
                        UnityBridge.AnimatorSetBool(_animator, "boat", true);
                        UnityBridge.AnimatorSetInt(_animator, "boat_pose", 2);
                        UnityBridge.AnimatorSetFloat(_animator, "quad_direction", Math.Clamp(_atvSteerDeg / 26f, -1f, 1f));
                        UnityBridge.AnimatorSetFloat(_animator, "sitOrStand", 1f);
                    }
                    else if (seatedAsCaptain || (isPassenger && (pkt.PassengerSeated || pkt.InAtv)))
                    {
                        UnityBridge.AnimatorSetBool(_animator, "boat", true);
                        UnityBridge.AnimatorSetInt(_animator, "boat_pose", 3);
                        UnityBridge.AnimatorSetFloat(_animator, "sitOrStand", 1f);
                    }
                    else if (seatedAtConsole)
                    {
                        UnityBridge.AnimatorSetBool(_animator, "boat", true);
                        UnityBridge.AnimatorSetInt(_animator, "boat_pose", 1);
                        UnityBridge.AnimatorSetFloat(_animator, "sitOrStand", 1f);
                    }
                    else if (isPassenger || inBoat)
                    {
                        UnityBridge.AnimatorSetBool(_animator, "boat", false);
                        UnityBridge.AnimatorSetInt(_animator, "boat_pose", 0);
                        UnityBridge.AnimatorSetFloat(_animator, "sitOrStand", 1f);
                    }

                    // Animator speed is 0 when seated or when both speeds are under 0.1 m/s, 5.8
                    // when sprinting, and otherwise clamped to [0.25, 1.45] so slow walking still
                    // animates.
                    float targetAnimSpeed;
                    if (seatedInVehicle || (moveSpeed < 0.1f && pkt.MoveSpeed < 0.1f)) targetAnimSpeed = 0f;
                    else if (sprinting) targetAnimSpeed = 5.8f;
                    else targetAnimSpeed = Math.Clamp(MathF.Max(pkt.MoveSpeed, moveSpeed), 0.25f, 1.45f);

                    // Animator inputs ease at rate 16. Seated players snap to zero instead.
                    float k = 1f - MathF.Exp(-16f * dt);
                    if (seatedInVehicle)
                    {
                        _smoothSpeed = 0f;
                        _smoothFwd = 0f;
                        _smoothRight = 0f;
                    }
                    else
                    {
                        _smoothSpeed += (targetAnimSpeed - _smoothSpeed) * k;
                        // Forward input comes from the packet when it exceeds 0.05. Otherwise it
                        // is 1 while moving and 0 at rest.
                        float targetFwd = MathF.Abs(pkt.InputFwd) > 0.05f ? pkt.InputFwd : targetAnimSpeed > 0.1f ? 1f : 0f;
                        _smoothFwd += (targetFwd - _smoothFwd) * k;
                        _smoothRight += (pkt.InputRight - _smoothRight) * k;
                    }
                    // Sprinting forces item_type 12 with empty hands, overriding what the packet
                    // set.
                    if (sprinting)
                    {
                        UnityBridge.AnimatorSetInt(_animator, "item_type", 12);
                        UnityBridge.AnimatorSetBool(_animator, "item_in_hands", false);
                    }
                }
                else
                {
                    // Without animation data, inputs come from velocity projected onto the yaw's
                    // forward and right axes. Example: yaw 90° gives forward (1, 0) and right (0,
                    // −1); moving +x at 1 m/s gives input_fwd 1 and input_right 0.
                    float yawRad = _currentYaw * 0.017453292f;
                    float fwdX = MathF.Sin(yawRad);
                    float fwdZ = MathF.Cos(yawRad);
                    float rightX = MathF.Cos(yawRad);
                    float rightZ = -MathF.Sin(yawRad);
                    float inputFwd = 0f;
                    float inputRight = 0f;
                    if (!seatedInVehicle && observedSpeed > 0.08f)
                    {
                        float inv = 1f / observedSpeed;
                        inputFwd = Math.Clamp((velX * fwdX + velZ * fwdZ) * inv, -1f, 1f);
                        inputRight = Math.Clamp((velX * rightX + velZ * rightZ) * inv, -1f, 1f);
                    }
                    else if (!seatedInVehicle && _targetSpeed > 0.1f)
                    {
                        inputFwd = 1f;
                    }
                    // No 0.25 floor here, and easing is at rate 14.
                    float targetAnimSpeed = seatedInVehicle ? 0f : sprinting ? 5.8f : Math.Clamp(moveSpeed, 0f, 1.45f);
                    float k = 1f - MathF.Exp(-14f * dt);
                    if (seatedInVehicle)
                    {
                        _smoothSpeed = 0f;
                        _smoothFwd = 0f;
                        _smoothRight = 0f;
                    }
                    else
                    {
                        _smoothSpeed += (targetAnimSpeed - _smoothSpeed) * k;
                        _smoothFwd += (inputFwd - _smoothFwd) * k;
                        _smoothRight += (inputRight - _smoothRight) * k;
                    }
                    if (sprinting)
                    {
                        UnityBridge.AnimatorSetInt(_animator, "item_type", 12);
                        UnityBridge.AnimatorSetBool(_animator, "item_in_hands", false);
                    }
                }
                // The smoothed values are written in both branches, so the animator always gets
                // the eased inputs.
                UnityBridge.AnimatorSetFloat(_animator, "moveSpeed", _smoothSpeed);
                UnityBridge.AnimatorSetFloat(_animator, "input_fwd", _smoothFwd);
                UnityBridge.AnimatorSetFloat(_animator, "input_right", _smoothRight);
            }

            // Bone work needs the cloned character, a received pose, and at least 10 bones,
            // because indices up to 9 are read directly.
            if (_usesNativePrefab && _hasBonePose && _upperBones.Length > 9)
            {
                // Holding a fish without a rod suppresses walk swing, because the held fish update
                // aims both arms itself.
                bool holdingFishNoRod = pkt != null && !string.IsNullOrEmpty(pkt.FishName) && pkt.ItemPower > 0.08f && !_rodShown;
                // Hysteresis: the swing starts above 0.28 m/s and stops only below 0.14, so it
                // does not flicker near one threshold.
                float swingThreshold = _armSwingActive ? 0.14f : 0.28f;
                bool walkSwing = !_rodShown && !holdingFishNoRod && (sprinting || moveSpeed > swingThreshold);
                bool rodInLeftHand = pkt != null && (pkt.AnimBools & AnimBit.RodInLeftHand) != 0;
                // The rod counts as busy when AnimBools shares any bit with 300. A busy rod arm is
                // never swung.
                bool rodBusy = pkt != null && (pkt.AnimBools & 300) != 0;
                bool rodSprintSwing = _rodShown && !rodBusy && sprinting;
                _armSwingActive = walkSwing || rodSprintSwing;
                // Walking swings both arms. Sprinting with a rod swings only the free arm, which
                // is the right arm when the rod is in the left hand.
                bool swingLeftArm = walkSwing || (rodSprintSwing && !rodInLeftHand);
                bool swingRightArm = walkSwing || (rodSprintSwing && rodInLeftHand);

                // Swing weight and sprint blend ease at rate 8, slower than the bones, so the
                // swing fades in and out.
                float blend = 1f - MathF.Exp(-8f * dt);
                _armSwingWeight += ((_armSwingActive ? 1f : 0f) - _armSwingWeight) * blend;
                _sprintBlend += ((sprinting ? 1f : 0f) - _sprintBlend) * blend;
                float swingWeight = _armSwingWeight;

                // Bones ease toward the target at rate 22 by normalized lerp, skipping dead bones
                // and bones not in the last pose.
                float boneLerp = 1f - MathF.Exp(-22f * dt);
                bool seatedPassengerPose = !_rodShown && !holdingFishNoRod && isPassenger && pkt != null && (pkt.PassengerSeated || pkt.InAtv);
                for (int i = 0; i < _upperBones.Length; i++)
                {
                    if (!UnityBridge.IsAlive(_upperBones[i]) || !_boneValid[i]) continue;
                    _curBoneRots[i] = Quaternion.Nlerp(_curBoneRots[i], _tgtBoneRots[i], boneLerp);
                    // For a seated passenger without rod or fish, only bones 0 and 1 take the
                    // network pose. The arms keep their animator pose and the left arm is then
                    // mirrored below.
                    if (!seatedPassengerPose || i < 2)
                        UnityBridge.SetLocalRotation(_upperBones[i], _curBoneRots[i]);
                }

                // Seated passenger: left arm mirrors the right arm across the body.
                if (seatedPassengerPose && _upperBones.Length >= 10
                    && UnityBridge.IsAlive(_upperBones[3]) && UnityBridge.IsAlive(_upperBones[4]) && UnityBridge.IsAlive(_upperBones[5])
                    && UnityBridge.IsAlive(_upperBones[7]) && UnityBridge.IsAlive(_upperBones[8]) && UnityBridge.IsAlive(_upperBones[9]))
                {
                    // Each right-arm direction is reflected across the body's side plane (d −
                    // 2(d·r)r, with r the body's right). Upper arm and forearm are then aimed
                    // along the reflected directions, and the left hand is reset to identity.
                    float bodyYawRad = bodyYaw * 0.017453292f;
                    var bodyRight = new Vector3(MathF.Cos(bodyYawRad), 0f, -MathF.Sin(bodyYawRad));
                    Vector3 rightUpperDir = (UnityBridge.GetPosition(_upperBones[8]) - UnityBridge.GetPosition(_upperBones[7])).Normalized;
                    Vector3 rightForeDir = (UnityBridge.GetPosition(_upperBones[9]) - UnityBridge.GetPosition(_upperBones[8])).Normalized;
                    if (rightUpperDir.Magnitude > 0.0001f && rightForeDir.Magnitude > 0.0001f)
                    {
                        Vector3 mirroredUpper = rightUpperDir - bodyRight * (2f * Vector3.Dot(rightUpperDir, bodyRight));
                        Vector3 mirroredFore = rightForeDir - bodyRight * (2f * Vector3.Dot(rightForeDir, bodyRight));
                        AimBoneWorld(_upperBones[3], _upperBones[4], UnityBridge.GetPosition(_upperBones[3]) + mirroredUpper);
                        AimBoneWorld(_upperBones[4], _upperBones[5], UnityBridge.GetPosition(_upperBones[4]) + mirroredFore);
                        UnityBridge.SetLocalRotation(_upperBones[5], Quaternion.Identity);
                    }
                }

                // Seated passenger: the upper body turns towards the look direction.
                if (usePassengerYaw && UnityBridge.IsAlive(_upperBones[1]))
                {
                    // The torso turns by the look yaw minus the body yaw, wrapped and clamped to
                    // ±55°. Under 0.5° nothing is applied.
                    float twist = _currentYaw - bodyYaw;
                    while (twist > 180f) twist -= 360f;
                    while (twist < -180f) twist += 360f;
                    twist = Math.Clamp(twist, -55f, 55f);
                    if (MathF.Abs(twist) > 0.5f)
                        UnityBridge.SetRotation(_upperBones[1], Quaternion.AngleAxis(twist, Vector3.Up) * UnityBridge.GetRotation(_upperBones[1]));
                }

                // The swing adds rotations on top of the bones' current world rotation. It only
                // runs when FrameHook.RunsAfterAnimator is true, so the added rotation lands on
                // this frame's finished pose.
                if (swingWeight > 0.01f && FrameHook.RunsAfterAnimator)
                {
                    float sprint = _sprintBlend;
                    // Stride grows from 1.55 to 2.6 with sprint. Phase advances 2π × speed × dt /
                    // stride. Example: 1.2 m/s at dt 1/60 while walking advances about 0.081 rad.
                    // The phase wraps at 200π to keep float precision.
                    float stride = 1.55f + 1.05f * sprint;
                    _armSwingPhase += 2f * MathF.PI * Math.Clamp(moveSpeed, 0.6f, 6f) * dt / stride;
                    if (_armSwingPhase > 628.31854f) _armSwingPhase -= 628.31854f;
                    float swing = MathF.Sin(_armSwingPhase);
                    // Amplitudes scale with the weight. Shoulder swing is 15° walking up to 32°
                    // sprinting, elbow base bend 8° up to 30°, and extra elbow bend 8° up to 20°.
                    float shoulderAmp = (15f + 17f * sprint) * swingWeight;
                    float elbowBase = (8f + 22f * sprint) * swingWeight;
                    float elbowAmp = (8f + 12f * sprint) * swingWeight;

                    var worldUp = new Vector3(0f, 1f, 0f);
                    Vector3 right = Vector3.Zero;
                    // Side axis from the left-to-right shoulder vector, flattened. It falls back
                    // to the yaw's right when the shoulders are missing or coincide. Forward is
                    // right × up.
                    if (UnityBridge.IsAlive(_upperBones[6]) && UnityBridge.IsAlive(_upperBones[2]))
                    {
                        Vector3 across = UnityBridge.GetPosition(_upperBones[6]) - UnityBridge.GetPosition(_upperBones[2]);
                        right = new Vector3(across.x, 0f, across.z);
                    }
                    if (right.Magnitude < 0.001f)
                    {
                        float yawRad = _currentYaw * 0.017453292f;
                        right = new Vector3(MathF.Cos(yawRad), 0f, -MathF.Sin(yawRad));
                    }
                    right = right.Normalized;
                    Vector3 fwd = Vector3.Cross(right, worldUp).Normalized;

                    // Swings the upper arm about the side axis, then bends the elbow about forward
                    // × arm direction. The side axis is used when the arm is nearly parallel to
                    // forward. The elbow angle is clamped to [-62°, 0°] so it only ever bends one
                    // way.
                    void ApplyArmSwing(int upperIdx, int foreIdx, float upperDeg, float elbowDeg)
                    {
                        if (!UnityBridge.IsAlive(_upperBones[upperIdx]) || !_boneValid[upperIdx]) return;
                        UnityBridge.SetRotation(_upperBones[upperIdx], Quaternion.AngleAxis(upperDeg, right) * UnityBridge.GetRotation(_upperBones[upperIdx]));
                        if (!UnityBridge.IsAlive(_upperBones[foreIdx]) || !_boneValid[foreIdx]) return;
                        Vector3 armDir = (UnityBridge.GetPosition(_upperBones[foreIdx]) - UnityBridge.GetPosition(_upperBones[upperIdx])).Normalized;
                        Vector3 elbowAxis = Vector3.Cross(fwd, armDir);
                        elbowAxis = elbowAxis.Magnitude < 0.2f ? right : elbowAxis.Normalized;
                        UnityBridge.SetRotation(_upperBones[foreIdx], Quaternion.AngleAxis(Math.Clamp(elbowDeg, -62f, 0f), elbowAxis) * UnityBridge.GetRotation(_upperBones[foreIdx]));
                    }

                    // Left and right arms swing in opposite phase. Each elbow bends further only
                    // during its own forward half of the swing.
                    if (swingLeftArm) ApplyArmSwing(3, 4, -swing * shoulderAmp, -(elbowBase + MathF.Max(0f, swing) * elbowAmp));
                    if (swingRightArm) ApplyArmSwing(7, 8, swing * shoulderAmp, -(elbowBase + MathF.Max(0f, -swing) * elbowAmp));
                }
                else if (swingWeight <= 0.01f)
                {
                    // Once the swing has faded, the phase restarts from zero so the next swing
                    // begins at the neutral point.
                    _armSwingPhase = 0f;
                }
            }

            // UpdateParkedRods and UpdateBoatHolderRods set slot Shown flags and anchor positions
            // that UpdateBiteAlarmVisualAndAudio reads, so they must run before it.
            UpdateBendingRod(dt, pkt);
            UpdateParkedRods(dt, pkt);
            UpdateBoatHolderRods(pkt, inBoat, boatWorldPos, _curBoatYaw);
            UpdateBiteAlarmVisualAndAudio(pkt, localCameraPos, now);
            UpdateFishingLine(dt, now, localCameraPos, pkt);
            UpdateHeldKeepnetFish(dt, now, renderPos, moveSpeed, pkt);

            // Headlamp
            _currentPitch = Quaternion.LerpAngle(_currentPitch, _targetPitch, 1f - MathF.Exp(-14f * dt));
            // The flashlight bit shows the lamp. Activation changes only on a state change.
            bool headlampOn = pkt != null && (pkt.AnimBools & AnimBit.Flashlight) != 0;
            if (headlampOn != _headlampShown && UnityBridge.IsAlive(_headlampGo))
            {
                _headlampShown = headlampOn;
                UnityBridge.SetActive(_headlampGo, headlampOn);
            }
            if (headlampOn && UnityBridge.IsAlive(_headlampTr))
            {
                Quaternion lampRot = Quaternion.Euler(_currentPitch, _currentYaw, 0f);
                // The lamp sits 11 cm above and 11 cm ahead of the head bone, or 1.66 m above the
                // root if that bone is missing. It aims along the eased pitch and the look yaw.
                Vector3 headPos = _upperBones.Length > 1 && UnityBridge.IsAlive(_upperBones[1])
                    ? UnityBridge.GetPosition(_upperBones[1])
                    : renderPos + new Vector3(0f, 1.66f, 0f);
                float yawRad = _currentYaw * 0.017453292f;
                var lookFwd = new Vector3(MathF.Sin(yawRad), 0f, MathF.Cos(yawRad));
                Vector3 lampPos = headPos + new Vector3(0f, 0.11f, 0f) + lookFwd * 0.11f;
                UnityBridge.SetPosition(_headlampTr, lampPos);
                UnityBridge.SetRotation(_headlampTr, lampRot);
            }

            // Nameplate faces the local camera
            if (_nameplateTr != IntPtr.Zero && UnityBridge.IsAlive(_textMesh))
            {
                // The plate turns to the yaw of the camera-to-plate direction, so it faces the
                // same way as the camera.
                Vector3 toPlate = _currentPos + new Vector3(0f, 1.98f, 0f) - localCameraPos;
                float plateYaw = MathF.Atan2(toPlate.x, toPlate.z) * 57.295776f;
                UnityBridge.SetRotation(_nameplateTr, Quaternion.Euler(0f, plateYaw, 0f));
                // Text is refreshed at most every 0.35 s. From 5 m away the whole meters are
                // appended, for example "Name 12m". Alarm and lock prefixes are added in front.
                // The mesh is only updated when the label changes.
                if (now - _lastNameUpdateTime > 0.35f)
                {
                    _lastNameUpdateTime = now;
                    float dist = Vector3.Distance(_currentPos, localCameraPos);
                    string prefix = "";
                    if (pkt != null && pkt.BiteAlarm != 0) prefix += "[КЛЁВ!] ";
                    if (pkt != null && pkt.BoatLocked && (inBoat || inAtv)) prefix += "[🔒] ";
                    string label = dist >= 5f ? $"{prefix}{Name} {(int)dist}m" : prefix + Name;
                    if (label != _lastNameDisplayed)
                    {
                        _lastNameDisplayed = label;
                        UnityBridge.SetTextMeshText(_textMesh, label);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the packed BaitName on '|': 0 bait, 1 rod, 2 reel, 3 bobber, 4 line hex color, 5
        /// an optional "x,y,z" anchor parsed in invariant culture. Missing fields stay empty. The
        /// anchor is reported only when all three numbers parse. Later fields (UpdateParkedRods
        /// reads index 6) are ignored here.
        /// </summary>
        private static void SplitTackleNames(string packed, out string baitKey, out string rodKey, out string reelKey, out string bobberKey, out string lineHex, out bool hasPlacedAnchor, out Vector3 placedAnchorWorld)
        {
            baitKey = "";
            rodKey = "";
            reelKey = "";
            bobberKey = "";
            lineHex = "";
            hasPlacedAnchor = false;
            placedAnchorWorld = Vector3.Zero;
            if (string.IsNullOrEmpty(packed)) return;

            string[] parts = packed.Split('|');
            if (parts.Length > 0) baitKey = parts[0];
            if (parts.Length > 1) rodKey = parts[1];
            if (parts.Length > 2) reelKey = parts[2];
            if (parts.Length > 3) bobberKey = parts[3];
            if (parts.Length > 4) lineHex = parts[4];
            if (parts.Length > 5 && !string.IsNullOrEmpty(parts[5]))
            {
                string[] xyz = parts[5].Split(',');
                if (xyz.Length == 3
                    && float.TryParse(xyz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xyz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(xyz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    hasPlacedAnchor = true;
                    placedAnchorWorld = new Vector3(x, y, z);
                }
            }
        }

        /// <summary>
        /// Parses the first six hex digits, with an optional leading '#', into a color with the
        /// given alpha. Example: "#FF8000" gives (1, 0.502, 0). Extra characters after six digits
        /// are ignored. On failure col stays a pale default and false is returned.
        /// </summary>
        private static bool TryParseHexColor(string hex, float alpha, out Color col)
        {
            col = new Color(0.94f, 0.97f, 1f, alpha);
            // The length is checked both before and after removing '#', so "#FFF" is rejected.
            if (string.IsNullOrEmpty(hex) || hex.Length < 6) return false;
            if (hex[0] == '#') hex = hex.Substring(1);
            if (hex.Length < 6) return false;
            if (int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, null, out int r)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out int g)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out int b))
            {
                col = new Color(r / 255f, g / 255f, b / 255f, alpha);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows or hides all procedural rod parts together. The fore grip and guide rings appear
        /// only when a reel is present, and _ringsShown records that.
        /// </summary>
        private void SetProceduralRodPartsVisible(bool show, bool hasReel)
        {
            _proceduralRodPartsShown = show;
            if (UnityBridge.IsAlive(_rodRearGripGo)) UnityBridge.SetActive(_rodRearGripGo, show);
            if (UnityBridge.IsAlive(_rodForeGripGo)) UnityBridge.SetActive(_rodForeGripGo, show && hasReel);
            if (UnityBridge.IsAlive(_rodFerruleGo)) UnityBridge.SetActive(_rodFerruleGo, show);
            for (int i = 0; i < _rodSegGos.Length; i++)
            {
                if (UnityBridge.IsAlive(_rodSegGos[i])) UnityBridge.SetActive(_rodSegGos[i], show);
            }
            bool showRings = show && hasReel;
            _ringsShown = showRings;
            for (int i = 0; i < _guideRingGos.Length; i++)
            {
                if (UnityBridge.IsAlive(_guideRingGos[i])) UnityBridge.SetActive(_guideRingGos[i], showRings);
            }
        }

        /// <summary>
        /// Loads or reuses the cloned rod and reel. Without a rod key, a reel implies a default rod
        /// by style (3 feeder, 4 cast, 5 carp, 6 match, 7 pilker, anything else spin). No reel and
        /// no key gives an empty key, which unloads the rod. A rod that fails analysis or spans
        /// under 0.85 m is destroyed, leaving the procedural rod. A reel is reloaded when its key
        /// or mount side changes.
        /// </summary>
        private void EnsureRealRodAndReel(string reqRodKey, string reqReelKey, bool hasReel, int rodStyle)
        {
            string rodKey = !string.IsNullOrEmpty(reqRodKey)
                ? reqRodKey
                : hasReel
                    ? rodStyle switch
                    {
                        3 => "feeder_10126_FD390",
                        4 => "cast_10006_c60mh",
                        5 => "carp_10052_cp110",
                        6 => "match_10174_320",
                        7 => "pilkr_10208_f88",
                        _ => "spin_10003_s70m",
                    }
                    : "";

            // Key comparison ignores case. Resetting _appliedRodStyle to -1 makes the style be
            // reapplied to whatever rod is now shown.
            if (!string.Equals(rodKey, _loadedRodKey, StringComparison.OrdinalIgnoreCase))
            {
                _loadedRodKey = rodKey;
                _appliedRodStyle = -1;
                if (UnityBridge.IsAlive(_realRodGo))
                {
                    UnityBridge.Destroy(_realRodGo);
                    _realRodGo = IntPtr.Zero;
                    _realRodTr = IntPtr.Zero;
                    _realRodReelSocketTr = IntPtr.Zero;
                    _realRodBones = Array.Empty<nint>();
                    _realRodRestLocalRots = Array.Empty<Quaternion>();
                    _realRodHandOffset = Vector3.Zero;
                    _realRodRestSpan = 0f;
                }
                _realRodValid = false;

                // Loading also needs the container, because the rod clone is parented to it.
                if (!string.IsNullOrEmpty(rodKey) && UnityBridge.IsAlive(_rodContainerGo))
                {
                    var rodPrefab = UnityBridge.LoadRealRodPrefab(rodKey);
                    if (UnityBridge.IsAlive(rodPrefab))
                    {
                        var rodClone = UnityBridge.Instantiate(rodPrefab);
                        if (UnityBridge.IsAlive(rodClone))
                        {
                            UnityBridge.StripCloneComponents(rodClone);
                            UnityBridge.EnsureRenderersVisible(rodClone);
                            UnityBridge.SetActive(rodClone, true);
                            // A rod shorter than 0.85 m is treated as collapsed and rejected.
                            if (RigAndRodSync.AnalyzeRealRodPrefab(rodClone, rodKey, out nint[] bones, out Quaternion[] restRots, out Vector3 restFwd, out Vector3 restDown, out nint reelSocket, out Vector3 handOffset, out float span) && span >= 0.85f)
                            {
                                var containerTr = UnityBridge.GetTransformFromGameObject(_rodContainerGo);
                                _realRodGo = rodClone;
                                _realRodTr = UnityBridge.GetTransformFromGameObject(rodClone);
                                UnityBridge.SetParent(_realRodTr, containerTr, false);
                                _realRodBones = bones;
                                _realRodRestLocalRots = restRots;
                                _realRodRestFwd = restFwd;
                                _realRodRestDown = restDown;
                                _realRodReelSocketTr = reelSocket;
                                _realRodHandOffset = handOffset;
                                _realRodRestSpan = span;
                                _realRodValid = true;
                                ModLog.Info($"Attached REAL 3D RF4 rod '{rodKey}' (style={rodStyle}) for '{Name}' (bones={bones.Length}, span={span:F2}m, reelSock={UnityBridge.IsAlive(reelSocket)}, handOff={handOffset.Magnitude:F2}m)!");
                            }
                            else
                            {
                                ModLog.Info($"Collapsed/short rod prefab '{rodKey}' (span={span:F2}m); using 18-segment PBR-skinned rod.");
                                UnityBridge.Destroy(rodClone);
                            }
                        }
                    }
                }
            }

            // No reel: any reel clone is dropped and the key cleared, so the next reel request
            // always reloads.
            if (!hasReel)
            {
                if (UnityBridge.IsAlive(_realReelGo))
                {
                    UnityBridge.Destroy(_realReelGo);
                    _realReelGo = IntPtr.Zero;
                }
                _loadedReelKey = "";
                _reelIsTopMount = false;
                return;
            }

            // Default reels by style: 4 takes the first baitcaster reel found, 7 the first
            // conventional, 3 and 5 a fixed spinning reel, and anything else another fixed
            // spinning reel.
            string reelKey = !string.IsNullOrEmpty(reqReelKey)
                ? reqReelKey
                : rodStyle switch
                {
                    4 => UnityBridge.FindFirstReelByPrefix(new[] { "bclp_", "bcr_" }),
                    7 => UnityBridge.FindFirstReelByPrefix(new[] { "conv_", "elcon_" }),
                    3 or 5 => "spin_5184",
                    _ => "spin_5820",
                };
            bool topMount = RigAndRodSync.IsTopMountReel(rodKey, reelKey);
            if (!string.Equals(reelKey, _loadedReelKey, StringComparison.OrdinalIgnoreCase) || topMount != _reelIsTopMount)
            {
                _loadedReelKey = reelKey;
                _reelIsTopMount = topMount;
                if (UnityBridge.IsAlive(_realReelGo))
                {
                    UnityBridge.Destroy(_realReelGo);
                    _realReelGo = IntPtr.Zero;
                }

                if (!string.IsNullOrEmpty(reelKey) && UnityBridge.IsAlive(_rodReelTr))
                {
                    var reelPrefab = UnityBridge.LoadRealReelPrefab(reelKey);
                    if (UnityBridge.IsAlive(reelPrefab))
                    {
                        var reelClone = UnityBridge.Instantiate(reelPrefab);
                        if (UnityBridge.IsAlive(reelClone))
                        {
                            UnityBridge.StripCloneComponents(reelClone);
                            UnityBridge.EnsureRenderersVisible(reelClone);
                            var reelTr = UnityBridge.GetTransformFromGameObject(reelClone);
                            UnityBridge.SetParent(reelTr, _rodReelTr, false);
                            UnityBridge.SetActive(reelClone, true);
                            // The holder is moved to the world origin with no rotation before the
                            // bounds test. The reel's world-space bounds centre then reads as a
                            // position in the holder's own space.
                            UnityBridge.SetPosition(_rodReelTr, Vector3.Zero);
                            UnityBridge.SetRotation(_rodReelTr, Quaternion.Identity);
                            UnityBridge.SetLocalPosition(reelTr, new Vector3(0f, 0f, -0.008f));
                            // Default orientation: 90° about x, then 180° about z, with the reel 8
                            // mm behind the seat. If its bounds centre lands more than 6 mm on
                            // positive z, it is flipped to −90°.
                            UnityBridge.SetLocalRotation(reelTr, Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(90f, 0f, 0f));
                            // Flip if the reel body ended up on the wrong side of the seat.
                            if (UnityBridge.TryGetCombinedBounds(reelClone, out _, out _, out Vector3 reelCenter) && reelCenter.z > 0.006f)
                                UnityBridge.SetLocalRotation(reelTr, Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(-90f, 0f, 0f));

                            _realReelGo = reelClone;
                            // Handle, rotor and spool are looked up, and their rest pose is
                            // stored. All crank tracking state is reset so the new reel starts
                            // unwound.
                            UnityBridge.FindReelAnimParts(reelClone, out _realReelHandleTr, out _realReelRotorTr, out _realReelSpoolTr);
                            _hasCrankArm = false;
                            _orbitInit = false;
                            _hasPrevHandAngle = false;
                            _reelCrankAngle = 0f;
                            _reelRotorAngle = 0f;
                            if (UnityBridge.IsAlive(_realReelHandleTr)) _realReelHandleBaseRot = UnityBridge.GetLocalRotation(_realReelHandleTr);
                            if (UnityBridge.IsAlive(_realReelRotorTr)) _realReelRotorBaseRot = UnityBridge.GetLocalRotation(_realReelRotorTr);
                            if (UnityBridge.IsAlive(_realReelSpoolTr)) _realReelSpoolBasePos = UnityBridge.GetPosition(_realReelSpoolTr);
                            // A line color already applied also tints the new spool, so swapping
                            // reels keeps the line color.
                            if (!string.IsNullOrEmpty(_appliedLineHex) && TryParseHexColor(_appliedLineHex, 1f, out Color lineColor))
                                UnityBridge.TintReelSpoolLine(reelClone, lineColor);
                            ModLog.Info($"Attached REAL 3D RF4 reel '{reelKey}' ({(topMount ? "ON TOP" : "underneath")}) '{rodKey}' for '{Name}'!");
                        }
                    }
                }

                // The fallback reel primitives are shown only when no real reel clone exists. This
                // runs only when the reel actually changed.
                if (UnityBridge.IsAlive(_fallbackReelPartsGo))
                    UnityBridge.SetActive(_fallbackReelPartsGo, !UnityBridge.IsAlive(_realReelGo));
            }
        }

        /// <summary>
        /// Picks a blank color by substrings of the lower-cased rod key; the first matching group
        /// wins. Otherwise it uses a palette entry at |fallbackIdx| modulo 8, for example 13 gives
        /// entry 5.
        /// </summary>
        private static Color ResolveRodBrandColor(string rodKey, int fallbackIdx)
        {
            if (!string.IsNullOrEmpty(rodKey))
            {
                string key = rodKey.ToLowerInvariant();
                if (key.Contains("tele_10012") || key.Contains("express")) return new Color(0.11f, 0.22f, 0.48f, 1f);
                if (key.Contains("kama") || key.Contains("fantaz")) return new Color(0.14f, 0.26f, 0.16f, 1f);
                if (key.Contains("syberia") || key.Contains("linear")) return new Color(0.13f, 0.14f, 0.16f, 1f);
                if (key.Contains("pilkr") || key.Contains("sea") || key.Contains("wta")) return new Color(0.1f, 0.28f, 0.36f, 1f);
                if (key.Contains("carp") || key.Contains("westhill") || key.Contains("blade")) return new Color(0.32f, 0.11f, 0.11f, 1f);
            }
            return RodBlankPalette[Math.Abs(fallbackIdx) % RodBlankPalette.Length];
        }

        /// <summary>
        /// Fits a two-pole stand under a resting rod. Each pole reaches from the estimated ground
        /// to just under the rod. Terrain height is used only if it lies within 2.2 m, otherwise
        /// fixed drops are used. The cylinder primitive is 2 units tall, so a y scale of half the
        /// height gives the full height. Example: rest at y 0.6 over terrain 0.2 gives ground 0.16,
        /// height 0.44, pole centre at y 0.36 and y scale 0.22.
        /// </summary>
        private static void PlaceParts(Vector3 buttWorld, Vector3 frontRestWorld, Vector3 rodDir, nint frontPoleTr, nint forkLTr, nint forkRTr, nint rearPoleTr, nint rearCupTr)
        {
            float frontGroundY = frontRestWorld.y - 0.55f;
            if (UnityBridge.TrySampleTerrainHeight(frontRestWorld, out float frontTerrainY) && MathF.Abs(frontRestWorld.y - frontTerrainY) < 2.2f)
                frontGroundY = MathF.Min(frontTerrainY - 0.04f, frontRestWorld.y - 0.14f);

            float rearGroundY = buttWorld.y - 0.3f;
            if (UnityBridge.TrySampleTerrainHeight(buttWorld, out float rearTerrainY) && MathF.Abs(buttWorld.y - rearTerrainY) < 2.2f)
                rearGroundY = MathF.Min(rearTerrainY - 0.04f, buttWorld.y - 0.08f);

            // Front pole height is kept in [0.12, 0.85] m and rear pole height in [0.06, 0.55] m.
            float frontHeight = Math.Clamp(frontRestWorld.y - frontGroundY, 0.12f, 0.85f);
            Vector3 forkBase = frontRestWorld + new Vector3(0f, -0.02f, 0f);
            var frontPoleCenter = new Vector3(forkBase.x, forkBase.y - frontHeight * 0.5f, forkBase.z);
            if (UnityBridge.IsAlive(frontPoleTr))
            {
                UnityBridge.SetPosition(frontPoleTr, frontPoleCenter);
                UnityBridge.SetRotation(frontPoleTr, Quaternion.Identity);
                UnityBridge.SetLocalScale(frontPoleTr, new Vector3(0.015f, frontHeight * 0.5f, 0.015f));
            }

            // Side axis is the horizontal perpendicular of the rod. A vertical rod falls back to
            // +z.
            Vector3 horiz = new Vector3(rodDir.x, 0f, rodDir.z).Normalized;
            if (horiz.Magnitude < 0.0001f) horiz = new Vector3(0f, 0f, 1f);
            var side = new Vector3(-horiz.z, 0f, horiz.x);
            // Fork arms lean about 38° off vertical to either side of the rod and start 3.2 cm up
            // from the fork base.
            Vector3 forkLDir = (Vector3.Up * 0.78f - side * 0.62f).Normalized;
            Vector3 forkRDir = (Vector3.Up * 0.78f + side * 0.62f).Normalized;
            if (UnityBridge.IsAlive(forkLTr))
            {
                UnityBridge.SetPosition(forkLTr, forkBase + forkLDir * 0.032f);
                UnityBridge.SetRotation(forkLTr, Quaternion.FromUpToDirection(forkLDir));
                UnityBridge.SetLocalScale(forkLTr, new Vector3(0.011f, 0.036f, 0.011f));
            }
            if (UnityBridge.IsAlive(forkRTr))
            {
                UnityBridge.SetPosition(forkRTr, forkBase + forkRDir * 0.032f);
                UnityBridge.SetRotation(forkRTr, Quaternion.FromUpToDirection(forkRDir));
                UnityBridge.SetLocalScale(forkRTr, new Vector3(0.011f, 0.036f, 0.011f));
            }

            float rearHeight = Math.Clamp(buttWorld.y - rearGroundY, 0.06f, 0.55f);
            Vector3 cupBase = buttWorld + new Vector3(0f, -0.02f, 0f);
            var rearPoleCenter = new Vector3(cupBase.x, cupBase.y - rearHeight * 0.5f, cupBase.z);
            if (UnityBridge.IsAlive(rearPoleTr))
            {
                UnityBridge.SetPosition(rearPoleTr, rearPoleCenter);
                UnityBridge.SetRotation(rearPoleTr, Quaternion.Identity);
                UnityBridge.SetLocalScale(rearPoleTr, new Vector3(0.013f, rearHeight * 0.5f, 0.013f));
            }
            if (UnityBridge.IsAlive(rearCupTr))
            {
                UnityBridge.SetPosition(rearCupTr, cupBase + new Vector3(0f, 0.014f, 0f));
                // The rear cup is aligned with the rod so the butt appears to sit in it.
                UnityBridge.SetRotation(rearCupTr, Quaternion.FromUpToDirection(rodDir));
                UnityBridge.SetLocalScale(rearCupTr, new Vector3(0.03f, 0.022f, 0.03f));
            }
        }

        /// <summary>
        /// Spins the real reel's handle and rotor to follow the hand cranking it. The hand's
        /// position in the reel's forward/up plane is tracked around a slowly updated orbit center.
        /// Each frame's change in hand angle drives the handle, with a small correction that pulls
        /// the handle toward the hand. The rotor turns 5.2 times as fast. Placed rods, or a hand
        /// more than 45 cm from the reel, stop tracking, but the last angles stay applied.
        /// </summary>
        private void UpdateReelCrankSpin(float dt, Vector3 reelWorldPos, bool isPlacedRod, bool rodInLeftHand = false)
        {
            if (!UnityBridge.IsAlive(_realReelGo) || !UnityBridge.IsAlive(_rodReelTr)) return;

            // The rest pose is restored first, because the angles below are applied on top of the
            // current rotation every frame.
            if (UnityBridge.IsAlive(_realReelHandleTr)) UnityBridge.SetLocalRotation(_realReelHandleTr, _realReelHandleBaseRot);
            if (UnityBridge.IsAlive(_realReelRotorTr)) UnityBridge.SetLocalRotation(_realReelRotorTr, _realReelRotorBaseRot);

            Quaternion reelRot = UnityBridge.GetRotation(_rodReelTr);
            Vector3 axisX = reelRot.Rotate(new Vector3(1f, 0f, 0f));
            Vector3 axisY = reelRot.Rotate(new Vector3(0f, 1f, 0f));
            Vector3 axisZ = reelRot.Rotate(new Vector3(0f, 0f, 1f));

            // The handle's arm vector is resolved once per reel.
            if (UnityBridge.IsAlive(_realReelHandleTr) && !_hasCrankArm) ResolveCrankArm();

            // Angle of the handle arm in the reel's forward/up plane. It stays 0 if the arm is
            // unknown or too short.
            float armAngleDeg = 0f;
            if (_hasCrankArm && UnityBridge.IsAlive(_realReelHandleTr))
            {
                Vector3 arm = UnityBridge.GetRotation(_realReelHandleTr).Rotate(_crankArmLocal);
                float armFwd = Vector3.Dot(arm, axisY);
                float armUp = Vector3.Dot(arm, axisZ);
                if (armFwd * armFwd + armUp * armUp > 1e-06f)
                    armAngleDeg = MathF.Atan2(armUp, armFwd) * 57.295776f;
            }

            // The cranking hand follows an orbit around the reel; its angle drives the handle and rotor.
            int crankHandIdx = rodInLeftHand ? 9 : 5;
            // Tracking follows the right hand bone (index 5), or index 9 when the rod is in the
            // left hand.
            bool tracking = false;
            if (!isPlacedRod && _upperBones.Length > crankHandIdx && UnityBridge.IsAlive(_upperBones[crankHandIdx]) && UnityBridge.IsAlive(_realReelHandleTr))
            {
                Vector3 handRel = UnityBridge.GetPosition(_upperBones[crankHandIdx]) - reelWorldPos;
                if (handRel.Magnitude < 0.45f)
                {
                    tracking = true;
                    float handFwd = Vector3.Dot(handRel, axisY);
                    float handUp = Vector3.Dot(handRel, axisZ);
                    // The first tracked frame puts the orbit center at the hand. After that the
                    // center follows the hand with a 0.55 s time constant, so it settles in the
                    // middle of the circle.
                    if (!_orbitInit)
                    {
                        _orbitInit = true;
                        _orbitCenterFwd = handFwd;
                        _orbitCenterUp = handUp;
                        _orbitRadius = 0f;
                        _hasPrevHandAngle = false;
                    }
                    else
                    {
                        float centerBlend = 1f - MathF.Exp(-dt / 0.55f);
                        _orbitCenterFwd += (handFwd - _orbitCenterFwd) * centerBlend;
                        _orbitCenterUp += (handUp - _orbitCenterUp) * centerBlend;
                    }

                    float offFwd = handFwd - _orbitCenterFwd;
                    float offUp = handUp - _orbitCenterUp;
                    float radius = MathF.Sqrt(offFwd * offFwd + offUp * offUp);
                    // Orbit radius is averaged with a 0.35 s time constant. Samples under 6 mm, or
                    // under 45% of the average, are ignored because the angle is unreliable near
                    // the center.
                    _orbitRadius += (radius - _orbitRadius) * (1f - MathF.Exp(-dt / 0.35f));
                    if (radius > 0.006f && radius > 0.45f * _orbitRadius)
                    {
                        float handAngle = MathF.Atan2(offUp, offFwd) * 57.295776f;
                        if (!_hasPrevHandAngle)
                        {
                            _hasPrevHandAngle = true;
                            _prevHandAngleDeg = handAngle;
                        }
                        else
                        {
                            // Hand step is wrapped and limited to ±60° per frame. Steps under
                            // 0.15° are ignored.
                            float handDelta = WrapAngle(handAngle - _prevHandAngleDeg);
                            _prevHandAngleDeg = handAngle;
                            handDelta = Math.Clamp(handDelta, -60f, 60f);
                            float crankStep = 0f;
                            if (MathF.Abs(handDelta) > 0.15f)
                            {
                                // Correction toward the hand is limited to half the hand step.
                                // Example: a 10° hand step allows at most ±5°, so the handle turns
                                // 5° to 15°. The rotor then turns 5.2 times that.
                                float correction = WrapAngle(handAngle - armAngleDeg - _reelCrankAngle) * (1f - MathF.Exp(-6f * dt));
                                float maxCorrection = 0.5f * MathF.Abs(handDelta);
                                correction = Math.Clamp(correction, -maxCorrection, maxCorrection);
                                crankStep = handDelta + correction;
                            }
                            _reelCrankAngle = WrapAngle(_reelCrankAngle + crankStep);
                            _reelRotorAngle = WrapAngle(_reelRotorAngle + crankStep * 5.2f);
                        }
                    }
                }
            }
            // Losing the hand resets the orbit but keeps the crank angle, so the handle does not
            // snap back.
            if (!tracking)
            {
                _hasPrevHandAngle = false;
                _orbitInit = false;
            }

            // The handle turns about the reel's local x axis and the rotor about its local y axis.
            // Angles within 0.01° of zero are skipped.
            if (UnityBridge.IsAlive(_realReelHandleTr) && MathF.Abs(_reelCrankAngle) > 0.01f)
            {
                Quaternion handleRot = UnityBridge.GetRotation(_realReelHandleTr);
                // The handle spins about the reel's local X axis and the rotor about Y (below).
                // Both are applied on top of the rest pose restored above.
                UnityBridge.SetRotation(_realReelHandleTr, Quaternion.AngleAxis(_reelCrankAngle, axisX) * handleRot);
            }
            if (UnityBridge.IsAlive(_realReelRotorTr) && MathF.Abs(_reelRotorAngle) > 0.01f)
            {
                Quaternion rotorRot = UnityBridge.GetRotation(_realReelRotorTr);
                UnityBridge.SetRotation(_realReelRotorTr, Quaternion.AngleAxis(_reelRotorAngle, axisY) * rotorRot);
            }
        }

        /// <summary>
        /// Wraps any angle into [-180, 180). Examples: 190 gives -170, -190 gives 170, 180 gives
        /// -180.
        /// </summary>
        private static float WrapAngle(float deg)
        {
            return (deg % 360f + 540f) % 360f - 180f;
        }

        /// <summary>
        /// Sets _hasCrankArm first, so the lookup runs once per reel even when it finds nothing.
        /// The arm goes from the handle pivot to its farthest descendant within 0.2 m. Under 4 mm,
        /// the handle's bounds center is used instead. An arm under 3 mm leaves the local vector at
        /// zero. The result is stored in handle space so it follows the handle's rotation.
        /// </summary>
        private void ResolveCrankArm()
        {
            _hasCrankArm = true;
            _crankArmLocal = Vector3.Zero;
            if (!UnityBridge.IsAlive(_realReelHandleTr)) return;

            Vector3 pivot = UnityBridge.GetPosition(_realReelHandleTr);
            Vector3 farthest = pivot;
            float farthestDist = 0f;
            FindFarthestDescendant(_realReelHandleTr, pivot, 0, ref farthest, ref farthestDist);
            Vector3 arm = farthest - pivot;
            if (farthestDist < 0.004f && UnityBridge.TryGetCombinedBounds(UnityBridge.GetGameObjectFromComponent(_realReelHandleTr), out _, out _, out Vector3 handleCenter))
                arm = handleCenter - pivot;
            if (arm.Magnitude < 0.003f) return;

            Quaternion inverseRot = UnityBridge.GetRotation(_realReelHandleTr).Inverse;
            _crankArmLocal = inverseRot.Rotate(arm);
        }

        /// <summary>
        /// Depth-first search limited to depth 5 and the first 16 children per level. Positions 0.2
        /// m or more from the pivot are ignored.
        /// </summary>
        private static void FindFarthestDescendant(nint tr, Vector3 pivot, int depth, ref Vector3 bestPos, ref float bestDist)
        {
            if (!UnityBridge.IsAlive(tr) || depth > 5) return;
            int count = UnityBridge.GetTransformChildCount(tr);
            for (int i = 0; i < count && i < 16; i++)
            {
                var child = UnityBridge.GetTransformChild(tr, i);
                if (!UnityBridge.IsAlive(child)) continue;
                Vector3 pos = UnityBridge.GetPosition(child);
                float dist = Vector3.Distance(pos, pivot);
                if (dist > bestDist && dist < 0.2f)
                {
                    bestDist = dist;
                    bestPos = pos;
                }
                FindFarthestDescendant(child, pivot, depth + 1, ref bestPos, ref bestDist);
            }
        }

        /// <summary>
        /// Accepts exactly three comma-separated finite floats in invariant culture. Anything else
        /// returns false with a zero vector.
        /// </summary>
        private static bool TryParseVec(string s, out Vector3 v)
        {
            v = Vector3.Zero;
            string[] parts = s.Split(',');
            if (parts.Length != 3) return false;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return false;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Parses one ';' entry of parked-rod data. Fields are: rod key (normalized), reel key,
        /// anchor in world space, tip relative to anchor, style, "1" for a reel, an optional line
        /// end in world space, and an optional bend in meters. Example: "a;;1,2,3;0,1.2,2;0;1"
        /// gives a 2.33 m rod with a reel. An entry is accepted only when the rod length is
        /// strictly between 0.3 and 12 m.
        /// </summary>
        private static bool TryParseSingleParkedEntry(string entry, out string rodKey, out string reelKey, out Vector3 anchor, out Vector3 tipRel, out int style, out bool hasReel, out bool hasLineEnd, out Vector3 lineEndWorld, out float bendMeters)
        {
            rodKey = "";
            reelKey = "";
            anchor = Vector3.Zero;
            tipRel = Vector3.Zero;
            style = 0;
            hasReel = false;
            hasLineEnd = false;
            lineEndWorld = Vector3.Zero;
            bendMeters = 0f;
            if (string.IsNullOrEmpty(entry)) return false;

            string[] fields = entry.Split(';');
            if (fields.Length < 6) return false;
            rodKey = RigAndRodSync.NormalizeRodKey(fields[0]);
            reelKey = fields[1];
            if (!TryParseVec(fields[2], out anchor) || !TryParseVec(fields[3], out tipRel)) return false;
            // An unparsable style leaves 0, which selects the default rod and reel.
            int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out style);
            hasReel = fields[5] == "1";
            // A line end within 5 cm of the origin counts as unset.
            if (fields.Length >= 7 && TryParseVec(fields[6], out lineEndWorld) && lineEndWorld.Magnitude > 0.05f)
                hasLineEnd = true;
            // Bend is clamped to [0, 1.2] m; a non-finite value stays 0.
            if (fields.Length >= 8 && float.TryParse(fields[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float bend) && float.IsFinite(bend))
                bendMeters = Math.Clamp(bend, 0f, 1.2f);

            float length = tipRel.Magnitude;
            return length > 0.3f && length < 12f;
        }

        /// <summary>
        /// Does nothing for a slot already hidden. Resetting the smoothed bend makes the rod
        /// reappear straight.
        /// </summary>
        private static void HideParkedSlot(ParkedStandRodSlot slot)
        {
            if (!slot.Shown) return;
            slot.Shown = false;
            slot.SmoothBend = 0f;
            slot.Stand.SetShown(false);
            if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.SetActive(slot.RodGo, false);
            if (UnityBridge.IsAlive(slot.FallbackGo)) UnityBridge.SetActive(slot.FallbackGo, false);
            if (UnityBridge.IsAlive(slot.ReelHolderGo)) UnityBridge.SetActive(slot.ReelHolderGo, false);
            if (UnityBridge.IsAlive(slot.LineGo)) UnityBridge.SetActive(slot.LineGo, false);
        }

        /// <summary>
        /// Draws up to three parked rods from field 6 of the packed BaitName, one '~'-separated
        /// entry per slot in order. A missing, unparsable or implausibly placed entry hides its
        /// slot. Stand, fallback cylinder, reel holder and line renderer are created on first use.
        /// A rod or reel is reloaded only when its key changes. Real rods are straightened to rest
        /// each frame, then bent toward the line.
        /// </summary>
        private void UpdateParkedRods(float dt, SyncPacket pkt)
        {
            string parkedData = "";
            string lineHex = "";
            if (pkt != null && !string.IsNullOrEmpty(pkt.BaitName))
            {
                string[] parts = pkt.BaitName.Split('|');
                if (parts.Length > 4) lineHex = parts[4];
                if (parts.Length > 6) parkedData = parts[6];
            }
            if (string.IsNullOrEmpty(parkedData))
            {
                for (int i = 0; i < _parkedSlots.Length; i++) HideParkedSlot(_parkedSlots[i]);
                return;
            }

            // Empty entries are removed before indexing, so consecutive '~' separators do not
            // shift later slots.
            string[] entries = parkedData.Split('~', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < _parkedSlots.Length; i++)
            {
                var slot = _parkedSlots[i];
                if (i >= entries.Length
                    || !TryParseSingleParkedEntry(entries[i], out string rodKey, out string reelKey, out Vector3 anchor, out Vector3 tipRel, out int style, out bool hasReel, out bool hasLineEnd, out Vector3 lineEnd, out float bendMeters)
                    || !UnityBridge.IsPlausibleGroundRodHeight(anchor, _currentPos))
                {
                    HideParkedSlot(slot);
                    continue;
                }

                // Slot parts are built lazily and kept, so a hidden slot can be shown again
                // without rebuilding.
                if (!UnityBridge.IsAlive(slot.Stand.Go)) slot.Stand.Build($"RF4MP_ParkedRodStand_{Id}_{i}");
                if (!UnityBridge.IsAlive(slot.FallbackGo))
                {
                    slot.FallbackGo = CreateStandalonePart(IntPtr.Zero, UnityBridge.PrimitiveCylinder, RodBlankPalette[i % RodBlankPalette.Length]);
                    slot.FallbackTr = UnityBridge.GetTransformFromGameObject(slot.FallbackGo);
                    UnityBridge.SetActive(slot.FallbackGo, false);
                }
                if (!UnityBridge.IsAlive(slot.ReelHolderGo))
                {
                    slot.ReelHolderGo = UnityBridge.CreateGameObject($"RF4MP_ParkedReel_{Id}_{i}");
                    slot.ReelHolderTr = UnityBridge.GetTransformFromGameObject(slot.ReelHolderGo);
                    UnityBridge.SetActive(slot.ReelHolderGo, false);
                }
                if (!UnityBridge.IsAlive(slot.LineLr))
                {
                    slot.LineLr = UnityBridge.CreateLineRenderer(IntPtr.Zero, 0.003f, new Color(0.94f, 0.97f, 1f, 0.86f));
                    if (UnityBridge.IsAlive(slot.LineLr))
                    {
                        slot.LineGo = UnityBridge.GetGameObjectFromComponent(slot.LineLr);
                        UnityBridge.SetActive(slot.LineGo, false);
                    }
                }

                // Slot keys start as a one-character value that a parsed key does not normally
                // equal, so the first entry always runs this load block. An empty key loads
                // nothing and leaves the fallback cylinder.
                if (!string.Equals(rodKey, slot.RodKey, StringComparison.OrdinalIgnoreCase))
                {
                    slot.RodKey = rodKey;
                    if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.Destroy(slot.RodGo);
                    slot.RodGo = IntPtr.Zero;
                    slot.RodTr = IntPtr.Zero;
                    slot.ReelSockTr = IntPtr.Zero;
                    slot.Bones = Array.Empty<nint>();
                    slot.RestLocalRots = Array.Empty<Quaternion>();
                    slot.RestSpan = 0f;
                    slot.Shown = false;
                    if (!string.IsNullOrEmpty(rodKey))
                    {
                        var rodPrefab = UnityBridge.LoadRealRodPrefab(rodKey);
                        var rodClone = UnityBridge.IsAlive(rodPrefab) ? UnityBridge.Instantiate(rodPrefab) : IntPtr.Zero;
                        if (UnityBridge.IsAlive(rodClone))
                        {
                            UnityBridge.StripCloneComponents(rodClone);
                            UnityBridge.EnsureRenderersVisible(rodClone);
                            UnityBridge.SetActive(rodClone, true);
                            if (RigAndRodSync.AnalyzeRealRodPrefab(rodClone, rodKey, out nint[] bones, out Quaternion[] restRots, out Vector3 restFwd, out Vector3 restDown, out nint reelSocket, out _, out float span) && span >= 0.85f)
                            {
                                slot.RodGo = rodClone;
                                slot.RodTr = UnityBridge.GetTransformFromGameObject(rodClone);
                                slot.Bones = bones;
                                slot.RestLocalRots = restRots;
                                slot.RestSpan = span;
                                slot.RestFwd = restFwd;
                                slot.RestDown = restDown;
                                slot.ReelSockTr = reelSocket;
                                // The accepted clone is deactivated here. The Shown block below
                                // activates it.
                                UnityBridge.SetActive(rodClone, false);
                            }
                            else
                            {
                                UnityBridge.Destroy(rodClone);
                            }
                        }
                    }
                }

                // Same reel default rules as the held rod, keyed by this entry's style.
                string reelKeyToUse = !hasReel
                    ? ""
                    : !string.IsNullOrEmpty(reelKey)
                        ? reelKey
                        : style switch
                        {
                            7 => UnityBridge.FindFirstReelByPrefix(new[] { "conv_", "elcon_" }),
                            4 => UnityBridge.FindFirstReelByPrefix(new[] { "bclp_", "bcr_" }),
                            3 or 5 => "spin_5184",
                            _ => "spin_5820",
                        };
                // Mount side is refreshed every frame, while the reel clone itself is reloaded
                // only when the key changes.
                slot.ReelTopMount = RigAndRodSync.IsTopMountReel(rodKey, reelKeyToUse);
                if (!string.Equals(reelKeyToUse, slot.ReelKey, StringComparison.OrdinalIgnoreCase))
                {
                    slot.ReelKey = reelKeyToUse;
                    if (UnityBridge.IsAlive(slot.ReelGo)) UnityBridge.Destroy(slot.ReelGo);
                    slot.ReelGo = IntPtr.Zero;
                    slot.Shown = false;
                    if (!string.IsNullOrEmpty(reelKeyToUse) && UnityBridge.IsAlive(slot.ReelHolderTr))
                    {
                        var reelPrefab = UnityBridge.LoadRealReelPrefab(reelKeyToUse);
                        var reelClone = UnityBridge.IsAlive(reelPrefab) ? UnityBridge.Instantiate(reelPrefab) : IntPtr.Zero;
                        if (UnityBridge.IsAlive(reelClone))
                        {
                            UnityBridge.StripCloneComponents(reelClone);
                            UnityBridge.EnsureRenderersVisible(reelClone);
                            var reelTr = UnityBridge.GetTransformFromGameObject(reelClone);
                            // The holder is reset to the origin before the flip test, as in
                            // EnsureRealRodAndReel.
                            UnityBridge.SetPosition(slot.ReelHolderTr, Vector3.Zero);
                            UnityBridge.SetRotation(slot.ReelHolderTr, Quaternion.Identity);
                            UnityBridge.SetParent(reelTr, slot.ReelHolderTr, false);
                            UnityBridge.SetLocalPosition(reelTr, new Vector3(0f, 0f, -0.008f));
                            UnityBridge.SetLocalRotation(reelTr, Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(90f, 0f, 0f));
                            UnityBridge.SetActive(reelClone, true);
                            if (UnityBridge.TryGetCombinedBounds(reelClone, out _, out _, out Vector3 reelCenter) && reelCenter.z > 0.006f)
                                UnityBridge.SetLocalRotation(reelTr, Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(-90f, 0f, 0f));
                            slot.ReelGo = reelClone;
                        }
                    }
                }

                // Down axis is world down minus its projection on the rod, so it stays
                // perpendicular to the rod. A horizontal rod gives plain down; a vertical rod
                // gives zero, and the horizontal direction is used instead.
                Vector3 rodDir = tipRel.Normalized;
                var horizDir = new Vector3(rodDir.x, 0f, rodDir.z);
                horizDir = horizDir.Magnitude > 0.001f ? horizDir.Normalized : new Vector3(0f, 0f, 1f);
                Vector3 downDir = new Vector3(0f, -1f, 0f) - rodDir * -rodDir.y;
                downDir = downDir.Magnitude > 0.0001f ? downDir.Normalized : horizDir;
                float rodLength = tipRel.Magnitude;
                Vector3 tipWorld = anchor + tipRel;
                // With no line end sent, the line goes 8.5 m out horizontally. It ends at the
                // water level, or 0.35 m below the anchor, but at least 0.25 m below the tip.
                if (!hasLineEnd)
                {
                    float surfaceY = UnityBridge.TryGetExactWaterLevel(out float waterY) ? waterY : anchor.y - 0.35f;
                    lineEnd = new Vector3(tipWorld.x + horizDir.x * 8.5f, MathF.Min(surfaceY, tipWorld.y - 0.25f), tipWorld.z + horizDir.z * 8.5f);
                }

                bool hasRealRod = UnityBridge.IsAlive(slot.RodTr);
                // Visibility of the rod, fallback, reel and stand is set once, when the slot
                // becomes shown. The fallback is colored by the rod key's brand or hash.
                if (!slot.Shown)
                {
                    slot.Shown = true;
                    slot.Stand.SetShown(true);
                    if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.SetActive(slot.RodGo, hasRealRod);
                    if (UnityBridge.IsAlive(slot.FallbackGo)) UnityBridge.SetActive(slot.FallbackGo, !hasRealRod);
                    if (UnityBridge.IsAlive(slot.ReelHolderGo)) UnityBridge.SetActive(slot.ReelHolderGo, hasReel && UnityBridge.IsAlive(slot.ReelGo));
                    if (!hasRealRod && UnityBridge.IsAlive(slot.FallbackGo))
                        UnityBridge.SetRendererColor(slot.FallbackGo, ResolveRodBrandColor(rodKey, Math.Abs(rodKey.GetHashCode())));
                }

                // Stand butt at the anchor. The front rest is along the rod at 40% of its length,
                // capped at 0.95 m; a 3 m rod rests at 0.95 m.
                slot.Stand.Place(anchor, anchor + rodDir * MathF.Min(rodLength * 0.4f, 0.95f), rodDir);
                // Bend eases at rate 14, so a strike pulls the tip over smoothly.
                slot.SmoothBend += (bendMeters - slot.SmoothBend) * (1f - MathF.Exp(-14f * dt));

                Vector3 lineStart = tipWorld;
                if (hasRealRod)
                {
                    // All bones return to rest before the bend, so bend rotations never pile up
                    // from frame to frame.
                    for (int b = 0; b < slot.Bones.Length; b++)
                    {
                        if (UnityBridge.IsAlive(slot.Bones[b])) UnityBridge.SetLocalRotation(slot.Bones[b], slot.RestLocalRots[b]);
                    }
                    UnityBridge.SetPosition(slot.RodTr, anchor);
                    UnityBridge.SetRotation(slot.RodTr, Quaternion.MapBasis(slot.RestFwd, slot.RestDown, rodDir, downDir));

                    // Bend the outer part of the blank towards the line.
                    if (slot.SmoothBend > 0.015f && slot.Bones.Length >= 4)
                    {
                        Vector3 pullDir = (lineEnd - tipWorld).Normalized;
                        if (pullDir.Magnitude < 0.0001f)
                            pullDir = new Vector3(horizDir.x * 0.5f, -0.86f, horizDir.z * 0.5f).Normalized;
                        float bendStart = MathF.Max(0.32f, slot.RestSpan * 0.28f);
                        float maxStepDeg = Math.Clamp(slot.SmoothBend * 14f, 0f, 4.8f);
                        for (int b = 1; b < slot.Bones.Length - 1; b++)
                        {
                            nint bone = slot.Bones[b];
                            nint nextBone = slot.Bones[b + 1];
                            if (!UnityBridge.IsAlive(bone) || !UnityBridge.IsAlive(nextBone)) continue;
                            Vector3 bonePos = UnityBridge.GetPosition(bone);
                            float along = Vector3.Dot(bonePos - anchor, rodDir);
                            if (along < bendStart) continue;
                            Vector3 segDir = (UnityBridge.GetPosition(nextBone) - bonePos).Normalized;
                            if (segDir.Magnitude < 0.0001f) continue;
                            float t = Math.Clamp((along - bendStart) / MathF.Max(0.4f, slot.RestSpan - bendStart), 0f, 1f);
                            Vector3 wantDir = Vector3.Lerp(rodDir, pullDir, t * t * Math.Clamp(slot.SmoothBend * 1.8f, 0.05f, 0.75f)).Normalized;
                            Quaternion delta = Quaternion.FromToRotationClamped(segDir, wantDir, maxStepDeg);
                            UnityBridge.SetRotation(bone, delta * UnityBridge.GetRotation(bone));
                        }
                    }

                    // The line starts at the last rod bone, so it leaves from the bent tip.
                    if (slot.Bones.Length > 0 && UnityBridge.IsAlive(slot.Bones[slot.Bones.Length - 1]))
                        lineStart = UnityBridge.GetPosition(slot.Bones[slot.Bones.Length - 1]);
                }
                else if (UnityBridge.IsAlive(slot.FallbackTr))
                {
                    // The fallback cylinder is centered halfway along the rod, with a y scale of
                    // half the length because the primitive is 2 units tall.
                    UnityBridge.SetPosition(slot.FallbackTr, anchor + tipRel * 0.5f);
                    UnityBridge.SetRotation(slot.FallbackTr, Quaternion.FromUpToDirection(rodDir));
                    UnityBridge.SetLocalScale(slot.FallbackTr, new Vector3(0.011f, rodLength * 0.5f, 0.011f));
                }

                if (hasReel && UnityBridge.IsAlive(slot.ReelHolderTr) && UnityBridge.IsAlive(slot.ReelGo))
                {
                    // The reel sits on the rod's socket when that is within 0.75 m of the anchor.
                    // Otherwise it sits 3.5 cm up the rod from the anchor.
                    Vector3 reelPos = anchor + rodDir * 0.035f;
                    if (UnityBridge.IsAlive(slot.ReelSockTr))
                    {
                        Vector3 socketPos = UnityBridge.GetPosition(slot.ReelSockTr);
                        if (Vector3.Distance(socketPos, anchor) < 0.75f) reelPos = socketPos;
                    }
                    UnityBridge.SetPosition(slot.ReelHolderTr, reelPos);
                    UnityBridge.SetRotation(slot.ReelHolderTr, Quaternion.ReelRotationOnRod(rodDir, horizDir, slot.ReelTopMount));
                }

                DrawStandOrHolderFishingLine(slot.LineLr, slot.LineGo, ref slot.LineHex, lineHex, lineStart, lineEnd);
            }
        }

        /// <summary>
        /// Same as HideParkedSlot, but for boat holders, which have no stand or bend.
        /// </summary>
        private void HideBoatHolderSlot(BoatHolderRodSlot slot)
        {
            if (!slot.Shown) return;
            slot.Shown = false;
            if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.SetActive(slot.RodGo, false);
            if (UnityBridge.IsAlive(slot.FallbackGo)) UnityBridge.SetActive(slot.FallbackGo, false);
            if (UnityBridge.IsAlive(slot.ReelHolderGo)) UnityBridge.SetActive(slot.ReelHolderGo, false);
            if (UnityBridge.IsAlive(slot.LineGo)) UnityBridge.SetActive(slot.LineGo, false);
        }

        /// <summary>
        /// Draws up to two rods in boat holders from the packet's BoatRods, only while driving a
        /// boat. Anchor, tip and line end are boat-local and are turned by the boat yaw and offset
        /// by the boat's world position (including bob), so the rods ride with the boat. Length
        /// must be within [0.35, 12] m. Real rods are placed straight, without bending. Anchor and
        /// direction are recorded for the bite alarm.
        /// </summary>
        private void UpdateBoatHolderRods(SyncPacket pkt, bool inBoat, Vector3 boatWorldPos, float boatYawDeg)
        {
            if (pkt == null || !inBoat || string.IsNullOrEmpty(pkt.BoatRods))
            {
                for (int i = 0; i < _boatHolderSlots.Length; i++) HideBoatHolderSlot(_boatHolderSlots[i]);
                return;
            }

            // Entries are separated by '|', with the same field order as parked entries. Field 7,
            // when present, is a boat-local line end.
            string[] entries = pkt.BoatRods.Split('|', StringSplitOptions.RemoveEmptyEntries);
            Quaternion boatRot = Quaternion.Euler(0f, boatYawDeg, 0f);
            for (int i = 0; i < _boatHolderSlots.Length; i++)
            {
                var slot = _boatHolderSlots[i];
                if (i >= entries.Length)
                {
                    HideBoatHolderSlot(slot);
                    continue;
                }

                string[] fields = entries[i].Split(';');
                if (fields.Length < 6 || !TryParseVec(fields[2], out Vector3 localAnchor) || !TryParseVec(fields[3], out Vector3 localTip))
                {
                    HideBoatHolderSlot(slot);
                    continue;
                }

                string rodKey = RigAndRodSync.NormalizeRodKey(fields[0]);
                string reelKey = fields[1];
                int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int style);
                bool hasReel = fields[5] == "1";
                Vector3 anchor = boatWorldPos + boatRot.Rotate(localAnchor);
                Vector3 tipRel = boatRot.Rotate(localTip);
                float rodLength = tipRel.Magnitude;
                if (rodLength < 0.35f || rodLength > 12f)
                {
                    HideBoatHolderSlot(slot);
                    continue;
                }

                if (!UnityBridge.IsAlive(slot.FallbackGo))
                {
                    slot.FallbackGo = CreateStandalonePart(IntPtr.Zero, UnityBridge.PrimitiveCylinder, RodBlankPalette[i % RodBlankPalette.Length]);
                    slot.FallbackTr = UnityBridge.GetTransformFromGameObject(slot.FallbackGo);
                    UnityBridge.SetActive(slot.FallbackGo, false);
                }
                if (!UnityBridge.IsAlive(slot.ReelHolderGo))
                {
                    slot.ReelHolderGo = UnityBridge.CreateGameObject($"RF4MP_BoatRodReel_{Id}_{i}");
                    slot.ReelHolderTr = UnityBridge.GetTransformFromGameObject(slot.ReelHolderGo);
                    UnityBridge.SetActive(slot.ReelHolderGo, false);
                }
                if (!UnityBridge.IsAlive(slot.LineLr))
                {
                    slot.LineLr = UnityBridge.CreateLineRenderer(IntPtr.Zero, 0.003f, new Color(0.94f, 0.97f, 1f, 0.86f));
                    if (UnityBridge.IsAlive(slot.LineLr))
                    {
                        slot.LineGo = UnityBridge.GetGameObjectFromComponent(slot.LineLr);
                        UnityBridge.SetActive(slot.LineGo, false);
                    }
                }

                // Same key-change reload as parked slots, but only the rest axes and reel socket
                // are kept.
                if (!string.Equals(rodKey, slot.RodKey, StringComparison.OrdinalIgnoreCase))
                {
                    slot.RodKey = rodKey;
                    if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.Destroy(slot.RodGo);
                    slot.RodGo = IntPtr.Zero;
                    slot.RodTr = IntPtr.Zero;
                    slot.ReelSockTr = IntPtr.Zero;
                    slot.Shown = false;
                    if (!string.IsNullOrEmpty(rodKey))
                    {
                        var rodPrefab = UnityBridge.LoadRealRodPrefab(rodKey);
                        var rodClone = UnityBridge.IsAlive(rodPrefab) ? UnityBridge.Instantiate(rodPrefab) : IntPtr.Zero;
                        if (UnityBridge.IsAlive(rodClone))
                        {
                            UnityBridge.StripCloneComponents(rodClone);
                            UnityBridge.EnsureRenderersVisible(rodClone);
                            UnityBridge.SetActive(rodClone, true);
                            if (RigAndRodSync.AnalyzeRealRodPrefab(rodClone, rodKey, out _, out _, out Vector3 restFwd, out Vector3 restDown, out nint reelSocket, out _, out float span) && span >= 0.85f)
                            {
                                slot.RodGo = rodClone;
                                slot.RodTr = UnityBridge.GetTransformFromGameObject(rodClone);
                                slot.RestFwd = restFwd;
                                slot.RestDown = restDown;
                                slot.ReelSockTr = reelSocket;
                                UnityBridge.SetActive(rodClone, false);
                            }
                            else
                            {
                                UnityBridge.Destroy(rodClone);
                            }
                        }
                    }
                }

                string reelKeyToUse = !hasReel
                    ? ""
                    : !string.IsNullOrEmpty(reelKey)
                        ? reelKey
                        : style switch
                        {
                            7 => UnityBridge.FindFirstReelByPrefix(new[] { "conv_", "elcon_" }),
                            4 => UnityBridge.FindFirstReelByPrefix(new[] { "bclp_", "bcr_" }),
                            3 or 5 => "spin_5184",
                            _ => "spin_5820",
                        };
                slot.ReelTopMount = RigAndRodSync.IsTopMountReel(rodKey, reelKeyToUse);
                if (!string.Equals(reelKeyToUse, slot.ReelKey, StringComparison.OrdinalIgnoreCase))
                {
                    slot.ReelKey = reelKeyToUse;
                    if (UnityBridge.IsAlive(slot.ReelGo)) UnityBridge.Destroy(slot.ReelGo);
                    slot.ReelGo = IntPtr.Zero;
                    slot.Shown = false;
                    if (!string.IsNullOrEmpty(reelKeyToUse) && UnityBridge.IsAlive(slot.ReelHolderTr))
                    {
                        var reelPrefab = UnityBridge.LoadRealReelPrefab(reelKeyToUse);
                        var reelClone = UnityBridge.IsAlive(reelPrefab) ? UnityBridge.Instantiate(reelPrefab) : IntPtr.Zero;
                        if (UnityBridge.IsAlive(reelClone))
                        {
                            UnityBridge.StripCloneComponents(reelClone);
                            UnityBridge.EnsureRenderersVisible(reelClone);
                            var reelTr = UnityBridge.GetTransformFromGameObject(reelClone);
                            UnityBridge.SetPosition(slot.ReelHolderTr, Vector3.Zero);
                            UnityBridge.SetRotation(slot.ReelHolderTr, Quaternion.Identity);
                            UnityBridge.SetParent(reelTr, slot.ReelHolderTr, false);
                            UnityBridge.SetLocalPosition(reelTr, new Vector3(0f, 0f, -0.008f));
                            UnityBridge.SetLocalRotation(reelTr, Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(90f, 0f, 0f));
                            UnityBridge.SetActive(reelClone, true);
                            if (UnityBridge.TryGetCombinedBounds(reelClone, out _, out _, out Vector3 reelCenter) && reelCenter.z > 0.006f)
                                UnityBridge.SetLocalRotation(reelTr, Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(-90f, 0f, 0f));
                            slot.ReelGo = reelClone;
                        }
                    }
                }

                Vector3 rodDir = tipRel.Normalized;
                var horizDir = new Vector3(rodDir.x, 0f, rodDir.z);
                horizDir = horizDir.Magnitude > 0.001f ? horizDir.Normalized : new Vector3(0f, 0f, 1f);
                Vector3 downDir = new Vector3(0f, -1f, 0f) - rodDir * -rodDir.y;
                downDir = downDir.Magnitude > 0.0001f ? downDir.Normalized : horizDir;

                bool hasRealRod = UnityBridge.IsAlive(slot.RodTr);
                if (!slot.Shown)
                {
                    slot.Shown = true;
                    if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.SetActive(slot.RodGo, hasRealRod);
                    if (UnityBridge.IsAlive(slot.FallbackGo)) UnityBridge.SetActive(slot.FallbackGo, !hasRealRod);
                    if (UnityBridge.IsAlive(slot.ReelHolderGo)) UnityBridge.SetActive(slot.ReelHolderGo, hasReel && UnityBridge.IsAlive(slot.ReelGo));
                    if (!hasRealRod && UnityBridge.IsAlive(slot.FallbackGo))
                        UnityBridge.SetRendererColor(slot.FallbackGo, ResolveRodBrandColor(rodKey, Math.Abs(rodKey.GetHashCode())));
                }

                if (hasRealRod)
                {
                    UnityBridge.SetPosition(slot.RodTr, anchor);
                    UnityBridge.SetRotation(slot.RodTr, Quaternion.MapBasis(slot.RestFwd, slot.RestDown, rodDir, downDir));
                }
                else if (UnityBridge.IsAlive(slot.FallbackTr))
                {
                    UnityBridge.SetPosition(slot.FallbackTr, anchor + tipRel * 0.5f);
                    UnityBridge.SetRotation(slot.FallbackTr, Quaternion.FromUpToDirection(rodDir));
                    UnityBridge.SetLocalScale(slot.FallbackTr, new Vector3(0.011f, rodLength * 0.5f, 0.011f));
                }

                if (hasReel && UnityBridge.IsAlive(slot.ReelHolderTr) && UnityBridge.IsAlive(slot.ReelGo))
                {
                    Vector3 reelPos = anchor + rodDir * 0.035f;
                    if (UnityBridge.IsAlive(slot.ReelSockTr))
                    {
                        Vector3 socketPos = UnityBridge.GetPosition(slot.ReelSockTr);
                        if (Vector3.Distance(socketPos, anchor) < 0.75f) reelPos = socketPos;
                    }
                    UnityBridge.SetPosition(slot.ReelHolderTr, reelPos);
                    UnityBridge.SetRotation(slot.ReelHolderTr, Quaternion.ReelRotationOnRod(rodDir, horizDir, slot.ReelTopMount));
                }

                // Stored for UpdateBiteAlarmVisualAndAudio, which places the pod 0.36 m along this
                // rod.
                slot.LastAnchorWorld = anchor;
                slot.LastDir = rodDir;

                Vector3 tipWorld = anchor + tipRel;
                Vector3 lineEnd;
                // A sent line end closer than 0.25 m to the boat origin is ignored. The line then
                // runs 11 m out horizontally to 0.15 m below the boat position.
                if (fields.Length >= 8 && TryParseVec(fields[7], out Vector3 localLineEnd) && localLineEnd.Magnitude > 0.25f)
                    lineEnd = boatWorldPos + boatRot.Rotate(localLineEnd);
                else
                    lineEnd = new Vector3(tipWorld.x + horizDir.x * 11f, boatWorldPos.y - 0.15f, tipWorld.z + horizDir.z * 11f);

                // Line color comes from the same packed BaitName that drives the held rod.
                SplitTackleNames(pkt.BaitName, out _, out _, out _, out _, out string lineHex, out _, out _);
                DrawStandOrHolderFishingLine(slot.LineLr, slot.LineGo, ref slot.LineHex, lineHex, tipWorld, lineEnd);
            }
        }

        /// <summary>
        /// Builds the pod once: a body, two prongs, and cyan and red LED spheres, all inactive.
        /// Later calls return at once while the root exists.
        /// </summary>
        private void EnsureBiteAlarmPodBuilt()
        {
            if (UnityBridge.IsAlive(_bitePodRootGo)) return;
            _bitePodRootGo = UnityBridge.CreateGameObject("RF4MP_BiteAlarmPod_" + Id);
            if (!UnityBridge.IsAlive(_bitePodRootGo)) return;
            _bitePodRootTr = UnityBridge.GetTransformFromGameObject(_bitePodRootGo);

            var bodyColor = new Color(0.11f, 0.12f, 0.14f, 1f);
            var prongColor = new Color(0.28f, 0.3f, 0.34f, 1f);

            var bodyTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_bitePodRootTr, UnityBridge.PrimitiveCube, bodyColor));
            UnityBridge.SetLocalPosition(bodyTr, new Vector3(0f, 0.022f, 0f));
            UnityBridge.SetLocalScale(bodyTr, new Vector3(0.028f, 0.038f, 0.016f));

            var prongLTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_bitePodRootTr, UnityBridge.PrimitiveCylinder, prongColor));
            UnityBridge.SetLocalPosition(prongLTr, new Vector3(-0.013f, 0.052f, 0f));
            UnityBridge.SetLocalScale(prongLTr, new Vector3(0.0045f, 0.016f, 0.0045f));

            var prongRTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(_bitePodRootTr, UnityBridge.PrimitiveCylinder, prongColor));
            UnityBridge.SetLocalPosition(prongRTr, new Vector3(0.013f, 0.052f, 0f));
            UnityBridge.SetLocalScale(prongRTr, new Vector3(0.0045f, 0.016f, 0.0045f));

            _biteCyanLedGo = CreateStandalonePart(_bitePodRootTr, UnityBridge.PrimitiveSphere, new Color(0.1f, 0.95f, 1f, 1f));
            UnityBridge.SetRendererUnlitColor(_biteCyanLedGo, new Color(0.1f, 0.95f, 1f, 1f));
            var cyanTr = UnityBridge.GetTransformFromGameObject(_biteCyanLedGo);
            UnityBridge.SetLocalPosition(cyanTr, new Vector3(-0.006f, 0.03f, -0.009f));
            UnityBridge.SetLocalScale(cyanTr, new Vector3(0.0085f, 0.0085f, 0.0085f));
            UnityBridge.SetActive(_biteCyanLedGo, false);

            _biteRedLedGo = CreateStandalonePart(_bitePodRootTr, UnityBridge.PrimitiveSphere, new Color(1f, 0.14f, 0.1f, 1f));
            UnityBridge.SetRendererUnlitColor(_biteRedLedGo, new Color(1f, 0.14f, 0.1f, 1f));
            var redTr = UnityBridge.GetTransformFromGameObject(_biteRedLedGo);
            UnityBridge.SetLocalPosition(redTr, new Vector3(0.006f, 0.03f, -0.009f));
            UnityBridge.SetLocalScale(redTr, new Vector3(0.0095f, 0.0095f, 0.0095f));
            UnityBridge.SetActive(_biteRedLedGo, false);

            UnityBridge.SetActive(_bitePodRootGo, false);
            _bitePodShown = false;
            _biteActiveColorMode = 0;
        }

        /// <summary>
        /// Hides the pod and clears the LED mode, so the next show sets both LEDs afresh.
        /// </summary>
        private void HideBiteAlarmPod()
        {
            if (!_bitePodShown) return;
            _bitePodShown = false;
            _biteActiveColorMode = 0;
            if (UnityBridge.IsAlive(_bitePodRootGo)) UnityBridge.SetActive(_bitePodRootGo, false);
        }

        /// <summary>
        /// Places the bite alarm pod on the rod whose alarm bit is set, and blinks and beeps it.
        /// Bits are checked in a fixed order: 2 and 4 for boat holders 0 and 1; 16, 32 and 64 for
        /// parked slots 0 to 2; 1 for the main stand, then parked slot 0. The first bit whose rod
        /// is actually shown wins. Bit 8 marks a strong bite. No match hides the pod.
        /// </summary>
        private void UpdateBiteAlarmVisualAndAudio(SyncPacket pkt, Vector3 localCameraPos, float now)
        {
            int alarm = pkt?.BiteAlarm ?? 0;
            if (alarm == 0)
            {
                HideBiteAlarmPod();
                return;
            }

            Vector3 podPos;
            Vector3 podDir;
            if ((alarm & 2) != 0 && _boatHolderSlots[0].Shown)
            {
                podPos = _boatHolderSlots[0].LastAnchorWorld + _boatHolderSlots[0].LastDir * 0.36f;
                podDir = new Vector3(_boatHolderSlots[0].LastDir.x, 0f, _boatHolderSlots[0].LastDir.z);
            }
            else if ((alarm & 4) != 0 && _boatHolderSlots[1].Shown)
            {
                podPos = _boatHolderSlots[1].LastAnchorWorld + _boatHolderSlots[1].LastDir * 0.36f;
                podDir = new Vector3(_boatHolderSlots[1].LastDir.x, 0f, _boatHolderSlots[1].LastDir.z);
            }
            else if ((alarm & 16) != 0 && _parkedSlots[0].Shown && _parkedSlots[0].Stand.IsShown)
            {
                podPos = _parkedSlots[0].Stand.LastFrontTopWorld;
                podDir = _parkedSlots[0].Stand.LastHorizDir;
            }
            else if ((alarm & 32) != 0 && _parkedSlots[1].Shown && _parkedSlots[1].Stand.IsShown)
            {
                podPos = _parkedSlots[1].Stand.LastFrontTopWorld;
                podDir = _parkedSlots[1].Stand.LastHorizDir;
            }
            else if ((alarm & 64) != 0 && _parkedSlots[2].Shown && _parkedSlots[2].Stand.IsShown)
            {
                podPos = _parkedSlots[2].Stand.LastFrontTopWorld;
                podDir = _parkedSlots[2].Stand.LastHorizDir;
            }
            else if ((alarm & 1) != 0 && _mainStand.IsShown)
            {
                podPos = _mainStand.LastFrontTopWorld;
                podDir = _mainStand.LastHorizDir;
            }
            else if ((alarm & 1) != 0 && _parkedSlots[0].Shown && _parkedSlots[0].Stand.IsShown)
            {
                podPos = _parkedSlots[0].Stand.LastFrontTopWorld;
                podDir = _parkedSlots[0].Stand.LastHorizDir;
            }
            else
            {
                HideBiteAlarmPod();
                return;
            }

            EnsureBiteAlarmPodBuilt();
            if (!UnityBridge.IsAlive(_bitePodRootGo) || !UnityBridge.IsAlive(_bitePodRootTr)) return;
            if (!_bitePodShown)
            {
                _bitePodShown = true;
                UnityBridge.SetActive(_bitePodRootGo, true);
            }

            // Pod faces along the rod's horizontal direction, or the player's yaw when that is
            // zero.
            float podYaw = podDir.Magnitude > 0.0001f ? MathF.Atan2(podDir.x, podDir.z) * 57.295776f : _currentYaw;
            UnityBridge.SetPosition(_bitePodRootTr, podPos);
            UnityBridge.SetRotation(_bitePodRootTr, Quaternion.Euler(0f, podYaw, 0f));

            bool strongBite = (alarm & 8) != 0;
            float blinkHz = strongBite ? 9.5f : 5f;
            // LED blinks at 5 Hz (9.5 Hz for a strong bite) and is lit while the sine is at least
            // −0.1, which is about 53% of each cycle. Cyan means a normal bite and red a strong
            // one.
            int colorMode = !(MathF.Sin(now * blinkHz * MathF.PI * 2f) >= -0.1f) ? 0 : strongBite ? 2 : 1;
            if (colorMode != _biteActiveColorMode)
            {
                _biteActiveColorMode = colorMode;
                if (UnityBridge.IsAlive(_biteCyanLedGo)) UnityBridge.SetActive(_biteCyanLedGo, colorMode == 1);
                if (UnityBridge.IsAlive(_biteRedLedGo)) UnityBridge.SetActive(_biteRedLedGo, colorMode == 2);
            }

            float distance = Vector3.Distance(podPos, localCameraPos);
            // Distance to the local camera is passed so the beep can depend on how far away the
            // pod is.
            FeatureBiteAlarmAudio.TryBeep(Id, distance, strongBite, now);
        }

        /// <summary>
        /// Clones the nearest scene ATV within 3000 m. The clone stays active and marked shown, and
        /// the pre-update toggles it from there. Wheels, front steer pivots and rudder are looked
        /// up by name (depth 10) with their rest local rotations for animation. Any exception is
        /// swallowed, leaving whatever was set before it.
        /// </summary>
        private void BuildRemoteAtv()
        {
            try
            {
                // Lists are cleared first, so a rebuild never animates transforms of an old clone.
                _atvWheels.Clear();
                _atvSteerPivots.Clear();
                _atvRudderTr = IntPtr.Zero;
                _atvRudderRestRot = Quaternion.Identity;

                nint sceneAtv = UnityBridge.FindSceneAtvRoot(_currentPos, 3000f, out string atvName, 0);
                if (UnityBridge.IsAlive(sceneAtv))
                {
                    var clone = UnityBridge.Instantiate(sceneAtv);
                    if (UnityBridge.IsAlive(clone))
                    {
                        UnityBridge.StripCloneComponents(clone);
                        UnityBridge.DisableAllAnimators(clone);
                        UnityBridge.SanitizeVehicleCloneRenderers(clone, false);
                        UnityBridge.SetActive(clone, true);
                        _atvGo = clone;
                        _atvTr = UnityBridge.GetTransformFromGameObject(clone);
                        _atvShown = true;

                        // Wheels whose name starts with "Front" are marked to turn with the
                        // steering axle.
                        foreach (string wheelName in new[] { "FrontLeftWheel", "FrontRightWheel", "BackLeftWheel", "BackRightWheel" })
                        {
                            var wheel = UnityBridge.FindChildRecursive(_atvTr, wheelName, 10);
                            if (UnityBridge.IsAlive(wheel))
                                _atvWheels.Add((wheel, UnityBridge.GetLocalRotation(wheel), wheelName.StartsWith("Front", StringComparison.Ordinal)));
                        }
                        foreach (string pivotName in new[] { "FrontLeftWheelTurn", "FrontRightWheelTurn" })
                        {
                            var pivot = UnityBridge.FindChildRecursive(_atvTr, pivotName, 10);
                            if (UnityBridge.IsAlive(pivot))
                                _atvSteerPivots.Add((pivot, UnityBridge.GetLocalRotation(pivot)));
                        }
                        _atvRudderTr = UnityBridge.FindChildRecursive(_atvTr, "quad_rudder1", 10);
                        if (UnityBridge.IsAlive(_atvRudderTr)) _atvRudderRestRot = UnityBridge.GetLocalRotation(_atvRudderTr);

                        ModLog.Info($"[RemoteATV] Cloned real scene ATV '{atvName}' for '{Name}' (wheels={_atvWheels.Count}, steer={_atvSteerPivots.Count}, rudder={UnityBridge.IsAlive(_atvRudderTr)}).");
                        return;
                    }
                }
                // No clone: the ATV is marked not shown.
                _atvShown = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each part starts from its rest rotation every frame, then takes the current angles, so
        /// rotations never accumulate. Steer pivots yaw about world up. The rudder turns by −steer
        /// about its local z. Each wheel spins about its axle, with front axles turned by the steer
        /// angle. Angles within 0.05° count as zero.
        /// </summary>
        private void AnimateAtvWheelsAndSteering(Vector3 atvRightWorld, float wheelSpinDeg, float steerDeg)
        {
            foreach (var (pivot, restRot) in _atvSteerPivots)
            {
                if (!UnityBridge.IsAlive(pivot)) continue;
                UnityBridge.SetLocalRotation(pivot, restRot);
                if (MathF.Abs(steerDeg) > 0.05f)
                    UnityBridge.SetRotation(pivot, Quaternion.AngleAxis(steerDeg, Vector3.Up) * UnityBridge.GetRotation(pivot));
            }

            if (UnityBridge.IsAlive(_atvRudderTr))
            {
                UnityBridge.SetLocalRotation(_atvRudderTr, MathF.Abs(steerDeg) > 0.05f
                    ? _atvRudderRestRot * Quaternion.Euler(0f, 0f, -steerDeg)
                    : _atvRudderRestRot);
            }

            Quaternion steerRot = MathF.Abs(steerDeg) > 0.05f ? Quaternion.AngleAxis(steerDeg, Vector3.Up) : Quaternion.Identity;
            Vector3 steeredRight = steerRot.Rotate(atvRightWorld);
            foreach (var (wheel, restRot, isFront) in _atvWheels)
            {
                if (!UnityBridge.IsAlive(wheel)) continue;
                UnityBridge.SetLocalRotation(wheel, restRot);
                Vector3 axle = isFront ? steeredRight : atvRightWorld;
                UnityBridge.SetRotation(wheel, Quaternion.AngleAxis(wheelSpinDeg, axle) * UnityBridge.GetRotation(wheel));
            }
        }

        /// <summary>
        /// Replaces the real fish clone with a fresh one of the fish key's prefab, set up to be
        /// posed by hand. On failure _realFishGo is no longer alive.
        /// </summary>
        private void LoadRealFish(string fishKey)
        {
            // The key is recorded before loading. A failed load leaves _realFishGo dead, so the
            // caller tries again.
            _loadedFishKey = fishKey;
            if (UnityBridge.IsAlive(_realFishGo))
            {
                UnityBridge.Destroy(_realFishGo);
                _realFishGo = IntPtr.Zero;
                _realFishTr = IntPtr.Zero;
            }
            var fishPrefab = UnityBridge.LoadRealFishPrefab(fishKey);
            if (UnityBridge.IsAlive(fishPrefab))
            {
                var fishClone = UnityBridge.Instantiate(fishPrefab);
                if (UnityBridge.IsAlive(fishClone))
                {
                    UnityBridge.StripCloneComponents(fishClone);
                    UnityBridge.EnsureRenderersVisible(fishClone);
                    // The fish animator is enabled without root motion, so it can animate in place
                    // while this code sets the transform.
                    var fishAnimator = UnityBridge.GetAnimatorInChildren(fishClone);
                    if (UnityBridge.IsAlive(fishAnimator))
                    {
                        UnityBridge.SetBehaviourEnabled(fishAnimator, true);
                        UnityBridge.AnimatorSetApplyRootMotion(fishAnimator, false);
                        UnityBridge.AnimatorSetUpdateMode(fishAnimator, 0);
                    }
                    UnityBridge.SetActive(fishClone, true);
                    // Mouth, center, length and bottom are measured after activation, at the
                    // clone's own scale. UpdateHeldKeepnetFish multiplies them by the packet
                    // scale.
                    _realFishMouthLocal = UnityBridge.ComputeFishLocalMouthOffset(fishClone);
                    UnityBridge.ComputeFishLocalCenterAndLength(fishClone, out _realFishCenterLocal, out _realFishLengthLocal, out _realFishBottomYLocal);
                    _realFishGo = fishClone;
                    _realFishTr = UnityBridge.GetTransformFromGameObject(fishClone);
                }
            }
        }

        /// <summary>
        /// Shows the cloned fish cradled in both hands while the player holds a fish with the rod
        /// hidden. Both arms are aimed forward, the forearms turned palm-up, and the fish set
        /// between the hands. Scale comes from ItemPower, kept in [0.42, 1.9], with 1 used when it
        /// is 0.1 or less.
        /// </summary>
        private void UpdateHeldKeepnetFish(float dt, float now, Vector3 renderPos, float moveSpeed, SyncPacket pkt)
        {
            bool holdingFish = pkt != null && !pkt.RodVisible && (pkt.AnimBools & AnimBit.HoldingFish) != 0 && !string.IsNullOrEmpty(pkt.FishName);
            if (!holdingFish)
            {
                // Not holding: the fish is hidden only with the rod hidden and 0.85 s after
                // _lastFishSeenAt.
                if (!_rodShown && _fishShown && now - _lastFishSeenAt >= 0.85f)
                {
                    _fishShown = false;
                    if (UnityBridge.IsAlive(_realFishGo)) UnityBridge.SetActive(_realFishGo, false);
                    if (UnityBridge.IsAlive(_fishGo)) UnityBridge.SetActive(_fishGo, false);
                }
                return;
            }

            string fishKey = pkt.FishName;
            // A fish key differing in more than case, or a dead clone, triggers a reload.
            if (!UnityBridge.IsAlive(_realFishGo) || !string.Equals(fishKey, _loadedFishKey, StringComparison.OrdinalIgnoreCase))
            {
                LoadRealFish(fishKey);
            }
            if (!UnityBridge.IsAlive(_realFishTr)) return;

            _fishShown = true;
            UnityBridge.SetActive(_realFishGo, true);
            if (UnityBridge.IsAlive(_fishGo)) UnityBridge.SetActive(_fishGo, false);

            float yawRad = _currentYaw * 0.017453292f;
            var fwd = new Vector3(MathF.Sin(yawRad), 0f, MathF.Cos(yawRad));
            var right = new Vector3(MathF.Cos(yawRad), 0f, -MathF.Sin(yawRad));
            // Bob is ±1.8 cm at 9.5 rad/s while moving faster than 0.25 m/s, and ±0.5 cm at 2.2
            // rad/s otherwise.
            float bobY = moveSpeed > 0.25f ? MathF.Sin(now * 9.5f) * 0.018f : MathF.Sin(now * 2.2f) * 0.005f;
            float scale = Math.Clamp(pkt.ItemPower > 0.1f ? pkt.ItemPower : 1f, 0.42f, 1.9f);
            Vector3 chest = renderPos + new Vector3(0f, 1.24f + bobY, 0f);
            // Hand spread is a quarter of the scaled fish length. The length is clamped to [0.18,
            // 0.78] and the spread to [0.075, 0.21] m. Example: 0.36 at scale 1 gives 0.09 m to
            // each side.
            float handSpread = Math.Clamp(Math.Clamp(_realFishLengthLocal * scale, 0.18f, 0.78f) * 0.25f, 0.075f, 0.21f);
            var down = new Vector3(0f, -1f, 0f);

            // Both arms forward, hands under the fish.
            Vector3 leftElbowTarget = chest - right * 0.21f + fwd * 0.03f + down * 0.24f;
            Vector3 rightElbowTarget = chest + right * 0.21f + fwd * 0.03f + down * 0.24f;
            Vector3 leftHandTarget = chest - right * handSpread + fwd * 0.3f + down * 0.15f;
            Vector3 rightHandTarget = chest + right * handSpread + fwd * 0.3f + down * 0.15f;
            // Upper arms aim at elbow points 21 cm to each side and 24 cm below the chest.
            // Forearms aim at hand points 30 cm ahead. The forearms are then turned palm-up with
            // opposite signs.
            if (_upperBones.Length >= 10)
            {
                AimBoneWorld(_upperBones[3], _upperBones[4], leftElbowTarget);
                AimBoneWorld(_upperBones[4], _upperBones[5], leftHandTarget);
                AimBoneWorld(_upperBones[7], _upperBones[8], rightElbowTarget);
                AimBoneWorld(_upperBones[8], _upperBones[9], rightHandTarget);
                SupinateArm(_upperBones[4], _upperBones[5], 1f, right);
                SupinateArm(_upperBones[8], _upperBones[9], -1f, right);
            }

            Vector3 cradle = chest + fwd * 0.32f + down * 0.13f;
            // The cradle point is midway between the posed hands, 4.5 cm forward and 1.2 cm up.
            // Without hand bones, a fixed point in front of the chest is used.
            if (_upperBones.Length >= 10 && UnityBridge.IsAlive(_upperBones[5]) && UnityBridge.IsAlive(_upperBones[9]))
            {
                Vector3 leftHand = UnityBridge.GetPosition(_upperBones[5]);
                Vector3 rightHand = UnityBridge.GetPosition(_upperBones[9]);
                cradle = (leftHand + rightHand) * 0.5f + fwd * 0.045f + new Vector3(0f, 0.012f, 0f);
            }

            float sway = MathF.Sin(now * 5.2f) * 3f;
            float roll = MathF.Sin(now * 4f) * 2.5f;
            // Fish is turned 90° from the body yaw, with a 3° sway and a 2.5° roll.
            Quaternion fishRot = Quaternion.Euler(0f, _currentYaw - 90f + sway, roll);
            // The horizontal center offset is subtracted, so the fish's body center, rather than
            // its pivot, sits over the cradle.
            Vector3 centerOffset = fishRot.Rotate(new Vector3(_realFishCenterLocal.x, 0f, _realFishCenterLocal.z) * scale);
            // The fish is lifted by 72% of its scaled bottom depth, clamped to [1, 8.5] cm, so its
            // belly rests on the hands.
            float lift = Math.Clamp(-_realFishBottomYLocal * scale * 0.72f, 0.01f, 0.085f);
            float fishY = cradle.y + lift - 0.012f;
            var fishPos = new Vector3(cradle.x - centerOffset.x, fishY, cradle.z - centerOffset.z);
            UnityBridge.SetPosition(_realFishTr, fishPos);
            UnityBridge.SetRotation(_realFishTr, fishRot);
            UnityBridge.SetLocalScale(_realFishTr, new Vector3(scale, scale, scale));
        }

        /// <summary>
        /// Twists the forearm 48° and the hand 18° about the arm direction, with the sign given by
        /// side. The hand is then tilted 12° about arm × side, turning the palm up toward the fish.
        /// </summary>
        private static void SupinateArm(nint foreArmTr, nint handTr, float side, Vector3 charRight)
        {
            if (!UnityBridge.IsAlive(foreArmTr) || !UnityBridge.IsAlive(handTr)) return;
            Vector3 armDir = (UnityBridge.GetPosition(handTr) - UnityBridge.GetPosition(foreArmTr)).Normalized;
            if (armDir.Magnitude < 0.0001f) return;
            UnityBridge.SetRotation(foreArmTr, Quaternion.AngleAxis(48f * side, armDir) * UnityBridge.GetRotation(foreArmTr));
            UnityBridge.SetRotation(handTr, Quaternion.AngleAxis(18f * side, armDir) * UnityBridge.GetRotation(handTr));
            Vector3 sideDir = charRight * side;
            Vector3 tiltAxis = Vector3.Cross(armDir, sideDir);
            if (tiltAxis.Magnitude > 0.0001f)
                UnityBridge.SetRotation(handTr, Quaternion.AngleAxis(12f, tiltAxis) * UnityBridge.GetRotation(handTr));
        }

        /// <summary>
        /// Rotates the bone by the shortest rotation that puts its child on the line to the target.
        /// The bone's length does not change, so the child points at the target but does not reach
        /// it. A zero-length direction leaves the bone untouched.
        /// </summary>
        private static void AimBoneWorld(nint boneTr, nint childTr, Vector3 targetWorldPos)
        {
            if (!UnityBridge.IsAlive(boneTr) || !UnityBridge.IsAlive(childTr)) return;
            Vector3 bonePos = UnityBridge.GetPosition(boneTr);
            Vector3 currentDir = (UnityBridge.GetPosition(childTr) - bonePos).Normalized;
            Vector3 wantDir = (targetWorldPos - bonePos).Normalized;
            if (currentDir.Magnitude < 0.0001f || wantDir.Magnitude < 0.0001f) return;
            Quaternion delta = Quaternion.FromToRotation(currentDir, wantDir);
            UnityBridge.SetRotation(boneTr, delta * UnityBridge.GetRotation(boneTr));
        }

        /// <summary>
        /// Destroys everything this avatar created and zeroes the handles, so IsValid is false
        /// afterwards. The real reel and rod clones are destroyed directly before the container
        /// that parents them. The shared scene boat and ATV caches are not touched.
        /// </summary>
        public void Destroy()
        {
            if (UnityBridge.IsAlive(_headlampGo)) UnityBridge.Destroy(_headlampGo);
            if (UnityBridge.IsAlive(_boatGo)) UnityBridge.Destroy(_boatGo);
            if (UnityBridge.IsAlive(_atvGo)) UnityBridge.Destroy(_atvGo);
            if (UnityBridge.IsAlive(_bitePodRootGo)) UnityBridge.Destroy(_bitePodRootGo);

            foreach (var slot in _boatHolderSlots)
            {
                if (UnityBridge.IsAlive(slot.ReelGo)) UnityBridge.Destroy(slot.ReelGo);
                if (UnityBridge.IsAlive(slot.ReelHolderGo)) UnityBridge.Destroy(slot.ReelHolderGo);
                if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.Destroy(slot.RodGo);
                if (UnityBridge.IsAlive(slot.FallbackGo)) UnityBridge.Destroy(slot.FallbackGo);
                if (UnityBridge.IsAlive(slot.LineGo)) UnityBridge.Destroy(slot.LineGo);
                // Slot handles are zeroed after destroying, so later IsAlive checks see nothing to
                // reuse.
                slot.ReelGo = slot.ReelHolderGo = slot.ReelHolderTr = slot.RodGo = slot.RodTr = slot.FallbackGo = slot.FallbackTr = slot.ReelSockTr = slot.LineLr = slot.LineGo = IntPtr.Zero;
            }
            _atvGo = _atvTr = _atvRudderTr = _bitePodRootGo = _bitePodRootTr = _biteCyanLedGo = _biteRedLedGo = IntPtr.Zero;

            if (UnityBridge.IsAlive(_realFishGo)) UnityBridge.Destroy(_realFishGo);
            if (UnityBridge.IsAlive(_fishGo)) UnityBridge.Destroy(_fishGo);
            if (UnityBridge.IsAlive(_realBaitGo)) UnityBridge.Destroy(_realBaitGo);
            if (UnityBridge.IsAlive(_realBobberGo)) UnityBridge.Destroy(_realBobberGo);
            if (UnityBridge.IsAlive(_realReelGo)) UnityBridge.Destroy(_realReelGo);
            if (UnityBridge.IsAlive(_realRodGo)) UnityBridge.Destroy(_realRodGo);

            // Stands are owned by the slots and destroyed with them.
            _mainStand.Destroy();
            foreach (var slot in _parkedSlots)
            {
                slot.Stand.Destroy();
                if (UnityBridge.IsAlive(slot.ReelGo)) UnityBridge.Destroy(slot.ReelGo);
                if (UnityBridge.IsAlive(slot.ReelHolderGo)) UnityBridge.Destroy(slot.ReelHolderGo);
                if (UnityBridge.IsAlive(slot.RodGo)) UnityBridge.Destroy(slot.RodGo);
                if (UnityBridge.IsAlive(slot.FallbackGo)) UnityBridge.Destroy(slot.FallbackGo);
                if (UnityBridge.IsAlive(slot.LineGo)) UnityBridge.Destroy(slot.LineGo);
                slot.ReelGo = slot.ReelHolderGo = slot.ReelHolderTr = slot.RodGo = slot.RodTr = slot.FallbackGo = slot.FallbackTr = slot.ReelSockTr = slot.LineLr = slot.LineGo = IntPtr.Zero;
                slot.Bones = Array.Empty<nint>();
                slot.RestLocalRots = Array.Empty<Quaternion>();
                slot.Shown = false;
            }

            // The container goes after its own clones, removing the procedural rod parts and reel
            // holder under it.
            if (UnityBridge.IsAlive(_rodContainerGo)) UnityBridge.Destroy(_rodContainerGo);
            if (UnityBridge.IsAlive(_lineGo)) UnityBridge.Destroy(_lineGo);
            if (UnityBridge.IsAlive(_leaderGo)) UnityBridge.Destroy(_leaderGo);
            if (UnityBridge.IsAlive(_bobberGo)) UnityBridge.Destroy(_bobberGo);
            if (UnityBridge.IsAlive(_hookGo)) UnityBridge.Destroy(_hookGo);
            if (UnityBridge.IsAlive(_rootGo)) UnityBridge.Destroy(_rootGo);

            _rootGo = IntPtr.Zero;
            _rootTr = IntPtr.Zero;
            _boatGo = IntPtr.Zero;
            _realFishGo = IntPtr.Zero;
            _fishGo = IntPtr.Zero;
            _realBaitGo = IntPtr.Zero;
            _realRodGo = IntPtr.Zero;
            _rodContainerGo = IntPtr.Zero;
            _lineGo = IntPtr.Zero;
            _lineLr = IntPtr.Zero;
            _leaderGo = IntPtr.Zero;
            _leaderLr = IntPtr.Zero;
            _bobberGo = IntPtr.Zero;
            _hookGo = IntPtr.Zero;
            _animator = IntPtr.Zero;
            _textMesh = IntPtr.Zero;
            _nameplateTr = IntPtr.Zero;
        }

        /// <summary>
        /// Sorts a bait key into a size class by substring tests in a fixed order; the first match
        /// wins. For example, a key containing both "blood" and "worm" becomes Bloodworm, because
        /// that test comes before the worm test. Any rodStyle 7 key without worm, nereis or blood
        /// becomes LargeLure. An empty key is Lure on a spinning rod or with baitStyle 5, and Small
        /// otherwise.
        /// </summary>
        private static UnityBridge.BaitSizeClass ClassifyBaitSizeClass(string baitKey, bool isSpinningRod, int rodStyle, int baitStyle)
        {
            string key = (baitKey ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(key))
            {
                if (!isSpinningRod && baitStyle != 5) return UnityBridge.BaitSizeClass.Small;
                return UnityBridge.BaitSizeClass.Lure;
            }

            if (key.Contains("sinker") || key.Contains("lead_"))
                return UnityBridge.BaitSizeClass.Sinker;

            if (key.Contains("spod") || key.Contains("rocket") || key.Contains("spomb") || key.Contains("feed_rocket")
                || key.Contains("feeder") || key.Contains("cage") || key.Contains("method") || key.Contains("sbirolino") || key.Contains("pva")
                || key.StartsWith("hvz_sbr", StringComparison.Ordinal) || key.StartsWith("hvz_sdr", StringComparison.Ordinal)
                || key.StartsWith("sim_rs", StringComparison.Ordinal) || key.StartsWith("sim_sm", StringComparison.Ordinal)
                || key.StartsWith("wh_fmb", StringComparison.Ordinal))
                return UnityBridge.BaitSizeClass.SpodOrFeeder;

            if (key.EndsWith("_lf", StringComparison.Ordinal) || key.Contains("_lf_") || key.StartsWith("fb_lf", StringComparison.Ordinal)
                || key.Contains("frog") || key.Contains("live_fish") || key.Contains("livefish") || key.Contains("baitfish")
                || key.Contains("dead_fish") || key.Contains("deadfish") || key.Contains("lamprey") || key.Contains("tiulka")
                || key.Contains("saida") || key.Contains("gudgeon") || key.Contains("crucian") || key.Contains("karas")
                || key.Contains("roach") || key.Contains("plotva") || key.Contains("perch") || key.Contains("bleak")
                || key.Contains("ruff") || key.Contains("rudd") || key.Contains("dace") || key.Contains("smelt")
                || key.Contains("vendace") || key.Contains("crayfish") || key.Contains("crab") || key.Contains("squid")
                || key.Contains("fillet") || key.Contains("mackerel") || key.Contains("saithe") || key.Contains("herring")
                || key.Contains("fish_piece") || key.Contains("fish_meat"))
                return UnityBridge.BaitSizeClass.LiveBait;

            if (key.Contains("pilk") || key.Contains("jerk") || key.Contains("swimbait") || key.Contains("giant") || key.Contains("octopus")
                || (rodStyle == 7 && !key.Contains("worm") && !key.Contains("nereis") && !key.Contains("blood")))
                return UnityBridge.BaitSizeClass.LargeLure;

            if (isSpinningRod || baitStyle == 5 || key.Contains("spin") || key.Contains("spoon") || key.Contains("wobb")
                || key.Contains("crank") || key.Contains("shad") || key.Contains("jig") || key.Contains("popper")
                || key.Contains("softplastic") || key.Contains("twister") || key.Contains("vib") || key.Contains("lure")
                || key.Contains("rattle") || key.Contains("fire_stick"))
                return UnityBridge.BaitSizeClass.Lure;

            if (key.Contains("blood"))
                return UnityBridge.BaitSizeClass.Bloodworm;

            if (key.Contains("worm") || key.Contains("leech") || key.Contains("crawler") || key.Contains("nereis"))
                return UnityBridge.BaitSizeClass.LongWorm;

            return UnityBridge.BaitSizeClass.Small;
        }

        /// <summary>
        /// Per-slot state for a parked rod: its stand, the rod clone or fallback cylinder, the reel
        /// holder and clone, and its own line. The rod's rest pose is kept for straightening and
        /// bending. Keys start as a one-character value so the first entry always loads. LineHex is
        /// passed by ref so the line drawer can skip reapplying an unchanged color.
        /// </summary>
        private sealed class ParkedStandRodSlot
        {
            public nint RodGo;
            public nint RodTr;
            public nint FallbackGo;
            public nint FallbackTr;
            public nint ReelHolderGo;
            public nint ReelHolderTr;
            public nint ReelGo;
            public nint ReelSockTr;
            public nint LineLr;
            public nint LineGo;
            public float RestSpan;
            public bool ReelTopMount;
            public float SmoothBend;
            public bool Shown;
            public readonly RodStand Stand = new RodStand();
            public nint[] Bones = Array.Empty<nint>();
            public Quaternion[] RestLocalRots = Array.Empty<Quaternion>();
            public Vector3 RestFwd = Vector3.Up;
            public Vector3 RestDown = new Vector3(0f, 0f, -1f);
            public string RodKey = "\u0001";
            public string ReelKey = "\u0001";
            public string LineHex = "";
        }

        /// <summary>
        /// Per-slot state for a boat holder rod, like ParkedStandRodSlot but with no stand, bones
        /// or bend. LastAnchorWorld and LastDir are kept for the bite alarm pod.
        /// </summary>
        private sealed class BoatHolderRodSlot
        {
            public nint RodGo;
            public nint RodTr;
            public nint FallbackGo;
            public nint FallbackTr;
            public nint ReelHolderGo;
            public nint ReelHolderTr;
            public nint ReelGo;
            public nint ReelSockTr;
            public nint LineLr;
            public nint LineGo;
            public bool ReelTopMount;
            public bool Shown;
            public Vector3 LastAnchorWorld;
            public Vector3 RestFwd = Vector3.Up;
            public Vector3 RestDown = new Vector3(0f, 0f, -1f);
            public string RodKey = "\u0001";
            public string ReelKey = "\u0001";
            public string LineHex = "";
            public Vector3 LastDir = Vector3.Up;
        }

        /// <summary>
        /// A two-pole rod stand made of five primitives: front pole, two fork arms, rear pole and
        /// rear cup. Place positions them and records the front rest and horizontal direction for
        /// the bite alarm pod.
        /// </summary>
        private sealed class RodStand
        {
            public nint Go;
            public Vector3 LastFrontTopWorld;
            public Vector3 LastHorizDir = new Vector3(0f, 0f, 1f);
            private nint _frontPoleTr;
            private nint _forkLTr;
            private nint _forkRTr;
            private nint _rearPoleTr;
            private nint _rearCupTr;
            private bool _shown;

            public bool IsShown => _shown;

            /// <summary>
            /// Builds the parts hidden. If the root cannot be created, Go is left zero and every
            /// other method returns early.
            /// </summary>
            public void Build(string name)
            {
                Go = UnityBridge.CreateGameObject(name);
                if (!UnityBridge.IsAlive(Go))
                {
                    Go = IntPtr.Zero;
                    return;
                }
                var rootTr = UnityBridge.GetTransformFromGameObject(Go);
                var poleColor = new Color(0.18f, 0.2f, 0.23f, 1f);
                var accentColor = new Color(0.14f, 0.56f, 0.24f, 1f);
                _frontPoleTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(rootTr, UnityBridge.PrimitiveCylinder, poleColor));
                _forkLTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(rootTr, UnityBridge.PrimitiveCylinder, accentColor));
                _forkRTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(rootTr, UnityBridge.PrimitiveCylinder, accentColor));
                _rearPoleTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(rootTr, UnityBridge.PrimitiveCylinder, poleColor));
                _rearCupTr = UnityBridge.GetTransformFromGameObject(CreateStandalonePart(rootTr, UnityBridge.PrimitiveCylinder, accentColor));
                UnityBridge.SetActive(Go, false);
                _shown = false;
            }

            /// <summary>
            /// Does nothing when the state is unchanged or the root is gone, so _shown only changes
            /// when activation really changes.
            /// </summary>
            public void SetShown(bool show)
            {
                if (show == _shown || !UnityBridge.IsAlive(Go)) return;
                _shown = show;
                UnityBridge.SetActive(Go, show);
            }

            public void Destroy()
            {
                if (UnityBridge.IsAlive(Go)) UnityBridge.Destroy(Go);
                Go = IntPtr.Zero;
                _shown = false;
            }

            /// <summary>
            /// Records the front rest 1.5 cm lower as the pod position, and the rod's horizontal
            /// direction (+z for a vertical rod), then lays out the parts.
            /// </summary>
            public void Place(Vector3 buttWorld, Vector3 frontRestWorld, Vector3 rodDir)
            {
                if (!UnityBridge.IsAlive(Go)) return;
                LastFrontTopWorld = frontRestWorld + new Vector3(0f, -0.015f, 0f);
                var horiz = new Vector3(rodDir.x, 0f, rodDir.z);
                LastHorizDir = horiz.Magnitude > 0.0001f ? horiz.Normalized : new Vector3(0f, 0f, 1f);
                PlaceParts(buttWorld, frontRestWorld, rodDir, _frontPoleTr, _forkLTr, _forkRTr, _rearPoleTr, _rearCupTr);
            }
        }
    }
}
