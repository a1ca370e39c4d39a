/*
 * Sets renderer visibility, reads and writes animator parameters, and finds boat roots among scene
 * objects that are reached only as raw IL2CPP pointers. Native work goes through method handles
 * and ICALL delegates cached in shared static fields, and methods return early when a handle they
 * need is zero or the target is not alive. Boat lookup works from names first: NormalizeBoatName
 * strips clone and numeric suffixes, IsDisallowedBoatName and IsValidBoatRootName filter the
 * result, and the two scene searches climb from renderer hits to a named root before filtering by
 * water height, distance and marker children. GetBoatDeckProfile maps a normalized name to fixed
 * deck geometry, and the SuppressedPierBoats set is read by FindSceneBoatRoot and emptied by
 * RestoreAllSuppressedPierBoats.
 */
using System;
using System.Collections.Generic;

namespace RF4MultiplayerMod
{
    internal static partial class UnityBridge
    {
        /// <summary>
        /// Walks a cloned vehicle visual's renderers: hidden collider / mask
        /// renderers are switched off, and when the source had been hidden by
        /// the mod the remaining renderers (except the lower LOD levels) are
        /// switched back on.
        /// </summary>
        public static void SanitizeVehicleCloneRenderers(nint cloneGo, bool sourceWasHiddenByMod)
        {
            if (!IsAlive(cloneGo)) return;
            // If the renderer type or the set_enabled handle is unresolved, the clone is left
            // exactly as it was cloned.
            if (_rendererTypeObj == System.IntPtr.Zero || _rendererSetEnabled == System.IntPtr.Zero) return;
            unsafe
            {
                // One argument slot is reused for every set_enabled call and holds the address of
                // a stack byte, so the enabled and disabled locals must stay in scope until the
                // loop ends.
                nint* args = stackalloc nint[1];
                byte enabled = 1;
                byte disabled = 0;
                // includeInactive is true, so renderers under inactive children are also switched,
                // and are ready if those children are activated later.
                nint[] renderers = GetComponentsInChildren(cloneGo, _rendererTypeObj, includeInactive: true);
                for (int ri = 0; ri < renderers.Length; ri++)
                {
                    nint renderer = renderers[ri];
                    if (!IsAlive(renderer)) continue;
                    // Collider and mask renderers are switched off whatever sourceWasHiddenByMod
                    // says.
                    if (IsHiddenColliderOrMaskRenderer(renderer))
                    {
                        *args = (nint)(&disabled);
                        Il2CppApi.Invoke(_rendererSetEnabled, renderer, args, "Renderer.set_enabled(off)");
                        continue;
                    }
                    // When the source was not hidden by the mod, every other renderer keeps the
                    // enabled state it was cloned with.
                    if (!sourceWasHiddenByMod) continue;
                    nint parentGo = GetGameObjectFromComponent(renderer);
                    // A dead parent gives an empty name. An empty name matches no LOD suffix, so
                    // that renderer is switched on.
                    string parentName = IsAlive(parentGo) ? GetObjectName(parentGo).ToLowerInvariant() : "";
                    // Only the suffixes _lod1 to _lod4 keep a renderer off. For example
                    // "Hull_LOD2" lowercases to "hull_lod2" and stays disabled, while "hull_lod0"
                    // and a name with no suffix are enabled.
                    bool keepHiddenLod =
                        parentName.EndsWith("_lod1", System.StringComparison.Ordinal) ||
                        parentName.EndsWith("_lod2", System.StringComparison.Ordinal) ||
                        parentName.EndsWith("_lod3", System.StringComparison.Ordinal) ||
                        parentName.EndsWith("_lod4", System.StringComparison.Ordinal);
                    *args = keepHiddenLod ? (nint)(&disabled) : (nint)(&enabled);
                    // The args slot is set again on each pass because the byte it points to
                    // depends on this renderer's LOD test.
                    Il2CppApi.Invoke(_rendererSetEnabled, renderer, args, "Renderer.set_enabled(veh)");
                }
            }
        }

        /// <summary>
        /// Switches on the active renderers under go, keeps collider and mask renderers off, sets
        /// shadow casting on the visible ones, and then makes skinned meshes update when offscreen.
        /// </summary>
        public static void EnsureRenderersVisible(nint go)
        {
            if (!IsAlive(go)) return;
            unsafe
            {
                nint* args = stackalloc nint[1];
                byte enabled = 1;
                byte disabled = 0;
                // Passed by address as the int argument of set_shadowCastingMode for renderers
                // that stay visible.
                int shadowCastingOnly = 1;
                // includeInactive is false here, so renderers under inactive objects are not
                // touched by this pass. The skinned-mesh pass below does include them.
                nint[] renderers = GetComponentsInChildren(go, _rendererTypeObj, includeInactive: false);
                for (int ri = 0; ri < renderers.Length; ri++)
                {
                    nint renderer = renderers[ri];
                    if (!IsAlive(renderer)) continue;
                    nint parentGo = GetGameObjectFromComponent(renderer);
                    string parentName = IsAlive(parentGo) ? GetObjectName(parentGo).ToLowerInvariant() : "";
                    // The "mask" test matches anywhere in the parent name, which is broader than
                    // the suffix tests in SanitizeVehicleCloneRenderers.
                    bool shouldStayHidden = IsHiddenColliderOrMaskRenderer(renderer) || parentName.Contains("mask");
                    // A missing set_enabled handle skips only the enable step. The shadow step
                    // below can still run.
                    if (_rendererSetEnabled != System.IntPtr.Zero)
                    {
                        *args = shouldStayHidden ? (nint)(&disabled) : (nint)(&enabled);
                        Il2CppApi.Invoke(_rendererSetEnabled, renderer, args, "Renderer.set_enabled");
                    }
                    // Hidden renderers and those under a parent whose name contains "water" keep
                    // their current shadow mode.
                    if (!shouldStayHidden && !parentName.Contains("water") && _rendererSetShadowCastingMode != System.IntPtr.Zero)
                    {
                        *args = (nint)(&shadowCastingOnly);
                        Il2CppApi.Invoke(_rendererSetShadowCastingMode, renderer, args, "Renderer.set_shadowCastingMode");
                    }
                }
                // This return leaves the whole method, so the first pass still runs when the
                // skinned-mesh handles are missing.
                if (_skinnedMeshRendererTypeObj == System.IntPtr.Zero || _smrSetUpdateWhenOffscreen == System.IntPtr.Zero) return;
                *args = (nint)(&enabled);
                // includeInactive is true, so skinned meshes under inactive children also get
                // updateWhenOffscreen.
                renderers = GetComponentsInChildren(go, _skinnedMeshRendererTypeObj, includeInactive: true);
                for (int ri = 0; ri < renderers.Length; ri++)
                {
                    nint smr = renderers[ri];
                    if (!IsAlive(smr)) continue;
                    Il2CppApi.Invoke(_smrSetUpdateWhenOffscreen, smr, args, "SkinnedMeshRenderer.set_updateWhenOffscreen");
                }
            }
        }

        /// <summary>
        /// Returns the Animator component attached to <paramref name="go"/>
        /// or the first one among its children, or <see cref="nint.Zero"/> if none.
        /// </summary>
        public static nint GetAnimatorInChildren(nint go)
        {
            if (!IsAlive(go) || _animatorTypeObj == System.IntPtr.Zero) return System.IntPtr.Zero;
            // Checking go itself first returns its own Animator without building the descendant
            // array.
            nint direct = GetComponent(go, _animatorTypeObj);
            if (IsAlive(direct)) return direct;
            nint[] all = GetComponentsInChildren(go, _animatorTypeObj, includeInactive: true);
            // With no animators anywhere the result is Zero. Otherwise the first entry in the
            // returned array's order is used.
            return all.Length > 0 ? all[0] : System.IntPtr.Zero;
        }

        /// <summary>
        /// Disables the Animator on go and every Animator beneath it, inactive ones included,
        /// through SetBehaviourEnabled.
        /// </summary>
        public static void DisableAllAnimators(nint go)
        {
            if (!IsAlive(go) || _animatorTypeObj == System.IntPtr.Zero) return;
            nint direct = GetComponent(go, _animatorTypeObj);
            if (IsAlive(direct)) SetBehaviourEnabled(direct, false);
            nint[] all = GetComponentsInChildren(go, _animatorTypeObj, includeInactive: true);
            for (int i = 0; i < all.Length; i++)
                if (IsAlive(all[i])) SetBehaviourEnabled(all[i], false);
        }

        public static unsafe void AnimatorSetApplyRootMotion(nint animator, bool apply)
        {
            if (!IsAlive(animator) || _animatorSetApplyRootMotion == System.IntPtr.Zero) return;
            // The runtime-invoke call takes value-type arguments by address, so the bool is stored
            // as a one-byte 1 or 0 and its address is passed.
            byte b = apply ? (byte)1 : (byte)0;
            nint* args = stackalloc nint[1];
            *args = (nint)(&b);
            Il2CppApi.Invoke(_animatorSetApplyRootMotion, animator, args, "Animator.set_applyRootMotion");
        }

        /// <summary>
        /// The mode is passed through by the address of the parameter itself, with no range check.
        /// </summary>
        public static unsafe void AnimatorSetUpdateMode(nint animator, int mode)
        {
            if (!IsAlive(animator) || _animatorSetUpdateMode == System.IntPtr.Zero) return;
            nint* args = stackalloc nint[1];
            *args = (nint)(&mode);
            Il2CppApi.Invoke(_animatorSetUpdateMode, animator, args, "Animator.set_updateMode");
        }

        // String-hash used by the cached int-hash setter overloads.
        // Cached so we never call the StringToHash ICALL per Play()
        // call. The dictionary lookup is cheaper than the managed→native
        // call-out.
        private static int GetAnimHash(string name)
        {
            // The cache is keyed by the exact string, so names that differ only in case get
            // separate entries and separate native hashes.
            if (_animHashCache.TryGetValue(name, out int h)) return h;
            // Returns 0 without caching when the StringToHash delegate is missing, so a later call
            // can still hash and cache the name. The setters below check that delegate before
            // calling, so they do not receive this 0.
            if (_icallAnimStringToHash == null) return 0;
            h = _icallAnimStringToHash(Il2CppApi.NewString(name));
            // Nothing here removes entries, so the cache grows by one entry for each distinct
            // parameter name.
            _animHashCache[name] = h;
            return h;
        }

        /// <summary>
        /// Writes a float animator parameter. The typed ICALL with a cached hash is preferred, and
        /// the runtime invoke of the string overload is the fallback.
        /// </summary>
        public static unsafe void AnimatorSetFloat(nint animator, string name, float value)
        {
            if (!IsAlive(animator)) return;
            if (_icallAnimSetFloatID != null && _icallAnimStringToHash != null)
            {
                // ICALL fast path — the typed delegate bypasses the IL2CPP
                // runtime-invoke machinery which was the dominant per-call
                // cost. We still use a cached string-hash for the parameter
                // name, which is itself the most expensive bit (full native
                // string-hash on first call, dict lookup thereafter).
                _icallAnimSetFloatID(animator, GetAnimHash(name), value);
                return;
            }
            // The fallback needs the string-overload handle. Without it, and without the ICALL
            // delegates, the call does nothing.
            if (_animatorSetFloatStr == System.IntPtr.Zero) return;
            // Slot 0 holds the managed string object pointer itself because reference types are
            // passed directly. Slot 1 holds the address of the value.
            nint* args = stackalloc nint[2];
            *args = Il2CppApi.NewString(name);
            args[1] = (nint)(&value);
            // The label passed to Invoke includes the parameter name, so each fallback call builds
            // a new string on top of the new managed string.
            Il2CppApi.Invoke(_animatorSetFloatStr, animator, args, "Animator.SetFloat(" + name + ")");
        }

        public static unsafe void AnimatorSetInt(nint animator, string name, int value)
        {
            if (!IsAlive(animator)) return;
            // Same pattern as AnimatorSetFloat. The fast path needs both the integer setter and
            // StringToHash delegates.
            if (_icallAnimSetIntID != null && _icallAnimStringToHash != null)
            {
                _icallAnimSetIntID(animator, GetAnimHash(name), value);
                return;
            }
            if (_animatorSetIntStr == System.IntPtr.Zero) return;
            nint* args = stackalloc nint[2];
            *args = Il2CppApi.NewString(name);
            args[1] = (nint)(&value);
            Il2CppApi.Invoke(_animatorSetIntStr, animator, args, "Animator.SetInteger(" + name + ")");
        }

        public static unsafe void AnimatorSetBool(nint animator, string name, bool value)
        {
            if (!IsAlive(animator)) return;
            if (_icallAnimSetBoolID != null && _icallAnimStringToHash != null)
            {
                _icallAnimSetBoolID(animator, GetAnimHash(name), value);
                return;
            }
            if (_animatorSetBoolStr == System.IntPtr.Zero) return;
            // The fallback passes the bool as a byte by address, while the ICALL path passes the
            // bool directly.
            byte b = value ? (byte)1 : (byte)0;
            nint* args = stackalloc nint[2];
            *args = Il2CppApi.NewString(name);
            args[1] = (nint)(&b);
            Il2CppApi.Invoke(_animatorSetBoolStr, animator, args, "Animator.SetBool(" + name + ")");
        }

        /// <summary>
        /// Returns 0f when the animator is dead, no path is available, or the invoke returns a null
        /// object.
        /// </summary>
        public static unsafe float AnimatorGetFloat(nint animator, string name)
        {
            if (!IsAlive(animator)) return 0f;
            if (_icallAnimGetFloatID != null && _icallAnimStringToHash != null)
                return _icallAnimGetFloatID(animator, GetAnimHash(name));
            if (_animatorGetFloatStr == System.IntPtr.Zero) return 0f;
            nint* args = stackalloc nint[1];
            *args = Il2CppApi.NewString(name);
            // The runtime invoke returns the float boxed as an object. Unboxing yields a pointer
            // to the raw value, which is then read.
            nint boxed = Il2CppApi.Invoke(_animatorGetFloatStr, animator, args, "Animator.GetFloat(" + name + ")");
            if (boxed == System.IntPtr.Zero) return 0f;
            return *(float*)Il2CppApi.il2cpp_object_unbox(boxed);
        }

        public static unsafe int AnimatorGetInt(nint animator, string name)
        {
            // Same pattern as AnimatorGetFloat, with 0 as the default for every failure case.
            if (!IsAlive(animator)) return 0;
            if (_icallAnimGetIntID != null && _icallAnimStringToHash != null)
                return _icallAnimGetIntID(animator, GetAnimHash(name));
            if (_animatorGetIntStr == System.IntPtr.Zero) return 0;
            nint* args = stackalloc nint[1];
            *args = Il2CppApi.NewString(name);
            nint boxed = Il2CppApi.Invoke(_animatorGetIntStr, animator, args, "Animator.GetInteger(" + name + ")");
            if (boxed == System.IntPtr.Zero) return 0;
            // The unboxed pointer is read as a 32-bit int.
            return *(int*)Il2CppApi.il2cpp_object_unbox(boxed);
        }

        public static unsafe bool AnimatorGetBool(nint animator, string name)
        {
            // Returns false for every failure case.
            if (!IsAlive(animator)) return false;
            if (_icallAnimGetBoolID != null && _icallAnimStringToHash != null)
                return _icallAnimGetBoolID(animator, GetAnimHash(name));
            if (_animatorGetBoolStr == System.IntPtr.Zero) return false;
            nint* args = stackalloc nint[1];
            *args = Il2CppApi.NewString(name);
            nint boxed = Il2CppApi.Invoke(_animatorGetBoolStr, animator, args, "Animator.GetBool(" + name + ")");
            if (boxed == System.IntPtr.Zero) return false;
            // Any nonzero byte in the unboxed value counts as true.
            return *(byte*)Il2CppApi.il2cpp_object_unbox(boxed) != 0;
        }

        /// <summary>
        /// Scans the scene with the cached LineRenderer type handle. The result is whatever
        /// FindAllObjectsOfType returns for that handle.
        /// </summary>
        public static nint[] FindAllLineRenderers() => FindAllObjectsOfType(_lineRendererTypeObj);

        public static void RestoreAllSuppressedPierBoats()
        {
            // An empty set returns early and skips the loop and the Clear call.
            if (SuppressedPierBoats.Count == 0) return;
            // Each stored pier boat that is still alive is activated again.
            foreach (nint b in SuppressedPierBoats)
                if (IsAlive(b))
                    SetActive(b, true);
            // Dead entries are dropped along with live ones. After this, FindSceneBoatRoot has no
            // suppressed boats to sweep.
            SuppressedPierBoats.Clear();
        }

        public static BoatDeckProfile GetBoatDeckProfile(string boatKey)
        {
            // A null key becomes an empty string. An empty key matches none of the family tests
            // below, so it gets the default profile at the end.
            string key = NormalizeBoatName(boatKey ?? "");
            // The cutter test runs first, so any name IsSeaCabinCutter accepts, such as
            // "sb_tour25_ticket" or one containing "kater", gets this profile before the other
            // families are checked. The first matching branch wins.
            if (IsSeaCabinCutter(key))
                return new BoatDeckProfile(
                    deckY: 0.25f,
                    seatY: 0.34f,
                    captainMinY: 0.16f,
                    standOffset: new Vector3(0.12f, 0f, -1.95f),
                    seatOffset: new Vector3(-0.49f, 0f, -0.08f),
                    walkMinX: -0.55f,
                    walkMaxX: 0.76f,
                    walkMinZ: -2.85f,
                    walkMaxZ: 0.05f,
                    halfBeam: 1.32f,
                    halfSegLen: 2.85f,
                    isSeaCutter: true,
                    isConsoleBoat: true);
            // The Contains test alone already covers every name that starts with altea_ab_520, for
            // example "altea_ab_520_ticket".
            if (key.StartsWith("altea_ab_520", System.StringComparison.Ordinal) || key.Contains("altea_"))
                return new BoatDeckProfile(
                    deckY: 0.05f,
                    seatY: 0.02f,
                    captainMinY: 0.02f,
                    standOffset: new Vector3(-0.25f, 0f, -1.1f),
                    seatOffset: new Vector3(0f, 0f, 1.25f),
                    walkMinX: -0.48f,
                    walkMaxX: 0.48f,
                    walkMinZ: -1.75f,
                    walkMaxZ: 1.55f,
                    halfBeam: 0.98f,
                    halfSegLen: 1.65f,
                    isSeaCutter: false,
                    isConsoleBoat: true);
            // Matches any name containing "kostroma", for example "kostroma_rb_400_red_rent".
            if (key.StartsWith("kostroma_rb", System.StringComparison.Ordinal) || key.Contains("kostroma"))
                return new BoatDeckProfile(
                    deckY: 0.04f,
                    seatY: -0.03f,
                    captainMinY: 0.01f,
                    standOffset: new Vector3(0f, 0f, 0.35f),
                    seatOffset: new Vector3(0f, 0f, 0.78f),
                    walkMinX: -0.35f,
                    walkMaxX: 0.35f,
                    walkMinZ: -0.55f,
                    walkMaxZ: 1.05f,
                    halfBeam: 0.82f,
                    halfSegLen: 1.2f,
                    isSeaCutter: false,
                    isConsoleBoat: false);
            // "vamos_rb" does not contain "vam_rb", so vamos names are caught here and never reach
            // the next branch.
            if (key.StartsWith("vamos_rb_250", System.StringComparison.Ordinal) || key.Contains("vamos_rb"))
                return new BoatDeckProfile(
                    deckY: 0.08f,
                    seatY: 0.01f,
                    captainMinY: 0.06f,
                    standOffset: new Vector3(0f, 0f, 0.25f),
                    seatOffset: new Vector3(0f, 0f, 0.58f),
                    walkMinX: -0.3f,
                    walkMaxX: 0.3f,
                    walkMinZ: -0.45f,
                    walkMaxZ: 0.8f,
                    halfBeam: 0.68f,
                    halfSegLen: 0.8f,
                    isSeaCutter: false,
                    isConsoleBoat: false);
            // Catches "boat_vam_rb1" and "p_boat_vam_rb1". IsSeaCabinCutter rejects names
            // containing "vam", so these never get the cutter profile.
            if (key.Contains("boat_vam_rb1") || key.Contains("vam_rb"))
                return new BoatDeckProfile(
                    deckY: 0.03f,
                    seatY: -0.04f,
                    captainMinY: 0.01f,
                    standOffset: new Vector3(0f, 0f, 0.4f),
                    seatOffset: new Vector3(0f, 0f, 0.72f),
                    walkMinX: -0.34f,
                    walkMaxX: 0.34f,
                    walkMinZ: -0.45f,
                    walkMaxZ: 1.05f,
                    halfBeam: 0.76f,
                    halfSegLen: 0.95f,
                    isSeaCutter: false,
                    isConsoleBoat: false);
            // Covers the aluboat_01 variants such as "aluboat_01_b" and "aluboat_01_trol", plus
            // names containing "alu_boat".
            if (key.Contains("aluboat_01") || key.Contains("alu_boat"))
                return new BoatDeckProfile(
                    deckY: -0.02f,
                    seatY: -0.06f,
                    captainMinY: -0.04f,
                    standOffset: new Vector3(0f, 0f, 0.45f),
                    seatOffset: new Vector3(0f, 0f, 0.85f),
                    walkMinX: -0.38f,
                    walkMaxX: 0.38f,
                    walkMinZ: -0.55f,
                    walkMaxZ: 1.25f,
                    halfBeam: 0.7f,
                    halfSegLen: 1.25f,
                    isSeaCutter: false,
                    isConsoleBoat: false);
            // Covers "us_boat_01" and any other name containing "us_boat".
            if (key.Contains("us_boat"))
                return new BoatDeckProfile(
                    deckY: -0.01f,
                    seatY: -0.05f,
                    captainMinY: -0.03f,
                    standOffset: new Vector3(0f, 0f, 0.45f),
                    seatOffset: new Vector3(0f, 0f, 0.9f),
                    walkMinX: -0.38f,
                    walkMaxX: 0.38f,
                    walkMinZ: -0.6f,
                    walkMaxZ: 1.35f,
                    halfBeam: 0.72f,
                    halfSegLen: 1.3f,
                    isSeaCutter: false,
                    isConsoleBoat: false);
            // Fallback for names no branch matched, for example "wood_boat",
            // "p_paddle_wooden_boat" or one containing "lodka".
            return new BoatDeckProfile(
                deckY: 0.04f,
                seatY: -0.03f,
                captainMinY: 0.02f,
                standOffset: new Vector3(0f, 0f, 0.85f),
                seatOffset: new Vector3(0f, 0f, 1.12f),
                walkMinX: -0.36f,
                walkMaxX: 0.36f,
                walkMinZ: -0.35f,
                walkMaxZ: 1.35f,
                halfBeam: 0.72f,
                halfSegLen: 1.45f,
                isSeaCutter: false,
                isConsoleBoat: false);
        }

        /// <summary>
        /// Expects lowercase input, because every test is case-sensitive. "boats", "boats_group"
        /// and "ticket" must match exactly, and the other words match anywhere in the name.
        /// </summary>
        private static bool IsDisallowedBoatName(string ln)
        {
            // "_ticket_" needs an underscore on both sides, so names ending in "_ticket", such as
            // "sb_tour25_ticket" or "vamos_rb_250_grey_ticket", are not rejected here.
            return ln == "boats"
                || ln == "boats_group"
                || ln.Contains("chernoplodka")
                || ln.Contains("no_script")
                || ln.Contains("longboat")
                || ln.Contains("cruise_ship")
                || ln.Contains("old_boat")
                || ln.Contains("pedalo")
                || ln.Contains("boathouse")
                || ln.Contains("boat_place")
                || ln.Contains("domainboat")
                || ln.Contains("boatcrest")
                || ln.Contains("poster_boat")
                || ln.Contains("albedotransparency")
                || ln.Contains("station")
                || ln.Contains("garage")
                || ln.Contains("house")
                || ln.Contains("pier")
                || ln.Contains("sign")
                || ln.Contains("sound")
                || ln.Contains("shop")
                || ln.Contains("decor")
                || ln.Contains("dock")
                || ln == "ticket"
                || ln.StartsWith("ticket_", System.StringComparison.Ordinal)
                || ln.Contains("_ticket_")
                || ln.Contains("board")
                || ln.Contains("interaction")
                || ln.Contains("spinholder")
                || ln.Contains("trigger")
                || ln.Contains("zone")
                || ln.Contains("broken")
                || ln.Contains("wreck")
                || ln.Contains("prop_")
                || ln.Contains("_prop");
        }

        // Unity appends " (Clone)" / " (N)" to instantiated names; the bare
        // scene prefab name is what boat profiles are keyed by.
        public static string NormalizeBoatName(string name)
        {
            // Null, empty or whitespace-only names normalize to an empty string.
            if (string.IsNullOrWhiteSpace(name)) return "";
            // For example "Kostroma_RB_400 (Clone)" becomes "kostroma_rb_400 (clone)" and then
            // "kostroma_rb_400" at the next step.
            string ln = name.Trim().ToLowerInvariant();
            int cloneIdx = ln.IndexOf("(clone)", StringComparison.Ordinal);
            // Everything from "(clone)" onward is dropped, including any text after it.
            if (cloneIdx >= 0) ln = ln.Substring(0, cloneIdx).Trim();
            int parenIdx = ln.LastIndexOf('(');
            // parenIdx must be above 0, so a name that starts with '(' is kept as it is.
            // Non-numeric groups such as "(old)" also stay, because the parse below fails.
            if (parenIdx > 0 && ln.EndsWith(')'))
            {
                // Takes the characters between the parentheses. For "boat (12)" the length is 9
                // and parenIdx is 5, so Substring(6, 2) gives "12" and the name becomes "boat".
                string inside = ln.Substring(parenIdx + 1, ln.Length - parenIdx - 2).Trim();
                if (int.TryParse(inside, out _)) ln = ln.Substring(0, parenIdx).Trim();
            }
            return ln;
        }

        public static bool IsValidBoatRootName(string ln)
        {
            // The name is normalized here, so callers may pass raw scene names with clone or
            // number suffixes.
            if (string.IsNullOrWhiteSpace(ln)) return false;
            ln = NormalizeBoatName(ln);
            // Rejections run before any allow rule, so a name that is both disallowed and on the
            // allow list is rejected.
            if (IsDisallowedBoatName(ln)) return false;
            // LOD and mask sub-objects are rejected for LOD levels 0 to 4 wherever they appear in
            // the name.
            if (ln.Contains("lod0") || ln.Contains("lod1") || ln.Contains("lod2") || ln.Contains("lod3") || ln.Contains("lod4") || ln.Contains("mask"))
                return false;
            // Rejects rig, root and part names, so for example "altea_ab_520_seat" or "boat_glass"
            // can never be a root even though the family rules would accept them.
            if (ln.EndsWith("_rig", StringComparison.Ordinal) || ln.EndsWith("_root", StringComparison.Ordinal) || ln.Contains("_body") || ln.Contains("_door") || ln.Contains("_glass") || ln.Contains("_interior") || ln.Contains("_echo") || ln.Contains("_button") || ln.Contains("_gate") || ln.Contains("_lock") || ln.Contains("_panel") || ln.Contains("_plashki") || ln.Contains("_collider") || ln.Contains("_group") || ln.Contains("_tent") || ln.Contains("_seat") || ln.Contains("_oar") || ln.Contains("_motor"))
                return false;
            // Any name with the "sb_" prefix that survives the rejections is accepted.
            if (ln == "sb_tour25_ticket" || ln == "sb_tour25" || ln.StartsWith("sb_", StringComparison.Ordinal)) return true;
            if (ln == "altea_ab_520_ticket" || ln == "altea_ab_520" || ln.StartsWith("altea_ab_", StringComparison.Ordinal) || ln == "kostroma_rb_400_red_rent" || ln == "kostroma_rb_400_red" || ln.StartsWith("kostroma_rb_", StringComparison.Ordinal) || ln == "vamos_rb_250_grey_ticket" || ln == "vamos_rb_250_grey" || ln.StartsWith("vamos_rb_", StringComparison.Ordinal) || ln == "aluboat_01" || ln == "aluboat_01_b" || ln == "aluboat_01_trol" || ln == "boat_vam_rb1" || ln == "p_boat_vam_rb1" || ln == "us_boat_01" || ln.StartsWith("us_boat_", StringComparison.Ordinal) || ln == "p_wood_boat" || ln == "wood_boat" || ln == "wooden_boat" || ln == "p_paddle_wooden_boat") return true;
            // Loose fallback: a name containing one of these words, such as "lodka_1" or
            // "my_kater", is accepted. Anything else is not a root.
            return ln.Contains("boat_rent") || ln.Contains("motor_boat") || ln.Contains("alu_boat") || ln.Contains("aluboat_01") || ln.Contains("boat_vam") || ln.Contains("kater") || ln.Contains("lodka");
        }

        /// <summary>
        /// Collects distinct boat roots whose horizontal distance from nearPos is at most
        /// maxHorizDist and that carry a fisher_place, thruster or motor_place child. It uses the
        /// same climb as FindSceneBoatRoot, without scoring.
        /// </summary>
        public static void FindPlayableSceneBoatsNear(Vector3 nearPos, float maxHorizDist, System.Collections.Generic.List<nint> outBoats)
        {
            // The list is cleared first, so callers get an empty list on the early return.
            outBoats.Clear();
            if (_rendererTypeObj == System.IntPtr.Zero) return;
            // When the water level is unknown, the root height filter below is skipped.
            bool hasWater = TryGetExactWaterLevel(out float waterY);
            // Every renderer in the scene is visited, so the cost grows with scene size.
            nint[] rends = FindAllObjectsOfType(_rendererTypeObj);
            HashSet<nint> seenRoots = new();
            float maxDistSq = maxHorizDist * maxHorizDist;
            foreach (nint r in rends)
            {
                if (!IsAlive(r)) continue;
                nint g = GetGameObjectFromComponent(r);
                if (!IsActiveInHierarchy(g)) continue;
                string name = GetObjectName(g);
                // Objects with the RF4MP_ name prefix and entries in _strippedClones are never
                // candidates.
                if (name.StartsWith("RF4MP_", System.StringComparison.Ordinal) || _strippedClones.Contains(g)) continue;
                string ln = name.ToLowerInvariant();
                if (IsDisallowedBoatName(ln)) continue;
                // A renderer continues only if its name contains a boat family word or a motor or
                // engine part word. Unrelated renderers are dropped before any transform work.
                if (!ln.Contains("omotor") && !ln.Contains("outboard_motor") && !ln.Contains("snd_engine")
                    && !ln.Contains("sb_tour") && !ln.StartsWith("sb_", System.StringComparison.Ordinal)
                    && !ln.Contains("altea_") && !ln.Contains("kostroma") && !ln.Contains("vamos_rb")
                    && !ln.Contains("aluboat") && !ln.Contains("boat_vam") && !ln.Contains("us_boat")
                    && !ln.Contains("wood_boat") && !ln.Contains("wooden_boat") && !ln.Contains("alu_boat") && !ln.Contains("motor_boat") && !ln.Contains("boat_rent") && !ln.Contains("kater") && !ln.Contains("lodka"))
                    continue;
                nint tr = GetTransformFromGameObject(g);
                if (!IsAlive(tr)) continue;
                Vector3 p = GetPosition(tr);
                float hnDx = p.x - nearPos.x, hnDz = p.z - nearPos.z;
                // Coarse prefilter on the renderer's own position, with 8 extra units of slack
                // because the root can sit away from its child. With maxHorizDist 20, hits within
                // 28 pass, and the root is checked against 20 further down.
                if (hnDx * hnDx + hnDz * hnDz > (maxHorizDist + 8f) * (maxHorizDist + 8f)) continue;
                // The renderer's own object is the root only if its name qualifies. Otherwise
                // rootGo stays Zero until a qualifying ancestor is found.
                nint rootGo = IsValidBoatRootName(ln) ? g : System.IntPtr.Zero;
                nint cur = GetTransformParent(tr);
                // Climbs at most 12 parents. Each qualifying ancestor overwrites rootGo, so the
                // highest one below a stop node wins.
                for (int u = 0; u < 12 && IsAlive(cur); cur = GetTransformParent(cur), u++)
                {
                    nint pg = GetGameObjectFromComponent(cur);
                    if (!IsAlive(pg)) break;
                    string uName = GetObjectName(pg);
                    string ul = uName.ToLowerInvariant();
                    // Any of these ancestors discards the candidate entirely, even if a valid root
                    // was already found lower down.
                    if (_strippedClones.Contains(pg) || uName.StartsWith("RF4MP_", System.StringComparison.Ordinal) || ul.Contains("no_script") || ul.Contains("longboat") || ul.Contains("cruise_ship")) { rootGo = System.IntPtr.Zero; break; }
                    // Container-like nodes, including any parent with more than 250 children, end
                    // the climb and keep the root found so far.
                    if (ul == "boats" || ul == "boats_group" || ul == "base" || ul == "level_stuff" || ul.Contains("station") || ul.Contains("dock") || ul.Contains("pier") || ul.Contains("level") || ul == "environment" || ul == "props" || GetTransformChildCount(cur) > 250) break;
                    if (IsValidBoatRootName(ul)) rootGo = pg;
                }
                if (!IsAlive(rootGo)) continue;
                // Each root is processed once. The first renderer hit decides the outcome for that
                // root, and later hits under it are skipped.
                if (!seenRoots.Add(rootGo)) continue;
                nint rootTr = GetTransformFromGameObject(rootGo);
                if (!IsAlive(rootTr)) continue;
                Vector3 rp = GetPosition(rootTr);
                // The root must lie between 2.6 below and 2.2 above the water level.
                if (hasWater && (rp.y > waterY + 2.2f || rp.y < waterY - 2.6f)) continue;
                float rdx = rp.x - nearPos.x, rdz = rp.z - nearPos.z;
                if (rdx * rdx + rdz * rdz > maxDistSq) continue;
                // The marker search goes 4 levels deep. A root with none of the three markers is
                // excluded however well its name matched.
                bool hasProp = IsAlive(FindChildRecursive(rootTr, "fisher_place", 4)) || IsAlive(FindChildRecursive(rootTr, "thruster", 4)) || IsAlive(FindChildRecursive(rootTr, "motor_place", 4));
                if (!hasProp) continue;
                outBoats.Add(rootGo);
            }
        }

        // Returns the score-best boat root near nearPos within maxDist.
        // preferredBoatName (if non-null) biases scoring toward whatever visible
        // object the UI is actually showing, so changing the owned boat
        // retargets both the hull lookup and the engine-object lookup to the
        // same scene prefab.
        public static nint FindSceneBoatRoot(Vector3 nearPos, float maxDist, out string foundName, string preferredBoatName = null)
        {
            // foundName stays empty on the early return and when no candidate is scored.
            foundName = "";
            if (_rendererTypeObj == System.IntPtr.Zero) return System.IntPtr.Zero;
            string prefNorm = NormalizeBoatName(preferredBoatName ?? "");
            bool hasWater = TryGetExactWaterLevel(out float waterY);
            nint[] rends = FindAllObjectsOfType(_rendererTypeObj);
            nint bestRoot = System.IntPtr.Zero;
            string bestFoundName = "";
            // A lower score is better. Starting at float.MaxValue means the first scored candidate
            // always becomes the best.
            float bestScore = float.MaxValue;
            int bestRendCount = 0;

            // HashSet so a boat with N enabled renderers under the same root
            // doesn't get re-evaluated N times against the same root.
            System.Collections.Generic.HashSet<nint> seenRoots = new();

            // Nested local scoring one candidate root. Suppressed pier boats are
            // inactive, so for them the renderer query includes inactive
            // renderers and the bounds check is skipped.
            void EvaluateCandidateRoot(nint rootGo, string rootName, bool includeInactiveRenderers)
            {
                // Also rejects roots already seen, so a suppressed boat that was scored in the
                // active sweep is not scored again in the second sweep.
                if (!IsAlive(rootGo) || _strippedClones.Contains(rootGo)) return;
                if (!seenRoots.Add(rootGo)) return;

                nint rootTr = GetTransformFromGameObject(rootGo);
                if (!IsAlive(rootTr)) return;
                Vector3 rp = GetPosition(rootTr);

                // Hard filter: roots whose transform sits well above/below the
                // water level are most likely props sticking up out of the
                // water (a walkway tent, a partially-submerged dry prop bag,
                // a low roof overhang at ground level). For fishing-from-boat
                // mode the boat root is reliably at exact water level ± small
                // floating bobble.
                if (hasWater && (rp.y > waterY + 2.2f || rp.y < waterY - 2.6f)) return;

                // Bounds check: a real boat is roughly 4-8 m of combined renderer
                // AABB; anything over ~12 m is almost certainly a group of props
                // (tent + cloth + poles) that we don't want as the active root.
                Vector3 bMin, bMax, bCenter;
                // The size check is skipped when combined bounds cannot be computed, as well as
                // for inactive-renderer candidates.
                if (!includeInactiveRenderers && TryGetCombinedBounds(rootGo, out bMin, out bMax, out bCenter))
                {
                    Vector3 bSize = bMax - bMin;
                    // This is the diagonal of the combined box, not its longest side. A 5 by 1.5
                    // by 2 box gives sqrt(31.25), about 5.6, which passes the 2 to 13.5 range.
                    float bMaxDim = MathF.Sqrt(bSize.x * bSize.x + bSize.y * bSize.y + bSize.z * bSize.z);
                    if (bMaxDim < 2.0f) return; // too small to be a boat
                    if (bMaxDim > 13.5f) return; // too big to be one boat
                }

                System.Collections.Generic.List<nint> rendList = new();
                nint[] arr = GetComponentsInChildren(rootGo, _rendererTypeObj, includeInactive: includeInactiveRenderers);
                for (int k = 0; k < arr.Length; k++) rendList.Add(arr[k]);
                // rendCount equals the number of renderers found under the root, active only or
                // including inactive according to the flag.
                int rendCount = rendList.Count;
                if (rendCount < 2) return; // single-renderer assets are almost always props

                string ln = NormalizeBoatName(rootName);

                // Distance scoring: prefer boats close to the hint. When no
                // preferred boat is given and the boat has a fisher_place child,
                // the closer of the root and fisher_place counts. Small role /
                // name bonuses break near-ties between candidates.
                float horizDist = MathF.Sqrt((rp.x - nearPos.x) * (rp.x - nearPos.x) + (rp.z - nearPos.z) * (rp.z - nearPos.z));
                nint fisherTr = FindChildRecursive(rootTr, "fisher_place", 4);
                bool hasFisherPlace = IsAlive(fisherTr);
                float scoredDist = horizDist;
                // The fisher_place distance is used only without a preferred name. With a
                // preferred name the root distance is kept, so the name bonus dominates.
                if (hasFisherPlace && string.IsNullOrEmpty(prefNorm))
                {
                    Vector3 fp = GetPosition(fisherTr);
                    float fisherDist = MathF.Sqrt((fp.x - nearPos.x) * (fp.x - nearPos.x) + (fp.z - nearPos.z) * (fp.z - nearPos.z));
                    scoredDist = MathF.Min(horizDist, fisherDist);
                }
                // Worked example: an exact preferred match 30 m away with fisher_place, the ticket
                // name and 6 renderers scores 30-5000-300-120-25 = -5415. A non-preferred boat 2 m
                // away with a marker and 6 renderers scores 2-300-25 = -323, so the preferred boat
                // wins.
                float score = scoredDist;

                // SEARCH-TARGET BIAS: if the caller passed a preferred boat
                // name (the visible scene boat the UI is showing), give it
                // a big bonus when it matches this candidate. The user picks
                // the boat by clicking "SEARCH"; the lookup should not
                // silently use a different boat near the player.
                if (!string.IsNullOrEmpty(prefNorm))
                {
                    // Partial matches in either direction get half the bonus, for example
                    // preferred "sb_tour25" against candidate "sb_tour25_ticket".
                    if (ln == prefNorm) score -= 5000f;
                    else if (ln.Contains(prefNorm) || prefNorm.Contains(ln)) score -= 2500f;
                }

                // !! fisher_place ARE ONLY ON SOME ASSETS — strong role bonus.
                if (hasFisherPlace || IsAlive(FindChildRecursive(rootTr, "thruster", 4)) || IsAlive(FindChildRecursive(rootTr, "motor_place", 4)))
                    score -= 300f;

                // SB cutter special-case: prefer the ticket root when multiple
                // SB Cutter prefabs are nearby. This keeps the UI on the
                // visible boat prefab with fisher_place / thruster.
                if (ln == "sb_tour25_ticket") score -= 120f;

                // Larger root groups are more likely to be the whole visible
                // boat asset rather than an inner mesh with only a couple
                // renderers.
                if (rendCount >= 4) score -= 25f;

                // The comparison is strict, so on an equal score the candidate evaluated first is
                // kept.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestRoot = rootGo;
                    bestFoundName = rootName;
                    bestRendCount = rendCount;
                }
            }

            // Walk active GameObjects with renderers. Raw renderer hits are
            // children inside a boat (floors, hulls, details); climb to the
            // named boat root before scoring. Ignore generic pub/dock/ticket
            // sheds so host search does not accidentally use those as "the hull".
            // 'seenRoots' is now a HashSet defined before EvaluateCandidateRoot;
            // both the active-renderer sweep and the suppressed-pier-boat sweep
            // share it.
            foreach (nint r in rends)
            {
                if (!IsAlive(r)) continue;
                nint g = GetGameObjectFromComponent(r);
                if (!IsActiveInHierarchy(g)) continue;
                string name = GetObjectName(g);
                if (name.StartsWith("RF4MP_", System.StringComparison.Ordinal)) continue;
                string ln = name.ToLowerInvariant();
                // Cheap name match before walking the hierarchy so generic
                // scene clutter doesn't accidentally promote to a boat root.
                if (IsDisallowedBoatName(ln)) continue;
                // This keyword list also accepts "boat_glass". Such a hit can only reach scoring
                // through an ancestor, because IsValidBoatRootName rejects names containing
                // "_glass".
                if (!ln.Contains("omotor") && !ln.Contains("outboard_motor") && !ln.Contains("snd_engine")
                    && !ln.Contains("boat_glass")
                    && !ln.Contains("sb_tour") && !ln.StartsWith("sb_", System.StringComparison.Ordinal)
                    && !ln.Contains("altea_") && !ln.Contains("kostroma") && !ln.Contains("vamos_rb") && !ln.Contains("aluboat") && !ln.Contains("boat_vam") && !ln.Contains("us_boat") && !ln.Contains("wood_boat") && !ln.Contains("wooden_boat") && !ln.Contains("alu_boat") && !ln.Contains("motor_boat") && !ln.Contains("boat_rent") && !ln.Contains("kater") && !ln.Contains("lodka"))
                    continue;
                nint tr = GetTransformFromGameObject(g);
                if (!IsAlive(tr)) continue;
                Vector3 p = GetPosition(tr);
                // This is a full 3D distance on the renderer's position, unlike the horizontal
                // distance used for scoring the root.
                if (Vector3.Distance(p, nearPos) > maxDist) continue;
                if (_strippedClones.Contains(g)) continue;

                nint rootGo = System.IntPtr.Zero;
                string rootName = "";

                if (IsValidBoatRootName(ln))
                {
                    rootGo = g;
                    rootName = name;
                }

                // Same bounded 12-step climb and stop rules as in FindPlayableSceneBoatsNear. The
                // highest qualifying ancestor replaces the root name along with the root.
                nint cur = GetTransformParent(tr);
                for (int u = 0; u < 12 && IsAlive(cur); cur = GetTransformParent(cur), u++)
                {
                    nint pg = GetGameObjectFromComponent(cur);
                    if (!IsAlive(pg)) break;
                    string uName = GetObjectName(pg);
                    string ul = uName.ToLowerInvariant();
                    if (_strippedClones.Contains(pg) || uName.StartsWith("RF4MP_", System.StringComparison.Ordinal) || ul.Contains("no_script") || ul.Contains("longboat") || ul.Contains("cruise_ship"))
                    {
                        rootGo = System.IntPtr.Zero;
                        break;
                    }
                    if (ul == "boats" || ul == "boats_group" || ul == "base" || ul == "level_stuff" || ul.Contains("station") || ul.Contains("dock") || ul.Contains("pier") || ul.Contains("level") || ul == "environment" || ul == "props" || GetTransformChildCount(cur) > 250)
                        break; // stop at scene-container nodes to avoid picking up a parent group
                    if (IsValidBoatRootName(ul))
                    {
                        rootGo = pg;
                        rootName = uName;
                    }
                }

                if (!IsAlive(rootGo)) continue;
                // Active sweep: includeInactiveRenderers false keeps the bounds check and counts
                // only active renderers.
                EvaluateCandidateRoot(rootGo, rootName, includeInactiveRenderers: false);
            }

            // When the user explicitly picked a pier boat the engine no
            // longer exposes as 'active', we still want the lookup to
            // retarget its score against it. Sweep the suppressed-pier
            // set and run EvaluateCandidateRoot on each entry too.
            // includeInactive=true on the renderer query because the
            // entry was pulled out of the active set on purpose; without
            // it the renderer count check would reject the boat.
            if (!string.IsNullOrEmpty(prefNorm) && SuppressedPierBoats.Count > 0)
            {
                // Suppressed boats are scored only when a preferred name is given, and they skip
                // the maxDist prefilter that applies to the active sweep.
                foreach (nint sb in SuppressedPierBoats)
                {
                    if (!IsAlive(sb)) continue;
                    // The current object name is used as the root name, so it is normalized inside
                    // EvaluateCandidateRoot like the others.
                    EvaluateCandidateRoot(sb, GetObjectName(sb), includeInactiveRenderers: true);
                }
            }

            foundName = bestFoundName;
            // Logs the first search, and every search that has a preferred name. When nothing
            // matched, the score shows float.MaxValue.
            if (!_loggedBoatSearch || !string.IsNullOrEmpty(prefNorm))
            {
                _loggedBoatSearch = true;
                ModLog.Info($"FindSceneBoatRoot near ({nearPos.x:F1},{nearPos.y:F1},{nearPos.z:F1}) pref='{prefNorm}' waterY={(hasWater ? waterY.ToString("F2") : "n/a")}: found='{foundName}' (renderers={bestRendCount}, score={bestScore:F1})");
            }
            return bestRoot;
        }

        /// <summary>
        /// Exclusion words are tested before inclusion words. For example "kater_vam" is false
        /// because it contains "vam", while "starfish_x" is true.
        /// </summary>
        public static bool IsSeaCabinCutter(string boatKey)
        {
            if (string.IsNullOrWhiteSpace(boatKey)) return false;
            string key = NormalizeBoatName(boatKey);
            if (key.Contains("wood_boat") || key.Contains("aluboat") || key.Contains("vam") || key.Contains("rubber") || key.Contains("pvc")) return false;
            return key.StartsWith("sb_", System.StringComparison.Ordinal) || key.Contains("sb_tour") || key.Contains("cutter") || key.Contains("kater") || key.Contains("starfish");
        }

        private static bool IsAtvObjectName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Clone and numeric suffixes are stripped first, so "Quad_1_Red (Clone)" becomes
            // "quad_1_red" and then matches the quad_1 prefix rule.
            string ln = NormalizeBoatName(name);
            // Guard against our own RF4MP_ rigs and against a bare 'quad'
            // container, which would otherwise trip the ATV detector below.
            if (ln.Contains("rf4mp_") || ln == "quad") return false;
            if (ln == "quad_new" || ln == "quad1" || ln == "quad_1_" || ln.StartsWith("quad_1", System.StringComparison.Ordinal)) return true;
            if (ln.Contains("quad_bike") || ln.Contains("quadbike")) return true;
            // Splitting on these separators can produce empty tokens between neighbouring
            // separators. A match needs a token equal to an AtvExactTokens entry, and a containing
            // token does not count.
            string[] tokens = ln.Split(new[] { '_', ' ', '-', '.', '(', ')' });
            for (int i = 0; i < AtvExactTokens.Length; i++)
                for (int j = 0; j < tokens.Length; j++)
                    if (tokens[j] == AtvExactTokens[i]) return true;
            return false;
        }

        public static bool IsFisherInsideAtv(nint localFisherTr, nint localControllerTr, out nint atvTr)
        {
            // Walk parents pinning the first parent whose name matches the
            // ATV heuristics. Accepts either a fisher's own transform or
            // its RF4MP_ controller transform as starting points.
            nint WalkForAtv(nint start)
            {
                if (!IsAlive(start)) return System.IntPtr.Zero;
                // The walk begins at the parent, so the start transform's own name is never
                // tested.
                nint cur = GetTransformParent(start);
                // At most 8 ancestors are checked, and the nearest one whose name passes
                // IsAtvObjectName is returned.
                for (int u = 0; u < 8 && IsAlive(cur); cur = GetTransformParent(cur), u++)
                {
                    string pname = GetObjectName(cur);
                    if (IsAtvObjectName(pname)) return cur;
                }
                return System.IntPtr.Zero;
            }
            atvTr = System.IntPtr.Zero;
            atvTr = WalkForAtv(localFisherTr);
            // The controller transform is tried only when the walk from the fisher's own transform
            // found no match.
            if (!IsAlive(atvTr) && IsAlive(localControllerTr)) atvTr = WalkForAtv(localControllerTr);
            return IsAlive(atvTr);
        }
    }
}
