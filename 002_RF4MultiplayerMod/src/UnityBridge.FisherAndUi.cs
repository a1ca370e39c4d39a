/*
 * Bridges managed mod code to game objects in the IL2CPP runtime. It finds the local player's
 * Animator and the in-hand rod, reads the water height, toggles colliders and sets a flag on the
 * local fisher. It also builds a shared ripple-ring mesh, recolours renderers, loads PNGs into
 * textures and sprites, and swaps images, textures and label text on scene UI widgets. Each
 * runtime class and method is looked up lazily behind a resolved flag and then cached in shared
 * static fields. Value-type arguments go to Il2CppApi.Invoke as pointers to locals, and value-type
 * results come back boxed and are unboxed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RF4MultiplayerMod
{
    internal static partial class UnityBridge
    {
        /// <summary>
        /// Locate the local player's Animator. Priority order:
        ///   1. First Animator found walking up from camTr (up to 14 levels), skipping mod-created objects.
        ///   2. Closest Animator within 15 m that has a rig bone (DTF_R_GUN / ex_RightHand / ex_Hips)
        ///      or a "pers_m" name.
        /// Logs nearby candidates on every call that finds no match.
        /// </summary>
        public static IntPtr FindLocalPlayerAnimator(IntPtr camTr, HashSet<IntPtr> ignoreAnimators)
        {
            // The camera position is the reference point for the 15 m match radius and the 30 m
            // diagnostic radius below.
            Vector3 camPos = GetPosition(camTr);

            // ── Primary: walk up from camTr to find the parent GameObject with an Animator.
            IntPtr pCur = camTr;
            // The parent step sits in the loop header, so every `continue` still climbs one level.
            // At most 14 transforms are checked, starting with camTr itself.
            for (int i = 0; i < 14 && IsAlive(pCur); i++, pCur = GetTransformParent(pCur))
            {
                IntPtr go = GetGameObjectFromComponent(pCur);
                if (!IsAlive(go)) continue;
                IntPtr anim = GetComponent(go, _animatorTypeObj);
                if (!IsAlive(anim)) continue;
                if (ignoreAnimators.Contains(anim)) continue;
                string n = GetObjectName(go);
                // Objects whose names start with "RF4MP_" are created by the mod, so they are
                // never taken as the local player.
                if (n.StartsWith("RF4MP_", StringComparison.Ordinal)) continue;
                return anim;
            }

            // ── Secondary: scan all Animators for one that looks like the local player rig.
            IntPtr[] animators = FindAllObjectsOfType(_animatorTypeObj);
            IntPtr best = IntPtr.Zero;
            // Starts at 15 so only Animators within 15 m can win. Each accepted candidate lowers
            // the limit, so the nearest qualifying one is kept. A later candidate at exactly the
            // same distance replaces the earlier one, because only `dist > bestDist` is rejected.
            float bestDist = 15f;
            // The scan-start message is written only once per process, but the "not matched"
            // message further down repeats on every failed call.
            if (!_loggedAnimDiag && animators.Length > 0)
            {
                _loggedAnimDiag = true;
                ModLog.Info($"Scanning {animators.Length} Animators for local player rig near ({camPos.x:F1},{camPos.y:F1},{camPos.z:F1})...");
            }
            foreach (var anim in animators)
            {
                if (!IsAlive(anim) || ignoreAnimators.Contains(anim)) continue;
                IntPtr go = GetGameObjectFromComponent(anim);
                if (!IsAlive(go)) continue;
                string n = GetObjectName(go);
                if (n.StartsWith("RF4MP_", StringComparison.Ordinal)) continue;
                IntPtr tr = GetTransformFromGameObject(go);
                if (!IsAlive(tr)) continue;
                IntPtr parent = GetTransformParent(tr);
                // Only the immediate parent is checked for the mod prefix, which catches rigs
                // parented directly under a mod object.
                if (IsAlive(parent) && GetObjectName(parent).StartsWith("RF4MP_", StringComparison.Ordinal)) continue;
                float dist = Vector3.Distance(GetPosition(tr), camPos);
                if (dist > bestDist) continue;
                // Accept if bone hierarchy available OR strong name signal (pers_m).
                bool hasBones = IsAlive(FindChildRecursive(tr, "DTF_R_GUN", 10))
                             || IsAlive(FindChildRecursive(tr, "ex_RightHand", 10))
                             || IsAlive(FindChildRecursive(tr, "ex_Hips", 6));
                // A name containing "pers_m" in any letter case is enough on its own, even when
                // none of the three bones is found within the search depths (10, 10 and 6).
                bool namePersM = n.IndexOf("pers_m", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!hasBones && !namePersM) continue;
                bestDist = dist;
                best = anim;
            }
            if (best == IntPtr.Zero && animators.Length > 0)
            {
                // Log nearby candidates for diagnostics.
                var debug = new List<string>();
                foreach (var anim in animators)
                {
                    if (!IsAlive(anim) || ignoreAnimators.Contains(anim)) continue;
                    IntPtr go = GetGameObjectFromComponent(anim);
                    if (!IsAlive(go)) continue;
                    IntPtr tr = GetTransformFromGameObject(go);
                    if (!IsAlive(tr)) continue;
                    float d = Vector3.Distance(GetPosition(tr), camPos);
                    // The diagnostic list keeps at most 8 Animators closer than 30 m, in scan
                    // order rather than by distance.
                    if (d >= 30f) continue;
                    if (debug.Count >= 8) break;
                    debug.Add($"{GetObjectName(go)}@{d:F1}m");
                }
                ModLog.Info($"Local Animator not matched yet (total={animators.Length}). Nearby: {string.Join(", ", debug)}");
            }
            return best;
        }

        // ── Textures / Sprites ──

        private static unsafe IntPtr LoadTextureFromFile(string path)
        {
            // Without the Texture2D class, its two-int constructor, ImageConversion.LoadImage or
            // the byte class, no texture can be built, so the method gives up with IntPtr.Zero.
            if (_texture2DClass == IntPtr.Zero || _tex2DCtor2 == IntPtr.Zero || _imageConvLoadImage2 == IntPtr.Zero || _byteClass == IntPtr.Zero)
                return IntPtr.Zero;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);

                IntPtr tex = Il2CppApi.il2cpp_object_new(_texture2DClass);
                // The texture is created at 2x2 as a placeholder. Unity's LoadImage resizes it to
                // the decoded image's dimensions.
                int w = 2, h = 2;
                IntPtr* wh = stackalloc IntPtr[2];
                wh[0] = (IntPtr)(&w);
                wh[1] = (IntPtr)(&h);
                Il2CppApi.Invoke(_tex2DCtor2, tex, wh, "Texture2D.ctor(2,2)");

                // The file bytes are copied into a runtime byte[] because LoadImage takes a
                // managed array from the runtime, not a C# one.
                IntPtr arr = Il2CppApi.NewStructArray<byte>(_byteClass, bytes);
                IntPtr* la = stackalloc IntPtr[2];
                la[0] = tex; la[1] = arr;
                Il2CppApi.Invoke(_imageConvLoadImage2, IntPtr.Zero, la, "ImageConversion.LoadImage");

                return tex;
            }
            catch (Exception ex)
            {
                ModLog.Error("Failed to load texture " + path, ex);
                return IntPtr.Zero;
            }
        }

        // ── Scene object queries ──

        public static IntPtr[] FindAllColliders()
        {
            // If the Collider type object was never resolved, an empty array is returned instead
            // of querying with a null type.
            if (_colliderTypeObj == IntPtr.Zero) return Array.Empty<IntPtr>();
            return FindAllObjectsOfType(_colliderTypeObj);
        }

        public static IntPtr[] FindAllCameras()
        {
            if (_cameraTypeObj == IntPtr.Zero) return Array.Empty<IntPtr>();
            return FindAllObjectsOfType(_cameraTypeObj);
        }

        // ── Water surface query: RF4's own deghjmihlcf wrapper, then Crest OceanRenderer.

        public static unsafe bool TryGetExactWaterLevel(out float waterY)
        {
            // waterY is 0 on every false return, so callers must check the result before using it.
            waterY = 0f;
            try
            {
                // The flag is set before any lookup, so resolution runs only once even if classes
                // or members are missing. The sources that resolved stay usable on later calls.
                if (!_waterLevelResolved)
                {
                    _waterLevelResolved = true;
                    _waterClass = Il2CppApi.FindClassInAllAssemblies("", "deghjmihlcf");
                    if (_waterClass != IntPtr.Zero)
                    {
                        _waterInstanceField = Il2CppApi.il2cpp_class_get_field_from_name(_waterClass, "ejmefkcbijj");
                        _waterLevelMethod = Il2CppApi.GetMethod(_waterClass, "eioinjodlag", 0);
                    }
                    _oceanClass = Il2CppApi.FindClassInAllAssemblies("Crest", "OceanRenderer");
                    if (_oceanClass != IntPtr.Zero)
                    {
                        _oceanGetInstance = Il2CppApi.GetMethod(_oceanClass, "get_Instance", 0);
                        _oceanGetSeaLevel = Il2CppApi.GetMethod(_oceanClass, "get_SeaLevel", 0);
                    }
                    ModLog.Info($"[WaterLevel] Resolved RF4 water API: waterClass={_waterClass != IntPtr.Zero}, field={_waterInstanceField != IntPtr.Zero}, method={_waterLevelMethod != IntPtr.Zero}, ocean={_oceanClass != IntPtr.Zero}");
                }

                if (_waterClass != IntPtr.Zero && _waterInstanceField != IntPtr.Zero && _waterLevelMethod != IntPtr.Zero)
                {
                    IntPtr waterObj = IntPtr.Zero;
                    // The instance is held in a static field, so it is read with the static-field
                    // getter into a local pointer rather than from an object.
                    Il2CppApi.il2cpp_field_static_get_value(_waterInstanceField, (IntPtr)(&waterObj));
                    if (IsAlive(waterObj))
                    {
                        IntPtr ret = Il2CppApi.Invoke(_waterLevelMethod, waterObj, null, "deghjmihlcf.eioinjodlag");
                        if (ret != IntPtr.Zero)
                        {
                            // The zero-argument method returns a boxed float, which is unboxed and
                            // read directly.
                            float y = *(float*)Il2CppApi.il2cpp_object_unbox(ret);
                            // Values outside -200 to 500 are treated as invalid. For example, y =
                            // 1000 skips this source and falls through to OceanRenderer.
                            if (float.IsFinite(y) && y > -200f && y < 500f)
                            {
                                waterY = y;
                                return true;
                            }
                        }
                    }
                }

                // This is the fallback source, OceanRenderer.Instance.SeaLevel, used when the
                // first source is missing, has no live instance or gives an out-of-range value.
                if (_oceanGetInstance != IntPtr.Zero && _oceanGetSeaLevel != IntPtr.Zero)
                {
                    IntPtr ocean = Il2CppApi.Invoke(_oceanGetInstance, IntPtr.Zero, null, "OceanRenderer.get_Instance");
                    if (IsAlive(ocean))
                    {
                        IntPtr ret = Il2CppApi.Invoke(_oceanGetSeaLevel, ocean, null, "OceanRenderer.get_SeaLevel");
                        if (ret != IntPtr.Zero)
                        {
                            float y = *(float*)Il2CppApi.il2cpp_object_unbox(ret);
                            if (float.IsFinite(y) && y > -200f && y < 500f)
                            {
                                waterY = y;
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        public static void SetColliderEnabled(IntPtr collider, bool enabled)
        {
            if (!IsAlive(collider)) return;
            unsafe
            {
                // Collider.set_enabled is looked up from the physics module on first use only. If
                // it is missing, every later call returns without doing anything.
                if (!_colliderSetEnabledResolved)
                {
                    _colliderSetEnabledResolved = true;
                    var colliderClass = Il2CppApi.GetClass("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider");
                    if (colliderClass != IntPtr.Zero)
                        _colliderSetEnabled = Il2CppApi.GetMethod(colliderClass, "set_enabled", 1);
                }
                if (_colliderSetEnabled == IntPtr.Zero) return;
                // A bool argument is passed to the runtime as a pointer to a one-byte value.
                byte b = enabled ? (byte)1 : (byte)0;
                IntPtr* args = stackalloc IntPtr[1];
                args[0] = (IntPtr)(&b);
                Il2CppApi.Invoke(_colliderSetEnabled, collider, args, "Collider.set_enabled");
            }
        }

        public static void ResetFisherApiCache()
        {
            // Only the cached component is cleared. Resolved classes and fields are kept, so the
            // next lookup searches the scene again without resolving the API again.
            _cachedFisherComp = IntPtr.Zero;
        }

        private static void EnsureFisherApiResolved()
        {
            if (_fisherApiResolved) return;
            // The flag is set before the try, so a failed resolution is not retried. Missing
            // members stay IntPtr.Zero, and the callers check for that.
            _fisherApiResolved = true;
            try
            {
                // The namespaced lookup is tried first, then the global namespace.
                _fisherClass = Il2CppApi.FindClassInAllAssemblies("RF4.Client.FishingScene", "Fisher");
                if (_fisherClass == IntPtr.Zero) _fisherClass = Il2CppApi.FindClassInAllAssemblies("", "Fisher");
                if (_fisherClass != IntPtr.Zero)
                {
                    _fisherTypeObj = Il2CppApi.GetSystemTypeObject(_fisherClass);
                    _fisherWalkField = Il2CppApi.il2cpp_class_get_field_from_name(_fisherClass, "niilfpdfpdo");
                    _fisherSetInHandField = Il2CppApi.il2cpp_class_get_field_from_name(_fisherClass, "jfmipmgioae");
                }
                _fishingSetClass = Il2CppApi.FindClassInAllAssemblies("RF4.Client.FishingScene", "FishingSet");
                if (_fishingSetClass == IntPtr.Zero) _fishingSetClass = Il2CppApi.FindClassInAllAssemblies("", "FishingSet");
                if (_fishingSetClass != IntPtr.Zero) _fishingSetGetRod = Il2CppApi.GetMethod(_fishingSetClass, "pkaeiobnhao", 0);
                ModLog.Info($"[FisherAPI] Resolved RF4 Fisher/FishingSet: fisher={_fisherClass != IntPtr.Zero}, walkField={_fisherWalkField != IntPtr.Zero}, setField={_fisherSetInHandField != IntPtr.Zero}, getRod={_fishingSetGetRod != IntPtr.Zero}");
            }
            catch { }
        }

        private static IntPtr ResolveLocalFisherComponent(IntPtr localFisherTr)
        {
            EnsureFisherApiResolved();
            if (_fisherTypeObj == IntPtr.Zero) return IntPtr.Zero;
            // The cached component is reused while it stays alive. If it dies, the search below
            // runs again.
            if (IsAlive(_cachedFisherComp)) return _cachedFisherComp;
            try
            {
                IntPtr cur = localFisherTr;
                // This walks from localFisherTr up through at most 6 transforms, itself included,
                // looking for a Fisher component.
                for (int i = 0; i < 6 && IsAlive(cur); i++, cur = GetTransformParent(cur))
                {
                    IntPtr go = GetGameObjectFromComponent(cur);
                    if (!IsAlive(go)) continue;
                    IntPtr comp = GetComponent(go, _fisherTypeObj);
                    if (IsAlive(comp)) { _cachedFisherComp = comp; return comp; }
                }
                IntPtr[] all = FindAllObjectsOfType(_fisherTypeObj);
                // The fallback takes the first live Fisher in the scene, whatever hierarchy it
                // belongs to.
                for (int i = 0; i < all.Length; i++) if (IsAlive(all[i])) { _cachedFisherComp = all[i]; return all[i]; }
            }
            catch { }
            return IntPtr.Zero;
        }

        /// <summary>Force RF4 Fisher.niilfpdfpdo (walking allowed flag) on the local fisher.</summary>
        public static unsafe bool SetLocalFisherWalkingAllowed(IntPtr localFisherTr, bool allowed)
        {
            try
            {
                IntPtr comp = ResolveLocalFisherComponent(localFisherTr);
                if (!IsAlive(comp) || _fisherWalkField == IntPtr.Zero) return false;
                // The flag is written as a single byte straight into the component's field,
                // without going through any setter.
                byte b = allowed ? (byte)1 : (byte)0;
                Il2CppApi.il2cpp_field_set_value(comp, _fisherWalkField, (IntPtr)(&b));
                return true;
            }
            catch { return false; }
        }

        /// <summary>Returns the transform of RF4's active in-hand rod (FishingSet.pkaeiobnhao()) or of the fishing set itself, if one is active.</summary>
        public static unsafe bool TryGetActiveFishingSetRodTransform(IntPtr localFisherTr, out IntPtr rodTr, out string rodName)
        {
            rodTr = IntPtr.Zero; rodName = "";
            try
            {
                IntPtr comp = ResolveLocalFisherComponent(localFisherTr);
                if (!IsAlive(comp) || _fisherSetInHandField == IntPtr.Zero) return false;
                IntPtr setObj = IntPtr.Zero;
                // The field holds an object reference, so the pointer itself is copied into
                // setObj.
                Il2CppApi.il2cpp_field_get_value(comp, _fisherSetInHandField, (IntPtr)(&setObj));
                if (!IsAlive(setObj)) return false;
                IntPtr rodObj = IntPtr.Zero;
                if (_fishingSetGetRod != IntPtr.Zero) rodObj = Il2CppApi.Invoke(_fishingSetGetRod, setObj, null, "FishingSet.pkaeiobnhao");
                // The rod from pkaeiobnhao is tried before the set object, so the rod wins
                // whenever it has an active transform.
                IntPtr[] candidates = new[] { rodObj, setObj };
                for (int i = 0; i < candidates.Length; i++)
                {
                    IntPtr p = candidates[i];
                    if (!IsAlive(p)) continue;
                    IntPtr rt = GetTransformFromComponent(p);
                    // If p is not a component, it is treated as a GameObject to get its transform.
                    if (!IsAlive(rt)) rt = GetTransformFromGameObject(p);
                    if (!IsAlive(rt)) continue;
                    IntPtr go = GetGameObjectFromComponent(rt);
                    // Inactive objects are skipped, so a holstered set or rod gives false rather
                    // than a hidden transform.
                    if (!IsAlive(go) || !IsActiveInHierarchy(go)) continue;
                    rodTr = rt; rodName = GetObjectName(go);
                    return true;
                }
            }
            catch { }
            return false;
        }

        // ── Renderer colours ──

        public static unsafe void SetRendererAlphaColor(IntPtr go, Color color)
        {
            if (!IsAlive(go) || _rendererTypeObj == IntPtr.Zero) return;
            // The `true` argument includes inactive child renderers as well.
            IntPtr[] renderers = GetComponentsInChildren(go, _rendererTypeObj, true);
            if (renderers.Length == 0) return;
            IntPtr shader = FindShaderByNames(new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default", "Unlit/Transparent" });
            IntPtr* args = stackalloc IntPtr[1];
            foreach (var r in renderers)
            {
                if (!IsAlive(r)) continue;
                // The check runs at the first live renderer. If the shader or material members are
                // missing, the whole object is handed to SetRendererUnlitColor once and the loop
                // ends.
                if (!IsAlive(shader) || _materialCtorShader == IntPtr.Zero || _rendererSetMaterial == IntPtr.Zero)
                {
                    SetRendererUnlitColor(go, color);
                    return;
                }
                // Each renderer gets its own new Material, so changing one ring's colour later
                // does not affect other objects.
                IntPtr mat = Il2CppApi.il2cpp_object_new(_materialClass);
                args[0] = shader;
                Il2CppApi.Invoke(_materialCtorShader, mat, args, "AlphaMat.ctor");
                if (_materialSetColor != IntPtr.Zero)
                {
                    // The Color struct is passed by pointer, so it has to stay a local for the
                    // duration of the call.
                    args[0] = (IntPtr)(&color);
                    Il2CppApi.Invoke(_materialSetColor, mat, args, "AlphaMat.set_color");
                }
                args[0] = mat;
                Il2CppApi.Invoke(_rendererSetMaterial, r, args, "Renderer.set_material");
            }
        }

        public static unsafe void UpdateRendererMaterialColor(IntPtr go, Color color)
        {
            // This needs Renderer.get_material and Material.set_color. Without either, nothing is
            // changed.
            if (!IsAlive(go) || _rendererTypeObj == IntPtr.Zero || _rendererGetMaterial == IntPtr.Zero || _materialSetColor == IntPtr.Zero)
                return;
            // Unlike SetRendererAlphaColor, inactive children are excluded here.
            IntPtr[] renderers = GetComponentsInChildren(go, _rendererTypeObj, false);
            IntPtr* args = stackalloc IntPtr[1];
            foreach (var r in renderers)
            {
                if (!IsAlive(r)) continue;
                // Unity's Renderer.material returns the renderer's own material instance, so only
                // this renderer's colour changes.
                IntPtr mat = Il2CppApi.Invoke(_rendererGetMaterial, r, null, "Renderer.get_material");
                if (!IsAlive(mat)) continue;
                args[0] = (IntPtr)(&color);
                Il2CppApi.Invoke(_materialSetColor, mat, args, "Material.set_color");
            }
        }

        // ── Water ripple ring (flat annulus mesh, built once) ──

        public static IntPtr CreateWaterRippleRing(string name, Color color)
        {
            // The annulus data is built on the first call and cached in a static field. Every
            // later ring reuses the same vertex arrays.
            if (_rippleRingMeshData == null)
            {
                const int segments = 48;
                // The outer radius is 1. With an inner radius of 0.86 the band is 0.14 units wide
                // before any scaling.
                const float innerRadius = 0.86f;
                // There are two vertices per segment, inner then outer, so 48 segments give 96
                // vertices and 48 x 6 = 288 triangle indices.
                var verts = new Vector3[segments * 2];
                var normals = new Vector3[segments * 2];
                var uvs = new Vector2[segments * 2];
                var tris = new int[segments * 6];
                for (int i = 0; i < segments; i++)
                {
                    float angle = i / (float)segments * MathF.PI * 2f;
                    float cos = MathF.Cos(angle);
                    float sin = MathF.Sin(angle);
                    verts[i * 2] = new Vector3(cos * innerRadius, 0f, sin * innerRadius);
                    verts[i * 2 + 1] = new Vector3(cos, 0f, sin);
                    normals[i * 2] = Vector3.Up;
                    normals[i * 2 + 1] = Vector3.Up;
                    // U runs around the ring from 0 toward 1, and V is 0 on the inner edge and 1
                    // on the outer edge.
                    uvs[i * 2] = new Vector2(i / (float)segments, 0f);
                    uvs[i * 2 + 1] = new Vector2(i / (float)segments, 1f);
                    // The modulo closes the ring. For i = 47, next becomes 0, so the last quad
                    // joins the first vertex pair.
                    int next = (i + 1) % segments;
                    int t = i * 6;
                    // Each quad is split into two triangles: (inner i, outer next, outer i) and
                    // (inner i, inner next, outer next).
                    tris[t] = i * 2;
                    tris[t + 1] = next * 2 + 1;
                    tris[t + 2] = i * 2 + 1;
                    tris[t + 3] = i * 2;
                    tris[t + 4] = next * 2;
                    tris[t + 5] = next * 2 + 1;
                }
                _rippleRingMeshData = new ObjMeshData
                {
                    Vertices = verts,
                    Normals = normals,
                    UVs = uvs,
                    Triangles = tris,
                    HasNormals = true
                };
            }
            // The mesh is created with the colour and then given alpha materials, so the ring's
            // colour can take transparency from color.
            IntPtr obj = CreateCustomMeshObject(name, _rippleRingMeshData, null, color);
            if (IsAlive(obj))
                SetRendererAlphaColor(obj, color);
            return obj;
        }

        // ── UI branding (UnityEngine.UI Image/RawImage, NGUI UITexture/UILabel) ──

        private static void EnsureUiBrandingApi()
        {
            // Like the other resolvers, this runs once. A failed or partial lookup leaves the
            // affected members at IntPtr.Zero, and the getters and setters then return defaults.
            if (_uiBrandingResolved) return;
            _uiBrandingResolved = true;
            try
            {
                IntPtr imageClass = Il2CppApi.GetClass("UnityEngine.UI.dll", "UnityEngine.UI", "Image");
                if (imageClass != IntPtr.Zero)
                {
                    _uiImageTypeObj = Il2CppApi.GetSystemTypeObject(imageClass);
                    _uiImageGetSprite = Il2CppApi.GetMethod(imageClass, "get_sprite", 0);
                    _uiImageSetSprite = Il2CppApi.GetMethod(imageClass, "set_sprite", 1);
                    _uiImageSetPreserveAspect = Il2CppApi.GetMethod(imageClass, "set_preserveAspect", 1);
                }
                IntPtr rawImageClass = Il2CppApi.GetClass("UnityEngine.UI.dll", "UnityEngine.UI", "RawImage");
                if (rawImageClass != IntPtr.Zero)
                {
                    _uiRawImageTypeObj = Il2CppApi.GetSystemTypeObject(rawImageClass);
                    _uiRawImageGetTexture = Il2CppApi.GetMethod(rawImageClass, "get_texture", 0);
                    _uiRawImageSetTexture = Il2CppApi.GetMethod(rawImageClass, "set_texture", 1);
                }
                // UITexture and UILabel are looked up in Assembly-CSharp with no namespace.
                IntPtr uiTextureClass = Il2CppApi.GetClass("Assembly-CSharp.dll", "", "UITexture");
                if (uiTextureClass != IntPtr.Zero)
                {
                    _nguiTextureTypeObj = Il2CppApi.GetSystemTypeObject(uiTextureClass);
                    _nguiTextureGetMainTex = Il2CppApi.GetMethod(uiTextureClass, "get_mainTexture", 0);
                    _nguiTextureSetMainTex = Il2CppApi.GetMethod(uiTextureClass, "set_mainTexture", 1);
                }
                IntPtr uiLabelClass = Il2CppApi.GetClass("Assembly-CSharp.dll", "", "UILabel");
                if (uiLabelClass != IntPtr.Zero)
                {
                    _nguiLabelTypeObj = Il2CppApi.GetSystemTypeObject(uiLabelClass);
                    _nguiLabelGetText = Il2CppApi.GetMethod(uiLabelClass, "get_text", 0);
                    _nguiLabelSetText = Il2CppApi.GetMethod(uiLabelClass, "set_text", 1);
                }
                IntPtr spriteClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Sprite");
                if (spriteClass != IntPtr.Zero)
                    _spriteCreate4 = Il2CppApi.GetMethod(spriteClass, "Create", 4);
                IntPtr textureClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Texture");
                if (textureClass != IntPtr.Zero)
                {
                    _texGetWidth = Il2CppApi.GetMethod(textureClass, "get_width", 0);
                    _texGetHeight = Il2CppApi.GetMethod(textureClass, "get_height", 0);
                }
                IntPtr objectClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Object");
                if (objectClass != IntPtr.Zero)
                    _objSetHideFlags = Il2CppApi.GetMethod(objectClass, "set_hideFlags", 1);
            }
            catch (Exception ex)
            {
                ModLog.Error("[Branding] Failed resolving UI.Image/Sprite API", ex);
            }
        }

        public static unsafe bool LoadPersistentLogoTextureAndSprite(string pngPath, out IntPtr tex, out IntPtr sprite)
        {
            // 32 is Unity's HideFlags.DontUnloadUnusedAsset. It stops Resources.UnloadUnusedAssets
            // from destroying the logo assets.
            const int HideFlagsDontUnloadUnusedAsset = 32;
            tex = IntPtr.Zero;
            sprite = IntPtr.Zero;
            EnsureUiBrandingApi();
            if (_texture2DClass == IntPtr.Zero || _tex2DCtor2 == IntPtr.Zero || _imageConvLoadImage2 == IntPtr.Zero || _byteClass == IntPtr.Zero)
                return false;
            try
            {
                byte[] bytes = File.ReadAllBytes(pngPath);
                // Files shorter than 128 bytes are rejected before any runtime objects are
                // allocated.
                if (bytes.Length < 128) return false;

                IntPtr logoTex = Il2CppApi.il2cpp_object_new(_texture2DClass);
                int w = 2, h = 2;
                IntPtr* wh = stackalloc IntPtr[2];
                wh[0] = (IntPtr)(&w);
                wh[1] = (IntPtr)(&h);
                Il2CppApi.Invoke(_tex2DCtor2, logoTex, wh, "Texture2D.ctor(logo)");

                IntPtr arr = Il2CppApi.NewStructArray<byte>(_byteClass, bytes);
                IntPtr* la = stackalloc IntPtr[2];
                la[0] = logoTex; la[1] = arr;
                IntPtr ok = Il2CppApi.Invoke(_imageConvLoadImage2, IntPtr.Zero, la, "ImageConversion.LoadImage(logo)");
                // LoadImage returns a boxed bool, so the first byte of the unboxed value decides
                // success.
                bool loaded = ok != IntPtr.Zero && *(byte*)Il2CppApi.il2cpp_object_unbox(ok) != 0;
                if (!loaded || !IsAlive(logoTex)) return false;

                // A pinned GC handle roots the texture so the runtime collector cannot free it.
                // The handle is not stored, so it stays rooted for the process lifetime.
                Il2CppApi.il2cpp_gchandle_new(logoTex, true);
                if (_objSetHideFlags != IntPtr.Zero)
                {
                    int flags = HideFlagsDontUnloadUnusedAsset;
                    IntPtr* fa = stackalloc IntPtr[1];
                    fa[0] = (IntPtr)(&flags);
                    Il2CppApi.Invoke(_objSetHideFlags, logoTex, fa, "Object.set_hideFlags(logoTex)");
                }
                tex = logoTex;

                // 512 is used only when the width and height getters are unavailable or return
                // nothing.
                int width = 512, height = 512;
                if (_texGetWidth != IntPtr.Zero && _texGetHeight != IntPtr.Zero)
                {
                    IntPtr wRet = Il2CppApi.Invoke(_texGetWidth, logoTex, null, "Texture.get_width");
                    IntPtr hRet = Il2CppApi.Invoke(_texGetHeight, logoTex, null, "Texture.get_height");
                    if (wRet != IntPtr.Zero) width = *(int*)Il2CppApi.il2cpp_object_unbox(wRet);
                    if (hRet != IntPtr.Zero) height = *(int*)Il2CppApi.il2cpp_object_unbox(hRet);
                }

                // Textures of 8 pixels or less on a side get no sprite. The method still succeeds
                // with only the texture set.
                if (_spriteCreate4 != IntPtr.Zero && width > 8 && height > 8)
                {
                    // The sprite covers the whole texture, uses a centre pivot and 100 pixels per
                    // unit. The struct arguments are passed by pointer.
                    UnityRect rect = new UnityRect { x = 0f, y = 0f, width = width, height = height };
                    Vector2 pivot = new Vector2(0.5f, 0.5f);
                    float pixelsPerUnit = 100f;
                    IntPtr* sa = stackalloc IntPtr[4];
                    sa[0] = logoTex;
                    sa[1] = (IntPtr)(&rect);
                    sa[2] = (IntPtr)(&pivot);
                    sa[3] = (IntPtr)(&pixelsPerUnit);
                    IntPtr logoSprite = Il2CppApi.Invoke(_spriteCreate4, IntPtr.Zero, sa, "Sprite.Create(logo)");
                    if (IsAlive(logoSprite))
                    {
                        Il2CppApi.il2cpp_gchandle_new(logoSprite, true);
                        if (_objSetHideFlags != IntPtr.Zero)
                        {
                            int flags = HideFlagsDontUnloadUnusedAsset;
                            IntPtr* fa = stackalloc IntPtr[1];
                            fa[0] = (IntPtr)(&flags);
                            Il2CppApi.Invoke(_objSetHideFlags, logoSprite, fa, "Object.set_hideFlags(logoSprite)");
                        }
                        sprite = logoSprite;
                    }
                }
                // Success depends on the texture alone. A failed sprite creation leaves sprite at
                // IntPtr.Zero but still returns true.
                return IsAlive(tex);
            }
            catch (Exception ex)
            {
                ModLog.Error("[Branding] LoadPersistentLogoTextureAndSprite failed", ex);
                return false;
            }
        }

        public static IntPtr[] FindAllUiImages()
        {
            EnsureUiBrandingApi();
            // These Find helpers resolve the UI API on demand and return an empty array when their
            // type is unavailable.
            if (_uiImageTypeObj == IntPtr.Zero) return Array.Empty<IntPtr>();
            return FindAllObjectsOfType(_uiImageTypeObj);
        }

        public static IntPtr[] FindAllUiRawImages()
        {
            EnsureUiBrandingApi();
            if (_uiRawImageTypeObj == IntPtr.Zero) return Array.Empty<IntPtr>();
            return FindAllObjectsOfType(_uiRawImageTypeObj);
        }

        public static unsafe IntPtr GetUiImageSprite(IntPtr img)
        {
            if (!IsAlive(img) || _uiImageGetSprite == IntPtr.Zero) return IntPtr.Zero;
            return Il2CppApi.Invoke(_uiImageGetSprite, img, null, "Image.get_sprite");
        }

        public static unsafe bool SetUiImageSprite(IntPtr img, IntPtr sprite, bool preserveAspect)
        {
            // Both the image and the sprite must be live. A dead sprite is rejected rather than
            // clearing the image.
            if (!IsAlive(img) || !IsAlive(sprite) || _uiImageSetSprite == IntPtr.Zero) return false;
            IntPtr* args = stackalloc IntPtr[1];
            args[0] = sprite;
            Il2CppApi.Invoke(_uiImageSetSprite, img, args, "Image.set_sprite");
            // Preserve-aspect is applied only when its setter resolved, but the sprite change
            // alone already counts as success.
            if (_uiImageSetPreserveAspect != IntPtr.Zero)
            {
                byte b = preserveAspect ? (byte)1 : (byte)0;
                args[0] = (IntPtr)(&b);
                Il2CppApi.Invoke(_uiImageSetPreserveAspect, img, args, "Image.set_preserveAspect");
            }
            return true;
        }

        public static unsafe IntPtr GetUiRawImageTexture(IntPtr rawImg)
        {
            if (!IsAlive(rawImg) || _uiRawImageGetTexture == IntPtr.Zero) return IntPtr.Zero;
            return Il2CppApi.Invoke(_uiRawImageGetTexture, rawImg, null, "RawImage.get_texture");
        }

        public static unsafe bool SetUiRawImageTexture(IntPtr rawImg, IntPtr tex)
        {
            if (!IsAlive(rawImg) || !IsAlive(tex) || _uiRawImageSetTexture == IntPtr.Zero) return false;
            IntPtr* args = stackalloc IntPtr[1];
            args[0] = tex;
            Il2CppApi.Invoke(_uiRawImageSetTexture, rawImg, args, "RawImage.set_texture");
            return true;
        }

        public static IntPtr[] FindAllNguiTextures()
        {
            EnsureUiBrandingApi();
            if (_nguiTextureTypeObj == IntPtr.Zero) return Array.Empty<IntPtr>();
            return FindAllObjectsOfType(_nguiTextureTypeObj);
        }

        public static unsafe IntPtr GetNguiTextureMainTex(IntPtr uiTex)
        {
            if (!IsAlive(uiTex) || _nguiTextureGetMainTex == IntPtr.Zero) return IntPtr.Zero;
            return Il2CppApi.Invoke(_nguiTextureGetMainTex, uiTex, null, "UITexture.get_mainTexture");
        }

        public static unsafe bool SetNguiTextureMainTex(IntPtr uiTex, IntPtr tex)
        {
            if (!IsAlive(uiTex) || !IsAlive(tex) || _nguiTextureSetMainTex == IntPtr.Zero) return false;
            IntPtr* args = stackalloc IntPtr[1];
            args[0] = tex;
            Il2CppApi.Invoke(_nguiTextureSetMainTex, uiTex, args, "UITexture.set_mainTexture");
            return true;
        }

        public static IntPtr[] FindAllNguiLabels()
        {
            EnsureUiBrandingApi();
            if (_nguiLabelTypeObj == IntPtr.Zero) return Array.Empty<IntPtr>();
            return FindAllObjectsOfType(_nguiLabelTypeObj);
        }

        public static unsafe string GetNguiLabelText(IntPtr lbl)
        {
            if (!IsAlive(lbl) || _nguiLabelGetText == IntPtr.Zero) return "";
            // The returned runtime string is converted with ReadString, and an empty string is
            // returned when the label or getter is unavailable.
            return Il2CppApi.ReadString(Il2CppApi.Invoke(_nguiLabelGetText, lbl, null, "UILabel.get_text"));
        }

        public static unsafe bool SetNguiLabelText(IntPtr lbl, string text)
        {
            if (!IsAlive(lbl) || _nguiLabelSetText == IntPtr.Zero) return false;
            IntPtr* args = stackalloc IntPtr[1];
            // A null text is sent as an empty runtime string rather than a null reference.
            args[0] = Il2CppApi.NewString(text ?? "");
            Il2CppApi.Invoke(_nguiLabelSetText, lbl, args, "UILabel.set_text");
            return true;
        }
    }
}
