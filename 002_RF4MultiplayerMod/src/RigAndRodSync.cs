/*
 * Samples the local player's upper-body bone rotations and fishing rods and turns them into
 * compact strings for sending, and decodes the bone and point strings again. Upper bones are
 * packed as quantized quaternions in base64. A rod is found under the right or left socket or in
 * the active fishing set, walked from its farthest active node back to its root, resampled to
 * RodPointCount points relative to the socket and given a style number from its name. A rod that
 * leaves the hand while still active is remembered as a placed candidate, and boat holder rods are
 * rescanned on a timer and encoded as text records with bite flags taken from tip motion. Static
 * lists and dictionaries keyed by transform handle carry per-rod state from call to call, and
 * ResetCache empties the rod caches. Line ends are found by matching scene line renderers to a
 * rod's butt and tip, with a made-up point over the water as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

internal static partial class RigAndRodSync
{
    /// <summary>
    /// Order and count define the packed pose: bone i fills bytes i*8 to i*8+7 of PackUpperBones'
    /// buffer, so both sides must use this exact list.
    /// </summary>
    public static readonly string[] UpperBoneNames =
    {
        "ex_Neck", "ex_Head", "ex_LeftShoulder", "ex_LeftArm",
        "ex_LeftForeArm", "ex_LeftHand", "ex_RightShoulder",
        "ex_RightArm", "ex_RightForeArm", "ex_RightHand",
        "DTF_R_GUN", "DTF_L_GUN",
    };

    public const int RodPointCount  = 11;
    public const int LinePointCount = 7;

    /// <summary>
    /// _lastLoggedRodName holds the rod key last logged as held, so a log line is written only when
    /// the held rod changes or is put away; both fields are emptied by ResetCache.
    /// </summary>
    private static string _lastLoggedRodName       = "";
    private static string _lastLoggedPlacedRodName = "";

    /// <summary>
    /// Returns one transform handle per entry of UpperBoneNames, in the same order, each looked up
    /// by FindChildRecursive under the root; every entry stays zero when the root is not alive.
    /// </summary>
    public static nint[] ResolveUpperBones(nint characterRootTr)
    {
        var result = new nint[UpperBoneNames.Length];
        if (!UnityBridge.IsAlive(characterRootTr))
        {
            return result;
        }

        for (var boneIndex = 0; boneIndex < UpperBoneNames.Length; boneIndex++)
        {
            result[boneIndex] = UnityBridge.FindChildRecursive(characterRootTr, UpperBoneNames[boneIndex], 16);
        }

        return result;
    }

    /// <summary>
    /// Writes four little-endian int16 values (x, y, z, w) per bone: 12 bones give 96 bytes, or 128
    /// base64 characters. A missing or dead bone leaves its 8 bytes zero, which UnpackUpperBones
    /// reads as a zero-length quaternion and marks invalid. A bones array shorter than the name
    /// list is accepted, and the bones past its end count as missing.
    /// </summary>
    public static string PackUpperBones(nint[] bones)
    {
        var buf = new byte[UpperBoneNames.Length * 8];
        var off = 0;
        var anyValid = false;
        for (var i = 0; i < UpperBoneNames.Length; i++)
        {
            if (i < bones.Length && UnityBridge.IsAlive(bones[i]))
            {
                var q = UnityBridge.GetLocalRotation(bones[i]);
                WriteInt16(buf, off, QuantizeQ(q.x));
                WriteInt16(buf, off + 2, QuantizeQ(q.y));
                WriteInt16(buf, off + 4, QuantizeQ(q.z));
                WriteInt16(buf, off + 6, QuantizeQ(q.w));
                anyValid = true;
            }
            off += 8;
        }
        // An empty string means that no bone could be read at all.
        return anyValid ? Convert.ToBase64String(buf) : "";
    }

    /// <summary>
    /// Maps a component in [-1, 1] to [-32767, 32767]; for example 0.5 becomes 16384 and -1 becomes
    /// -32767. The lower clamp keeps -32768 out, so dividing by 32767 when decoding never goes
    /// below -1.
    /// </summary>
    private static short QuantizeQ(float v) =>
        (short)Math.Clamp((int)MathF.Round(v * short.MaxValue), short.MinValue + 1, short.MaxValue);

    /// <summary>
    /// Little-endian: the low byte comes first, matching ReadInt16.
    /// </summary>
    private static void WriteInt16(byte[] b, int off, short v)
    {
        b[off]     = (byte)(v & 0xFF);
        b[off + 1] = (byte)((v >> 8) & 0xFF);
    }

    /// <summary>
    /// The byte pair forms a value from 0 to 65535 as an int, and the short cast wraps values above
    /// 32767 to negatives, which restores the sign. For example, bytes FF 7F give 32767 and bytes
    /// 01 80 give -32767.
    /// </summary>
    private static short ReadInt16(byte[] b, int off) =>
        (short)(b[off] | (b[off + 1] << 8));

    /// <summary>
    /// Fills dst with unit quaternions decoded from PackUpperBones output and returns true when the
    /// string decodes. Each record is renormalized, which also absorbs quantization error. When
    /// valid is given, it reports per bone whether dst was written; a bone whose record is zero or
    /// near zero keeps its previous dst value. Bad base64 is caught and yields false.
    /// </summary>
    public static bool UnpackUpperBones(string b64, Quaternion[] dst, bool[] valid = null)
    {
        // dst must hold a slot for every bone name; a shorter dst is rejected before decoding.
        if (string.IsNullOrEmpty(b64) || dst.Length < UpperBoneNames.Length)
        {
            return false;
        }

        try
        {
            var buf   = Convert.FromBase64String(b64);
            var bonesDecoded = buf.Length / 8;
            // A buffer with fewer than RodPointCount (11) whole 8-byte records is rejected; an
            // 11-record buffer passes, and its twelfth bone is reported invalid below.
            if (bonesDecoded < RodPointCount)
            {
                return false;
            }

            var boneCount = Math.Min(bonesDecoded, UpperBoneNames.Length);
            var rdOff = 0;
            for (var i = 0; i < UpperBoneNames.Length; i++)
            {
                // Bones past the decoded records are flagged invalid, and dst is not touched for
                // them.
                if (i >= boneCount)
                {
                    if (valid != null && i < valid.Length)
                    {
                        valid[i] = false;
                    }
                    continue;
                }

                var x = ReadInt16(buf, rdOff)     / (float)short.MaxValue;
                var y = ReadInt16(buf, rdOff + 2) / (float)short.MaxValue;
                var z = ReadInt16(buf, rdOff + 4) / (float)short.MaxValue;
                var w = ReadInt16(buf, rdOff + 6) / (float)short.MaxValue;
                // A threshold of 0.0001 separates the all-zero record written for a missing bone
                // from a real rotation.
                var mag = MathF.Sqrt(x * x + y * y + z * z + w * w);
                if (mag > 0.0001f)
                {
                    dst[i] = new Quaternion(x / mag, y / mag, z / mag, w / mag);
                    if (valid != null && i < valid.Length)
                    {
                        valid[i] = true;
                    }
                }
                else if (valid != null && i < valid.Length)
                {
                    valid[i] = false;
                }
                // The offset advances only for bones within boneCount, which are the first records
                // in order, so it stays in step with i.
                rdOff += 8;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Raw copy of the points' memory at 12 bytes (three floats) per point, in the host's byte
    /// order; 11 rod points become 132 bytes, or 176 base64 characters.
    /// </summary>
    public static string PackVec3Array(ReadOnlySpan<Vector3> pts)
    {
        var buf = new byte[pts.Length * 12];
        MemoryMarshal.AsBytes(pts).CopyTo(buf);
        return Convert.ToBase64String(buf);
    }

    /// <summary>
    /// Copies exactly dst.Length points and ignores any extra bytes. A buffer too short for dst, or
    /// text that is not base64, returns false, and dst is left unchanged in either case.
    /// </summary>
    public static bool UnpackVec3Array(string b64, Span<Vector3> dst)
    {
        if (string.IsNullOrEmpty(b64))
        {
            return false;
        }

        try
        {
            var buf = Convert.FromBase64String(b64);
            if (buf.Length < dst.Length * 12)
            {
                return false;
            }

            MemoryMarshal.Cast<byte, Vector3>(buf.AsSpan(0, dst.Length * 12)).CopyTo(dst);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Empties the held, placed and boat rod caches, the per-rod motion dictionaries and the line
    /// renderer handles. The zeroed scan times make the next time-gated rescan in
    /// SampleBoatHolderRods run at once, as soon as now is at least 0.55.
    /// </summary>
    public static void ResetCache()
    {
        _lastLoggedRodName       = "";
        _lastLoggedPlacedRodName = "";
        _lastHeldRodTr = nint.Zero;
        _lastHeldRodName = "";
        _cachedPlacedRods.Clear();
        _lastPlacedScanTime = 0f;
        _cachedBoatHolderRods.Clear();
        _lastBoatRodScanTime = 0f;
        _cachedLineRenderer = nint.Zero;
        _cachedLeaderLr = nint.Zero;
        _placedStillSince.Clear();
        _placedTipRestBaseline.Clear();
        _standRodMotion.Clear();
        _lastLineScanTime = 0f;
    }

    /// <summary>
    /// Transform and root name of the rod found in hand by the last successful SampleLocalRod; they
    /// are used to notice when that rod leaves the hand.
    /// </summary>
    private static nint _lastHeldRodTr = nint.Zero;
    private static string _lastHeldRodName = "";

    /// <summary>
    /// Rods that left the hand while still active, at most four, oldest first.
    /// </summary>
    private static readonly List<(nint tr, string key)> _cachedPlacedRods = new(4);
    private static float _lastPlacedScanTime;

    /// <summary>
    /// Boat holder rods with normalized keys; the list is pruned on every call and replaced
    /// wholesale on each rescan.
    /// </summary>
    private static readonly List<(nint tr, string key)> _cachedBoatHolderRods = new();
    private static float _lastBoatRodScanTime;

    /// <summary>
    /// Adds a rod once per transform, and a transform already listed keeps its earlier key. With
    /// four entries already held, index 0 is dropped, so a fifth put-down rod pushes out the first.
    /// </summary>
    private static void RememberPlacedRodCandidate(nint tr, string name)
    {
        if (!UnityBridge.IsAlive(tr))
        {
            return;
        }

        var key = NormalizeRodKey(name);
        for (var i = 0; i < _cachedPlacedRods.Count; i++)
        {
            if (_cachedPlacedRods[i].tr == tr)
            {
                return;
            }
        }

        if (_cachedPlacedRods.Count >= 4)
        {
            _cachedPlacedRods.RemoveAt(0);
        }
        _cachedPlacedRods.Add((tr, key));
    }

    /// <summary>
    /// Removes every list entry for the transform and drops its stillness, stand motion and tip
    /// baseline state, so measurements for that rod start afresh the next time it is seen.
    /// </summary>
    private static void ForgetPlacedRodCandidate(nint tr)
    {
        if (tr == nint.Zero)
        {
            return;
        }
        for (var i = _cachedPlacedRods.Count - 1; i >= 0; i--)
        {
            if (_cachedPlacedRods[i].tr == tr)
            {
                _cachedPlacedRods.RemoveAt(i);
            }
        }
        _placedStillSince.Remove(tr);
        _standRodMotion.Remove(tr);
        _placedTipRestBaseline.Remove(tr);
    }

    /// <summary>
    /// Per-rod state for UpdateStandRodMotion: the butt position and time of the last call, the
    /// rest offset of the tip from the butt, a fast-following average of that offset, the time the
    /// butt last moved, and whether the rest offset is locked.
    /// </summary>
    private struct StandRodMotionState
    {
        public Vector3 PrevButtPos;
        public Vector3 InitialRestRelTip;
        public Vector3 FastEmaRelTip;
        public float StillSince;
        public float LastTime;
        public bool RestLocked;
    }

    /// <summary>
    /// Keyed by rod transform; the whole table is cleared when it holds more than 32 rods and a new
    /// one arrives.
    /// </summary>
    private static readonly Dictionary<nint, StandRodMotionState> _standRodMotion = new();

    /// <summary>
    /// Tracks a placed rod's tip offset from its butt across calls. It reports tipJerk as the
    /// distance from the fast average (a quick twitch) and sustainedPull as the distance from the
    /// locked rest offset. Both are zero, and buttStationary is false, until the butt has stayed
    /// within 8 mm per call for 0.45 s and one further call has locked the rest offset.
    /// </summary>
    private static void UpdateStandRodMotion(nint rodTr, Vector3 buttPos, Vector3 tipPos, float now,
        out float tipJerk, out float sustainedPull, out bool buttStationary)
    {
        tipJerk = 0f;
        sustainedPull = 0f;
        buttStationary = false;
        var currentRelTip = tipPos - buttPos;

        // A missing entry, a gap of more than 3 s, or a butt jump of more than 8 cm since the last
        // call starts the rod over from its current pose.
        if (!_standRodMotion.TryGetValue(rodTr, out var st)
            || now - st.LastTime > 3f
            || Vector3.Distance(buttPos, st.PrevButtPos) > 0.08f)
        {
            if (_standRodMotion.Count > 32) { _standRodMotion.Clear(); }
            _standRodMotion[rodTr] = new StandRodMotionState
            {
                PrevButtPos = buttPos,
                InitialRestRelTip = currentRelTip,
                FastEmaRelTip = currentRelTip,
                StillSince = now,
                LastTime = now,
                RestLocked = false,
            };
            return;
        }

        // Clamping dt to between 1 ms and 250 ms keeps the averaging factors bounded after a stall
        // or a repeated timestamp.
        var dt = Math.Clamp(now - st.LastTime, 0.001f, 0.25f);
        var buttDelta = Vector3.Distance(buttPos, st.PrevButtPos);
        st.PrevButtPos = buttPos;
        st.LastTime = now;

        // A butt step of more than 8 mm, but below the 8 cm reset, restarts the still timer and
        // unlocks the rest offset.
        if (buttDelta > 0.008f)
        {
            st.StillSince = now;
            st.RestLocked = false;
            st.InitialRestRelTip = currentRelTip;
            st.FastEmaRelTip = currentRelTip;
            _standRodMotion[rodTr] = st;
            return;
        }

        // Settling window: the fast average follows the tip with a 0.12 s time constant, which at
        // dt 0.1 s gives k = 1 - e^(-0.83) ≈ 0.57. The rest offset simply copies the average until
        // it is locked.
        if (now - st.StillSince < 0.45f)
        {
            var k = 1f - MathF.Exp(-dt / 0.12f);
            st.FastEmaRelTip = Vector3.Lerp(st.FastEmaRelTip, currentRelTip, k);
            st.InitialRestRelTip = st.FastEmaRelTip;
            _standRodMotion[rodTr] = st;
            return;
        }

        // The first call after 0.45 s of stillness locks the rest offset at the current tip
        // offset, without reporting any motion.
        if (!st.RestLocked)
        {
            st.InitialRestRelTip = currentRelTip;
            st.FastEmaRelTip = currentRelTip;
            st.RestLocked = true;
            _standRodMotion[rodTr] = st;
            return;
        }

        buttStationary = true;
        // Jerk is measured before the average is updated, so it is the new sample's distance from
        // where the tip has been recently.
        tipJerk = Vector3.Distance(currentRelTip, st.FastEmaRelTip);
        // At dt 0.1 s, fastK ≈ 0.43, so a held displacement stops counting as jerk within a few
        // calls while sustainedPull keeps reporting it.
        var fastK = 1f - MathF.Exp(-dt / 0.18f);
        st.FastEmaRelTip = Vector3.Lerp(st.FastEmaRelTip, currentRelTip, fastK);
        sustainedPull = Vector3.Distance(currentRelTip, st.InitialRestRelTip);
        // Only while the tip is quiet (jerk under 1.8 mm and pull under 12 mm) does the rest
        // offset creep toward the live offset, with a 10 s time constant (about 1% per 0.1 s
        // call). This absorbs slow sag without hiding a pull.
        if (tipJerk < 0.0018f && sustainedPull < 0.012f)
        {
            var driftK = 1f - MathF.Exp(-dt / 10.0f);
            st.InitialRestRelTip = Vector3.Lerp(st.InitialRestRelTip, currentRelTip, driftK);
        }
        _standRodMotion[rodTr] = st;
    }

    /// <summary>
    /// Per placed candidate, the position at which stillness timing began and the time it began;
    /// read by IsValidPlacedCandidate.
    /// </summary>
    private static readonly Dictionary<nint, (Vector3 firstPos, float stillSince)> _placedStillSince = new();

    /// <summary>
    /// Per boat holder rod, a slow average of the boat-frame tip offset and the time of its last
    /// update; read by MeasureDynamicTipMotion.
    /// </summary>
    private static readonly Dictionary<nint, (Vector3 restEma, float lastTime)>
        _placedTipRestBaseline = new();

    /// <summary>
    /// Returns how far the tip offset sits from its slow rest average, then moves the average
    /// toward it with a 1.35 s time constant. At dt 0.1 s, k ≈ 0.071, so a sudden 5 cm shift reads
    /// 0.050 and then about 0.046 on the next call. The first sighting, or a gap of more than 2.5
    /// s, stores the sample and returns 0.
    /// </summary>
    private static float MeasureDynamicTipMotion(nint rodTr, Vector3 liveRelTip)
    {
        var now = UnityBridge.GetRealtime();
        if (!_placedTipRestBaseline.TryGetValue(rodTr, out var entry)
            || now - entry.lastTime > 2.5f)
        {
            if (_placedTipRestBaseline.Count > 32) { _placedTipRestBaseline.Clear(); }
            _placedTipRestBaseline[rodTr] = (restEma: liveRelTip, lastTime: now);
            return 0f;
        }

        var dt = Math.Clamp(now - entry.lastTime, 0.001f, 0.25f);
        var motion = Vector3.Distance(liveRelTip, entry.restEma);
        var k  = 1f - MathF.Exp(-dt / 1.35f);
        var newRestEma = Vector3.Lerp(entry.restEma, liveRelTip, k);
        _placedTipRestBaseline[rodTr] = (restEma: newRestEma, lastTime: now);
        return motion;
    }

    private static string _cachedLineHex = "F0F7FF";

    /// <summary>
    /// Tries the socket's direct children in order and stops at the first active one that
    /// SampleRodFromRoot accepts, using the socket's position as the anchor and its rotation as the
    /// frame. The ref results are written only on success; on failure the outs hold the defaults
    /// set below.
    /// </summary>
    private static bool TryFindActiveRodUnderSocket(
        nint sock,
        bool isLeft,
        out Vector3 tip,
        out float  bend,
        out string pts,
        out int    style,
        out int    color,
        out bool   reel,
        out string rodPrefab,
        out string reelPrefab,
        ref nint   foundRodTr,
        ref string foundRodRootName,
        ref nint   foundSocketTr,
        ref bool   foundLeft)
    {
        tip = Vector3.Zero;
        bend = 0f;
        pts = "";
        style = 0;
        color = 0;
        reel = false;
        rodPrefab = "";
        reelPrefab = "";

        if (!UnityBridge.IsAlive(sock))
        {
            return false;
        }

        var childCount = UnityBridge.GetTransformChildCount(sock);
        if (childCount <= 0)
        {
            return false;
        }

        var sockPos = UnityBridge.GetPosition(sock);
        for (var i = 0; i < childCount; i++)
        {
            var child = UnityBridge.GetTransformChild(sock, i);
            if (!UnityBridge.IsAlive(child))
            {
                continue;
            }
            var childGo = UnityBridge.GetGameObjectFromComponent(child);
            if (!UnityBridge.IsActiveInHierarchy(childGo))
            {
                continue;
            }
            var childName = UnityBridge.GetObjectName(childGo);
            if (SampleRodFromRoot(
                    child, childName, sockPos, sock, false,
                    out tip, out bend, out pts, out style, out color, out reel,
                    out rodPrefab, out reelPrefab))
            {
                foundRodTr       = child;
                foundRodRootName = childName;
                foundSocketTr    = sock;
                foundLeft        = isLeft;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Samples one rod hierarchy. The tip is the active node farthest from the anchor (under
    /// 12 m), and the blank is the parent chain from that tip up to the root. Its points are sent
    /// relative to the anchor, turned into the socket's frame when a socket is given, so the
    /// receiver can hang them on its own hand. isPlacedRod marks a placed or boat-holder rod, which is
    /// not logged as the rod in hand.
    /// </summary>
    private static bool SampleRodFromRoot(
        nint rodRoot,
        string rootName,
        Vector3 anchor,
        nint socketTr,
        bool isPlacedRod,
        out Vector3 tip,
        out float  bend,
        out string ptsB64,
        out int    style,
        out int    color,
        out bool   hasReel,
        out string rodPrefab,
        out string reelPrefab)
    {
        tip = Vector3.Zero;
        bend = 0f;
        ptsB64 = "";
        style = 0;
        // No colour is read from the rod. Receivers take the blank colour from the rod key.
        color = 0;
        hasReel = false;
        rodPrefab = "";
        reelPrefab = "";

        if (!UnityBridge.IsAlive(rodRoot))
        {
            return false;
        }

        // Collects every active node under the root with its distance from the anchor, noting reel
        // hints and known rod or reel names on the way.
        var entries = new List<(nint tr, Vector3 pos, float dist, string name)>(64);
        var detectedReel = false;
        var detectedReelPrefab = "";
        var detectedRodPrefab = "";
        CollectActiveNodes(rodRoot, anchor, entries, ref detectedReel, ref detectedReelPrefab, ref detectedRodPrefab);
        if (entries.Count < 2)
        {
            return false;
        }

        // Same tip rule as ExtractRodBoneSpine, measured from the anchor, so the butt behind the
        // hand is never taken as the tip.
        var distalIdx = 0;
        var maxDist = -1f;
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].dist > maxDist && entries[i].dist < 12f)
            {
                maxDist = entries[i].dist;
                distalIdx = i;
            }
        }
        // A farthest node closer than 35 cm to the anchor is not taken as a rod.
        if (maxDist < 0.35f)
        {
            return false;
        }

        // The chain runs tip to root and is reversed to start at the butt. Nodes within 1 mm of
        // the previous one (grouping nodes stacked on the same spot) are dropped so that they do
        // not take up sample points.
        var chain = new List<Vector3>(48);
        var cur = entries[distalIdx].tr;
        // The walk stops at the root, at a dead transform, or after 64 hops.
        for (var hop = 0; hop < 64 && UnityBridge.IsAlive(cur); hop++)
        {
            var p = UnityBridge.GetPosition(cur);
            if (chain.Count == 0 || Vector3.Distance(p, chain[^1]) > 0.001f)
            {
                chain.Add(p);
            }
            if (cur == rodRoot)
            {
                break;
            }
            cur = UnityBridge.GetTransformParent(cur);
        }
        chain.Reverse();
        // If every node sat within 1 mm of the one before, the anchor is put in front so the
        // polyline still has a butt and a tip.
        if (chain.Count < 2)
        {
            chain.Insert(0, anchor);
        }

        tip = chain[^1];
        // Bend is the largest distance of the blank from the straight butt-to-tip line.
        for (var i = 1; i < chain.Count - 1; i++)
        {
            bend = MathF.Max(bend, PointToSegmentDist(chain[i], chain[0], tip));
        }

        // With no live socket, the points stay in world orientation and are only shifted to the
        // anchor.
        var invSocket = UnityBridge.IsAlive(socketTr) ? UnityBridge.GetRotation(socketTr).Inverse : Quaternion.Identity;
        var chainPts = chain.ToArray();
        var rp = new Vector3[RodPointCount];
        // Resamples the blank to RodPointCount points at u = 0, 0.1, ..., 1.
        // EvaluatePolylineAndTangent spaces u by vertex index, not by length, so for a 6-point
        // chain u = 0.4 lands exactly on chain[2].
        for (var i = 0; i < RodPointCount; i++)
        {
            EvaluatePolylineAndTangent(chainPts, i / (float)(RodPointCount - 1), out var pos, out _);
            rp[i] = invSocket.Rotate(pos - anchor);
        }
        ptsB64 = PackVec3Array(rp);

        // A known rod name found in the hierarchy takes precedence over the root's own normalized
        // name.
        var rodKey = !string.IsNullOrEmpty(detectedRodPrefab) ? detectedRodPrefab : NormalizeRodKey(rootName);
        ClassifyRodClass(rodKey, detectedReelPrefab, detectedReel, maxDist, out style, out hasReel);
        // Only names found in the game's rod and reel bundles are sent as prefabs. An unknown name
        // stays empty, so receivers fall back to a default rod for the style.
        rodPrefab = detectedRodPrefab;
        reelPrefab = detectedReelPrefab;

        // Logged once per change of the held rod key; placed and boat rods never touch this
        // record.
        if (!isPlacedRod && rodKey != _lastLoggedRodName)
        {
            _lastLoggedRodName = rodKey;
            ModLog.Info($"Local player holding fishing rod '{rodKey}' (reel='{reelPrefab}', style={style}, hasReel={hasReel}, length={maxDist:F2} m).");
        }
        return true;
    }

    /// <summary>
    /// Looks for the rod in hand in a fixed order: under the right socket, then the left, then the
    /// fisher's active fishing set rod, sampled from whichever socket is closer. It also tracks the
    /// previously held rod: if that rod is no longer in a hand but still active, it becomes a
    /// placed candidate, and the rod now in hand is removed from the candidates. Returns false,
    /// with the outs at their defaults, when nothing is found.
    /// </summary>
    public static bool SampleLocalRod(
        nint rodSocketR,
        nint rodSocketL,
        nint localFisherTr,
        out bool   rodInLeftHand,
        out nint   activeSocketTr,
        out Vector3 rodTipWorld,
        out float  rodBendMeters,
        out string rodPtsB64,
        out int    rodStyle,
        out int    rodColor,
        out bool   hasReel,
        out string rodPrefabName,
        out string reelPrefabName)
    {
        rodInLeftHand = false;
        activeSocketTr = rodSocketR;
        rodTipWorld = Vector3.Zero;
        rodBendMeters = 0f;
        rodPtsB64 = "";
        rodStyle = 0;
        rodColor = 0;
        hasReel = false;
        rodPrefabName = "";
        reelPrefabName = "";

        var foundRodTr     = nint.Zero;
        var foundRodRootName = "";
        var foundSocketTr  = nint.Zero;
        var foundLeft      = false;

        // The branch bodies are empty because the calls fill the outs and ref results themselves;
        // the else chain only fixes the order of attempts.
        if (TryFindActiveRodUnderSocket(rodSocketR, false,
                out rodTipWorld, out rodBendMeters, out rodPtsB64, out rodStyle, out rodColor, out hasReel,
                out rodPrefabName, out reelPrefabName,
                ref foundRodTr, ref foundRodRootName, ref foundSocketTr, ref foundLeft))
        {
        }
        else if (TryFindActiveRodUnderSocket(rodSocketL, true,
                     out rodTipWorld, out rodBendMeters, out rodPtsB64, out rodStyle, out rodColor, out hasReel,
                     out rodPrefabName, out reelPrefabName,
                     ref foundRodTr, ref foundRodRootName, ref foundSocketTr, ref foundLeft))
        {
        }
        else if (UnityBridge.IsAlive(localFisherTr)
              && UnityBridge.TryGetActiveFishingSetRodTransform(localFisherTr, out var setRodTr, out var setRodRootName))
        {
            var setPos = UnityBridge.GetPosition(setRodTr);
            // Left is chosen only when the left socket is alive and either the right socket is
            // dead or the rod is strictly closer to the left; ties go to the right.
            bool preferL =
                UnityBridge.IsAlive(rodSocketL)
                && (!UnityBridge.IsAlive(rodSocketR)
                    || Vector3.Distance(setPos, UnityBridge.GetPosition(rodSocketL))
                     < Vector3.Distance(setPos, UnityBridge.GetPosition(rodSocketR)));
            var preferSocket = preferL ? rodSocketL : rodSocketR;
            // With neither socket alive, the rod's own position serves as the anchor, and
            // SampleRodFromRoot then keeps world orientation.
            var preferAnchor = UnityBridge.IsAlive(preferSocket)
                ? UnityBridge.GetPosition(preferSocket)
                : setPos;

            if (SampleRodFromRoot(
                    setRodTr, setRodRootName, preferAnchor, preferSocket, false,
                    out rodTipWorld, out rodBendMeters, out rodPtsB64, out rodStyle, out rodColor, out hasReel,
                    out rodPrefabName, out reelPrefabName))
            {
                foundRodTr       = setRodTr;
                foundRodRootName = setRodRootName;
                foundSocketTr    = preferSocket;
                foundLeft        = preferL;
            }
        }

        if (foundRodTr == nint.Zero)
        {
            // The rod has just left the hands. If it still exists, is active, and is not reported
            // inside by IsInsideCharacterOrModObject for either socket, it is treated as put down
            // in the world.
            if (UnityBridge.IsAlive(_lastHeldRodTr)
                && !UnityBridge.IsInsideCharacterOrModObject(_lastHeldRodTr, rodSocketR)
                && !UnityBridge.IsInsideCharacterOrModObject(_lastHeldRodTr, rodSocketL)
                && UnityBridge.IsActiveInHierarchy(UnityBridge.GetGameObjectFromComponent(_lastHeldRodTr)))
            {
                RememberPlacedRodCandidate(_lastHeldRodTr, _lastHeldRodName);
            }
            _lastHeldRodTr   = nint.Zero;
            _lastHeldRodName = "";
            // The put-away is logged only once, because the held key is emptied here.
            if (_lastLoggedRodName != "")
            {
                _lastLoggedRodName = "";
                ModLog.Info("Local player put away fishing rod.");
            }
            return false;
        }

        rodInLeftHand  = foundLeft;
        // Falls back to the socket for the found side if the recorded socket has died in the
        // meantime.
        activeSocketTr = UnityBridge.IsAlive(foundSocketTr) ? foundSocketTr : (foundLeft ? rodSocketL : rodSocketR);
        // When the player switches from one rod to another, the old rod is also kept as a placed
        // candidate if it is out of the hands and still active.
        if (foundRodTr != _lastHeldRodTr
            && UnityBridge.IsAlive(_lastHeldRodTr)
            && !UnityBridge.IsInsideCharacterOrModObject(_lastHeldRodTr, rodSocketR)
            && !UnityBridge.IsInsideCharacterOrModObject(_lastHeldRodTr, rodSocketL)
            && UnityBridge.IsActiveInHierarchy(UnityBridge.GetGameObjectFromComponent(_lastHeldRodTr)))
        {
            RememberPlacedRodCandidate(_lastHeldRodTr, _lastHeldRodName);
        }
        _lastHeldRodTr   = foundRodTr;
        _lastHeldRodName = foundRodRootName;
        // The rod now in hand cannot also be a placed rod, so its candidate entry and motion state
        // are dropped.
        ForgetPlacedRodCandidate(foundRodTr);
        return true;
    }

    /// <summary>
    /// Returns up to two boat holder rods as records joined by '|'. Each record has eight
    /// ';'-separated fields: rod prefab, reel prefab, anchor relative to the boat origin, tip
    /// relative to the anchor, style, reel flag, bend, and line end relative to the boat origin,
    /// with all vectors rotated into the boat's yaw frame. holderBiteBits gets 2 for motion on the
    /// first sent rod, 4 for the second, and 8 when either moves strongly. An empty string means
    /// there is nothing to send.
    /// </summary>
    public static string SampleBoatHolderRods(
        Vector3 boatOrigin,
        float boatYawDeg,
        nint rodSocketR,
        nint rodSocketL,
        float now,
        out int holderBiteBits)
    {
        holderBiteBits = 0;
        // Prunes cached rods that died, went inactive or are now held, or that are more than 6 m
        // horizontally (36 = 6²) or 3.2 m vertically from the boat origin.
        for (var i = _cachedBoatHolderRods.Count - 1; i >= 0; i--)
        {
            var tr = _cachedBoatHolderRods[i].tr;
            if (!UnityBridge.IsAlive(tr)
                || !UnityBridge.IsActiveInHierarchy(UnityBridge.GetGameObjectFromComponent(tr))
                || UnityBridge.IsInsideCharacterOrModObject(tr, rodSocketR)
                || (UnityBridge.IsAlive(rodSocketL) && UnityBridge.IsInsideCharacterOrModObject(tr, rodSocketL)))
            {
                _cachedBoatHolderRods.RemoveAt(i);
                continue;
            }
            var p = UnityBridge.GetPosition(tr);
            var lx = p.x - boatOrigin.x;
            var lz = p.z - boatOrigin.z;
            if (lx * lx + lz * lz > 36f
                || MathF.Abs(p.y - boatOrigin.y) > 3.2f)
            {
                _cachedBoatHolderRods.RemoveAt(i);
            }
        }

        // Every 0.55 s the cache is rebuilt from FindBoatHolderRodRoots, replacing the pruned
        // list.
        if (now - _lastBoatRodScanTime >= 0.55f)
        {
            _lastBoatRodScanTime = now;
            var all = UnityBridge.FindBoatHolderRodRoots(boatOrigin, rodSocketR, rodSocketL, 2);
            _cachedBoatHolderRods.Clear();
            foreach (var (t, raw) in all)
            {
                _cachedBoatHolderRods.Add((t, NormalizeRodKey(raw)));
            }
        }

        if (_cachedBoatHolderRods.Count == 0)
        {
            return "";
        }

        // Rotating by the negative yaw turns world offsets into the boat's heading frame, so a
        // turn of the boat around its origin does not change the sent offsets.
        var invYaw = Quaternion.Euler(0f, -boatYawDeg, 0f);
        var entries = new List<string>(2);
        for (var i = 0; i < _cachedBoatHolderRods.Count && entries.Count < 2; i++)
        {
            var (tr, key) = _cachedBoatHolderRods[i];
            if (!UnityBridge.IsAlive(tr))
            {
                continue;
            }
            var anchor = UnityBridge.GetPosition(tr);
            // The rod's own position is the anchor and no socket is given, so the points stay
            // world-oriented; isPlacedRod keeps the held-rod log untouched.
            if (SampleRodFromRoot(
                tr,
                key,
                anchor,
                nint.Zero,
                true,
                out var tip,
                out var bend,
                out var pts,
                out var style,
                out var color,
                out var holderHasReel,
                out var holderRodPrefab,
                out var holderReelPrefab))
            {
                var localAnchor = invYaw.Rotate(anchor - boatOrigin);
                var localTip = invYaw.Rotate(tip - anchor);
                var tipLen = localTip.Magnitude;
                // Tip offsets outside the range 0.35 m to 12 m are skipped without using up one of
                // the two slots.
                if (tipLen < 0.35f || tipLen > 12f)
                {
                    continue;
                }

                // Motion is measured on the boat-frame tip offset. At 2.8 cm the slot bit is set
                // (2 when no record is stored yet, otherwise 4), and at 6.5 cm bit 8 is set as
                // well.
                var motion = MeasureDynamicTipMotion(tr, localTip);
                if (motion >= 0.028f)
                {
                    holderBiteBits |= entries.Count == 0 ? 2 : 4;
                    if (motion >= 0.065f)
                    {
                        holderBiteBits |= 8;
                    }
                }
                // Invariant culture keeps '.' as the decimal mark, so the ',' and ';' separators
                // stay unambiguous. The anchor and tip use three decimals (millimetres), the line
                // end two.
                var localAnchorStr = $"{localAnchor.x.ToString("F3", CultureInfo.InvariantCulture)},{localAnchor.y.ToString("F3", CultureInfo.InvariantCulture)},{localAnchor.z.ToString("F3", CultureInfo.InvariantCulture)}";
                var localTipStr    = $"{localTip.x.ToString("F3",   CultureInfo.InvariantCulture)},{localTip.y.ToString("F3",   CultureInfo.InvariantCulture)},{localTip.z.ToString("F3",   CultureInfo.InvariantCulture)}";

                var fallbackY = boatOrigin.y;
                // No other rods are passed, so line ownership is judged against this rod alone,
                // with the boat origin's height as the fallback water level.
                var endpointWorld = SampleLineEndpointForStandRod(anchor, tip, fallbackY, holderHasReel, ReadOnlySpan<(Vector3, Vector3)>.Empty, out _);
                var localEndpoint = invYaw.Rotate(endpointWorld - boatOrigin);
                var localEndStr = $"{localEndpoint.x.ToString("F2", CultureInfo.InvariantCulture)},{localEndpoint.y.ToString("F2", CultureInfo.InvariantCulture)},{localEndpoint.z.ToString("F2", CultureInfo.InvariantCulture)}";

                var entry = string.Join(";",
                    holderRodPrefab,
                    holderReelPrefab,
                    localAnchorStr,
                    localTipStr,
                    style.ToString(CultureInfo.InvariantCulture),
                    holderHasReel ? "1" : "0",
                    bend.ToString("F2", CultureInfo.InvariantCulture),
                    localEndStr
                );
                entries.Add(entry);
            }
        }

        if (entries.Count <= 0)
        {
            return "";
        }
        return string.Join("|", entries);
    }

    /// <summary>
    /// Fields named after the outputs of SampleRodFromRoot, SampleLineEndpointForStandRod and
    /// UpdateStandRodMotion, gathered for one placed rod.
    /// </summary>
    public struct SampledStandRod
    {
        public nint Tr;
        public string RodKey;
        public string ReelKey;
        public string RodPtsB64;
        public Vector3 AnchorWorld;
        public Vector3 TipWorld;
        public Vector3 WaterLineEnd;
        public bool HasRealLineEnd;
        public int Style;
        public int Color;
        public bool HasReel;
        public float BendMeters;
        public float TipJerk;
        public float SustainedPull;
        public bool ButtStationary;
    }

    /// <summary>
    /// invalid reports whether the rod fails the lasting checks: dead, inactive, reported inside by
    /// IsInsideCharacterOrModObject, more than 60 m from the feet, or failing
    /// IsPlausibleGroundRodHeight. A false return with invalid false means the rod passes those
    /// checks but has not yet been still long enough. Stillness needs the rod to stay within 8 cm
    /// of the first recorded position for 0.30 s; for example, a rod first seen at t = 10 returns
    /// false at 10.2 and true at 10.31. A larger move restarts the timer from the new position.
    /// </summary>
    private static bool IsValidPlacedCandidate(nint tr, nint rodSocketR, nint rodSocketL, Vector3 playerFeet, float now, out bool invalid)
    {
        invalid = true;
        if (!UnityBridge.IsAlive(tr)) { return false; }
        if (!UnityBridge.IsActiveInHierarchy(UnityBridge.GetGameObjectFromComponent(tr))) { return false; }

        if (UnityBridge.IsInsideCharacterOrModObject(tr, rodSocketR)) { return false; }
        if (UnityBridge.IsAlive(rodSocketL) && UnityBridge.IsInsideCharacterOrModObject(tr, rodSocketL)) { return false; }

        var pos = UnityBridge.GetPosition(tr);
        var dist = Vector3.Distance(pos, playerFeet);
        if (dist > 60f) { return false; }
        if (!UnityBridge.IsPlausibleGroundRodHeight(pos, playerFeet)) { return false; }

        invalid = false;

        if (!_placedStillSince.TryGetValue(tr, out var entry) || Vector3.Distance(entry.firstPos, pos) > 0.08f)
        {
            // More than 32 tracked rods clears the whole table before the new one is added.
            if (_placedStillSince.Count > 32) { _placedStillSince.Clear(); }
            _placedStillSince[tr] = (pos, now);
            return false;
        }
        return now - entry.stillSince >= 0.30f;
    }

    /// <summary>
    /// Picks a style number from the lower-case rod key prefix; the first match in the order
    /// written wins, and hasReel follows from the family. IsFloatRodStyle treats styles 1 and 6 as
    /// float styles, and IsLureRodStyle treats 2, 4 and 7 as lure styles. A key such as 'tele_bolo'
    /// hits the first family, while 'telebolo_x' skips it and, matching no other prefix, goes to
    /// the fallback below.
    /// </summary>
    public static void ClassifyRodClass(
        string rodKey, string reelKey, bool detectedReelByName, float maxDist,
        out int rodStyle, out bool hasReel)
    {
        var rLower = (rodKey ?? "").ToLowerInvariant();
        if (rLower.StartsWith("tele_", StringComparison.Ordinal)
            || (rLower.StartsWith("tele",  StringComparison.Ordinal) && !rLower.Contains("bolo"))
            || rLower.StartsWith("rouba_", StringComparison.Ordinal)
            || rLower.StartsWith("pomor_", StringComparison.Ordinal)
            || rLower.StartsWith("surv_",  StringComparison.Ordinal)
            || rLower.Contains("pole") || rLower.Contains("whip"))
        {
            hasReel = false;
            rodStyle = 1;
            return;
        }

        if (rLower.StartsWith("cast_", StringComparison.Ordinal) || rLower.StartsWith("jerk_", StringComparison.Ordinal))
        {
            hasReel = true;
            rodStyle = 4;
            return;
        }
        if (rLower.StartsWith("boatr_", StringComparison.Ordinal) || rLower.StartsWith("pilkr_", StringComparison.Ordinal))
        {
            hasReel = true;
            rodStyle = 7;
            return;
        }
        if (rLower.StartsWith("feeder_", StringComparison.Ordinal)
            || rLower.StartsWith("feed_", StringComparison.Ordinal)
            || rLower.StartsWith("picker_", StringComparison.Ordinal))
        {
            hasReel = true;
            rodStyle = 3;
            return;
        }
        if (rLower.StartsWith("carp_", StringComparison.Ordinal) || rLower.StartsWith("spod_", StringComparison.Ordinal) || rLower.StartsWith("mark_", StringComparison.Ordinal))
        {
            hasReel = true;
            rodStyle = 5;
            return;
        }
        if (rLower.StartsWith("match_", StringComparison.Ordinal) || rLower.StartsWith("bolo_", StringComparison.Ordinal))
        {
            hasReel = true;
            rodStyle = 6;
            return;
        }
        if (rLower.StartsWith("spin_", StringComparison.Ordinal) || rLower.StartsWith("old_spin", StringComparison.Ordinal))
        {
            hasReel = true;
            rodStyle = 2;
            return;
        }

        // For unknown keys, a reel is assumed when a reel prefab or reel-like node was seen or the
        // rod is shorter than 3.9 m. Example: with no reel signs, a 3.5 m rod has a reel, is not
        // top mount and is longer than 3.1 m, so it gets style 3; a 4.2 m rod is reelless and gets
        // style 1.
        hasReel = !string.IsNullOrEmpty(reelKey) || detectedReelByName || maxDist < 3.9f;
        if (!hasReel)
        {
            rodStyle = 1;
            return;
        }
        if (IsTopMountReel(rodKey ?? "", reelKey ?? ""))
        {
            rodStyle = 4;
            return;
        }
        rodStyle = maxDist <= 3.1f ? 2 : 3;
    }

    /// <summary>
    /// The reel name decides when it matches a known family; otherwise the rod prefix decides. So
    /// 'cast_x' with reel 'spin_y' gives false, while 'cast_x' with an empty reel name gives true.
    /// </summary>
    public static bool IsTopMountReel(string rodKey, string reelKey)
    {
        var r = (reelKey ?? "").ToLowerInvariant();
        if (r.StartsWith("bclp_", StringComparison.Ordinal)
            || r.StartsWith("bcr_", StringComparison.Ordinal)
            || r.StartsWith("conv_", StringComparison.Ordinal)
            || r.StartsWith("elcon_", StringComparison.Ordinal)
            || r.Contains("baitcast"))
        {
            return true;
        }
        if (r.StartsWith("spin_", StringComparison.Ordinal) || r.StartsWith("spinreel", StringComparison.Ordinal) || r.StartsWith("c_spin", StringComparison.Ordinal) || r.StartsWith("fly_", StringComparison.Ordinal))
        {
            return false;
        }
        var rn = (rodKey ?? "").ToLowerInvariant();
        return rn.StartsWith("cast_", StringComparison.Ordinal) || rn.StartsWith("jerk_", StringComparison.Ordinal) || rn.StartsWith("boatr_", StringComparison.Ordinal);
    }

    /// <summary>
    /// A reelless rod counts as a float rod whatever its style.
    /// </summary>
    public static bool IsFloatRodStyle(int rodStyle, bool hasReel) =>
        !hasReel || rodStyle == 1 || rodStyle == 6;

    public static bool IsLureRodStyle(int rodStyle)
    {
        switch (rodStyle)
        {
            case 2:
            case 4:
            case 7:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Stripped from the end by NormalizeRodKey, repeatedly and in this order within each pass.
    /// </summary>
    private static readonly string[] RodKeyJunkSuffixes =
    {
        "_joint_root", "_jointroot", "_joints", "_joint", "_root",
        "_bones", "_skeleton", "_rig", "_placed", "_stand",
    };

    /// <summary>
    /// Reduces an object name to a rod key, keeping its letter case. It cuts at '(Clone)' and at
    /// the first '_joint', '_ring_' or '_bone' (only when not at index 0), then strips junk
    /// suffixes until none applies. Example: 'spin_x_stand_placed(Clone)' loses '(Clone)', then
    /// '_placed' and, later in the same pass, '_stand', giving 'spin_x'.
    /// </summary>
    public static string NormalizeRodKey(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return "";
        }
        var k = raw;
        var cloneAt = k.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
        // An index of 0 would leave nothing, so a name that starts with the marker is kept whole.
        if (cloneAt > 0)
        {
            k = k.Substring(0, cloneAt);
        }
        k = k.Trim();

        string[] patSplit = { "_joint", "_ring_", "_bone" };
        foreach (var pat in patSplit)
        {
            var at = k.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (at > 0)
            {
                k = k.Substring(0, at);
            }
        }

        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var suf in RodKeyJunkSuffixes)
            {
                // The length guard leaves at least four characters before a suffix is cut.
                if (k.Length > suf.Length + 3 && k.EndsWith(suf, StringComparison.OrdinalIgnoreCase))
                {
                    k = k[..^suf.Length];
                    changed = true;
                }
            }
        }

        return k;
    }

    /// <summary>
    /// Uses the same tip rule as SampleRodFromRoot, but measures from the root's own position, and
    /// returns the transforms from the root down to the tip with the root included. Unlike the
    /// sampled chain, nodes stacked at the same spot are not merged. No active nodes, a farthest
    /// node under 35 cm, or fewer than three links give an empty array.
    /// </summary>
    public static nint[] ExtractRodBoneSpine(nint rodRootTr)
    {
        if (!UnityBridge.IsAlive(rodRootTr))
        {
            return Array.Empty<nint>();
        }

        var rootWorldPos = UnityBridge.GetPosition(rodRootTr);
        var entries = new List<(nint tr, Vector3 pos, float dist, string name)>(64);
        var detectedReel = false;
        var detectedReelPrefab = "";
        var detectedRodPrefab = "";
        CollectActiveNodes(rodRootTr, rootWorldPos, entries, ref detectedReel, ref detectedReelPrefab, ref detectedRodPrefab);
        if (entries.Count < 2)
        {
            return Array.Empty<nint>();
        }

        var distalIdx = 0;
        var bestDist = -1f;
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].dist > bestDist && entries[i].dist < 12f)
            {
                bestDist = entries[i].dist;
                distalIdx = i;
            }
        }
        if (bestDist < 0.35f)
        {
            return Array.Empty<nint>();
        }

        var ancestry = new List<nint>(48);
        var cur = entries[distalIdx].tr;
        for (var hop = 0; hop < 64 && UnityBridge.IsAlive(cur); hop++)
        {
            ancestry.Add(cur);
            if (cur == rodRootTr)
            {
                break;
            }
            cur = UnityBridge.GetTransformParent(cur);
        }
        ancestry.Reverse();
        if (ancestry.Count < 3)
        {
            return Array.Empty<nint>();
        }
        return ancestry.ToArray();
    }

    /// <summary>
    /// Derives a rod's rest pose in its own frame: the spine bones with their local rotations, the
    /// forward direction to the tip, a down direction perpendicular to it, the reel socket, the
    /// hand offset and a rest span. When false is returned, the outs may already be partly set,
    /// because the spine bones and rotations are filled before the chord check.
    /// </summary>
    public static bool AnalyzeRealRodPrefab(
        nint rodGo,
        string rodKey,
        out nint[] spineBones,
        out Quaternion[] restLocalRots,
        out Vector3 restFwd,
        out Vector3 restDown,
        out nint reelSocketTr,
        out Vector3 handOffsetLocal,
        out float effectiveRestSpan)
    {
        spineBones = Array.Empty<nint>();
        restLocalRots = Array.Empty<Quaternion>();
        restFwd = Vector3.Up;
        restDown = new Vector3(0f, 0f, -1f);
        reelSocketTr = nint.Zero;
        handOffsetLocal = Vector3.Zero;
        effectiveRestSpan = 0f;

        if (!UnityBridge.IsAlive(rodGo))
        {
            return false;
        }
        var rodRootTr = UnityBridge.GetTransformFromGameObject(rodGo);
        if (!UnityBridge.IsAlive(rodRootTr))
        {
            return false;
        }

        // Moving the root to the origin with no rotation and unit scale makes every world position
        // read below equal to the root-local position; the object is left in this placement.
        UnityBridge.SetPosition(rodRootTr, Vector3.Zero);
        UnityBridge.SetRotation(rodRootTr, Quaternion.Identity);
        UnityBridge.SetLocalScale(rodRootTr, Vector3.One);

        spineBones = ExtractRodBoneSpine(rodRootTr);
        if (spineBones.Length < 3)
        {
            return false;
        }

        restLocalRots = new Quaternion[spineBones.Length];
        for (var i = 0; i < spineBones.Length; i++)
        {
            restLocalRots[i] = UnityBridge.GetLocalRotation(spineBones[i]);
        }

        var tipLocal = UnityBridge.GetPosition(spineBones[^1]);
        var chordLen = tipLocal.Magnitude;
        // A root-to-tip chord shorter than 65 cm is rejected.
        if (chordLen < 0.65f)
        {
            return false;
        }

        var bodySpan = chordLen;
        var boundsCenter = Vector3.Zero;
        if (UnityBridge.TryGetCombinedBounds(rodGo, out var bmn, out var bmx, out var bctr))
        {
            bodySpan = (bmx - bmn).Magnitude;
            boundsCenter = bctr;
        }
        // The smaller of the chord and the bounds diagonal; without bounds, both are the chord.
        effectiveRestSpan = MathF.Min(chordLen, bodySpan);

        restFwd = tipLocal.Normalized;

        var ringPerpSum = Vector3.Zero;
        var ringCnt = 0;
        var bestReelTr = nint.Zero;
        var bestReelScore = 0;
        var bestHandTr = nint.Zero;
        var bestHandScore = 0;
        FindRodSocketsRecursive(
            rodRootTr,
            restFwd,
            depth: 0,
            ref bestReelTr,
            ref bestReelScore,
            ref bestHandTr,
            ref bestHandScore,
            ref ringPerpSum,
            ref ringCnt);

        reelSocketTr = bestReelTr;
        if (UnityBridge.IsAlive(bestHandTr))
        {
            var hoLocal = UnityBridge.GetPosition(bestHandTr);
            // A hand connector more than 1.2 m from the root is ignored, and the offset stays
            // zero.
            if (hoLocal.Magnitude < 1.2f)
            {
                handOffsetLocal = hoLocal;
            }
        }

        // Only the rod key decides top mount here, since the reel name is passed empty.
        var isTopMount = IsTopMountReel(rodKey, "");
        var restHang = Vector3.Zero;
        // Down candidates in priority order: the reel socket's offset from the rod axis, the
        // summed ring directions, the bounds centre's offset, then a fixed axis; for top-mount
        // keys the first two are flipped. Example: with restFwd (0,1,0) and the reel socket at
        // (0,0.3,-0.05), removing the axial part leaves (0,0,-0.05), so restDown is (0,0,-1), or
        // (0,0,1) for a top-mount key.
        if (UnityBridge.IsAlive(reelSocketTr))
        {
            var rs = UnityBridge.GetPosition(reelSocketTr);
            var raw = rs - restFwd * Vector3.Dot(rs, restFwd);
            if (raw.Magnitude > 0.004f)
            {
                restHang = isTopMount ? new Vector3(-raw.x, -raw.y, -raw.z) : raw;
            }
        }
        if (restHang.Magnitude < 0.004f && ringCnt > 0 && ringPerpSum.Magnitude > 0.004f)
        {
            restHang = isTopMount
                ? new Vector3(-ringPerpSum.x, -ringPerpSum.y, -ringPerpSum.z)
                : ringPerpSum;
        }
        if (restHang.Magnitude < 0.004f)
        {
            var bc = boundsCenter - restFwd * Vector3.Dot(boundsCenter, restFwd);
            if (bc.Magnitude > 0.006f)
            {
                restHang = bc;
            }
            else
            {
                // World down is used unless the rod points within about 26° of vertical (|y| ≥
                // 0.9), in which case -Z is used instead.
                restHang = MathF.Abs(restFwd.y) < 0.9f ? new Vector3(0f, -1f, 0f) : new Vector3(0f, 0f, -1f);
            }
        }
        // The hang vector is projected off the forward axis once more so that restDown is exactly
        // perpendicular, since the bounds and fixed fallbacks may not be.
        var downPerp = restHang - restFwd * Vector3.Dot(restHang, restFwd);
        restDown = downPerp.Magnitude > 0.0001f ? downPerp.Normalized : new Vector3(0f, 0f, -1f);

        return true;
    }

    /// <summary>
    /// Depth-first search below the root, which itself is not scored, for the best reel and hand
    /// connector names and for ring-like nodes. Scores are 4 for exact names, 3 for close variants
    /// and 2 for loose matches; a later node must score strictly higher to replace the best, so the
    /// first one found wins ties. Ring directions off the forward axis are summed as unit vectors,
    /// each counted only when it lies between 3 mm and 12 cm off the axis. Depth stops at 24, and
    /// each node visits at most 32 children.
    /// </summary>
    private static void FindRodSocketsRecursive(
        nint tr,
        Vector3 restFwd,
        int depth,
        ref nint bestReelTr,
        ref int bestReelScore,
        ref nint bestHandTr,
        ref int bestHandScore,
        ref Vector3 ringPerpSum,
        ref int ringCnt)
    {
        if (!UnityBridge.IsAlive(tr) || depth > 24)
        {
            return;
        }

        var name = UnityBridge.GetObjectName(tr).ToLowerInvariant();
        if (depth > 0)
        {
            var reelScore = 0;
            if (name == "reel_connector" || name == "reelconnector" || name == "reel_point"
                || name == "reel_place" || name == "reel_seat")
            {
                reelScore = 4;
            }
            else if (name.Contains("reel_connector") || name.Contains("reelconnector")
                || name.Contains("reel_point") || name.Contains("reel_place") || name.Contains("reel_seat")
                || name.Contains("reel_pos") || name.Contains("reel_slot") || name.Contains("reel_mount")
                || name == "reel")
            {
                reelScore = 3;
            }
            else if (name.Contains("reel") || name.Contains("katush"))
            {
                reelScore = 2;
            }
            if (reelScore > bestReelScore)
            {
                bestReelScore = reelScore;
                bestReelTr = tr;
            }

            var handScore = 0;
            if (name == "r_hand_connector")
            {
                handScore = 4;
            }
            else if (name == "hand_connector" || name.Contains("r_hand_connector"))
            {
                handScore = 3;
            }
            else if (name.Contains("hand_connector"))
            {
                handScore = 2;
            }
            if (handScore > bestHandScore)
            {
                bestHandScore = handScore;
                bestHandTr = tr;
            }

            if (name.Contains("ring") || name.Contains("guide") || name.Contains("kolc"))
            {
                var rp = UnityBridge.GetPosition(tr);
                var perp = rp - restFwd * Vector3.Dot(rp, restFwd);
                if (perp.Magnitude > 0.003f && perp.Magnitude < 0.12f)
                {
                    ringPerpSum += perp.Normalized;
                    ringCnt++;
                }
            }
        }

        var childCount = UnityBridge.GetTransformChildCount(tr);
        for (var ci = 0; ci < childCount && ci < 32; ci++)
        {
            FindRodSocketsRecursive(
                UnityBridge.GetTransformChild(tr, ci),
                restFwd, depth + 1,
                ref bestReelTr, ref bestReelScore,
                ref bestHandTr, ref bestHandScore,
                ref ringPerpSum, ref ringCnt);
        }
    }

    /// <summary>
    /// Maps u in [0, 1] evenly over segment indices, not arc length: x = u·(n−1), segment i =
    /// floor(x), fraction f. With 3 points and u = 0.25, x = 0.5, so pos is halfway along the first
    /// segment. The tangent blends the averaged directions at the segment's two ends, so it turns
    /// smoothly across vertices. Zero points give the origin and up; one point gives that point and
    /// up.
    /// </summary>
    public static void EvaluatePolylineAndTangent(ReadOnlySpan<Vector3> pts, float u,
        out Vector3 pos, out Vector3 tangent)
    {
        int n = pts.Length;
        if (n == 0) { pos = Vector3.Zero; tangent = Vector3.Up; return; }
        if (n == 1) { pos = pts[0]; tangent = Vector3.Up; return; }

        u = Math.Clamp(u, 0f, 1f);
        float x = u * (n - 1);
        // Clamping i to n−2 makes u = 1 land at f = 1 on the last segment, which is exactly the
        // last point.
        int i = Math.Clamp((int)MathF.Floor(x), 0, n - 2);
        float f = x - i;
        pos = Vector3.Lerp(pts[i], pts[i + 1], f);

        var seg = pts[i + 1] - pts[i];
        var prev = i > 0 ? pts[i] - pts[i - 1] : seg;
        var next = (i + 2 < n) ? pts[i + 2] - pts[i + 1] : seg;
        var n0 = (prev.Normalized + seg.Normalized).Normalized;
        var n1 = (seg.Normalized + next.Normalized).Normalized;
        tangent = Vector3.Lerp(n0, n1, f).Normalized;
        // Fallbacks for opposing or zero-length segments, where the blend cancels out.
        if (tangent.Magnitude < 0.0001f) { tangent = seg.Normalized; }
        if (tangent.Magnitude < 0.0001f) { tangent = Vector3.Up; }
    }

    /// <summary>
    /// Distance from p to the closest point of segment ab, with the projection clamped to the ends.
    /// Example: p (1,1,0), a at the origin and b (2,0,0) give t = 0.5 and a distance of 1. A
    /// segment shorter than 1 mm (squared length under 1e-6) counts as point a.
    /// </summary>
    private static float PointToSegmentDist(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        var lenSq = ab.x * ab.x + ab.y * ab.y + ab.z * ab.z;
        if (lenSq < 1e-6f) { return Vector3.Distance(p, a); }
        var ap = p - a;
        var t = Math.Clamp((ap.x * ab.x + ap.y * ab.y + ap.z * ab.z) / lenSq, 0f, 1f);
        return Vector3.Distance(p, a + ab * t);
    }

    /// <summary>
    /// Expects a lower-case name. Lines whose names carry a rod family prefix, or contain words
    /// such as wire, rope or flag, are never matched to a rod.
    /// </summary>
    private static bool IsExcludedWorldLineName(string lrLower)
    {
        return lrLower.StartsWith("spin_", StringComparison.Ordinal)
            || lrLower.StartsWith("tele_", StringComparison.Ordinal)
            || lrLower.StartsWith("feeder_", StringComparison.Ordinal) || lrLower.StartsWith("feed_", StringComparison.Ordinal)
            || lrLower.StartsWith("match_", StringComparison.Ordinal) || lrLower.StartsWith("carp_", StringComparison.Ordinal)
            || lrLower.StartsWith("pilkr_", StringComparison.Ordinal) || lrLower.StartsWith("boatr_", StringComparison.Ordinal)
            || lrLower.StartsWith("picker_", StringComparison.Ordinal) || lrLower.StartsWith("bolo_", StringComparison.Ordinal)
            || lrLower.StartsWith("cast_", StringComparison.Ordinal) || lrLower.StartsWith("jerk_", StringComparison.Ordinal)
            || lrLower.StartsWith("spod_", StringComparison.Ordinal) || lrLower.StartsWith("mark_", StringComparison.Ordinal)
            || lrLower.StartsWith("rouba_", StringComparison.Ordinal) || lrLower.StartsWith("old_spin", StringComparison.Ordinal)
            || lrLower.StartsWith("pomor_", StringComparison.Ordinal) || lrLower.StartsWith("surv_", StringComparison.Ordinal)
            || lrLower.Contains("wire") || lrLower.Contains("cable") || lrLower.Contains("rope")
            || lrLower.Contains("chain") || lrLower.Contains("power") || lrLower.Contains("fence")
            || lrLower.Contains("flag") || lrLower.Contains("lantern") || lrLower.Contains("bird")
            || lrLower.Contains("cloud");
    }

    /// <summary>
    /// Returns the smallest distance from target to any line segment checked, and in bestIdx the
    /// vertex nearest to target. A coarse pass steps every count/40 points (at least 1), so long
    /// lines cost about 40 reads; a fine pass then checks every vertex within one stride of the
    /// best one. Example: 200 points give a stride of 5, coarse reads at 0, 5, ..., 195 plus 199,
    /// then a fine pass over bestIdx ± 5.
    /// </summary>
    private static float FindClosestLinePassDist(nint lr, int count, Vector3 target, out int bestIdx)
    {
        bestIdx = 0;
        var bestCentralDist = float.MaxValue;
        var bestMinDist     = float.MaxValue;
        var stride = Math.Max(1, count / 40);

        var p0 = UnityBridge.GetLinePositionWorld(lr, 0);
        bestMinDist = bestCentralDist = Vector3.Distance(p0, target);
        var prev = p0;

        for (int i = stride; i < count; i += stride)
        {
            var pt = UnityBridge.GetLinePositionWorld(lr, i);
            var centralD = Vector3.Distance(pt, target);
            if (centralD < bestCentralDist) { bestCentralDist = centralD; bestIdx = i; }
            var passD = PointToSegmentDist(target, prev, pt);
            if (passD < bestMinDist) { bestMinDist = passD; }
            prev = pt;
        }
        // Adds the last point when the stride does not land on it, so the far end is always
        // considered.
        if (((count - 1) % stride) != 0)
        {
            var pLast = UnityBridge.GetLinePositionWorld(lr, count - 1);
            var centralD = Vector3.Distance(pLast, target);
            if (centralD < bestCentralDist) { bestCentralDist = centralD; bestIdx = count - 1; }
            var passD = PointToSegmentDist(target, prev, pLast);
            if (passD < bestMinDist) { bestMinDist = passD; }
        }

        var from2 = Math.Max(0, bestIdx - stride);
        var to2   = Math.Min(count - 1, bestIdx + stride);
        for (int i = from2; i <= to2; i++)
        {
            var pt = UnityBridge.GetLinePositionWorld(lr, i);
            var centralD = Vector3.Distance(pt, target);
            if (centralD < bestCentralDist) { bestCentralDist = centralD; bestIdx = i; }
            // The first fine point only seeds prev; segments are measured from the second point
            // on.
            if (i > from2)
            {
                var passD = PointToSegmentDist(target, prev, pt);
                if (passD < bestMinDist) { bestMinDist = passD; }
            }
            prev = pt;
        }

        return bestMinDist;
    }

    /// <summary>
    /// How close a point is to where a line could leave this rod. Without a reel, only the tip
    /// counts; with one, the butt and a point along the rod up to 45 cm (or 20% of its length) from
    /// the butt count too, so a 3 m rod uses 0.45 m and a 1.5 m rod 0.30 m. A butt within 1 cm of
    /// the world origin is treated as unknown, and only the tip is used.
    /// </summary>
    private static float RodOriginDistance(Vector3 pt, Vector3 butt, Vector3 tip, bool hasReel)
    {
        var dTip = Vector3.Distance(pt, tip);
        if (!hasReel || butt.Magnitude <= 0.01f)
        {
            return dTip;
        }
        var dRod = Vector3.Distance(tip, butt);
        var rodDir = dRod > 0.0001f ? ((tip - butt) * (1f / dRod)) : Vector3.Up;
        var anglerWaist = butt + rodDir * MathF.Min(0.45f, dRod * 0.2f);
        var dButt  = Vector3.Distance(pt, butt);
        var dWaist = Vector3.Distance(pt, anglerWaist);
        return MathF.Min(dTip, MathF.Min(dButt, dWaist));
    }

    /// <summary>
    /// The line end nearer this rod is taken as its origin and must lie within 0.90 m (with reel)
    /// or 0.42 m (without) of the rod. The line is then refused if another rod, always judged as
    /// having a reel, is more than 6 cm closer to that origin. Other rods whose butt and tip are
    /// both within 5 cm of this rod's are skipped as the same rod.
    /// </summary>
    private static bool DoesLineBelongToRod(Vector3 p0, Vector3 pLast, Vector3 myButt, Vector3 myTip, bool myHasReel,
        ReadOnlySpan<(Vector3 butt, Vector3 tip)> otherRods, out bool originIsP0)
    {
        originIsP0 = true;
        var myOriginP0 = RodOriginDistance(p0, myButt, myTip, myHasReel);
        var myOriginP1 = RodOriginDistance(pLast, myButt, myTip, myHasReel);
        var maxOriginDist = myHasReel ? 0.90f : 0.42f;
        var myMinOrigin = MathF.Min(myOriginP0, myOriginP1);
        if (myMinOrigin > maxOriginDist)
        {
            return false;
        }
        // On a tie, the first point is taken as the origin.
        originIsP0 = myOriginP0 <= myOriginP1;
        var originPt = originIsP0 ? p0 : pLast;
        for (int r = 0; r < otherRods.Length; r++)
        {
            var (ob, ot) = otherRods[r];
            if (Vector3.Distance(ob, myButt) < 0.05f && Vector3.Distance(ot, myTip) < 0.05f)
            {
                continue;
            }
            var oOrig = RodOriginDistance(originPt, ob, ot, true);
            if (oOrig + 0.06f < myMinOrigin)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A live, active game line renderer with at least two points whose origin is at this rod.
    /// </summary>
    private static bool TryGetRodLine(nint lr, Vector3 rodButtWorld, Vector3 rodTipWorld, bool hasReel,
        ReadOnlySpan<(Vector3 butt, Vector3 tip)> otherRods, out int count, out Vector3 p0, out Vector3 pLast, out bool originIsP0)
    {
        count = 0;
        p0 = pLast = Vector3.Zero;
        originIsP0 = true;
        if (!UnityBridge.IsAlive(lr))
        {
            return false;
        }
        var lrGo = UnityBridge.GetGameObjectFromComponent(lr);
        if (!UnityBridge.IsActiveInHierarchy(lrGo))
        {
            return false;
        }
        var lrName = UnityBridge.GetObjectName(lrGo);
        // Names starting with RF4MP_, or with bob_ in any case, are left out before any position
        // is read.
        if (lrName.StartsWith("RF4MP_", StringComparison.Ordinal))
        {
            return false;
        }
        if (lrName.StartsWith("bob_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (IsExcludedWorldLineName(lrName.ToLowerInvariant()))
        {
            return false;
        }

        count = UnityBridge.GetLinePositionCount(lr);
        if (count < 2)
        {
            return false;
        }

        p0 = UnityBridge.GetLinePositionWorld(lr, 0);
        pLast = UnityBridge.GetLinePositionWorld(lr, count - 1);
        return DoesLineBelongToRod(p0, pLast, rodButtWorld, rodTipWorld, hasReel, otherRods, out originIsP0);
    }

    /// <summary>
    /// Finds the far end of a scene line that starts at this rod and passes near its tip, or makes
    /// one up. Every line renderer is checked. Among lines whose ends are 0.35 m to 300 m apart and
    /// that pass within 0.58 m of the tip, the closest pass wins, since bestDist shrinks to each
    /// accepted distance. hasRealLineEnd is true only when a line was found.
    /// </summary>
    public static Vector3 SampleLineEndpointForStandRod(
        Vector3 rodAnchorWorld,
        Vector3 rodTipWorld,
        float fallbackWaterY,
        bool hasReel,
        ReadOnlySpan<(Vector3 butt, Vector3 tip)> otherRods,
        out bool hasRealLineEnd)
    {
        hasRealLineEnd = false;
        try
        {
            var lineRenderers = UnityBridge.FindAllLineRenderers();
            var bestDist = 0.58f;
            var bestPos = Vector3.Zero;
            var found = false;

            foreach (var lr in lineRenderers)
            {
                if (!TryGetRodLine(lr, rodAnchorWorld, rodTipWorld, hasReel, otherRods, out var count, out var p0, out var pLast, out var originIsP0))
                {
                    continue;
                }
                var lineLen = Vector3.Distance(p0, pLast);
                if (lineLen < 0.35f || lineLen > 300f)
                {
                    continue;
                }

                var distToTip = FindClosestLinePassDist(lr, count, rodTipWorld, out var closestIdx);
                if (distToTip > bestDist)
                {
                    continue;
                }

                var endpoint = originIsP0 ? pLast : p0;
                // A far end within 45 cm of the tip, or more than 25 cm above it, is refused.
                if (Vector3.Distance(endpoint, rodTipWorld) < 0.45f
                    || endpoint.y > rodTipWorld.y + 0.25f)
                {
                    continue;
                }

                bestDist = distToTip;
                bestPos = endpoint;
                found = true;
            }

            if (found)
            {
                hasRealLineEnd = true;
                return bestPos;
            }
        }
        catch
        {
        }

        // Reached after an exception during the scan or when no line was found. The end is placed
        // 8.5 m out horizontally past the tip, along the butt-to-tip direction (+Z when the rod is
        // vertical), at water height but at least 25 cm below the tip. Water height is
        // fallbackWaterY when finite, else the exact water level, else 35 cm below the anchor.
        // Example: anchor (0,1,0), tip (0,3,2) and water 0 give (0, 0, 10.5).
        var waistToTip = rodTipWorld - rodAnchorWorld;
        var xzDir = new Vector3(waistToTip.x, 0f, waistToTip.z);
        xzDir = xzDir.Magnitude > 0.001f ? xzDir.Normalized : new Vector3(0f, 0f, 1f);
        float fallbackY =
            float.IsFinite(fallbackWaterY)
                ? fallbackWaterY
                : UnityBridge.TryGetExactWaterLevel(out var waterY)
                    ? waterY
                    : rodAnchorWorld.y - 0.35f;
        return new Vector3(rodTipWorld.x + xzDir.x * 8.5f, MathF.Min(fallbackY, rodTipWorld.y - 0.25f), rodTipWorld.z + xzDir.z * 8.5f);
    }

    /// <summary>
    /// Uniform Catmull-Rom curve through all control points, written into every output slot at
    /// evenly spaced t, so the first and last outputs equal the first and last controls. At the
    /// ends, a missing neighbour reuses the end point. With 2 controls and 5 outputs, segs = 1, and
    /// output 4 has t = 1, seg clamped to 0 and f = 1, giving exactly ctrl[1]. Fewer than two
    /// controls or outputs leaves output untouched.
    /// </summary>
    public static void EvaluateCatmullRom(ReadOnlySpan<Vector3> ctrl, Span<Vector3> output)
    {
        var n = ctrl.Length;
        var count = output.Length;
        if (n < 2 || count < 2)
        {
            return;
        }

        var segs = n - 1;
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / (count - 1);
            float x = t * segs;
            int seg = (int)MathF.Floor(x);
            if (seg < 0) { seg = 0; }
            else if (seg >= segs) { seg = segs - 1; }
            float f = x - seg;

            var p0 = ctrl[Math.Max(0, seg - 1)];
            var p1 = ctrl[seg];
            var p2 = ctrl[Math.Min(n - 1, seg + 1)];
            var p3 = ctrl[Math.Min(n - 1, seg + 2)];

            float f2 = f * f,
                  f3 = f2 * f;
            float ox = 0.5f * (2 * p1.x
                             + (-p0.x + p2.x) * f
                             + (2 * p0.x - 5 * p1.x + 4 * p2.x - p3.x) * f2
                             + (-p0.x + 3 * p1.x - 3 * p2.x + p3.x) * f3);
            float oy = 0.5f * (2 * p1.y
                             + (-p0.y + p2.y) * f
                             + (2 * p0.y - 5 * p1.y + 4 * p2.y - p3.y) * f2
                             + (-p0.y + 3 * p1.y - 3 * p2.y + p3.y) * f3);
            float oz = 0.5f * (2 * p1.z
                             + (-p0.z + p2.z) * f
                             + (2 * p0.z - 5 * p1.z + 4 * p2.z - p3.z) * f2
                             + (-p0.z + 3 * p1.z - 3 * p2.z + p3.z) * f3);

            output[i] = new Vector3(ox, oy, oz);
        }
    }

    /// <summary>
    /// Pre-order walk that appends each active node with its position and its distance from origin.
    /// An inactive node ends its branch, so none of its descendants are listed. Depth is capped at
    /// 64 and the list at 320 entries, both checked on entry. Reel evidence comes from name
    /// substrings or a known reel name at depth 1 to 28, and the first known rod name at depth 16
    /// or less, root included, is kept.
    /// </summary>
    private static void CollectActiveNodes(
        nint tr,
        Vector3 origin,
        List<(nint tr, Vector3 pos, float dist, string name)> list,
        ref bool detectedReel,
        ref string detectedReelPrefab,
        ref string detectedRodPrefab,
        int depth = 0)
    {
        if (!UnityBridge.IsAlive(tr) || depth > 64 || list.Count >= 320)
        {
            return;
        }

        var go = UnityBridge.GetGameObjectFromComponent(tr);
        if (!UnityBridge.IsActiveInHierarchy(go))
        {
            return;
        }

        var goName = UnityBridge.GetObjectName(go);
        var goLS = goName.ToLowerInvariant();
        if (!detectedReel)
        {
            if (goLS.Contains("reel") || goLS.Contains("katush") || goLS.Contains("spool") || goLS.Contains("bail"))
            {
                detectedReel = true;
            }
        }
        if (string.IsNullOrEmpty(detectedRodPrefab) && depth <= 16 && UnityBridge.TryMatchKnownRodName(goName, out var rodCap))
        {
            detectedRodPrefab = rodCap;
        }
        if (string.IsNullOrEmpty(detectedReelPrefab) && depth > 0 && depth <= 28 && UnityBridge.TryMatchKnownReelName(goName, out var reelCap))
        {
            detectedReelPrefab = reelCap;
            detectedReel = true;
        }

        var pos = UnityBridge.GetPosition(tr);
        list.Add((tr, pos, Vector3.Distance(pos, origin), goName));

        var childCount = UnityBridge.GetTransformChildCount(tr);
        for (var i = 0; i < childCount; i++)
        {
            CollectActiveNodes(UnityBridge.GetTransformChild(tr, i), origin, list, ref detectedReel, ref detectedReelPrefab, ref detectedRodPrefab, depth + 1);
        }
    }

    /// <summary>
    /// Line renderer handles and the line scan time, emptied by ResetCache.
    /// </summary>
    private static nint _cachedLineRenderer = nint.Zero;
    private static float _lastLineScanTime;

    private static nint _cachedLeaderLr = nint.Zero;
    private static float _lastLineColorTime;

    private static bool _loggedLineDiag;
}
