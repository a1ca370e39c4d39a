using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

internal static partial class UnityBridge
{
    private static void EnsurePhysicsHelpers() {
        if (_physicsHelpersResolved) return;
        // The flag is set before the lookups, so a failing or partial resolve is never retried;
        // every helper that is still zero keeps its caller on its fallback path.
        _physicsHelpersResolved = true;
        try {
            IntPtr charControllerCls = Il2CppApi.GetClass("UnityEngine.PhysicsModule.dll", "UnityEngine", "CharacterController");
            if (charControllerCls != IntPtr.Zero) _charControllerTypeObj = Il2CppApi.GetSystemTypeObject(charControllerCls);
            IntPtr physCls = Il2CppApi.GetClass("UnityEngine.PhysicsModule.dll", "UnityEngine", "Physics");
            if (physCls != IntPtr.Zero) _physicsSyncTransformsMethod = Il2CppApi.GetMethod(physCls, "SyncTransforms", 0);
            IntPtr rbCls = Il2CppApi.GetClass("UnityEngine.PhysicsModule.dll", "UnityEngine", "Rigidbody");
            if (rbCls != IntPtr.Zero) {
                _rbGetIsKinematicMethod = Il2CppApi.GetMethod(rbCls, "get_isKinematic", 0);
                _rbGetVelocityMethod = Il2CppApi.GetMethod(rbCls, "get_velocity", 0);
                _rbSetVelocityMethod = Il2CppApi.GetMethod(rbCls, "set_velocity", 1);
                _rbGetPositionMethod = Il2CppApi.GetMethod(rbCls, "get_position", 0);
                _rbSetPositionMethod = Il2CppApi.GetMethod(rbCls, "set_position", 1);
            }
            IntPtr timeCls = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Time");
            if (timeCls != IntPtr.Zero) _physicsGetFixedTimeMethod = Il2CppApi.GetMethod(timeCls, "get_fixedTime", 0);
            IntPtr cursorCls = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Cursor");
            if (cursorCls != IntPtr.Zero) _cursorGetVisibleMethod = Il2CppApi.GetMethod(cursorCls, "get_visible", 0);
        } catch { }
    }

    /// <summary>Unity's Cursor.visible — true whenever the real game's mouse cursor is free (pause menu,
    /// inventory). The fixed-rate cast-input gate uses this so a click that releases the pause ESC
    /// cannot also be treated as the cast throw-timing tap.</summary>
    public static unsafe bool IsGameCursorVisible() {
        EnsurePhysicsHelpers();
        // Returns false when the method could not be resolved, so the cast gate then never blocks
        // input on cursor state.
        if (_cursorGetVisibleMethod == IntPtr.Zero) return false;
        try {
            IntPtr r = Il2CppApi.Invoke(_cursorGetVisibleMethod, IntPtr.Zero, null, "Cursor.get_visible");
            if (r == IntPtr.Zero) return false;
            // Cursor.visible comes back as a boxed bool; its first byte is read, and any non-zero
            // value counts as visible.
            return *(byte*)Il2CppApi.il2cpp_object_unbox(r) != 0;
        } catch { return false; }
    }

    /// <summary>Unity's fixed-step clock (Time.fixedTime), refreshed at every physics step. The
    /// remote-line solver runs inside the renderer OnWillRenderObject, whose own Time.time is
    /// frozen at the last FixedUpdate — its render-prediction extrapolation must dead-reckon from
    /// Time.fixedTime+alpha instead, or a per-session phase bias locks in as a permanent presentation
    /// offset. Falls back to wall time if the icall is unavailable.</summary>
    public static unsafe float GetFixedTime() {
        EnsurePhysicsHelpers();
        // Time.fixedTime and the wall clock have different origins, so a caller can see a jump if
        // the resolve succeeds on one call and fails on another.
        if (_physicsGetFixedTimeMethod == IntPtr.Zero) return GetRealtime();
        try {
            IntPtr r = Il2CppApi.Invoke(_physicsGetFixedTimeMethod, IntPtr.Zero, null, "Time.get_fixedTime");
            if (r == IntPtr.Zero) return GetRealtime();
            return *(float*)Il2CppApi.il2cpp_object_unbox(r);
        } catch { return GetRealtime(); }
    }

    /// <summary>Shoves a driving boat away from a remote player standing on its side: pushes the root transform
    /// (bank roll and all) out along <paramref name="outwardNormal"/>, shears any Rigidbody velocity that is still
    /// pointing inward, and nudges Rigidbodies' positions directly. The ATV/boat's real Rigidbody is the one that
    /// actually simulates and is what the physics solver collides against, so a transform-only push (which a
    /// kinematic rigidbody discards on the next step) was why boats sometimes visually melded through someone —
    /// this method additionally handles the non-kinematic rigidbody case by keeping it outside the same plane.
    /// Must run on the injector main thread.</summary>
    public static unsafe void ApplyBoatCollisionPush(IntPtr boatRootTr, Vector3 pushDelta, Vector3 outwardNormal, float bounceRestitution = 0.22f) {
        if (!IsAlive(boatRootTr)) return;
        EnsurePhysicsHelpers();
        // Both vectors are flattened so the push never lifts or sinks the boat; the collision
        // stays in the water plane.
        pushDelta.y = 0f;
        outwardNormal.y = 0f;
        try {
            IntPtr go = GetGameObjectFromComponent(boatRootTr);
            if (IsAlive(go) && _rigidbodyTypeObj != IntPtr.Zero) {
                IntPtr[] rbs = GetComponentsInChildren(go, _rigidbodyTypeObj, false);
                // One stack slot is reused for every setter call; it holds the address of a
                // Vector3 that lives only inside the current loop pass.
                IntPtr* pv3 = stackalloc IntPtr[1];
                foreach (IntPtr rb in rbs) {
                    if (!IsAlive(rb)) continue;
                    bool isKinematic = false;
                    if (_rbGetIsKinematicMethod != IntPtr.Zero) {
                        IntPtr iv = Il2CppApi.Invoke(_rbGetIsKinematicMethod, rb, null, "RB.get_isKinematic");
                        if (iv != IntPtr.Zero) isKinematic = *(byte*)Il2CppApi.il2cpp_object_unbox(iv) != 0;
                    }
                    if (!isKinematic && _rbGetVelocityMethod != IntPtr.Zero && _rbSetVelocityMethod != IntPtr.Zero) {
                        IntPtr vv = Il2CppApi.Invoke(_rbGetVelocityMethod, rb, null, "RB.get_velocity");
                        if (vv != IntPtr.Zero) {
                            Vector3 vel = *(Vector3*)Il2CppApi.il2cpp_object_unbox(vv);
                            // Only the horizontal part of the velocity is tested against the
                            // normal; the y of both vectors is ignored, so vertical bobbing never
                            // counts as moving inward.
                            float dot = vel.x * outwardNormal.x + vel.z * outwardNormal.z;
                            if (dot < 0f) {
                                // Bounce back out along the collision normal (restitution) rather than
                                // just removing the inward part of the velocity. Removing only the
                                // inward component makes contact with a moving boat a soft deflection
                                // (the boat's own momentum wins, it scrapes along the player) — reversing
                                // the normal component is what actually looks/feels like a collision.
                                vel.x -= (1f + bounceRestitution) * dot * outwardNormal.x;
                                // Worked example: with restitution 0.22, normal (1,0) and velocity
                                // (-2,0), dot is -2 and x becomes -2 + 1.22*2 = 0.44, so the
                                // inward speed is reversed and scaled down rather than merely
                                // zeroed.
                                vel.z -= (1f + bounceRestitution) * dot * outwardNormal.z;
                                *pv3 = (IntPtr)(&vel); Il2CppApi.Invoke(_rbSetVelocityMethod, rb, pv3, "RB.set_velocity");
                            }
                        }
                    }
                    // Kinematic bodies are skipped here as well, because writing position to a
                    // kinematic body does not keep the solver from dragging it back, and the
                    // transform push below already moves it.
                    if (!isKinematic && _rbGetPositionMethod != IntPtr.Zero && _rbSetPositionMethod != IntPtr.Zero) {
                        IntPtr pvv = Il2CppApi.Invoke(_rbGetPositionMethod, rb, null, "RB.get_position");
                        if (pvv != IntPtr.Zero) {
                            Vector3 pos = *(Vector3*)Il2CppApi.il2cpp_object_unbox(pvv);
                            pos += pushDelta;
                            *pv3 = (IntPtr)(&pos); Il2CppApi.Invoke(_rbSetPositionMethod, rb, pv3, "RB.set_position");
                        }
                    }
                }
            }
            // Transform push for anything (skeletons, parented sub-roots) that has no simulating body.
            SetPosition(boatRootTr, GetPosition(boatRootTr) + pushDelta);
            // Flushes the moved root into the physics scene straight away so colliders do not lag
            // a step behind the new transform position.
            SyncPhysicsTransforms();
        } catch { }
    }

    /// <summary>Called by LocalFisherFollow right after it moves a remote player's root for the client-side
    /// remote display transform (drawRoot is CharacterController-owned and isn't bone-mirrored from the remote
    /// avatar). Physics.SyncTransforms flushes that transform into any colliders/rigidbodies in the subtree
    /// so the rest of them — the fishing rod, hand bones — can't sit one frame behind the new feet position
    /// and clip through nearby terrain. Call dispatched rarely (only when the drawn position actually moved)
    /// so the flush cost is negligible.</summary>
    public static unsafe void SyncPhysicsTransforms() {
        EnsurePhysicsHelpers();
        if (_physicsSyncTransformsMethod == IntPtr.Zero) return;
        try { Il2CppApi.Invoke(_physicsSyncTransformsMethod, IntPtr.Zero, null, "Physics.SyncTransforms"); } catch { }
    }

    private static bool IsVehicleRootName(string name) {
        string n = (name ?? "").ToLowerInvariant();
        if (IsAtvObjectName(n)) return true;
        return IsValidBoatRootName(n);
    }

    /// <summary>
    /// Strictly picks the local human player's CharacterController object, explicitly avoiding boats / ATVs.
    /// </summary>
    public static IntPtr FindLocalPlayerControllerRoot(IntPtr localFisherTr, IntPtr camTr, out IntPtr charControllerComp) {
        EnsurePhysicsHelpers();
        charControllerComp = IntPtr.Zero;

        // Priority 1: Camera parent hierarchy (the most stable anchor for the local player)
        IntPtr root = FindCharacterControllerRoot(camTr, out charControllerComp);
        if (IsAlive(root)) return root;

        // Priority 2: CF_Fisher parent hierarchy
        IntPtr f = ResolveLocalFisherComponent(localFisherTr);
        IntPtr ftr = IsAlive(f) ? GetTransformFromComponent(f) : IntPtr.Zero;
        if (IsAlive(ftr)) {
            root = FindCharacterControllerRoot(ftr, out charControllerComp);
            if (IsAlive(root)) return root;
        }

        // Priority 3: the given CF_Fisher transform's own hierarchy
        root = FindCharacterControllerRoot(localFisherTr, out charControllerComp);
        if (IsAlive(root)) return root;
        // Falling back to the resolved fisher transform comes before the shared-ancestor search,
        // so Priority 4 runs only when no fisher component resolved.
        if (IsAlive(ftr)) return ftr; // Return the resolved fisher transform if CC isn't found

        // Priority 4: Camera/Fisher shared parent chain
        if (IsAlive(camTr) && IsAlive(localFisherTr)) {
            var fisherAnc = new System.Collections.Generic.HashSet<IntPtr>();
            IntPtr ft = localFisherTr;
            // The fisher's ancestors are collected up to 8 levels; a vehicle root above the start
            // ends the climb, so the shared parent found later can never be a boat or ATV.
            for (int d = 0; d < 8 && IsAlive(ft); d++, ft = GetTransformParent(ft)) {
                if (d > 0 && IsVehicleRootName(GetObjectName(ft))) break; // Stop shared parent search if we hit a vehicle root
                fisherAnc.Add(ft);
            }
            IntPtr c2 = camTr;
            // The camera is climbed at most 6 levels, and its first ancestor that is also a fisher
            // ancestor is taken as the nearest common parent.
            for (int d = 0; d <= 5 && IsAlive(c2); d++, c2 = GetTransformParent(c2)) {
                if (d > 0 && IsVehicleRootName(GetObjectName(c2))) break; // Stop if we hit a vehicle root
                if (fisherAnc.Contains(c2)) return c2;
            }
        }

        // Returning the input transform here means the result is zero only when localFisherTr was
        // zero.
        return localFisherTr;
    }

    /// <summary>Best effort — never falls back to raw walk (unsafe after loader scenes).</summary>
    public static IntPtr FindSceneAtvRoot(Vector3 nearPos, float maxDist, out string foundName, IntPtr excludeGo = default) {
        foundName = "";
        if (_rendererTypeObj == IntPtr.Zero) return IntPtr.Zero;
        IntPtr[] all = FindAllObjectsOfType(_rendererTypeObj);

        IntPtr bestGo = IntPtr.Zero;
        float bestDist = maxDist;
        var seenRoots = new System.Collections.Generic.HashSet<IntPtr>();
        foreach (IntPtr r in all) {
            if (!IsAlive(r) || !IsActiveInHierarchy(GetGameObjectFromComponent(r))) continue;
            IntPtr rtr = GetTransformFromComponent(r);
            if (!IsAlive(rtr)) continue;
            IntPtr cur = rtr;
            IntPtr commonRoot = IntPtr.Zero;
            string commonName = "";
            // Keeps overwriting commonRoot, so the outermost ATV-named ancestor within 8 levels
            // wins over any inner ATV-named node.
            for (int d = 0; d < 8 && IsAlive(cur); cur = GetTransformParent(cur), d++) {
                IntPtr curGo = GetGameObjectFromComponent(cur);
                string pn = GetObjectName(cur);
                string pl = pn.ToLowerInvariant();

                // Reject if it is our own mod mesh or our own spawned boat
                if ((IsAlive(curGo) && (_strippedClones.Contains(curGo) || curGo == excludeGo)) || pl.Contains("rf4mp_")) {
                    commonRoot = IntPtr.Zero;
                    break;
                }

                if (IsAtvObjectName(pl)) {
                    commonRoot = cur;
                    commonName = pn;
                }
            }
            // Many renderers share one root, so each root is scored only once.
            if (!IsAlive(commonRoot) || !seenRoots.Add(commonRoot)) continue;
            IntPtr bgo = GetGameObjectFromComponent(commonRoot);
            if (!IsAlive(bgo) || bgo == excludeGo) continue;
            float dist = Vector3.Distance(GetPosition(commonRoot), nearPos);
            // bestDist starts at maxDist and shrinks on each pick, so each later candidate has to
            // be at least as close as the current best.
            if (dist > bestDist) continue;
            if (GetComponentsInChildren(bgo, _rendererTypeObj, false).Length < 1) continue;
            // Bounds sanity: a real vehicle spans roughly 0.8-6.5 m. An oversized outlier (e.g.
            // a merged root swallowing a moveable river-flow mesh) is not a usable spawn template.
            if (TryGetCombinedBounds(bgo, out Vector3 bbmn, out Vector3 bbmx, out _)) {
                Vector3 bsz = bbmx - bbmn;
                // The diagonal length of the combined box is measured; for example, a 4 x 1.5 x 2
                // m box gives about 4.7 m and passes.
                float bsl = MathF.Sqrt(bsz.x * bsz.x + bsz.y * bsz.y + bsz.z * bsz.z);
                if (bsl < 0.8f || bsl > 6.5f) continue;
            }
            bestDist = dist;
            bestGo = bgo;
            foundName = commonName;
        }
        return bestGo;
    }

    /// <summary>
    /// Bundles are opened from disk only when one of the unload paths exists, so a bundle this code
    /// loads can always be released again.
    /// </summary>
    private static bool CanSafelyUnloadAssetBundle => _icallAbUnload != null || _abUnloadMethod != IntPtr.Zero;

    private static unsafe void UnloadAssetBundle(IntPtr bundle, bool unloadAllLoadedObjects) {
        if (!IsAlive(bundle)) return;
        if (_icallAbUnload != null) {
            _icallAbUnload(bundle, unloadAllLoadedObjects);
            return;
        }
        if (_abUnloadMethod != IntPtr.Zero) {
            // The managed method receives its bool argument through a pointer to a single byte, 1
            // or 0.
            byte unloadAllByte = (byte)(unloadAllLoadedObjects ? 1 : 0);
            IntPtr* pargs = stackalloc IntPtr[1];
            *pargs = (IntPtr)(&unloadAllByte);
            Il2CppApi.Invoke(_abUnloadMethod, bundle, pargs, "AssetBundle.Unload");
        }
    }

    /// <summary>Resolves the game data directory from the AppDomain base directory, falling back to
    /// the default install folder; empty if neither exists.</summary>
    private static string ResolveRf4DataDir() {
        string fromBase = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rf4_x64_Data", "Data");
        if (System.IO.Directory.Exists(fromBase)) return fromBase;
        const string canon = @"C:\Games\RF4\Game\rf4_x64_Data\Data";
        return System.IO.Directory.Exists(canon) ? canon : "";
    }

    /// <summary>Returns an already-loaded AssetBundle by short name (case-insensitive), or zero.</summary>
    private static IntPtr FindAlreadyLoadedBundle(string shortName) {
        if (_icallAbGetAllLoaded == null) return IntPtr.Zero;
        IntPtr[] loaded = Il2CppApi.ReadObjectArray(_icallAbGetAllLoaded());
        foreach (IntPtr b in loaded) {
            if (!IsAlive(b)) continue;
            if (string.Equals(GetObjectName(b), shortName, StringComparison.OrdinalIgnoreCase)) return b;
        }
        return IntPtr.Zero;
    }

    public static void EnsureAssetBundleIndex() {
        float now = GetRealtime();
        // After the first attempt, calls are throttled to one rebuild every 30 seconds;
        // _indexedBundles stops a bundle that was already read from being read again.
        if (_bundleIndexBuilt && now - _lastBundleRetryTime < 30f) return;
        _bundleIndexBuilt = true; // mark as built to not retry instantly every frame on failure
        _lastBundleRetryTime = now;
        if (_icallAbGetAllLoaded == null || _icallAbGetAllAssetNames == null || _icallAbLoadAsset == null) {
            ModLog.Warn("AssetBundle icalls unavailable; real fish/bait cloning disabled.");
            return;
        }

        try {
            // Enumerate fish/bait bundles from the game's Data folder.
            string dataDir = ResolveRf4DataDir();
            var candidatesTemp = new System.Collections.Generic.List<string> { "baits", "fishes", "lures", "bobbers", "feeders", "equip", "hooks", "sinkers", "sbirolino" };
            if (!string.IsNullOrEmpty(dataDir) && System.IO.Directory.Exists(dataDir)) {
                foreach (string file in System.IO.Directory.GetFiles(dataDir)) {
                    string n = System.IO.Path.GetFileName(file);
                    // Bundle files in the data folder have no extension; any name with a dot is
                    // some other kind of file.
                    if (string.IsNullOrEmpty(n) || n.Contains('.')) continue;
                    string nl = n.ToLowerInvariant();
                    if (nl.StartsWith("lures_", StringComparison.Ordinal) || nl.Contains("rocket") || nl.Contains("spod") || nl.Contains("feeder") || nl.Contains("sinker") || nl.Contains("pva")) {
                        if (!candidatesTemp.Contains(n, StringComparer.OrdinalIgnoreCase)) {
                            candidatesTemp.Add(n);
                        }
                    }
                }
            }
            foreach (string name in candidatesTemp) {
                // Marks the bundle as indexed before its asset list is read, so a bundle that
                // throws during reading is not read again on the next retry.
                if (_indexedBundles.Contains(name)) continue;

                IntPtr bundle = FindAlreadyLoadedBundle(name);
                bool ownLoaded = false;
                if (!IsAlive(bundle)) {
                    // Bundle not in memory: open it from disk, read the asset list, then unload it cleanly
                    // (without destroying its shared shaders) so we no longer hold it in memory.
                    if (!CanSafelyUnloadAssetBundle) continue;
                    if (_icallAbLoadFromFile == null || string.IsNullOrEmpty(dataDir)) continue;
                    string path = System.IO.Path.Combine(dataDir, name);
                    if (!System.IO.File.Exists(path)) continue;
                    // The two zero arguments are passed for the CRC and the offset of
                    // LoadFromFile.
                    bundle = _icallAbLoadFromFile(Il2CppApi.NewString(path), 0u, 0ul);
                    if (!IsAlive(bundle)) continue;
                    ownLoaded = true;
                }

                try {
                    _indexedBundles.Add(name);
                    bool isFish = name.Contains("fish", StringComparison.OrdinalIgnoreCase);
                    bool isBait = name.Contains("bait", StringComparison.OrdinalIgnoreCase) || name.Contains("lure", StringComparison.OrdinalIgnoreCase) ||
                                    name.Contains("feeder", StringComparison.OrdinalIgnoreCase) || name.Equals("equip", StringComparison.OrdinalIgnoreCase) ||
                                    name.Equals("hooks", StringComparison.OrdinalIgnoreCase) || name.Contains("sinker", StringComparison.OrdinalIgnoreCase) ||
                                    name.Contains("sbirolino", StringComparison.OrdinalIgnoreCase) || name.Contains("rocket", StringComparison.OrdinalIgnoreCase) ||
                                    name.Contains("spod", StringComparison.OrdinalIgnoreCase) || name.Contains("pva", StringComparison.OrdinalIgnoreCase);
                    bool isBobber = name.Contains("bobber", StringComparison.OrdinalIgnoreCase);
                    IntPtr[] allAssetNames = Il2CppApi.ReadObjectArray(_icallAbGetAllAssetNames(bundle));
                    for (int i = 0; i < allAssetNames.Length; i++) {
                        string fullPath = Il2CppApi.ReadString(allAssetNames[i]);
                        if (string.IsNullOrEmpty(fullPath) || !fullPath.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                        string fileBase = System.IO.Path.GetFileNameWithoutExtension(fullPath);
                        if (string.IsNullOrEmpty(fileBase)) continue;
                        if (isFish) {
                            // The first bundle to index a prefab base name keeps it, so a
                            // duplicate name in a later bundle never overwrites the earlier entry.
                            if (!_fishIndex.ContainsKey(fileBase)) _fishIndex[fileBase] = (name, fullPath);
                            // The default fish is the first indexed prefab whose name holds one of
                            // these common-species tokens; it stays empty when none matches.
                            if (string.IsNullOrEmpty(_defaultRealFishKey)) {
                                string fbl = fileBase.ToLowerInvariant();
                                if (fbl.Contains("karas") || fbl.Contains("crucian") || fbl.Contains("carp") || fbl.Contains("perch") || fbl.Contains("roach")) {
                                    _defaultRealFishKey = fileBase;
                                }
                            }
                        }
                        if (isBait) {
                            if (!_baitIndex.ContainsKey(fileBase)) _baitIndex[fileBase] = (name, fullPath);
                            if (string.IsNullOrEmpty(_defaultRealWormKey)) {
                                 string fbl = fileBase.ToLowerInvariant();
                                 // The default worm excludes names containing box, blood or lug,
                                 // so a bait container or another worm type is not chosen.
                                 if (fbl.Equals("worm_01", StringComparison.OrdinalIgnoreCase) ||
                                     (fbl.Contains("worm") && !fbl.Contains("box") && !fbl.Contains("blood") && !fbl.Contains("lug"))) {
                                     _defaultRealWormKey = fileBase;
                                 }
                            }
                        }
                        if (isBobber) {
                            if (!_bobberIndex.ContainsKey(fileBase)) _bobberIndex[fileBase] = (name, fullPath);
                        }
                    }
                } finally {
                    // Always release the bundle we opened (never one that was already loaded by the game).
                    if (ownLoaded && IsAlive(bundle)) UnloadAssetBundle(bundle, unloadAllLoadedObjects: false);
                }
            }
            ModLog.Info($"AssetBundle index ready (unloaded cleanly): fishes={_fishIndex.Count} (default='{_defaultRealFishKey}'), baits/lures={_baitIndex.Count}, bobbers={_bobberIndex.Count}");
        } catch (Exception ex) {
            ModLog.Error("EnsureAssetBundleIndex failed", ex);
        }
    }

    /// <summary>
    /// Reading either default can start an index build, subject to the 30-second throttle.
    /// </summary>
    public static string DefaultRealFishKey { get { EnsureAssetBundleIndex(); return _defaultRealFishKey; } }
    public static string DefaultRealWormKey { get { EnsureAssetBundleIndex(); return _defaultRealWormKey; } }

    private static string CleanPrefabName(string raw) {
        if (string.IsNullOrEmpty(raw)) return "";
        int clone = raw.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
        // Requires clone > 0, so a name that begins with "(Clone)" is kept whole instead of being
        // cut to an empty string.
        if (clone > 0) raw = raw[..clone];
        return raw.Trim();
    }

    private static string StripLodSuffix(string name) {
        if (string.IsNullOrEmpty(name)) return "";
        string n = CleanPrefabName(name);
        // Suffixes are removed one after another in this list order, so "x_mesh_LOD0" gives
        // "x_mesh" after the first step and then "x". A name that is exactly equal to a suffix is
        // kept as it is. Once a LOD or part suffix is cut, a trailing _1 or _2 belongs to the
        // model number and stays, so "cast_ame_9_5_1_LOD0" gives "cast_ame_9_5_1".
        bool partCut = false;
        foreach (string suf in new[] { "_LOD0", "_LOD1", "_LOD2", "_LOD3", "_lod0", "_lod1", "_lod2", "_mesh", "_Mesh", "_geo", "_Geo", "_body", "_Body", "_spool", "_Spool", "_rotor", "_Rotor", "_handle", "_Handle", "_1", "_2" }) {
            if (partCut && suf.Length == 2) break;
            if (n.EndsWith(suf, StringComparison.OrdinalIgnoreCase) && n.Length > suf.Length) {
                n = n[..^suf.Length];
                partCut = suf.Length > 2;
            }
        }
        return n.Trim();
    }

    public static void EnsureRodAndReelIndex() {
        if (_rodReelIndexBuilt) return;
        // Built once per process, with no retry; a failure or a missing data folder leaves the rod
        // and reel index empty for the rest of the session.
        _rodReelIndexBuilt = true;

        if (_icallAbGetAllLoaded == null || _icallAbGetAllAssetNames == null || _icallAbLoadAsset == null)
            return;

        try {
            string dataDir = ResolveRf4DataDir();
            if (string.IsNullOrEmpty(dataDir) || !System.IO.Directory.Exists(dataDir))
                return;

            foreach (string file in System.IO.Directory.GetFiles(dataDir)) {
                string n = System.IO.Path.GetFileName(file);
                if (string.IsNullOrEmpty(n) || n.Contains('.')) continue;
                bool isRod = n.Equals("rods", StringComparison.OrdinalIgnoreCase) || n.StartsWith("rods_", StringComparison.OrdinalIgnoreCase);
                bool isReel = n.Equals("reels", StringComparison.OrdinalIgnoreCase) || n.StartsWith("reels_", StringComparison.OrdinalIgnoreCase);
                if (!isRod && !isReel) continue;

                IntPtr bundle = FindAlreadyLoadedBundle(n);
                bool ownLoaded = false;
                if (!IsAlive(bundle)) {
                    if (!CanSafelyUnloadAssetBundle || _icallAbLoadFromFile == null) continue;
                    bundle = _icallAbLoadFromFile(Il2CppApi.NewString(file), 0u, 0ul);
                    if (!IsAlive(bundle)) continue;
                    ownLoaded = true;
                }

                try {
                    IntPtr[] allAssetNames = Il2CppApi.ReadObjectArray(_icallAbGetAllAssetNames(bundle));
                    for (int i = 0; i < allAssetNames.Length; i++) {
                        string fullPath = Il2CppApi.ReadString(allAssetNames[i]);
                        if (string.IsNullOrEmpty(fullPath) || !fullPath.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                        string fileBase = System.IO.Path.GetFileNameWithoutExtension(fullPath);
                        if (string.IsNullOrEmpty(fileBase)) continue;

                        if (isRod) {
                            if (!_rodIndex.ContainsKey(fileBase)) _rodIndex[fileBase] = (n, fullPath);
                        } else if (isReel) {
                            // Spool prefabs sit in the reel bundles but are left out, so a spool
                            // is never matched as a whole reel.
                            if (!fileBase.StartsWith("spool_", StringComparison.OrdinalIgnoreCase)) {
                                if (!_reelIndex.ContainsKey(fileBase)) _reelIndex[fileBase] = (n, fullPath);
                            }
                        }
                    }
                } finally {
                    if (ownLoaded && IsAlive(bundle)) UnloadAssetBundle(bundle, unloadAllLoadedObjects: false);
                }
            }
            ModLog.Info($"Rod/Reel AssetBundle index ready (unloaded cleanly): rods={_rodIndex.Count}, reels={_reelIndex.Count}");
        } catch (Exception ex) {
            ModLog.Error("EnsureRodAndReelIndex failed", ex);
        }
    }

    public static bool IsKnownReelName(string rawName) {
        return TryMatchKnownReelName(rawName, out _);
    }

    public static bool TryMatchKnownRodName(string rawName, out string matchedKey) {
        matchedKey = "";
        if (string.IsNullOrEmpty(rawName)) return false;
        EnsureRodAndReelIndex();

        // The normalised rod key is tried first, then the cleaned raw name, and finally a form
        // with the LOD suffix removed from whichever of the two is non-empty.
        string norm = RigAndRodSync.NormalizeRodKey(rawName);
        if (!string.IsNullOrEmpty(norm) && _rodIndex.ContainsKey(norm)) {
            matchedKey = norm;
            return true;
        }

        string clean = CleanPrefabName(rawName);
        if (_rodIndex.ContainsKey(clean)) {
            matchedKey = clean;
            return true;
        }

        // Strip LOD/mesh suffixes (e.g. "cast_ame_9_5_1_LOD0" → "cast_ame_9_5_1").
        // Without this, every LOD variant going through TryMatchKnownRodName misses the cache and
        // falls to the far slower _loadedPrefabCache path on every Update tick.
        string src = norm.Length > 0 ? norm : clean;
        string stripped = StripLodSuffix(src);
        if (!string.IsNullOrEmpty(stripped) && _rodIndex.ContainsKey(stripped)) {
            matchedKey = stripped;
            return true;
        }
        return false;
    }

    public static string FindFirstReelByPrefix(params string[] prefixes) {
        EnsureRodAndReelIndex();
        foreach (string prefix in prefixes) {
            foreach (string key in _reelIndex.Keys) {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return key;
            }
        }
        // When no prefix matches, a fixed reel key is returned, which may itself be missing from
        // the index.
        return "spin_5820";
    }

    public static bool TryMatchKnownReelName(string rawName, out string matchedKey) {
        matchedKey = "";
        if (string.IsNullOrEmpty(rawName)) return false;
        EnsureRodAndReelIndex();

        string clean = CleanPrefabName(rawName);
        if (clean.StartsWith("spool_", StringComparison.OrdinalIgnoreCase)) return false;

        if (_reelIndex.ContainsKey(clean)) {
            matchedKey = clean;
            return true;
        }

        string stripped = StripLodSuffix(clean);
        if (!string.IsNullOrEmpty(stripped) && !stripped.StartsWith("spool_", StringComparison.OrdinalIgnoreCase) && _reelIndex.ContainsKey(stripped)) {
            matchedKey = stripped;
            return true;
        }

        return false;
    }

    public static IntPtr LoadRealFishPrefab(string fishKey) {
        // Only fish pass a default key, so a fish key that is not found can still resolve, while
        // an unknown bait or bobber gets none.
        return LoadFromBundleIndex(_fishIndex, fishKey, _defaultRealFishKey);
    }

    public static IntPtr LoadRealBaitPrefab(string baitKey) {
        return LoadFromBundleIndex(_baitIndex, baitKey, "");
    }

    public static IntPtr LoadRealBobberPrefab(string bobberKey) {
        return LoadFromBundleIndex(_bobberIndex, bobberKey, "");
    }

    /// <summary>Identifies the equipped real bobber by proximity: the closest active renderer within
    /// 0.6 m of the synced bobber position whose object, or one of its parents up to six levels up,
    /// is named after an indexed bobber prefab (after stripping clone and LOD suffixes).</summary>
    public static string DetectLocalBobber(Vector3 bobberPos) {
        EnsureAssetBundleIndex();
        // A position near the origin is treated as no bobber yet and returns an empty name.
        if (_bobberIndex.Count == 0 || bobberPos.Magnitude < 0.01f) return "";
        IntPtr[] all = FindAllObjectsOfType(_rendererTypeObj);
        float bestDist = 0.6f;
        string bestName = "";
        foreach (IntPtr r in all) {
            if (!IsAlive(r)) continue;
            IntPtr go = GetGameObjectFromComponent(r);
            if (!IsActiveInHierarchy(go)) continue;
            string gn = GetObjectName(go);
            if (gn.StartsWith("RF4MP_", StringComparison.Ordinal)) continue;
            IntPtr gtr = GetTransformFromGameObject(go);
            if (!IsAlive(gtr)) continue;
            float d = Vector3.Distance(GetPosition(gtr), bobberPos);
            if (d > bestDist) continue;
            IntPtr cur = gtr;
            for (int depth = 0; depth < 6 && IsAlive(cur); cur = GetTransformParent(cur), depth++) {
                string nm = CleanPrefabName(GetObjectName(cur));
                // Each renderer stops at the first indexed ancestor, and bestDist shrinks with
                // every match, so the nearest matching renderer wins.
                if (_bobberIndex.ContainsKey(nm)) { bestDist = d; bestName = nm; break; }
                string stripped = StripLodSuffix(nm);
                if (!string.IsNullOrEmpty(stripped) && _bobberIndex.ContainsKey(stripped)) { bestDist = d; bestName = stripped; break; }
            }
        }
        if (!string.IsNullOrEmpty(bestName) && !string.Equals(bestName, _lastLoggedLocalBobber, StringComparison.Ordinal)) {
            _lastLoggedLocalBobber = bestName;
            ModLog.Info($"Detected real equipped bobber prefab: '{bestName}'");
        }
        return bestName;
    }

    public static void ResetSceneCaches() {
        SuppressedPierBoats.Clear();
        _strippedClones.Clear();
        _loadedPrefabCache.Clear();
        _rodSkinMatCache.Clear();
        _texColorCache.Clear();
        _loggedLineMatShaders.Clear();
        _lastLoggedLocalFish = "";
        _lastLoggedLineColorHex = "";
        _lastLoggedLocalBait = "";
        _lastLoggedLocalBobber = "";
        _loggedBoatSearch = false;
        _loggedAnimDiag = false;
    }

    public static bool IsDescendantOf(IntPtr childTr, IntPtr ancestorTr) {
        if (!IsAlive(childTr) || !IsAlive(ancestorTr)) return false;
        IntPtr cur = childTr;
        // The 64-level cap bounds the climb even if a hierarchy is deep or malformed.
        for (int d = 0; d < 64 && IsAlive(cur); cur = GetTransformParent(cur), d++) {
            if (cur == ancestorTr) return true;
        }
        return false;
    }

    public static bool HasAncestorNamePrefix(IntPtr tr, string prefix) {
        IntPtr cur = tr;
        for (int d = 0; d < 64 && IsAlive(cur); cur = GetTransformParent(cur), d++) {
            if (GetObjectName(cur).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>True if tr is already inside a character rig (new nodes attached there would fight animation).</summary>
    public static bool IsInsideCharacterOrModObject(IntPtr tr, IntPtr localRodSocketTr) {
        IntPtr cur = tr;
        for (int d = 0; d < 64 && IsAlive(cur); cur = GetTransformParent(cur), d++) {
            // The local rod socket counts as inside, and so does everything parented beneath it.
            if (cur == localRodSocketTr) return true;
            string n = GetObjectName(cur);
            if (n.StartsWith("RF4MP_", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("pers_m", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("DTF_R_GUN", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("DTF_L_GUN", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("ex_RightHand", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("ex_LeftHand", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("fisher", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }
        return false;
    }

    private static bool IsRodSubNodeName(string ln) {
        return ln.Contains("_joint") || ln.Contains("joint_") || ln.Contains("_ring") || ln.Contains("ring_") ||
               ln.Contains("_mesh") || ln.Contains("guide") || ln.Contains("_tip") || ln.Contains("knee") ||
               ln.Contains("_lod") || ln.Contains("_bone") || ln.Contains("shpul") || ln.Contains("reel");
    }

    private static bool IsRf4RodRootName(string name) {
        if (string.IsNullOrEmpty(name) || name.StartsWith("RF4MP_", StringComparison.OrdinalIgnoreCase)) return false;
        string ln = name.ToLowerInvariant();
        return ln.StartsWith("spin_", StringComparison.Ordinal) ||
               ln.StartsWith("cast_", StringComparison.Ordinal) ||
               ln.StartsWith("tele_", StringComparison.Ordinal) ||
               ln.StartsWith("bolo_", StringComparison.Ordinal) ||
               ln.StartsWith("match_", StringComparison.Ordinal) ||
               ln.StartsWith("feeder_", StringComparison.Ordinal) ||
               ln.StartsWith("feed_", StringComparison.Ordinal) ||
               ln.StartsWith("carp_", StringComparison.Ordinal) ||
               ln.StartsWith("jerk_", StringComparison.Ordinal) ||
               ln.StartsWith("boatr_", StringComparison.Ordinal) ||
               ln.StartsWith("picker_", StringComparison.Ordinal) ||
               ln.StartsWith("pilkr_", StringComparison.Ordinal) ||
               ln.StartsWith("spod_", StringComparison.Ordinal) ||
               ln.StartsWith("mark_", StringComparison.Ordinal) ||
               ln.StartsWith("rouba_", StringComparison.Ordinal) ||
               ln.StartsWith("old_spinrod", StringComparison.Ordinal) ||
               ln.StartsWith("pomor_", StringComparison.Ordinal) ||
               ln.StartsWith("surv_", StringComparison.Ordinal);
    }

    /// <summary>Non-recursive up-walk: root/skip/localChain for a transform.</summary>
    private static (IntPtr root, string name, bool localChain) ResolvePlacedRodChain(
        IntPtr tr, IntPtr localRodSocketTr,
        System.Collections.Generic.Dictionary<IntPtr, (IntPtr root, string name, bool localChain)> memo,
        System.Collections.Generic.List<IntPtr> path) {
        // First pass: climb until a memoised ancestor is reached, recording the unresolved nodes.
        path.Clear();
        var parentData = (root: IntPtr.Zero, name: "", localChain: false);
        IntPtr cur = tr;
        for (int d = 0; d < 64 && IsAlive(cur); cur = GetTransformParent(cur), d++) {
            if (memo.TryGetValue(cur, out var cached)) { parentData = cached; break; }
            path.Add(cur);
        }
        // Second pass: resolve top-down so each node inherits its parent's root and local flag,
        // and memoise every node, which makes later queries for siblings O(1).
        for (int i = path.Count - 1; i >= 0; i--) {
            IntPtr node = path[i];
            string name = GetObjectName(node);
            string ln = name.ToLowerInvariant();
            bool curLocal = parentData.localChain
                            || node == localRodSocketTr
                            || name.StartsWith("RF4MP_", StringComparison.OrdinalIgnoreCase)
                            || ln.StartsWith("pers_m", StringComparison.Ordinal)
                            || ln.StartsWith("dtf_r_gun", StringComparison.Ordinal)
                            || ln.StartsWith("dtf_l_gun", StringComparison.Ordinal)
                            || ln.StartsWith("ex_righthand", StringComparison.Ordinal)
                            || ln.StartsWith("ex_lefthand", StringComparison.Ordinal)
                            || ln == "fisher";
            IntPtr curRoot = parentData.root;
            string curRootName = parentData.name;
            // Only the outermost rod-named node becomes the root, because once curRoot is set,
            // descendants keep it; nodes under local or mod objects never set a root.
            if (!curLocal && curRoot == IntPtr.Zero && IsRf4RodRootName(name) && !IsRodSubNodeName(ln)) {
                curRoot = node;
                curRootName = CleanPrefabName(name);
            }
            parentData = (curRoot, curRootName, curLocal);
            memo[node] = parentData;
        }
        return parentData;
    }
}
