/*
 * Shared state and native signatures for the static UnityBridge partial class. Mutable static
 * caches and lookup indexes are keyed by native object pointer or by name, with most string keys
 * compared case-insensitively. The delegate types give Cdecl signatures for Unity engine exports.
 * Strings, objects and bundles pass to them as raw nint pointers, and results come back through
 * return values or out parameters. Plain data types are also declared here: a deck geometry
 * profile, a bait size enum and a rectangle struct. FindCharacterControllerRoot depends on
 * _charControllerTypeObj being resolved elsewhere in the class, and returns zero until it is.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

internal static partial class UnityBridge
{
    // Vehicle (boat/pier) clones we've already stripped physics from.
    private static readonly HashSet<nint> _strippedClones = new();

    // Counted pins on the local scene GameObjects.
    private static readonly Dictionary<nint, uint> _scenePins = new();

    // Decoded-Texture2D color cache.
    private static readonly Dictionary<long, Color> _texColorCache = new();

    /// <summary>
    /// Case-insensitive, so shader names that differ only in letter case count as one entry.
    /// </summary>
    private static readonly HashSet<string> _loggedLineMatShaders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ordinal comparer: keys are case-sensitive, so "Speed" and "speed" get separate cached ints,
    /// matching the int returned by AnimStringToHashDel.
    /// </summary>
    private static readonly Dictionary<string, int> _animHashCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Public so code outside UnityBridge can read or change this set of native pointers.
    /// </summary>
    public static readonly HashSet<nint> SuppressedPierBoats = new();

    /// <summary>
    /// All seven entries are lowercase, so any comparison against them must lowercase the input
    /// first or ignore case.
    /// </summary>
    private static readonly string[] AtvExactTokens = { "atv", "quadbike", "quad_bike", "quad_new", "quad1", "kvadro", "kvadrocikl" };

    /// <summary>
    /// Name-keyed indexes mapping each key to a pair of strings; lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, (string, string)> _baitIndex = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (string, string)> _fishIndex = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (string, string)> _bobberIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a name to a native prefab pointer. Keys ignore case, so differently cased names share
    /// one entry.
    /// </summary>
    private static readonly Dictionary<string, nint> _loadedPrefabCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These strings start non-null, so string methods and comparisons work before the first
    /// assignment.
    /// </summary>
    private static string _defaultRealFishKey = "";
    private static string _defaultRealWormKey = "";
    private static string _lastLoggedLocalBait = "";
    private static string _lastLoggedLocalBobber = "";
    private static string _lastLoggedUnmatchedBait = "";
    private static string _lastLoggedLocalFish = "";

    private static readonly HashSet<string> _indexedBundles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -100 rather than 0, so an elapsed-time check t minus this value already gives 100
    /// at t = 0.
    /// </summary>
    private static float _lastBundleRetryTime = -100f;

    /// <summary>
    /// Case-insensitive name indexes to string pairs, the same shape as the bait and fish indexes.
    /// </summary>
    private static readonly Dictionary<string, (string, string)> _rodIndex = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (string, string)> _reelIndex = new(StringComparer.OrdinalIgnoreCase);

    private static string _stickyBaitKey = "";
    private static string _lastLoggedLineColorHex = "";

    // Prop names probed by TryApplyLineColor.
    private static readonly string[] LineColorPropNames = { "_Color", "_BaseColor", "_TintColor", "_LineColor", "_MainColor", "_DiffuseColor", "_Tint", "_AlbedoColor" };

    /// <summary>
    /// Name-keyed cache of native material pointers; keys ignore case.
    /// </summary>
    private static readonly Dictionary<string, nint> _rodSkinMatCache = new(StringComparer.OrdinalIgnoreCase);

    // Walks up the parent chain (at most 8 levels) until a transform whose GameObject has a
    // CharacterController is found, without escaping a vehicle's subtree.
    internal static nint FindCharacterControllerRoot(nint start, out nint foundCc)
    {
        // Cleared first, so every path that returns zero also leaves foundCc zero.
        foundCc = IntPtr.Zero;
        // Without the CharacterController type object no component lookup is possible, so the
        // method gives up at once.
        if (!IsAlive(start) || _charControllerTypeObj == IntPtr.Zero)
            return IntPtr.Zero;
        nint current = start;
        // Checks at most 8 transforms, counting start as i = 0. The walk also ends as soon as a
        // parent is not alive, for example above the scene root.
        for (int i = 0; i < 8 && IsAlive(current); i++, current = GetTransformParent(current))
        {
            string name = GetObjectName(current);
            // Only ancestors are tested (i > 0), so start may itself be a vehicle root and is
            // still checked. The first vehicle-root ancestor ends the walk without being checked.
            if (i > 0 && IsVehicleRootName(name)) break; // don't escape the vehicle's subtree
            nint go = GetGameObjectFromComponent(current);
            // Continue moves to the parent through the loop's increment; it does not end the
            // search.
            if (!IsAlive(go)) continue;
            nint cc = GetComponent(go, _charControllerTypeObj);
            if (!IsAlive(cc)) continue;
            foundCc = cc;
            // Returns the transform whose GameObject owns the controller, not the GameObject; the
            // component itself goes out through foundCc.
            return current;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Immutable deck geometry: all fields are readonly and set only by the constructor.
    /// </summary>
    public readonly struct BoatDeckProfile
    {
        public readonly float DeckY;
        public readonly float SeatY;
        public readonly float CaptainMinY;
        public readonly Vector3 StandOffset;
        public readonly Vector3 SeatOffset;
        public readonly float WalkMinX, WalkMaxX, WalkMinZ, WalkMaxZ; // deck footprint bounds
        public readonly float HalfBeam;
        public readonly float HalfSegLen;
        public readonly bool IsSeaCutter;
        public readonly bool IsConsoleBoat;
        /// <summary>
        /// isSeaCutter and isConsoleBoat default to false, so callers describing other boats can
        /// leave them out.
        /// </summary>
        public BoatDeckProfile(float deckY, float seatY, float captainMinY, Vector3 standOffset, Vector3 seatOffset, float walkMinX, float walkMaxX, float walkMinZ, float walkMaxZ, float halfBeam, float halfSegLen, bool isSeaCutter = false, bool isConsoleBoat = false)
        {
            DeckY = deckY;
            SeatY = seatY;
            CaptainMinY = captainMinY;
            StandOffset = standOffset;
            SeatOffset = seatOffset;
            WalkMinX = walkMinX;
            WalkMaxX = walkMaxX;
            WalkMinZ = walkMinZ;
            WalkMaxZ = walkMaxZ;
            HalfBeam = halfBeam;
            HalfSegLen = halfSegLen;
            IsSeaCutter = isSeaCutter;
            IsConsoleBoat = isConsoleBoat;
        }
    }
    // ---------------------------------------------------------
    //  Unity native API delegates (UnityEngine.dll exports)
    // ---------------------------------------------------------
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint AbGetAllAssetNamesDel(nint bundle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint AbGetAllLoadedDel();
    /// <summary>
    /// Name and type are passed as native object pointers, not managed strings or Types.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint AbLoadAssetDel(nint bundle, nint nameStr, nint typeObj);
    /// <summary>
    /// The path is a native string pointer; crc and offset are passed straight through to the
    /// native load call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint AbLoadFromFileDel(nint pathStr, uint crc, ulong offset);
    /// <summary>
    /// I1 marshals the bool as a single byte rather than the default 4-byte Win32 BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void AbUnloadDel(nint bundle, [MarshalAs(UnmanagedType.I1)] bool unloadAllLoadedObjects);
    /// <summary>
    /// The return is also marshalled as a one-byte bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool AnimGetBoolIDDel(nint anim, int id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate float AnimGetFloatIDDel(nint anim, int id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int AnimGetIntIDDel(nint anim, int id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void AnimSetBoolIDDel(nint anim, int id, [MarshalAs(UnmanagedType.I1)] bool val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void AnimSetFloatIDDel(nint anim, int id, float val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void AnimSetIntIDDel(nint anim, int id, int val);
    /// <summary>
    /// Takes a native IL2CPP string pointer and returns the int hash used as the id argument of the
    /// animator get/set delegates above.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int AnimStringToHashDel(nint il2cppStr);

    /// <summary>
    /// Explicit int values 0–7; renumbering would change the meaning of any value already stored or
    /// compared as an int.
    /// </summary>
    public enum BaitSizeClass : int
    {
        Small = 0,
        Bloodworm = 1,
        LongWorm = 2,
        Sinker = 3,
        Lure = 4,
        LargeLure = 5,
        LiveBait = 6,
        SpodOrFeeder = 7,
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint CameraGetMainDel();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ComponentGetTransformDel(nint comp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GameObjectGetTransformDel(nint go);
    /// <summary>
    /// The color is passed by reference so native code reads the caller's struct without a managed
    /// copy step.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LightSetColorDel(nint light, ref Color val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool LrGetBoolDel(nint lr);
    /// <summary>
    /// Getters return their values through out parameters, which native code writes into.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LrGetColorDel(nint lr, out Color val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int LrGetIntDel(nint lr);
    /// <summary>
    /// index selects which line-renderer point is read; the set variant below takes the same index.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LrGetPosDel(nint lr, int index, out Vector3 ret);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LrSetBoolDel(nint lr, [MarshalAs(UnmanagedType.I1)] bool val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LrSetColorDel(nint lr, ref Color val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LrSetFloatDel(nint lr, float val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LrSetIntDel(nint lr, int val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LrSetPosDel(nint lr, int index, ref Vector3 val);
    /// <summary>
    /// Writes into Bounds, so that struct must keep center then extents as its field order.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void RendererGetBoundsDel(nint rend, out Bounds val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate float TimeGetFloatDel();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int TimeGetIntDel();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TransformGetQuatDel(nint tr, out Quaternion val);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TransformGetVec3Del(nint tr, out Vector3 val);
    /// <summary>
    /// worldPosStays chooses whether the world transform is kept or the local values are kept when
    /// re-parenting.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TransformSetParentDel(nint tr, nint parent, [MarshalAs(UnmanagedType.I1)] bool worldPosStays);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TransformSetQuatDel(nint tr, ref Quaternion val);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TransformSetVec3Del(nint tr, ref Vector3 val);
    /// <summary>
    /// Sequential layout keeps x, y, width, height as four consecutive floats, matching native
    /// memory when exchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UnityRect { public float x, y, width, height; }
}
