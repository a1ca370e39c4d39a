using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using static RF4MultiplayerMod.Il2CppApi;

namespace RF4MultiplayerMod;

internal static partial class UnityBridge
{
    /// <summary>
    /// Checks whether an anchor sits at a plausible height for a rod planted on the ground:
    /// relative to the sampled terrain when it is close, otherwise relative to the player's
    /// feet or the water level.
    /// </summary>
    public static bool IsPlausibleGroundRodHeight(Vector3 anchor, Vector3 playerFeet)
    {
        float dx = anchor.x - playerFeet.x;
        float dz = anchor.z - playerFeet.z;
        float horizOffset = MathF.Sqrt(dx * dx + dz * dz);

        // The water level is read once and reused by both the terrain branch and the water branch.
        bool hasWater = TryGetExactWaterLevel(out float waterY);
        // Terrain is trusted only when the anchor lies within 3 m of it and the terrain is not
        // more than 0.35 m below the water; otherwise the player-relative checks apply.
        if (TrySampleTerrainHeight(anchor, out float terrainY)
            && MathF.Abs(anchor.y - terrainY) < 3f
            && (!hasWater || (terrainY >= waterY - 0.35f)))
        {
            float lyTerrain = anchor.y - terrainY;
            // A rod jammed into a riverbed can measure a little below the sampled terrain
            // while still being a genuine grounded cast; allow that small depth.
            return lyTerrain >= -0.35f && lyTerrain <= 0.98f;
        }

        float ly = anchor.y - playerFeet.y;
        // Within 6 m horizontally, the height is judged against the player's feet.
        if (horizOffset < 6.0f)
        {
            return ly >= -2.5f && ly <= 0.95f;
        }

        if (hasWater)
        {
            // Farther out, with water present, the anchor must lie between 0.35 m below and 2.8 m
            // above the water surface.
            return anchor.y >= waterY - 0.35f && anchor.y <= waterY + 2.8f;
        }

        // With no water level, a wider band around the feet is used: -4.5 to +2.5 m.
        return ly >= -4.5f && ly <= 2.5f;
    }

    /// <summary>
    /// Enumerates placed ground-rod roots around a position. Rig renderers and objects inside
    /// the character are skipped; the remaining roots must be near, at a plausible ground height
    /// and of rod-like size. Results are ordered by X (in 0.2 m steps), then by Z.
    /// </summary>
    public static List<(nint Root, string Name)> FindAllPlacedGroundRodRoots(
        Vector3 nearPos, nint rodSocketR, nint rodSocketL, int maxCount = 3)
    {
        var scored = new List<(nint Root, string Name, Vector3 Pos)>(8);
        if (_rendererTypeObj == nint.Zero) return new List<(nint, string)>();

        nint[] renderers = FindAllObjectsOfType(_rendererTypeObj);
        var seenRoots = new HashSet<nint>();
        var ancestorCache = new Dictionary<nint, (nint root, string name, bool localChain)>(1024);
        var ancestorChain = new List<nint>(64);

        foreach (nint rAddr in renderers)
        {
            if (!IsAlive(rAddr) || !IsActiveInHierarchy(GetGameObjectFromComponent(rAddr))) continue;

            nint renderTr = GetTransformFromComponent(rAddr);
            if (!IsAlive(renderTr)) continue;

            var rootHit = ResolvePlacedRodChain(renderTr, rodSocketR, ancestorCache, ancestorChain);
            // Two renderers in one rod collapse to a single entry, while two real rods
            // resolve to distinct roots.
            if (rootHit.localChain || !IsAlive(rootHit.root) || !seenRoots.Add(rootHit.root)) continue;
            // A root under the character or a mod object is a carried rod, not a placed one.
            if (IsAlive(rodSocketL) && IsInsideCharacterOrModObject(rootHit.root, rodSocketL)) continue;

            Vector3 rp = GetPosition(rootHit.root);
            if (Vector3.Distance(rp, nearPos) > 55f) continue;
            if (!IsPlausibleGroundRodHeight(rp, nearPos)) continue;

            // Renderer size sanity check rejects tiny or oversized objects.
            if (TryGetCombinedBounds(GetGameObjectFromComponent(rootHit.root), out Vector3 bmin, out Vector3 bmax, out _))
            {
                Vector3 ext = bmax - bmin;
                float diag = MathF.Sqrt(ext.x * ext.x + ext.y * ext.y + ext.z * ext.z);
                // Example: bounds of 0.1 x 2 x 0.1 give a diagonal of about 2.0, which is kept; a
                // 0.5 m bait box is dropped.
                if (diag < 0.8f || diag > 12f) continue;
            }

            // Skip roots at practically the same position as one already taken.
            bool dup = false;
            for (int i = 0; i < scored.Count; i++)
            {
                if (Vector3.Distance(scored[i].Pos, rp) < 0.08f) { dup = true; break; }
            }
            if (dup) continue;

            scored.Add((rootHit.root, rootHit.name, rp));
        }

        scored.Sort((a, b) =>
        {
            // X is bucketed to 0.2 m cells (x * 5 rounded), so rods a few centimetres apart in X
            // still sort by Z. Example: x = 1.09 and x = 1.11 both round to cell 5 and are ordered
            // by Z.
            int xc = ((int)MathF.Round(a.Pos.x * 5f)).CompareTo((int)MathF.Round(b.Pos.x * 5f));
            if (xc != 0) return xc;
            return a.Pos.z.CompareTo(b.Pos.z);
        });
        var roots = new List<(nint, string)>(Math.Min(maxCount, scored.Count));
        for (int i = 0; i < Math.Min(maxCount, scored.Count); i++) roots.Add((scored[i].Root, scored[i].Name));
        return roots;
    }

    /// <summary>
    /// Returns the placed ground-rod root nearest to the given position.
    /// </summary>
    public static nint FindPlacedGroundRodRoot(Vector3 nearPos, nint localRodSocketTr, out string rootName)
    {
        // All candidates come back ordered by X, not by distance, so the nearest one is picked
        // here.
        var roots = FindAllPlacedGroundRodRoots(nearPos, localRodSocketTr, nint.Zero, int.MaxValue);
        if (roots.Count == 0) { rootName = ""; return nint.Zero; }
        int best = 0;
        float bd = Vector3.Distance(GetPosition(roots[0].Root), nearPos);
        for (int i = 1; i < roots.Count; i++)
        {
            float d = Vector3.Distance(GetPosition(roots[i].Root), nearPos);
            if (d < bd) { bd = d; best = i; }
        }
        rootName = roots[best].Name;
        return roots[best].Root;
    }

    /// <summary>
    /// Returns rod roots resting near a boat, nearest (horizontally) first, up to maxCount.
    /// </summary>
    public static List<(nint Root, string Name)> FindBoatHolderRodRoots(
        Vector3 boatPos, nint rodSocketR, nint rodSocketL, int maxCount = 2)
    {
        var scored = new List<(nint Root, string Name, float D)>(4);
        if (_rendererTypeObj == nint.Zero) return new List<(nint, string)>();

        nint[] renderers = FindAllObjectsOfType(_rendererTypeObj);
        var seenRoots = new HashSet<nint>();
        var ancestorCache = new Dictionary<nint, (nint root, string name, bool localChain)>(1024);
        var ancestorChain = new List<nint>(64);

        foreach (nint rAddr in renderers)
        {
            if (!IsAlive(rAddr) || !IsActiveInHierarchy(GetGameObjectFromComponent(rAddr))) continue;

            nint renderTr = GetTransformFromComponent(rAddr);
            if (!IsAlive(renderTr)) continue;

            var rootHit = ResolvePlacedRodChain(renderTr, rodSocketR, ancestorCache, ancestorChain);
            if (rootHit.localChain || !IsAlive(rootHit.root) || !seenRoots.Add(rootHit.root)) continue;
            if (IsAlive(rodSocketL) && IsInsideCharacterOrModObject(rootHit.root, rodSocketL)) continue;

            Vector3 rp = GetPosition(rootHit.root);
            float dx = rp.x - boatPos.x;
            float dz = rp.z - boatPos.z;
            float d = MathF.Sqrt(dx * dx + dz * dz);
            // The 5.5 m limit is horizontal only; height is checked separately against a 3 m band.
            if (d > 5.5f) continue;
            // No ground-height heuristic here: distance from the boat is the placement check.
            float verticalOffset = MathF.Abs(rp.y - boatPos.y);
            if (verticalOffset > 3.0f) continue;

            if (TryGetCombinedBounds(GetGameObjectFromComponent(rootHit.root), out Vector3 bmin, out Vector3 bmax, out _))
            {
                Vector3 ext = bmax - bmin;
                float diag = MathF.Sqrt(ext.x * ext.x + ext.y * ext.y + ext.z * ext.z);
                if (diag < 0.8f || diag > 12f) continue;
            }
            scored.Add((rootHit.root, rootHit.name, d));
        }

        scored.Sort((a, b) => a.D.CompareTo(b.D));
        var roots = new List<(nint, string)>(Math.Min(maxCount, scored.Count));
        for (int i = 0; i < Math.Min(maxCount, scored.Count); i++)
            roots.Add((scored[i].Root, scored[i].Name));
        return roots;
    }

    /// <summary>
    /// Loads the game's own rod prefab out of the rod asset bundles, looked up by the
    /// normalized rod key.
    /// </summary>
    public static nint LoadRealRodPrefab(string rodKey)
    {
        EnsureRodAndReelIndex();
        return LoadFromBundleIndex(_rodIndex, RigAndRodSync.NormalizeRodKey(rodKey), "");
    }

    public static nint LoadRealReelPrefab(string reelKey)
    {
        EnsureRodAndReelIndex();
        return LoadFromBundleIndex(_reelIndex, reelKey, "");
    }

    private static nint LoadFromBundleIndex(Dictionary<string, (string BundleFile, string AssetName)> index,
                                            string requestedKey, string fallbackKey)
    {
        EnsureAssetBundleIndex();
        if (_icallAbLoadAsset == null || _gameObjectTypeObj == nint.Zero || index.Count == 0) return nint.Zero;
        string key = CleanPrefabName(requestedKey);
        // The fallback key is used only when the cleaned request is empty.
        if (string.IsNullOrEmpty(key)) key = fallbackKey;
        if (string.IsNullOrEmpty(key)) return nint.Zero;

        // A cached prefab is reused only while its object is still alive, otherwise it is loaded
        // again.
        if (_loadedPrefabCache.TryGetValue(key, out nint cached) && IsAlive(cached)) return cached;

        (string BundleFile, string AssetName) hit;
        if (!index.TryGetValue(key, out hit))
        {
            // The lookup order is: exact key, key without the LOD suffix, the first substring
            // match in either direction, then the fallback key. A substring match depends on
            // dictionary enumeration order.
            string strippedKey = StripLodSuffix(key);
            if (!string.IsNullOrEmpty(strippedKey)) index.TryGetValue(strippedKey, out hit);
            if (string.IsNullOrEmpty(hit.AssetName))
            {
                foreach (var kv in index)
                {
                    if (kv.Key.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                        key.Contains(kv.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        hit = kv.Value;
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(hit.AssetName) && !string.IsNullOrEmpty(fallbackKey))
                index.TryGetValue(fallbackKey, out hit);
        }
        if (string.IsNullOrEmpty(hit.BundleFile) || string.IsNullOrEmpty(hit.AssetName)) return nint.Zero;

        nint ab = FindAlreadyLoadedBundle(hit.BundleFile);
        bool ownsLoadedBundle = false;
        if (!IsAlive(ab))
        {
            // Loading a bundle from disk is only done when it may be safely unloaded afterwards.
            if (!CanSafelyUnloadAssetBundle || _icallAbLoadFromFile == null) return nint.Zero;
            string dataDir = ResolveRf4DataDir();
            if (string.IsNullOrEmpty(dataDir)) return nint.Zero;
            string path = Path.Combine(dataDir, hit.BundleFile);
            if (!File.Exists(path)) return nint.Zero;
            ab = _icallAbLoadFromFile(NewString(path), 0u, 0ul);
            if (!IsAlive(ab)) return nint.Zero;
            ownsLoadedBundle = true;
        }

        try
        {
            // The loaded asset is pinned so the cached handle stays valid after the bundle is
            // unloaded.
            nint loaded = Pin(_icallAbLoadAsset(ab, NewString(hit.AssetName), _gameObjectTypeObj));
            if (IsAlive(loaded))
            {
                _loadedPrefabCache[key] = loaded;
                ModLog.Info($"Loaded real RF4 AssetBundle prefab '{key}' from '{hit.BundleFile}:{hit.AssetName}'");
                return loaded;
            }
        }
        finally
        {
            // Only a bundle loaded here is unloaded; an already-resident bundle stays loaded.
            if (ownsLoadedBundle && IsAlive(ab)) UnloadAssetBundle(ab, false);
        }
        return nint.Zero;
    }

    private static string MatchFishKeyRecursive(nint tr, int depth)
    {
        if (!IsAlive(tr) || depth > 3) return "";
        string name = CleanPrefabName(GetObjectName(tr));
        if (_fishIndex.ContainsKey(name)) return name;
        string keyOnly = StripLodSuffix(name);
        if (!string.IsNullOrEmpty(keyOnly) && _fishIndex.ContainsKey(keyOnly)) return keyOnly;
        int n = GetTransformChildCount(tr);
        for (int i = 0; i < n && i < 16; i++)
        {
            string k = MatchFishKeyRecursive(GetTransformChild(tr, i), depth + 1);
            if (!string.IsNullOrEmpty(k)) return k;
        }
        return "";
    }

    /// <summary>
    /// The fish's visible body can be a scaled child of the Fish object. Prefer the Fish
    /// object's own lossy scale; if it is about 1.0, search a few levels below the Fish root
    /// for the actual scaled body. The result is clamped to 0.25..3.
    /// </summary>
    private static float MeasureRealFishWeightScale(nint fishRootTr)
    {
        if (!IsAlive(fishRootTr)) return 1f;
        float own = MaxAxis(GetLossyScale(fishRootTr));
        // A scale within 0.03 of 1.0 counts as unscaled, and values outside 0.12..5 are treated as
        // implausible. Example: own = 1.6 returns 1.6, while own = 1.02 falls through to the child
        // search.
        if (MathF.Abs(own - 1f) > 0.03f && own > 0.12f && own < 5f)
            return System.Math.Clamp(own, 0.25f, 3f);
        float found = 1f;
        FindScaledChildRecursive(fishRootTr, 0, ref found);
        return System.Math.Clamp(found, 0.25f, 3f);
    }

    private static float MaxAxis(Vector3 v) =>
        MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z)));

    private static void FindScaledChildRecursive(nint tr, int depth, ref float result)
    {
        // Stops as soon as any scaled child has been found, since result leaves 1.0 only when a
        // match is stored.
        if (!IsAlive(tr) || depth > 5 || MathF.Abs(result - 1f) > 0.03f) return;
        int n = GetTransformChildCount(tr);
        for (int i = 0; i < n && i < 16; i++)
        {
            nint ch = GetTransformChild(tr, i);
            if (!IsAlive(ch)) continue;
            float m = MaxAxis(GetLossyScale(ch));
            if (MathF.Abs(m - 1f) > 0.03f && m > 0.12f && m < 5f)
            {
                result = m;
                return;
            }
            FindScaledChildRecursive(ch, depth + 1, ref result);
            // Unwinds the remaining siblings once a deeper level has found the scaled body, so the
            // first match in depth-first order wins.
            if (MathF.Abs(result - 1f) > 0.03f) return;
        }
    }

    private static void SearchFishBonesRecursive(nint tr, int depth, ref nint bestMouthTr, ref int bestMouthScore,
                                                 ref nint headTr)
    {
        if (!IsAlive(tr) || depth > 9) return;
        string nm = GetObjectName(tr).ToLowerInvariant();
        // Score bones by name: mouth/hook bones first, then jaw/snout bones; the first head
        // bone found is remembered separately.
        int score = 0;
        if (nm.Contains("hook") || nm.Contains("mouth") || nm.Contains("morda") || nm.Contains("lip"))
            score = 4;
        else if (nm.Contains("jaw") || nm.Contains("snout") || nm.Contains("nose") ||
                 nm.Contains("tooth")) score = 3;
        else if (nm.Contains("head") || nm.Contains("golov"))
        {
            // Only the first head bone in depth-first order is kept; a head bone also scores 1,
            // which stays below the mouth threshold of 3.
            if (!IsAlive(headTr)) headTr = tr;
            score = 1;
        }
        // The root itself (depth 0) is never taken as the mouth, even if its name matches.
        if (score > bestMouthScore && depth > 0)
        {
            bestMouthScore = score;
            bestMouthTr = tr;
        }
        int n = GetTransformChildCount(tr);
        for (int i = 0; i < n && i < 20; i++)
            SearchFishBonesRecursive(GetTransformChild(tr, i), depth + 1, ref bestMouthTr, ref bestMouthScore, ref headTr);
    }

    /// <summary>
    /// Recursive scan for the fish's mouth transform (hook/mouth/jaw/snout bone).
    /// Returns zero when no such bone is found.
    /// </summary>
    public static nint FindFishMouthChild(nint fishRootTr)
    {
        if (!IsAlive(fishRootTr)) return nint.Zero;
        nint bestMouthTr = nint.Zero;
        int bestMouthScore = 0;
        nint headTr = nint.Zero;
        SearchFishBonesRecursive(fishRootTr, 0, ref bestMouthTr, ref bestMouthScore, ref headTr);
        // A score of 1 means only a head bone was found, and that does not count as a mouth.
        if (bestMouthScore >= 3) return bestMouthTr;
        return nint.Zero;
    }

    /// <summary>Fish-local mouth position: a mouth bone if there is one, else the front face
    /// of the mesh bounds (on the head's side), else the head bone.</summary>
    public static Vector3 ComputeFishLocalMouthOffset(nint fishGo)
    {
        if (!IsAlive(fishGo)) return Vector3.Zero;
        nint fishTr = GetTransformFromGameObject(fishGo);
        if (!IsAlive(fishTr)) return Vector3.Zero;

        Vector3 origPos = GetPosition(fishTr);
        Quaternion origRot = GetRotation(fishTr);
        Vector3 origScale = GetLocalScale(fishTr);

        // The transform is moved to the origin, unrotated and unscaled so bone positions and
        // bounds read back in fish-local space; the finally block always restores the original
        // pose, even when a lookup throws.
        SetPosition(fishTr, Vector3.Zero);
        SetRotation(fishTr, Quaternion.Identity);
        SetLocalScale(fishTr, Vector3.One);

        Vector3 result = Vector3.Zero;
        try
        {
            nint bestMouthTr = nint.Zero;
            int bestMouthScore = 0;
            nint headTr = nint.Zero;
            SearchFishBonesRecursive(fishTr, 0, ref bestMouthTr, ref bestMouthScore, ref headTr);
            if (bestMouthScore >= 3 && IsAlive(bestMouthTr))
            {
                result = GetPosition(bestMouthTr);
            }
            else if (TryGetCombinedBounds(fishGo, out var bMin, out var bMax, out var bCenter))
            {
                float lenForMouth = bMax.z - bMin.z;
                if (lenForMouth > 0.02f)
                {
                    bool fwdPosZ = true;
                    float headY = bCenter.y;
                    if (IsAlive(headTr))
                    {
                        Vector3 headPos = GetPosition(headTr);
                        // The mouth is put on whichever Z face the head bone lies toward; with no
                        // head bone, +Z is assumed to be forward.
                        fwdPosZ = headPos.z - bCenter.z >= -0.01f;
                        // The head height is clamped 5 mm inside the bounds so the anchor stays on
                        // the body.
                        headY = System.Math.Clamp(headPos.y, bMin.y + 0.005f, bMax.y - 0.005f);
                    }
                    // Keep the anchor on the visible body; only inset a few millimetres from the
                    // silhouette face.
                    float inset = MathF.Min(0.01f, lenForMouth * 0.04f);
                    float mouthZ = fwdPosZ ? (bMax.z - inset) : (bMin.z + inset);
                    result = new Vector3(bCenter.x, headY, mouthZ);
                }
            }
            else if (IsAlive(headTr))
            {
                result = GetPosition(headTr);
            }
        }
        finally
        {
            SetPosition(fishTr, origPos);
            SetRotation(fishTr, origRot);
            SetLocalScale(fishTr, origScale);
        }
        return result;
    }

    /// <summary>Fish-local visual center, length and bottom. Defaults are used when the
    /// combined bounds are unavailable or the length is implausible.</summary>
    public static void ComputeFishLocalCenterAndLength(nint fishGo, out Vector3 centerLocal, out float lengthMeters, out float bottomYLocal)
    {
        centerLocal = Vector3.Zero;
        lengthMeters = 0.36f;
        bottomYLocal = -0.04f;
        if (!IsAlive(fishGo)) return;
        nint fishTr = GetTransformFromGameObject(fishGo);
        if (!IsAlive(fishTr)) return;

        Vector3 origPos = GetPosition(fishTr);
        Quaternion origRot = GetRotation(fishTr);
        Vector3 origScale = GetLocalScale(fishTr);

        // Same temporary reset to the origin as the mouth offset, so the bounds are fish-local and
        // unscaled; the original pose is restored in the finally block.
        SetPosition(fishTr, Vector3.Zero);
        SetRotation(fishTr, Quaternion.Identity);
        SetLocalScale(fishTr, Vector3.One);
        try
        {
            if (TryGetCombinedBounds(fishGo, out var bMin, out var bMax, out var bc))
            {
                centerLocal = bc;
                bottomYLocal = bMin.y;
                Vector3 e = bMax - bMin;
                float gl = MathF.Max(e.x, MathF.Max(e.y, e.z));
                // Only a largest extent between 0.04 and 3 m replaces the 0.36 m default; the
                // center and bottom are still taken from the bounds.
                if (gl > 0.04f && gl < 3.0f) lengthMeters = gl;
            }
        }
        finally
        {
            SetPosition(fishTr, origPos);
            SetRotation(fishTr, origRot);
            SetLocalScale(fishTr, origScale);
        }
    }

    /// <summary>Prefer the mouth child before the fish root.</summary>
    public static bool SampleLiveFishPosition(nint fishTr, nint fishMouthTr, out Vector3 worldPos)
    {
        worldPos = Vector3.Zero;
        if (!IsAlive(fishTr)) return false;
        if (!IsActiveInHierarchy(GetGameObjectFromComponent(fishTr))) return false;
        if (IsAlive(fishMouthTr)) { worldPos = GetPosition(fishMouthTr); return true; }
        worldPos = GetPosition(fishTr);
        return true;
    }

    /// <summary>Collects the transform and world position of every active game Fish object,
    /// skipping the mod's own RF4MP_ objects.</summary>
    public static void GetActiveFishWorldPositions(List<(nint Tr, Vector3 Pos)> outFish)
    {
        outFish.Clear();
        if (_rf4FishTypeObj == nint.Zero) return;
        nint[] arr = FindAllObjectsOfType(_rf4FishTypeObj);
        for (int i = 0; i < arr.Length; i++)
        {
            nint f = arr[i];
            if (!IsAlive(f)) continue;
            nint go = GetGameObjectFromComponent(f);
            if (!IsActiveInHierarchy(go)) continue;
            string gon = GetObjectName(go);
            if (gon.StartsWith("RF4MP_", StringComparison.Ordinal)) continue;
            nint tr = GetTransformFromGameObject(go);
            if (!IsAlive(tr)) continue;
            outFish.Add((tr, GetPosition(tr)));
        }
    }

    /// <summary>
    /// Detects the real hooked fish in the scene. Prefers the game's Fish component nearest
    /// to the hook and identifies its prefab via the fish index. Falls back to an Animator
    /// scan near the hook if no Fish component is found.
    /// </summary>
    public static bool TryFindHookedFish(Vector3 hookPos, HashSet<nint> ignoreAnims,
                                         out string fishKey, out float fishSize, out Vector3 fishWorldPos,
                                         out nint foundFishTr, out nint foundFishMouthTr,
                                         float maxHookDist = float.MaxValue)
    {
        EnsureAssetBundleIndex();
        fishKey = "";
        fishSize = 0f;
        fishWorldPos = Vector3.Zero;
        foundFishTr = nint.Zero;
        foundFishMouthTr = nint.Zero;

        // 1) Real Fish components — ignore our own RF4MP_ remote puppets (those are Fish
        //    components too, and would otherwise feed back into local detection).
        if (_rf4FishTypeObj != nint.Zero)
        {
            nint[] fishes = FindAllObjectsOfType(_rf4FishTypeObj);
            // The search starts at maxHookDist and shrinks to each accepted distance, so the last
            // fish assigned is the nearest one.
            float bestD = maxHookDist;
            foreach (nint f in fishes)
            {
                if (!IsAlive(f)) continue;
                nint fgo = GetGameObjectFromComponent(f);
                if (!IsActiveInHierarchy(fgo)) continue;
                if (GetObjectName(fgo).StartsWith("RF4MP_", StringComparison.Ordinal)) continue;
                nint ftr = GetTransformFromGameObject(fgo);
                if (!IsAlive(ftr)) continue;
                Vector3 fp = GetPosition(ftr);
                // With a hook at the origin (magnitude 0.01 or less), every fish measures 0 and
                // passes; because the test is d > bestD, the last fish enumerated wins.
                float d = hookPos.Magnitude > 0.01f ? Vector3.Distance(fp, hookPos) : 0f;
                if (d > bestD) continue;
                string key = MatchFishKeyRecursive(ftr, 0);
                if (string.IsNullOrEmpty(key))
                {
                    nint par = GetTransformParent(ftr);
                    // When the fish's own subtree has no indexed name, up to three parents are
                    // checked for an indexed prefab name.
                    for (int p = 0; p < 3 && IsAlive(par); par = GetTransformParent(par), p++)
                    {
                        string ck = CleanPrefabName(GetObjectName(par));
                        if (_fishIndex.ContainsKey(ck)) { key = ck; break; }
                    }
                }
                bestD = d;
                // When the prefab cannot be matched, fall back to the default fish key.
                fishKey = !string.IsNullOrEmpty(key) ? key : _defaultRealFishKey;
                // The weight visual is the Fish transform's body scale, which may sit on a child.
                fishSize = MeasureRealFishWeightScale(ftr);
                foundFishTr = ftr;
                foundFishMouthTr = FindFishMouthChild(ftr);
                fishWorldPos = IsAlive(foundFishMouthTr) ? GetPosition(foundFishMouthTr) : fp;
            }
            if (!string.IsNullOrEmpty(fishKey))
            {
                // The log line is keyed on both key and size, so it is written only when either
                // changes, not every frame.
                string line = $"{fishKey}@{fishSize:F2}";
                if (!string.Equals(line, _lastLoggedLocalFish, StringComparison.Ordinal))
                {
                    _lastLoggedLocalFish = line;
                    ModLog.Info($"Detected REAL RF4.Client.FishingScene.Fish: '{fishKey}' at ({fishWorldPos.x:F1},{fishWorldPos.y:F1},{fishWorldPos.z:F1}), weightScale={fishSize:F2}, mouthBone={IsAlive(foundFishMouthTr)}");
                }
                return true;
            }
        }

        // 2) Generic fallback: scan Animators near the hook, skipping characters and wildlife.
        nint[] anims = FindAllObjectsOfType(_animatorTypeObj);
        // The Animator fallback only considers objects within 4 m of the hook, narrowing to the
        // closest one accepted so far.
        float bestHookDist = 4.0f;
        foreach (nint aAddr in anims)
        {
            if (!IsAlive(aAddr) || ignoreAnims.Contains(aAddr)) continue;
            nint go = GetGameObjectFromComponent(aAddr);
            if (!IsActiveInHierarchy(go)) continue;
            string objName = GetObjectName(go);
            if (objName.StartsWith("RF4MP_", StringComparison.Ordinal)) continue;
            string cleanName = CleanPrefabName(objName);
            string lowerClean = cleanName.ToLowerInvariant();
            if (lowerClean.Contains("fisher") || lowerClean.Contains("pers_m") ||
                lowerClean.Contains("bird") || lowerClean.Contains("gull") ||
                lowerClean.Contains("duck") || lowerClean.Contains("cat") ||
                lowerClean.Contains("bear") || lowerClean.Contains("eagle") ||
                lowerClean.Contains("raven") || lowerClean.Contains("windmill") ||
                lowerClean.Contains("wheel") || lowerClean.Contains("dragonfly") ||
                lowerClean.Contains("butterfly") || lowerClean.Contains("insect") ||
                lowerClean.Contains("fly") || lowerClean.Contains("bee") ||
                lowerClean.Contains("mosquito") || lowerClean.Contains("frog")) continue;
            nint tr = GetTransformFromGameObject(go);
            if (!IsAlive(tr)) continue;
            Vector3 p = GetPosition(tr);
            // Without a hook position the distance is 999, so nothing passes the 4 m limit and the
            // fallback finds nothing.
            float d = hookPos.Magnitude > 0.01f ? Vector3.Distance(p, hookPos) : 999f;
            if (d > bestHookDist) continue;
            string key = "";
            if (_fishIndex.ContainsKey(cleanName)) key = cleanName;
            else
            {
                nint par = GetTransformParent(tr);
                for (int i = 0; i < 3 && IsAlive(par); par = GetTransformParent(par), i++)
                {
                    string ck = CleanPrefabName(GetObjectName(par));
                    if (_fishIndex.ContainsKey(ck)) { key = ck; break; }
                }
            }
            if (string.IsNullOrEmpty(key)) continue; // generic animated character: ignore
            bestHookDist = d;
            fishKey = key;
            Vector3 localScale = GetLocalScale(tr);
            // Animator fish use local scale clamped to 0.8..2.5, a narrower range than the 0.25..3
            // used for Fish components.
            fishSize = System.Math.Clamp(MathF.Max(localScale.x, MathF.Max(localScale.y, localScale.z)), 0.8f, 2.5f);
            foundFishTr = tr;
            foundFishMouthTr = FindFishMouthChild(tr);
            fishWorldPos = IsAlive(foundFishMouthTr) ? GetPosition(foundFishMouthTr) : p;
        }
        if (!string.IsNullOrEmpty(fishKey))
        {
            if (!string.Equals(fishKey, _lastLoggedLocalFish, StringComparison.Ordinal))
            {
                _lastLoggedLocalFish = fishKey;
                ModLog.Info($"Detected real hooked fish (Animator): '{fishKey}' at ({fishWorldPos.x:F1},{fishWorldPos.y:F1},{fishWorldPos.z:F1}), scale={fishSize:F2}");
            }
            return true;
        }
        return false;
    }

    // Ranks a bait/tackle candidate: feeder cages on a spod rod first, sinkers lowest,
    // then rattles/beads, feeder cages, and everything else.
    private static int BaitCandidateTier(string key, string bundleFile, bool isSpodRod)
    {
        string k = key.ToLowerInvariant();
        string b = bundleFile.ToLowerInvariant();
        // "equip" and "hooks" must match the whole bundle name, while the other words only need to
        // appear in it.
        bool feederCage = b.Contains("feeder") || b.Equals("equip") ||
                          b.Contains("sbirolino") ||
                          k.StartsWith("hvz_sbr", StringComparison.Ordinal) ||
                          k.StartsWith("hvz_sdr", StringComparison.Ordinal) ||
                          k.StartsWith("sim_rs", StringComparison.Ordinal) ||
                          k.StartsWith("sim_sm", StringComparison.Ordinal) ||
                          k.StartsWith("wh_fmb", StringComparison.Ordinal) ||
                          k.StartsWith("wh_spod", StringComparison.Ordinal) ||
                          k.Contains("spod") || k.Contains("spomb") ||
                          k.Contains("rocket") || k.Contains("cage");
        // On a spod rod a feeder cage outranks everything; on any other rod it ranks 2.
        if (isSpodRod && feederCage) return 4;
        // Sinker and lead names fall to the lowest tier before the rattle/bead check is made.
        if (b.Contains("sinker") || b.Equals("hooks") || k.Contains("sinker") || k.Contains("lead_")) return 0;
        if (k.Contains("rattle") || k.Contains("fire_stick") || k.Contains("bead")) return 1;
        if (feederCage) return 2;
        return 3;
    }
}
