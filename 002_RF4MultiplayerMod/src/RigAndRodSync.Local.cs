using System;
using System.Collections.Generic;

namespace RF4MultiplayerMod;

internal static partial class RigAndRodSync
{
    /// <summary>
    /// Samples the game's fishing line of the local main rod into the packet's LinePointCount
    /// points, in world space. Points 0 to 5 run along the main line from the rod tip to its far
    /// end (the bobber on a float rig); point 6 is the hook, the far end of the leader line when
    /// the game draws one, otherwise the main line's end. The renderers are searched again at most
    /// every 0.5 s while the cached one is gone or belongs to another rod, and the line colour is
    /// read at most every 2 s. Returns false, with empty points, when no line of this rod is found.
    /// </summary>
    public static bool SampleLocalLine(
        Vector3 rodButtWorld,
        Vector3 rodTipWorld,
        bool hasReel,
        nint rodSocketTr,
        float now,
        out string linePtsB64,
        out Vector3 lineEndWorld,
        out Vector3 hookWorld,
        out string lineHex)
    {
        linePtsB64 = "";
        lineEndWorld = Vector3.Zero;
        hookWorld = Vector3.Zero;
        lineHex = _cachedLineHex;

        if (!TryGetRodLine(_cachedLineRenderer, rodButtWorld, rodTipWorld, hasReel, default, out var count, out _, out _, out var originIsP0))
        {
            _cachedLineRenderer = nint.Zero;
            _cachedLeaderLr = nint.Zero;
            if (now - _lastLineScanTime < 0.5f)
            {
                return false;
            }
            _lastLineScanTime = now;
            FindLocalLineRenderers(rodButtWorld, rodTipWorld, hasReel);
            if (!TryGetRodLine(_cachedLineRenderer, rodButtWorld, rodTipWorld, hasReel, default, out count, out _, out _, out originIsP0))
            {
                _cachedLineRenderer = nint.Zero;
                _cachedLeaderLr = nint.Zero;
                return false;
            }
        }

        var lr = _cachedLineRenderer;
        // A reel line starts at the reel and runs through the guides, so the sampled part starts
        // at the vertex nearest the tip and ends at the far end of the line.
        FindClosestLinePassDist(lr, count, rodTipWorld, out var tipIdx);
        var farIdx = originIsP0 ? count - 1 : 0;
        var pts = new Vector3[LinePointCount];
        pts[0] = rodTipWorld;
        for (var i = 1; i < LinePointCount - 1; i++)
        {
            var idx = (int)MathF.Round(tipIdx + (farIdx - tipIdx) * (i / (float)(LinePointCount - 2)));
            pts[i] = UnityBridge.GetLinePositionWorld(lr, Math.Clamp(idx, 0, count - 1));
        }
        lineEndWorld = pts[LinePointCount - 2];

        // The leader hangs from the main line's far end; its other end is the hook.
        var hook = lineEndWorld;
        if (UnityBridge.IsAlive(_cachedLeaderLr) && UnityBridge.IsActiveInHierarchy(UnityBridge.GetGameObjectFromComponent(_cachedLeaderLr)))
        {
            var leaderCount = UnityBridge.GetLinePositionCount(_cachedLeaderLr);
            if (leaderCount >= 2)
            {
                var l0 = UnityBridge.GetLinePositionWorld(_cachedLeaderLr, 0);
                var l1 = UnityBridge.GetLinePositionWorld(_cachedLeaderLr, leaderCount - 1);
                hook = Vector3.Distance(l0, lineEndWorld) <= Vector3.Distance(l1, lineEndWorld) ? l1 : l0;
            }
        }
        pts[LinePointCount - 1] = hook;
        hookWorld = hook;
        linePtsB64 = PackVec3Array(pts);

        if (now - _lastLineColorTime >= 2f)
        {
            _lastLineColorTime = now;
            var hex = UnityBridge.DetectLineColorHex(lr, rodSocketTr);
            if (!string.IsNullOrEmpty(hex))
            {
                _cachedLineHex = hex;
            }
        }
        lineHex = _cachedLineHex;
        return true;
    }

    private static void FindLocalLineRenderers(Vector3 rodButtWorld, Vector3 rodTipWorld, bool hasReel)
    {
        var lineRenderers = UnityBridge.FindAllLineRenderers();
        // The line has to pass within 0.6 m of the tip; the closest pass wins.
        var bestDist = 0.6f;
        var best = nint.Zero;
        var bestFarEnd = Vector3.Zero;
        foreach (var lr in lineRenderers)
        {
            if (!TryGetRodLine(lr, rodButtWorld, rodTipWorld, hasReel, default, out var count, out var p0, out var pLast, out var originIsP0))
            {
                continue;
            }
            var dist = FindClosestLinePassDist(lr, count, rodTipWorld, out _);
            if (dist > bestDist)
            {
                continue;
            }
            bestDist = dist;
            best = lr;
            bestFarEnd = originIsP0 ? pLast : p0;
        }

        _cachedLineRenderer = best;
        _cachedLeaderLr = nint.Zero;
        if (best == nint.Zero)
        {
            return;
        }

        // The leader is another line with one end within 0.35 m of the main line's far end.
        var bestLeaderDist = 0.35f;
        foreach (var lr in lineRenderers)
        {
            if (lr == best || !UnityBridge.IsAlive(lr))
            {
                continue;
            }
            var lrGo = UnityBridge.GetGameObjectFromComponent(lr);
            if (!UnityBridge.IsActiveInHierarchy(lrGo) || UnityBridge.GetObjectName(lrGo).StartsWith("RF4MP_", StringComparison.Ordinal))
            {
                continue;
            }
            var count = UnityBridge.GetLinePositionCount(lr);
            if (count < 2)
            {
                continue;
            }
            var d = MathF.Min(
                Vector3.Distance(UnityBridge.GetLinePositionWorld(lr, 0), bestFarEnd),
                Vector3.Distance(UnityBridge.GetLinePositionWorld(lr, count - 1), bestFarEnd));
            if (d < bestLeaderDist)
            {
                bestLeaderDist = d;
                _cachedLeaderLr = lr;
            }
        }

        // The renderer names are logged once per session, for the first line found.
        if (!_loggedLineDiag)
        {
            _loggedLineDiag = true;
            var leaderName = UnityBridge.IsAlive(_cachedLeaderLr) ? UnityBridge.GetObjectName(UnityBridge.GetGameObjectFromComponent(_cachedLeaderLr)) : "";
            ModLog.Info($"Local fishing line: '{UnityBridge.GetObjectName(UnityBridge.GetGameObjectFromComponent(best))}' (pass {bestDist:F2} m from the tip), leader='{leaderName}'.");
        }
    }

    /// <summary>
    /// Samples the rods the local player has put down into output, nearest to the feet first. The
    /// ground is scanned for placed rods at most once a second; candidates also come from rods
    /// SampleLocalRod saw leave the hands. A candidate counts once it has stayed still for 0.3 s,
    /// and is forgotten when it is picked up, deactivated or out of range. Each rod gets its curve,
    /// its bite motion and the end of its line on the water.
    /// </summary>
    public static void SamplePlacedRods(nint rodSocketR, nint rodSocketL, Vector3 playerFeet, float now, List<SampledStandRod> output)
    {
        output.Clear();
        if (now - _lastPlacedScanTime >= 1f)
        {
            _lastPlacedScanTime = now;
            foreach (var (root, name) in UnityBridge.FindAllPlacedGroundRodRoots(playerFeet, rodSocketR, rodSocketL, 4))
            {
                RememberPlacedRodCandidate(root, name);
            }
        }

        // A copy is walked because forgetting a candidate removes it from the cache.
        foreach (var (tr, key) in _cachedPlacedRods.ToArray())
        {
            if (!IsValidPlacedCandidate(tr, rodSocketR, rodSocketL, playerFeet, now, out var invalid))
            {
                if (invalid)
                {
                    ForgetPlacedRodCandidate(tr);
                }
                continue;
            }

            var anchor = UnityBridge.GetPosition(tr);
            if (!SampleRodFromRoot(
                    tr, key, anchor, nint.Zero, true,
                    out var tip, out var bend, out var pts, out var style, out var color, out var hasReel,
                    out var rodPrefab, out var reelPrefab))
            {
                continue;
            }
            UpdateStandRodMotion(tr, anchor, tip, now, out var tipJerk, out var sustainedPull, out var buttStationary);
            output.Add(new SampledStandRod
            {
                Tr = tr,
                RodKey = !string.IsNullOrEmpty(rodPrefab) ? rodPrefab : key,
                ReelKey = reelPrefab,
                RodPtsB64 = pts,
                AnchorWorld = anchor,
                TipWorld = tip,
                Style = style,
                Color = color,
                HasReel = hasReel,
                BendMeters = bend,
                TipJerk = tipJerk,
                SustainedPull = sustainedPull,
                ButtStationary = buttStationary,
            });
        }

        if (output.Count == 0)
        {
            _lastLoggedPlacedRodName = "";
            return;
        }

        // Every rod's line is matched against all placed rods, so a line is given to the rod it
        // leaves from.
        var rods = new (Vector3 butt, Vector3 tip)[output.Count];
        for (var i = 0; i < output.Count; i++)
        {
            rods[i] = (output[i].AnchorWorld, output[i].TipWorld);
        }
        var hasWater = UnityBridge.TryGetExactWaterLevel(out var waterY);
        for (var i = 0; i < output.Count; i++)
        {
            var s = output[i];
            s.WaterLineEnd = SampleLineEndpointForStandRod(s.AnchorWorld, s.TipWorld, hasWater ? waterY : s.AnchorWorld.y - 0.35f, s.HasReel, rods, out s.HasRealLineEnd);
            output[i] = s;
        }
        output.Sort((a, b) => Vector3.Distance(a.AnchorWorld, playerFeet).CompareTo(Vector3.Distance(b.AnchorWorld, playerFeet)));

        // Logged once per change of the nearest placed rod.
        if (output[0].RodKey != _lastLoggedPlacedRodName)
        {
            _lastLoggedPlacedRodName = output[0].RodKey;
            ModLog.Info($"Local player has {output.Count} placed rod(s); nearest '{output[0].RodKey}' at ({output[0].AnchorWorld.x:F1}, {output[0].AnchorWorld.y:F1}, {output[0].AnchorWorld.z:F1}).");
        }
    }
}
