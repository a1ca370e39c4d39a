/*
 * Finds the bait or lure model near the local player's hook, handles LineRenderer reads and
 * writes, and works out the color of a fishing-line material. DetectLocalBait scans active
 * renderers around the hook, rod tip and left hand, and matches each renderer's transform ancestry
 * against _baitIndex. Between calls it keeps a sticky choice in _stickyBaitKey and
 * _stickyBaitMisses, so a single scan that disagrees does not change the result. Each LineRenderer
 * helper uses a direct internal-call delegate when one is bound and falls back to a reflective
 * Il2CppApi.Invoke otherwise. TryReadVividMaterialColor scores shader colors, the main color and
 * sampled textures (through TrySampleTextureColor, which caches by texture pointer) and keeps the
 * most vivid one.
 */
namespace RF4MultiplayerMod;

internal static partial class UnityBridge
{
    /// <summary>
    /// Writes an empty baitKey and baitStyle -1 when nothing is found. The sticky fields make each
    /// result depend on earlier calls as well as on the current scan.
    /// </summary>
    public static unsafe void DetectLocalBait(Vector3 hookPos, Vector3 rodTipPos, Vector3 leftHandPos, int rodStyle, string rodPrefabName, out string baitKey, out int baitStyle)
    {
        // Runs before any lookup into _baitIndex or _fishIndex below.
        EnsureAssetBundleIndex();
        baitKey = "";
        baitStyle = -1;
        // A rod prefab name starting with "spod_" (any case) widens the search radius and also
        // turns on the rod-tip distance check.
        bool rodPrefabHintsSpod = !string.IsNullOrEmpty(rodPrefabName) && rodPrefabName.StartsWith("spod_", StringComparison.OrdinalIgnoreCase);
        IntPtr[] renderers = FindAllObjectsOfType(_rendererTypeObj);

        // Example: a rod prefab without the spod prefix and rodStyle 1 gives 0.95; rodStyle 5
        // gives 2.0; any spod-prefixed prefab gives 2.6 whatever the style.
        float searchRadius = rodPrefabHintsSpod ? 2.6f : (rodStyle == 3 || rodStyle == 5 || rodStyle == 7 ? 2.0f : 0.95f);

        // Maps each cleaned bait name to the highest tier seen in this scan. Keys ignore case, so
        // several renderers of one prefab collapse into a single entry.
        var candidates = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Lower-case name of a nearby renderer with no bait match. It feeds only the keyword
        // classification and the log line at the end.
        string bestUnmatched = "";
        string bestUnmatchedInfo = "";

        // A zero vector stands for "position not supplied", so any point within 0.01 of the origin
        // is ignored as a reference.
        bool validLeftHand = leftHandPos.Magnitude > 0.01f;
        bool validRodTip = rodTipPos.Magnitude > 0.01f;

        // Reads the search parameters and writes candidates and bestUnmatched through closure. Its
        // loop order matters, because a later unmatched renderer overwrites an earlier one.
        void ConsiderPool(IntPtr[] pool)
        {
        foreach (var compObj in pool)
        {
            if (!IsAlive(compObj)) continue;
            IntPtr go = GetGameObjectFromComponent(compObj);
            if (!IsActiveInHierarchy(go)) continue;
            string name = GetObjectName(go);
            // Skips objects this mod creates, such as the "RF4MP_FishingLine" object made by
            // CreateLineRenderer, so the mod's own visuals never count as bait.
            if (name.StartsWith("RF4MP_", StringComparison.Ordinal)) continue;

            string lowerName = name.ToLowerInvariant();
            // Any renderer whose name contains one of these substrings or starts with one of these
            // prefixes is dropped before its position is even read.
            if (lowerName.Contains("leska") || lowerName.Contains("trithemis") || lowerName.Contains("dragonfly") ||
                lowerName.Contains("tmp_rig") || lowerName.Contains("bob_") || lowerName.Contains("fisher") ||
                lowerName.Contains("hands") || lowerName.Contains("pers_m") || lowerName.StartsWith("tele_", StringComparison.Ordinal) ||
                lowerName.StartsWith("match_", StringComparison.Ordinal) || lowerName.StartsWith("spin_1", StringComparison.Ordinal) ||
                lowerName.StartsWith("spin1", StringComparison.Ordinal) || lowerName.StartsWith("feeder_1", StringComparison.Ordinal) ||
                lowerName.StartsWith("feed_1", StringComparison.Ordinal) || lowerName.StartsWith("carp_1", StringComparison.Ordinal) ||
                lowerName.StartsWith("spod_1", StringComparison.Ordinal) || lowerName.StartsWith("mark_1", StringComparison.Ordinal) ||
                lowerName.StartsWith("boatr_1", StringComparison.Ordinal) ||
                lowerName.Contains("grass") || lowerName.Contains("terrain") || lowerName.Contains("water") ||
                lowerName.Contains("pier") || lowerName.Contains("dock") || lowerName.Contains("boat") ||
                lowerName.Contains("tree") || lowerName.Contains("bush") || lowerName.Contains("reed") ||
                lowerName.Contains("wood") || lowerName.Contains("rogoz") ||
                lowerName.Contains("rogatul") || lowerName.Contains("trostnik") || lowerName.Contains("cloud") ||
                lowerName.Contains("cloudsrf4") || lowerName.Contains("inner1layer") || lowerName.Contains("inner2layer"))
                continue;

            IntPtr tr = GetTransformFromGameObject(go);
            if (!IsAlive(tr)) continue;

            Vector3 p = GetPosition(tr);
            // The effective distance starts as the distance to the hook and can only shrink
            // through the checks below.
            float dist = Vector3.Distance(p, hookPos);

            // Only for a spod-hinted rod or rodStyle 3 or 5 (not 7), an object nearer the rod tip
            // than the hook is measured from the tip.
            if (validRodTip && (rodPrefabHintsSpod || rodStyle == 3 || rodStyle == 5))
            {
                float tipDist = Vector3.Distance(p, rodTipPos);
                if (tipDist < dist)
                    dist = tipDist;
            }
            // The left hand counts only within 0.35. Example: an object 0.3 from the hand and 1.5
            // from the hook gets 0.3 and passes; at 0.4 from the hand it keeps 1.5 and fails a
            // 0.95 radius.
            if (validLeftHand)
            {
                float leftDist = Vector3.Distance(p, leftHandPos);
                if (leftDist < 0.35f && leftDist < dist) dist = leftDist;
            }

            if (dist > searchRadius) continue;

            string cleanName = string.Empty;
            bool isPlayerChain = false;
            IntPtr curr = tr;
            // Walks at most 20 levels, starting with the renderer's own transform. An ancestor
            // with the RF4MP_ or pers_m prefix, or named exactly "fisher", discards the renderer
            // even if a bait name was already found lower down.
            for (int depth = 0; depth < 20 && IsAlive(curr); curr = GetTransformParent(curr), depth++)
            {
                string currName = GetObjectName(curr);
                if (currName.StartsWith("RF4MP_", StringComparison.Ordinal) ||
                    currName.StartsWith("pers_m", StringComparison.OrdinalIgnoreCase) ||
                    currName.Equals("fisher", StringComparison.OrdinalIgnoreCase))
                {
                    isPlayerChain = true;
                    break;
                }

                // Only the lowest 12 levels are matched, and the first hit wins, so the nearest
                // matching ancestor names the bait. The exact cleaned name is tried first and the
                // LOD-stripped form second.
                if (string.IsNullOrEmpty(cleanName) && depth < 12)
                {
                    string cleanCurr = CleanPrefabName(currName);
                    if (_baitIndex.ContainsKey(cleanCurr))
                    {
                        cleanName = cleanCurr;
                    }
                    else
                    {
                        string noLod = StripLodSuffix(cleanCurr);
                        if (!string.IsNullOrEmpty(noLod) && _baitIndex.ContainsKey(noLod))
                            cleanName = noLod;
                    }
                }
            }

            if (isPlayerChain) continue;

            // When one prefab appears at several tiers, the entry keeps the highest.
            if (!string.IsNullOrEmpty(cleanName))
            {
                string bundleFile = _baitIndex.TryGetValue(cleanName, out var entry) ? entry.Item1 : "";
                int tier = BaitCandidateTier(cleanName, bundleFile, rodPrefabHintsSpod);
                if (!candidates.TryGetValue(cleanName, out int knownTier) || tier > knownTier)
                {
                    candidates[cleanName] = tier;
                }
            }
            else if (candidates.Count == 0 && lowerName != "sphere" && lowerName != "cube" && lowerName != "cylinder" && lowerName != "body_mesh" && !lowerName.Contains("hook") && !lowerName.Contains("ring") && !lowerName.Contains("swivel"))
            {
                // This fallback runs only while no bait match has been found in this scan.
                // Primitive shapes and names containing hook, ring or swivel are left out.
                IntPtr parent = GetTransformParent(tr);
                string parentName = IsAlive(parent) ? GetObjectName(parent) : "";
                IntPtr gp = IsAlive(parent) ? GetTransformParent(parent) : IntPtr.Zero;
                string gpName = IsAlive(gp) ? GetObjectName(gp) : "";
                string plow = parentName.ToLowerInvariant();
                // The parent must not look like tackle, must not be named "asset", and its cleaned
                // name must not be in _fishIndex. Each renderer that passes replaces the previous
                // bestUnmatched.
                if (!plow.Contains("hook") && !plow.Contains("sinker") && !plow.Contains("anim_") &&
                    !plow.Contains("crest") && !plow.Contains("spinholder") && !plow.Contains("leska") &&
                    !plow.Contains("line_point") && !plow.Contains("dragonfly") && plow != "asset" &&
                    !lowerName.Contains("splash") && !lowerName.Contains("_body") &&
                    !_fishIndex.ContainsKey(CleanPrefabName(parentName)))
                {
                    bestUnmatched = lowerName;
                    bestUnmatchedInfo = $"'{name}' (parent='{parentName}', gp='{gpName}', d={dist:F2}m)";
                }
            }
        }
        }

        // Renderers are the only pool scanned.
        ConsiderPool(renderers);

        string selectedBaitKey = "";
        if (candidates.Count > 0)
        {
            // With tiers 1, 3 and 3, bestTier becomes 3 and both tier-3 names stay eligible.
            int bestTier = -1;
            foreach (var kv in candidates)
            {
                if (kv.Value > bestTier)
                    bestTier = kv.Value;
            }

            // The sticky key is kept without penalty whenever it is still among the top-tier
            // candidates, and its miss count resets.
            if (!string.IsNullOrEmpty(_stickyBaitKey) && candidates.TryGetValue(_stickyBaitKey, out int stickyTier) && stickyTier == bestTier)
            {
                selectedBaitKey = _stickyBaitKey;
                _stickyBaitMisses = 0;
            }
            else
            {
                // Ties in tier go to the ordinally smallest key, so the choice does not depend on
                // dictionary enumeration order.
                string bestKey = "";
                foreach (var kv in candidates)
                {
                    if (kv.Value == bestTier)
                    {
                        if (string.IsNullOrEmpty(bestKey) || string.CompareOrdinal(kv.Key, bestKey) < 0)
                            bestKey = kv.Key;
                    }
                }

                // The sticky key gets one call of grace. Trace with sticky "a" and candidates
                // {"b":2}: the first call sets misses to 1 and returns "a"; the second finds
                // misses not below 1 and switches to "b" with misses reset to 0.
                if (!string.IsNullOrEmpty(_stickyBaitKey) && _stickyBaitMisses < 1)
                {
                    _stickyBaitMisses++;
                    selectedBaitKey = _stickyBaitKey;
                }
                else
                {
                    selectedBaitKey = bestKey;
                    _stickyBaitKey = bestKey;
                    _stickyBaitMisses = 0;
                }
            }
        }
        else if (!string.IsNullOrEmpty(_stickyBaitKey))
        {
            // With no candidates, the sticky key survives one call and is cleared on the second.
            // Misses stay above 1 until a new key is chosen at the branch above.
            _stickyBaitMisses++;
            if (_stickyBaitMisses <= 1)
                selectedBaitKey = _stickyBaitKey;
            else
                _stickyBaitKey = "";
        }

        // A selected key replaces any unmatched name, so the style keywords are checked against
        // the real prefab name whenever there is one.
        if (!string.IsNullOrEmpty(selectedBaitKey))
            bestUnmatched = selectedBaitKey.ToLowerInvariant();

        baitKey = selectedBaitKey;

        if (!string.IsNullOrEmpty(baitKey))
        {
            // Logs only when the detected key changes, not on every call.
            if (!string.Equals(baitKey, _lastLoggedLocalBait, StringComparison.Ordinal))
            {
                _lastLoggedLocalBait = baitKey;
                ModLog.Info("Detected real equipped bait/lure prefab: '" + baitKey + "'");
            }
        }
        else if (!string.IsNullOrEmpty(bestUnmatchedInfo) && !string.Equals(bestUnmatchedInfo, _lastLoggedUnmatchedBait, StringComparison.Ordinal))
        {
            // Unmatched renderers are logged only when there is no key and the description differs
            // from the last one logged.
            _lastLoggedUnmatchedBait = bestUnmatchedInfo;
            ModLog.Info("Unmatched near-hook renderer: " + bestUnmatchedInfo);
        }

        // The first matching group wins. "bloodworm" gives 6 because "blood" is checked before
        // "worm", and "pearl" gives 1 before the "pea" test can give 2. With no keyword, only
        // rodStyle 2 sets 5; otherwise the style stays -1.
        if (!string.IsNullOrEmpty(bestUnmatched))
        {
            if (bestUnmatched.Contains("blood")) baitStyle = 6;
            else if (bestUnmatched.Contains("worm") || bestUnmatched.Contains("cherv") || bestUnmatched.Contains("crawler")) baitStyle = 0;
            else if (bestUnmatched.Contains("bread") || bestUnmatched.Contains("dough") || bestUnmatched.Contains("testo") || bestUnmatched.Contains("cheese") || bestUnmatched.Contains("pearl") || bestUnmatched.Contains("semolina")) baitStyle = 1;
            else if (bestUnmatched.Contains("corn") || bestUnmatched.Contains("kukur") || bestUnmatched.Contains("pea")) baitStyle = 2;
            else if (bestUnmatched.Contains("maggot") || bestUnmatched.Contains("opar") || bestUnmatched.Contains("caster") || bestUnmatched.Contains("larva")) baitStyle = 3;
            else if (bestUnmatched.Contains("boil") || bestUnmatched.Contains("pellet")) baitStyle = 4;
            else if (bestUnmatched.Contains("lure") || bestUnmatched.Contains("spoon") || bestUnmatched.Contains("wobb") || bestUnmatched.Contains("jig") || bestUnmatched.Contains("spin") || bestUnmatched.Contains("crank") || bestUnmatched.Contains("shad")) baitStyle = 5;
            else if (rodStyle == 2) baitStyle = 5;
        }
    }

    /// <summary>
    /// Returns 0 when the renderer is dead or neither call path is bound. On the reflective path
    /// the boxed int result is unboxed.
    /// </summary>
    public static unsafe int GetLinePositionCount(IntPtr lr)
    {
        if (!IsAlive(lr)) return 0;
        if (_icallLrGetPosCount != null) return _icallLrGetPosCount(lr);
        if (_lrGetPositionCount == IntPtr.Zero) return 0;
        IntPtr ret = Il2CppApi.Invoke(_lrGetPositionCount, lr, null, "LineRenderer.get_positionCount");
        return ret == IntPtr.Zero ? 0 : *(int*)Il2CppApi.il2cpp_object_unbox(ret);
    }

    /// <summary>
    /// The index is passed by pointer to the parameter's own storage. Vector3.Zero comes back when
    /// no path is available or the invoke returns null.
    /// </summary>
    public static unsafe Vector3 GetLinePosition(IntPtr lr, int index)
    {
        if (!IsAlive(lr)) return Vector3.Zero;
        if (_icallLrGetPos != null)
        {
            _icallLrGetPos(lr, index, out Vector3 pos);
            return pos;
        }
        if (_lrGetPosition == IntPtr.Zero) return Vector3.Zero;
        IntPtr* args = stackalloc IntPtr[1];
        args[0] = (IntPtr)(&index);
        IntPtr ret = Il2CppApi.Invoke(_lrGetPosition, lr, args, "LineRenderer.GetPosition");
        return ret == IntPtr.Zero ? Vector3.Zero : *(Vector3*)Il2CppApi.il2cpp_object_unbox(ret);
    }

    /// <summary>
    /// Falls back to true (world space) when the renderer is dead or the value cannot be read. The
    /// boxed bool is read as one byte.
    /// </summary>
    public static unsafe bool GetLineUseWorldSpace(IntPtr lr)
    {
        if (!IsAlive(lr)) return true;
        if (_icallLrGetUseWorldSpace != null) return _icallLrGetUseWorldSpace(lr);
        if (_lrGetUseWorldSpace != IntPtr.Zero)
        {
            IntPtr ret = Il2CppApi.Invoke(_lrGetUseWorldSpace, lr, null, "LR.get_useWorldSpace");
            if (ret != IntPtr.Zero) return *(byte*)Il2CppApi.il2cpp_object_unbox(ret) != 0;
        }
        return true;
    }

    /// <summary>
    /// For a local-space line, each point is scaled per axis by lossy scale, then rotated, then
    /// moved by the transform position. Example: local (1,0,0), scale (2,2,2), no rotation,
    /// position (5,0,0) gives (7,0,0).
    /// </summary>
    public static Vector3 GetLinePositionWorld(IntPtr lr, int index)
    {
        Vector3 p = GetLinePosition(lr, index);
        if (!GetLineUseWorldSpace(lr))
        {
            IntPtr tr = GetTransformFromComponent(lr);
            if (IsAlive(tr))
            {
                Quaternion rot = GetRotation(tr);
                Vector3 pos = GetPosition(tr);
                Vector3 scl = GetLossyScale(tr);
                Vector3 scaled = new(p.x * scl.x, p.y * scl.y, p.z * scl.z);
                p = pos + rot.Rotate(scaled);
            }
        }
        return p;
    }

    /// <summary>
    /// Returns false, with sampledCol left white, if the renderer is dead or any required method
    /// pointer is missing. Only ReadPixels and GetTemporary accept either of their two overloads.
    /// </summary>
    public static unsafe bool TrySampleTextureColor(IntPtr tex, out Color sampledCol)
    {
        sampledCol = new Color(1f, 1f, 1f, 1f);
        bool hasGetTemporary = _rtGetTemporary3 != IntPtr.Zero || _rtGetTemporary2 != IntPtr.Zero;
        bool hasRead = _tex2DReadPixels4 != IntPtr.Zero || _tex2DReadPixels3 != IntPtr.Zero;
        if (!IsAlive(tex) || !hasGetTemporary || _rtReleaseTemporary == IntPtr.Zero || _rtGetActive == IntPtr.Zero || _rtSetActive == IntPtr.Zero || _graphicsBlit2 == IntPtr.Zero || _tex2DCtor2 == IntPtr.Zero || !hasRead || _tex2DGetPixel2 == IntPtr.Zero)
            return false;

        // The cache key is the native object address. The whole cache is dropped once it holds
        // more than 256 entries.
        long key = tex.ToInt64();
        if (_texColorCache.TryGetValue(key, out sampledCol)) return true;

        string texName = GetObjectName(tex);
        IntPtr prevRT = IntPtr.Zero;
        bool prevRTCaptured = false;
        IntPtr tmpRT = IntPtr.Zero;
        IntPtr* argsRT = stackalloc IntPtr[1];

        try
        {
            // Blit copies the whole source into an 8x8 target with no depth buffer, so each pixel
            // read stands for a region of the texture.
            int sw = 8;
            int sh = 8;
            int depthBuffer = 0;
            IntPtr* args3 = stackalloc IntPtr[3];
            IntPtr* args2 = stackalloc IntPtr[2];
            IntPtr* argsRead4 = stackalloc IntPtr[4];
            // The three-argument GetTemporary overload is preferred; the two-argument one is used
            // only when it is missing.
            if (_rtGetTemporary3 != IntPtr.Zero)
            {
                args3[0] = (IntPtr)(&sw);
                args3[1] = (IntPtr)(&sh);
                args3[2] = (IntPtr)(&depthBuffer);
                tmpRT = Il2CppApi.Invoke(_rtGetTemporary3, IntPtr.Zero, args3, "RT.GetTemporary(3)");
            }
            else
            {
                args2[0] = (IntPtr)(&sw);
                args2[1] = (IntPtr)(&sh);
                tmpRT = Il2CppApi.Invoke(_rtGetTemporary2, IntPtr.Zero, args2, "RT.GetTemporary(2)");
            }
            if (!IsAlive(tmpRT)) return false;

            // _sampleTex2D is one 8x8 Texture2D shared across calls and built lazily. The GC
            // handle keeps it alive between calls.
            if (!IsAlive(_sampleTex2D))
            {
                args2[0] = (IntPtr)(&sw);
                args2[1] = (IntPtr)(&sh);
                _sampleTex2D = Il2CppApi.il2cpp_object_new(_texture2DClass);
                Il2CppApi.Invoke(_tex2DCtor2, _sampleTex2D, args2, "Tex2D.ctor(8,8)");
                if (IsAlive(_sampleTex2D))
                    Il2CppApi.il2cpp_gchandle_new(_sampleTex2D, false);
            }
            if (!IsAlive(_sampleTex2D)) return false;

            // The active render target is captured before switching, and the finally block
            // restores it once captured and releases the temporary target on every exit path.
            prevRT = Il2CppApi.Invoke(_rtGetActive, IntPtr.Zero, null, "RT.get_active");
            prevRTCaptured = true;
            // The blit must come before making tmpRT active, because ReadPixels reads from
            // whatever render target is currently active.
            args2[0] = tex;
            args2[1] = tmpRT;
            Il2CppApi.Invoke(_graphicsBlit2, IntPtr.Zero, args2, "Graphics.Blit");

            argsRT[0] = tmpRT;
            Il2CppApi.Invoke(_rtSetActive, IntPtr.Zero, argsRT, "RT.set_active(tmp)");

            // Copies the full 8x8 region of the active target into _sampleTex2D at (0,0). The
            // four-argument overload passes false for mipmap recalculation.
            UnityRect srcRect = new() { x = 0f, y = 0f, width = 8f, height = 8f };
            int dx = 0, dy = 0;
            if (_tex2DReadPixels4 != IntPtr.Zero)
            {
                byte recalc = 0;
                argsRead4[0] = (IntPtr)(&srcRect);
                argsRead4[1] = (IntPtr)(&dx);
                argsRead4[2] = (IntPtr)(&dy);
                argsRead4[3] = (IntPtr)(&recalc);
                Il2CppApi.Invoke(_tex2DReadPixels4, _sampleTex2D, argsRead4, "Tex2D.ReadPixels(4)");
            }
            else
            {
                IntPtr* argsRead = stackalloc IntPtr[3];
                argsRead[0] = (IntPtr)(&srcRect);
                argsRead[1] = (IntPtr)(&dx);
                argsRead[2] = (IntPtr)(&dy);
                Il2CppApi.Invoke(_tex2DReadPixels3, _sampleTex2D, argsRead, "Tex2D.ReadPixels(3)");
            }

            if (_tex2DApply0 != IntPtr.Zero)
                Il2CppApi.Invoke(_tex2DApply0, _sampleTex2D, null, "Tex2D.Apply");

            float sumR = 0f, sumG = 0f, sumB = 0f;
            float wSumR = 0f, wSumG = 0f, wSumB = 0f, wSum = 0f;
            float maxChroma = 0f;
            int sampleCount = 0;
            // Only the inner 6x6 pixels, indices 1 to 6, are read: 36 samples, with the border
            // ignored.
            for (int py = 1; py < 7; py++)
            {
                for (int px = 1; px < 7; px++)
                {
                    int ix = px;
                    int iy = py;
                    args2[0] = (IntPtr)(&ix);
                    args2[1] = (IntPtr)(&iy);
                    IntPtr pcolPtr = Il2CppApi.Invoke(_tex2DGetPixel2, _sampleTex2D, args2, "Tex2D.GetPixel");
                    if (pcolPtr == IntPtr.Zero) continue;
                    Color pCol = *(Color*)Il2CppApi.il2cpp_object_unbox(pcolPtr);
                    sumR += pCol.r; sumG += pCol.g; sumB += pCol.b; sampleCount++;
                    float pMax = MathF.Max(pCol.r, MathF.Max(pCol.g, pCol.b));
                    float pMin = MathF.Min(pCol.r, MathF.Min(pCol.g, pCol.b));
                    float pChr = pMax - pMin;
                    if (pChr > maxChroma) maxChroma = pChr;
                    // Pixels with chroma above 0.14 add to a second average, weighted by chroma
                    // squared. Chroma 0.5 weighs 0.25 against 0.04 for chroma 0.2, so strongly
                    // colored pixels dominate.
                    if (pChr > 0.14f)
                    {
                        float cw = pChr * pChr;
                        wSumR += pCol.r * cw;
                        wSumG += pCol.g * cw;
                        wSumB += pCol.b * cw;
                        wSum += cw;
                    }
                }
            }

            if (sampleCount == 0) return false;
            float avgR = sumR / sampleCount;
            float avgG = sumG / sampleCount;
            float avgB = sumB / sampleCount;
            float avgMax = MathF.Max(avgR, MathF.Max(avgG, avgB));
            float avgMin = MathF.Min(avgR, MathF.Min(avgG, avgB));
            float avgChroma = avgMax - avgMin;
            // Example: 30 gray (0.5,0.5,0.5) and 6 red (0.9,0.1,0.1) pixels average to about
            // (0.57,0.43,0.43) with chroma 0.13. Max chroma is 0.8, so the weighted average, here
            // pure (0.9,0.1,0.1), is used instead.
            if (maxChroma > 0.30f && avgChroma < 0.14f && wSum > 0.0001f)
            {
                avgR = Math.Clamp(wSumR / wSum, 0f, 1f);
                avgG = Math.Clamp(wSumG / wSum, 0f, 1f);
                avgB = Math.Clamp(wSumB / wSum, 0f, 1f);
            }
            sampledCol = new Color(Math.Clamp(avgR, 0f, 1f), Math.Clamp(avgG, 0f, 1f), Math.Clamp(avgB, 0f, 1f), 1f);
            // Clearing everything at once keeps the cache bounded without tracking which entries
            // were used.
            if (_texColorCache.Count > 256) _texColorCache.Clear();
            _texColorCache[key] = sampledCol;
            ModLog.Info($"Sampled RF4 line texture '{texName}' RGB=({sampledCol.r:F2},{sampledCol.g:F2},{sampledCol.b:F2}) maxChroma={maxChroma:F2}");
            return true;
        }
        catch { return false; }
        finally
        {
            // Runs on every exit, including the early returns and the catch. The previous target
            // is restored only if it was actually read, and the temporary target is released
            // whenever it exists.
            if (prevRTCaptured)
            {
                argsRT[0] = prevRT;
                Il2CppApi.Invoke(_rtSetActive, IntPtr.Zero, argsRT, "RT.set_active(prev)");
            }
            if (IsAlive(tmpRT))
            {
                argsRT[0] = tmpRT;
                Il2CppApi.Invoke(_rtReleaseTemporary, IntPtr.Zero, argsRT, "RT.ReleaseTemporary");
            }
        }
    }

    /// <summary>
    /// Returns IntPtr.Zero if the LineRenderer type is unknown or creation fails, and destroys the
    /// new object if adding the component fails. The line object is a child of parentTr and starts
    /// inactive, so the caller has to activate it.
    /// </summary>
    public static unsafe IntPtr CreateLineRenderer(IntPtr parentTr, float width, Color color)
    {
        if (_lineRendererTypeObj == IntPtr.Zero) return IntPtr.Zero;
        IntPtr go = CreateGameObject("RF4MP_FishingLine");
        if (!IsAlive(go)) return IntPtr.Zero;
        // worldPositionStays is false, so the new object keeps identity local values under the
        // parent.
        SetParent(GetTransformFromGameObject(go), parentTr, false);
        IntPtr lr = AddComponent(go, _lineRendererTypeObj);
        if (!IsAlive(lr)) { Destroy(go); return IntPtr.Zero; }
        // One argument slot is reused for every setter. Each value it points at is a local or
        // parameter that stays valid for the synchronous invoke.
        IntPtr* args = stackalloc IntPtr[1];
        // Each property tries the internal call first, then the reflective invoke. If neither is
        // bound, that property keeps the component default.
        if (_icallLrSetUseWorldSpace != null)
        {
            _icallLrSetUseWorldSpace(lr, true);
        }
        else if (_lrSetUseWorldSpace != IntPtr.Zero)
        {
            byte yes = 1;
            args[0] = (IntPtr)(&yes);
            Il2CppApi.Invoke(_lrSetUseWorldSpace, lr, args, "LR.set_useWorldSpace");
        }
        if (_icallLrSetStartWidth != null)
        {
            _icallLrSetStartWidth(lr, width);
        }
        else if (_lrSetStartWidth != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&width);
            Il2CppApi.Invoke(_lrSetStartWidth, lr, args, "LR.set_startWidth");
        }
        if (_icallLrSetEndWidth != null)
        {
            _icallLrSetEndWidth(lr, width);
        }
        else if (_lrSetEndWidth != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&width);
            Il2CppApi.Invoke(_lrSetEndWidth, lr, args, "LR.set_endWidth");
        }
        if (_icallLrSetStartColor != null)
        {
            _icallLrSetStartColor(lr, ref color);
        }
        else if (_lrSetStartColor != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&color);
            Il2CppApi.Invoke(_lrSetStartColor, lr, args, "LR.set_startColor");
        }
        if (_icallLrSetEndColor != null)
        {
            _icallLrSetEndColor(lr, ref color);
        }
        else if (_lrSetEndColor != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&color);
            Il2CppApi.Invoke(_lrSetEndColor, lr, args, "LR.set_endColor");
        }

        // The first shader found in list order is used. A material is built only when the shader,
        // the Material constructor and the material setter are all available; otherwise the
        // renderer keeps its default material.
        IntPtr shader = FindShaderByNames(new string[] { "Sprites/Default", "Unlit/Color", "Legacy Shaders/Particles/Alpha Blended", "Standard" });
        if (IsAlive(shader) && _materialCtorShader != IntPtr.Zero && _rendererSetMaterial != IntPtr.Zero)
        {
            IntPtr mat = Il2CppApi.il2cpp_object_new(_materialClass);
            args[0] = shader;
            Il2CppApi.Invoke(_materialCtorShader, mat, args, "LR Material.ctor");
            if (_materialSetColor != IntPtr.Zero)
            {
                args[0] = (IntPtr)(&color);
                Il2CppApi.Invoke(_materialSetColor, mat, args, "LR Material.set_color");
            }
            args[0] = mat;
            Il2CppApi.Invoke(_rendererSetMaterial, lr, args, "LR.set_material");
        }
        SetActive(go, false);
        return lr;
    }

    /// <summary>
    /// Each end is set through whichever path is bound, and silently skipped if neither is. The
    /// values are passed as given.
    /// </summary>
    public static unsafe void SetLineWidths(IntPtr lr, float startWidth, float endWidth)
    {
        if (!IsAlive(lr)) return;
        IntPtr* args = stackalloc IntPtr[1];
        if (_icallLrSetStartWidth != null)
        {
            _icallLrSetStartWidth(lr, startWidth);
        }
        else if (_lrSetStartWidth != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&startWidth);
            Il2CppApi.Invoke(_lrSetStartWidth, lr, args, "LR.set_startWidth");
        }
        if (_icallLrSetEndWidth != null)
        {
            _icallLrSetEndWidth(lr, endWidth);
        }
        else if (_lrSetEndWidth != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&endWidth);
            Il2CppApi.Invoke(_lrSetEndWidth, lr, args, "LR.set_endWidth");
        }
    }

    /// <summary>
    /// Sets the start and end vertex colors and also the material color, when the material getter
    /// and color setter are bound.
    /// </summary>
    public static unsafe void SetLineColor(IntPtr lr, Color color)
    {
        if (!IsAlive(lr)) return;
        IntPtr* args = stackalloc IntPtr[1];
        if (_icallLrSetStartColor != null)
        {
            _icallLrSetStartColor(lr, ref color);
        }
        else if (_lrSetStartColor != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&color);
            Il2CppApi.Invoke(_lrSetStartColor, lr, args, "LR.set_startColor");
        }
        if (_icallLrSetEndColor != null)
        {
            _icallLrSetEndColor(lr, ref color);
        }
        else if (_lrSetEndColor != IntPtr.Zero)
        {
            args[0] = (IntPtr)(&color);
            Il2CppApi.Invoke(_lrSetEndColor, lr, args, "LR.set_endColor");
        }
        if (_rendererGetMaterial != IntPtr.Zero && _materialSetColor != IntPtr.Zero)
        {
            IntPtr mat = Il2CppApi.Invoke(_rendererGetMaterial, lr, null, "LR.get_material");
            if (IsAlive(mat))
            {
                args[0] = (IntPtr)(&color);
                Il2CppApi.Invoke(_materialSetColor, mat, args, "LR Material.set_color");
            }
        }
    }

    /// <summary>
    /// Collects colors from three sources and keeps the highest score; later sources replace
    /// earlier ones only on a strictly higher score. Returns false only when nothing scored, which
    /// leaves bestVividness at -1.
    /// </summary>
    private static unsafe bool TryReadVividMaterialColor(IntPtr mat, out Color col)
    {
        col = new Color(1f, 1f, 1f, 1f);
        if (!IsAlive(mat)) return false;

        Color best = new Color(1f, 1f, 1f, 1f);
        float bestVividness = -1f;
        var seenProps = new HashSet<string>(StringComparer.Ordinal);

        string matName = GetObjectName(mat);
        // HashSet.Add returns false for a name already seen, so the diagnostic property dump is
        // built and logged once per material name.
        var logProps = !string.IsNullOrEmpty(matName) && _loggedLineMatShaders.Add(matName)
            ? new List<string>(16) : null;

        if (_materialGetShader != IntPtr.Zero && _shaderGetPropertyCount != IntPtr.Zero &&
            _shaderGetPropertyName != IntPtr.Zero && _shaderGetPropertyType != IntPtr.Zero)
        {
            IntPtr shader = Il2CppApi.Invoke(_materialGetShader, mat, null, "Mat.get_shader");
            if (IsAlive(shader))
            {
                IntPtr countPtr = Il2CppApi.Invoke(_shaderGetPropertyCount, shader, null, "Shader.GetPropertyCount");
                // The property count is clamped to 0..64, and a null result counts as zero
                // properties.
                int propCount = countPtr != IntPtr.Zero ? Math.Clamp(*(int*)Il2CppApi.il2cpp_object_unbox(countPtr), 0, 64) : 0;
                IntPtr* nameArgs = stackalloc IntPtr[1];
                for (int pi = 0; pi < propCount; pi++)
                {
                    int ipi = pi;
                    nameArgs[0] = (IntPtr)(&ipi);
                    string propName = Il2CppApi.ReadString(Il2CppApi.Invoke(_shaderGetPropertyName, shader, nameArgs, "Shader.GetPropertyName"));
                    if (string.IsNullOrEmpty(propName)) continue;
                    IntPtr typePtr = Il2CppApi.Invoke(_shaderGetPropertyType, shader, nameArgs, "Shader.GetPropertyType");
                    int propType = typePtr != IntPtr.Zero ? *(int*)Il2CppApi.il2cpp_object_unbox(typePtr) : -1;
                    // In Unity's ShaderPropertyType, 0 is Color and 4 is Texture. A color property
                    // is marked as seen before it is read, so the named-property pass below skips
                    // it.
                    if (propType == 0 && _materialGetColorByName != IntPtr.Zero)
                    {
                        seenProps.Add(propName);
                        // Overwrites the index pointer in the shared slot with the name string.
                        // The next iteration writes the index pointer back before using the slot
                        // again.
                        nameArgs[0] = Il2CppApi.NewString(propName);
                        IntPtr colPtr = Il2CppApi.Invoke(_materialGetColorByName, mat, nameArgs, "Mat.GetColor(shaderProp)");
                        if (colPtr != IntPtr.Zero)
                        {
                            Color c = *(Color*)Il2CppApi.il2cpp_object_unbox(colPtr);
                            if (logProps != null) logProps.Add($"C:{propName}=({c.r:F2},{c.g:F2},{c.b:F2})");
                            string low = propName.ToLowerInvariant();
                            // These properties still appear in the diagnostic log but never
                            // compete for the best color.
                            if (low.Contains("spec") || low.Contains("rim") || low.Contains("fresnel") || low.Contains("fog") || low.Contains("shadow"))
                                continue;
                            if (c.r + c.g + c.b > 0.01f)
                            {
                                float max = MathF.Max(c.r, MathF.Max(c.g, c.b));
                                float min = MathF.Min(c.r, MathF.Min(c.g, c.b));
                                float chroma = max - min;
                                float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                                // Example: pure red scores 1×3 + (1−0.299)×0.45 ≈ 3.32, mid-gray
                                // 0.5 scores 0.225, and white scores 0. Even white therefore beats
                                // the −1 start and counts as a result.
                                float vividness = chroma * 3.0f + (1f - lum) * 0.45f;
                                if (vividness > bestVividness)
                                {
                                    best = c;
                                    bestVividness = vividness;
                                }
                            }
                        }
                    }
                    else if (propType == 4 && _materialGetTextureByName != IntPtr.Zero)
                    {
                        nameArgs[0] = Il2CppApi.NewString(propName);
                        IntPtr texPtr = Il2CppApi.Invoke(_materialGetTextureByName, mat, nameArgs, "Mat.GetTexture(shaderProp)");
                        if (IsAlive(texPtr))
                        {
                            string texName = GetObjectName(texPtr);
                            if (logProps != null) logProps.Add($"T:{propName}='{texName}'");
                            string plow = propName.ToLowerInvariant();
                            string tlow = texName.ToLowerInvariant();
                            // Textures whose property or texture name suggests a normal, metal,
                            // roughness, specular, gloss or occlusion map are skipped before any
                            // sampling.
                            if (plow.Contains("bump") || plow.Contains("norm") || plow.Contains("metal") ||
                                plow.Contains("rough") || plow.Contains("spec") || plow.Contains("gloss") ||
                                plow.Contains("ao") || plow.Contains("occ") ||
                                tlow.Contains("norm") || tlow.Contains("bump") || tlow.Contains("_nrm") || tlow.Contains("_spec"))
                                continue;
                            if (TrySampleTextureColor(texPtr, out Color texCol))
                            {
                                float texMax = MathF.Max(texCol.r, MathF.Max(texCol.g, texCol.b));
                                float texMin = MathF.Min(texCol.r, MathF.Min(texCol.g, texCol.b));
                                float texChroma = texMax - texMin;
                                float texLum = 0.299f * texCol.r + 0.587f * texCol.g + 0.114f * texCol.b;
                                // A sampled texture competes only if it is tinted (chroma above
                                // 0.07) or not near-white (luminance below 0.72). Its weights are
                                // slightly lower than those for shader color properties.
                                if (texChroma > 0.07f || texLum < 0.72f)
                                {
                                    float texScore = texChroma * 2.8f + (1f - texLum) * 0.4f;
                                    if (texScore > bestVividness)
                                    {
                                        best = texCol;
                                        bestVividness = texScore;
                                    }
                                }
                            }
                        }
                    }
                }
                if (logProps != null)
                    ModLog.Info($"Shader X-Ray '{matName}' (shader='{GetObjectName(shader)}', props={propCount}): {string.Join(", ", logProps)}");
            }
        }

        // The main color uses weights 2.5 and 0.4 and is skipped when nearly black.
        if (_materialGetColor != IntPtr.Zero)
        {
            IntPtr colPtr = Il2CppApi.Invoke(_materialGetColor, mat, null, "Material.get_color");
            if (colPtr != IntPtr.Zero)
            {
                Color c = *(Color*)Il2CppApi.il2cpp_object_unbox(colPtr);
                float max = MathF.Max(c.r, MathF.Max(c.g, c.b));
                float min = MathF.Min(c.r, MathF.Min(c.g, c.b));
                float chroma = max - min;
                float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                float vividness = chroma * 2.5f + (1f - lum) * 0.4f;
                if (c.r + c.g + c.b > 0.01f && vividness > bestVividness)
                {
                    best = c;
                    bestVividness = vividness;
                }
            }
        }
        // Queries the fixed LineColorPropNames list as a last source, skipping any name the shader
        // pass already read.
        if (_materialGetColorByName != IntPtr.Zero)
        {
            IntPtr* argsProp = stackalloc IntPtr[1];
            foreach (string propName in LineColorPropNames)
            {
                if (seenProps.Contains(propName)) continue;
                argsProp[0] = Il2CppApi.NewString(propName);
                IntPtr colPtr = Il2CppApi.Invoke(_materialGetColorByName, mat, argsProp, "Material.GetColor");
                if (colPtr != IntPtr.Zero)
                {
                    Color c = *(Color*)Il2CppApi.il2cpp_object_unbox(colPtr);
                    if (c.r + c.g + c.b > 0.01f)
                    {
                        float max = MathF.Max(c.r, MathF.Max(c.g, c.b));
                        float min = MathF.Min(c.r, MathF.Min(c.g, c.b));
                        float chroma = max - min;
                        float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                        float vividness = chroma * 2.5f + (1f - lum) * 0.4f;
                        if (vividness > bestVividness)
                        {
                            best = c;
                            bestVividness = vividness;
                        }
                    }
                }
            }
        }
        // −1 is the "nothing scored" sentinel, since every real score is at least 0.
        if (bestVividness >= 0f)
        {
            col = best;
            return true;
        }
        return false;
    }
}
