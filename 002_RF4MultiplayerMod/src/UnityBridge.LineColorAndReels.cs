/*
 * Works out the equipped fishing line's colour as an uppercase RRGGBB hex string and tints the
 * line meshes inside a reel with such a colour. It also finds a reel's handle, rotor and spool
 * transforms by scoring their names, resizes and seats bait clones on a hook, creates headlamp
 * spot lights and checks for a nearby game light. The rest are thin wrappers that reach Unity
 * objects through stored method handles passed to Invoke, or through internal-call delegates. The
 * colour detection works in layers. The line renderer's start colour times its material colour
 * comes first. The main-texture colour, the spool colour and name keywords each replace the result
 * only while it is still near-white, and a brightness floor is applied last. Most wrappers return
 * "", zero or an empty array when their handle is missing or the object is not alive, so callers
 * must handle those values.
 */
using System;
using System.Collections.Generic;
using static RF4MultiplayerMod.Il2CppApi;
using static RF4MultiplayerMod.RigAndRodSync;

namespace RF4MultiplayerMod;

internal static partial class UnityBridge
{
    /// <summary>
    /// Takes the LineRenderer and the rod socket transform. Either may be dead; the missing sources
    /// simply stay white. Example: a start colour of (1,1,1) and a material colour of
    /// (0.95,0.95,0.95) give saturation 0 and luminance 0.95. That counts as neutral, so the
    /// texture, spool and name-hint steps each get a chance to replace it.
    /// </summary>
    public static unsafe string DetectLineColorHex(nint lr, nint rodSocketTr)
    {
        // An empty string comes back only when both inputs are dead. With one of them alive, the
        // method always ends with a six-digit hex value.
        if (!IsAlive(lr) && !IsAlive(rodSocketTr)) return "";

        // 1. Get LineRenderer Start Color
        Color lrStart = new Color(1f, 1f, 1f, 1f);
        // If the internal call is not bound, lrStart stays white. White is neutral in the multiply
        // below, so the material colour alone decides.
        if (IsAlive(lr) && _icallLrGetStartColor != null) {
            _icallLrGetStartColor(lr, out lrStart);
        }

        // 2. Read Material & Texture Info
        Color matColor = new Color(1f, 1f, 1f, 1f);
        string nameHint = "";

        nint mat = nint.Zero;
        if (IsAlive(lr)) {
            // The shared material is tried first. get_material is used only when the shared one is
            // not alive, or when its handle is unset.
            if (_rendererGetSharedMaterial != nint.Zero) mat = Invoke(_rendererGetSharedMaterial, lr, null, "LR.get_sharedMaterial");
            if (!IsAlive(mat) && _rendererGetMaterial != nint.Zero) mat = Invoke(_rendererGetMaterial, lr, null, "LR.get_material");
        }

        bool preferTextureColor = false;
        Color texColor = new Color(1f, 1f, 1f, 1f);

        if (IsAlive(mat)) {
            // Lower-casing here is what lets the keyword matching further down ignore case. The
            // texture name and spool names are lower-cased the same way before they are appended.
            nameHint = GetObjectName(mat).ToLowerInvariant();
            if (_materialGetMainTexture != nint.Zero) {
                nint tex = Invoke(_materialGetMainTexture, mat, null, "Material.get_mainTexture");
                if (IsAlive(tex)) {
                    nameHint += " " + GetObjectName(tex).ToLowerInvariant();
                    if (TrySampleTextureColor(tex, out Color mainTexCol)) {
                        // Saturation is taken as max minus min channel, and luminance uses the
                        // 0.299/0.587/0.114 weights. A sample of (0.9,0.9,0.85) gives saturation
                        // 0.05 and luminance 0.894, so it is rejected as near-white. A sample of
                        // (0.2,0.6,0.2) gives saturation 0.4, so it is kept.
                        float mainTexSat = MathF.Max(mainTexCol.r, MathF.Max(mainTexCol.g, mainTexCol.b)) - MathF.Min(mainTexCol.r, MathF.Min(mainTexCol.g, mainTexCol.b));
                        float mainTexLum = 0.299f * mainTexCol.r + 0.587f * mainTexCol.g + 0.114f * mainTexCol.b;
                        if (mainTexSat > 0.06f || mainTexLum < 0.78f) {
                            texColor = mainTexCol;
                            preferTextureColor = true;
                        }
                    }
                }
            }
            // The bool result is ignored. matColor is whatever this call writes to its out
            // parameter.
            TryReadVividMaterialColor(mat, out matColor);
        }

        // 3. Get Spool material from nearby mesh names
        Color spoolsMatColor = new Color(1f, 1f, 1f, 1f);
        bool hasSpoolMat = false;
        if (IsAlive(rodSocketTr)) {
            // Walks the socket hierarchy. Line and spool names, plus their material and texture
            // names, are appended to nameHint, and at most one spool colour is captured.
            CollectLineNameHintsRecursive(rodSocketTr, 0, ref nameHint, ref spoolsMatColor, ref hasSpoolMat);
        }

        // Combine Unity colors (component-wise multiply)
        float r = Math.Clamp(lrStart.r * matColor.r, 0f, 1f);
        float g = Math.Clamp(lrStart.g * matColor.g, 0f, 1f);
        float b = Math.Clamp(lrStart.b * matColor.b, 0f, 1f);

        float cmax = MathF.Max(r, MathF.Max(g, b));
        float cmin = MathF.Min(r, MathF.Min(g, b));
        float sat = cmax - cmin;
        float lum = 0.299f * r + 0.587f * g + 0.114f * b;

        // The texture colour is used only when the combined colour is near-white (saturation below
        // 0.08, luminance above 0.78). It is multiplied by matColor, and lrStart is dropped for
        // this case.
        if (preferTextureColor && sat < 0.08f && lum > 0.78f) {
            r = Math.Clamp(texColor.r * matColor.r, 0f, 1f);
            g = Math.Clamp(texColor.g * matColor.g, 0f, 1f);
            b = Math.Clamp(texColor.b * matColor.b, 0f, 1f);
            cmax = MathF.Max(r, MathF.Max(g, b));
            cmin = MathF.Min(r, MathF.Min(g, b));
            sat = cmax - cmin;
            lum = 0.299f * r + 0.587f * g + 0.114f * b;
        }

        // This runs after the texture step with the same thresholds. The spool colour therefore
        // applies only if the result is still neutral after any texture replacement, and it is
        // used as-is, without the material multiply.
        if (hasSpoolMat && sat < 0.08f && lum > 0.78f) {
            r = Math.Clamp(spoolsMatColor.r, 0f, 1f);
            g = Math.Clamp(spoolsMatColor.g, 0f, 1f);
            b = Math.Clamp(spoolsMatColor.b, 0f, 1f);
            cmax = MathF.Max(r, MathF.Max(g, b));
            cmin = MathF.Min(r, MathF.Min(g, b));
            sat = cmax - cmin;
            lum = 0.299f * r + 0.587f * g + 0.114f * b;
        }

        // Name Hint Analysis (Override if neutral)
        if (sat < 0.06f && lum > 0.80f && !string.IsNullOrEmpty(nameHint)) {
            if (nameHint.Contains("green") || nameHint.Contains("moss") || nameHint.Contains("olive") ||
                nameHint.Contains("camo") || nameHint.Contains("khaki") || nameHint.Contains("_grn") || (nameHint.Contains("_gr") && !nameHint.Contains("_grey") && !nameHint.Contains("_gray"))) {
                r = 0.26f; g = 0.56f; b = 0.28f; // Classic pine green
            }
            else if (nameHint.Contains("yellow") || nameHint.Contains("chart") || nameHint.Contains("neon") ||
                     nameHint.Contains("_ylw") || nameHint.Contains("_yl")) {
                r = 0.95f; g = 0.88f; b = 0.18f; // Fluorescent yellow
            }
            else if (nameHint.Contains("orange") || nameHint.Contains("amber") || nameHint.Contains("_org")) {
                r = 0.96f; g = 0.52f; b = 0.16f; // Neon orange
            }
            else if (nameHint.Contains("red") || nameHint.Contains("crimson") || nameHint.Contains("pink")) {
                r = 0.88f; g = 0.24f; b = 0.22f; // Scarlet red
            }
            else if (nameHint.Contains("brown") || nameHint.Contains("bronze") || nameHint.Contains("_brn")) {
                r = 0.56f; g = 0.40f; b = 0.24f; // Rich brown/copper
            }
            else if (nameHint.Contains("blue") || nameHint.Contains("ice") || nameHint.Contains("cyan")) {
                r = 0.45f; g = 0.72f; b = 0.96f; // Bright sky blue
            }
            else if (nameHint.Contains("black") || nameHint.Contains("dark") || nameHint.Contains("graphite") ||
                     nameHint.Contains("steel") || nameHint.Contains("gray") || nameHint.Contains("grey")) {
                r = 0.34f; g = 0.37f; b = 0.40f; // Graphite steel gray
            }
        }

        // Enforce minimum brightness so the tinted reel line appears visible against water/grass
        float maxChan = MathF.Max(r, MathF.Max(g, b));
        if (maxChan < 0.32f)
        {
            float lift = 0.32f - maxChan;
            r += lift; g += lift; b += lift;
        }

        // Each channel is scaled to 0–255 and rounded. Pine green (0.26,0.56,0.28) becomes
        // 66,143,71, which is "428F47".
        int ri = Math.Clamp((int)MathF.Round(r * 255f), 0, 255);
        int gi = Math.Clamp((int)MathF.Round(g * 255f), 0, 255);
        int bi = Math.Clamp((int)MathF.Round(b * 255f), 0, 255);
        string hex = $"{ri:X2}{gi:X2}{bi:X2}";
        // The last logged value is one static shared by every call. The log line is written only
        // when the colour changes from the previous call, not once per line.
        if (!string.Equals(hex, _lastLoggedLineColorHex, StringComparison.Ordinal))
        {
            _lastLoggedLineColorHex = hex;
            ModLog.Info($"Detected equipped fishing line color: #{hex} (lr=({lrStart.r:F2},{lrStart.g:F2},{lrStart.b:F2}), mat=({matColor.r:F2},{matColor.g:F2},{matColor.b:F2}), hint='{nameHint.Trim()}')");
        }
        return hex;
    }

    /// <summary>
    /// Depth-first scan, stopping beyond depth 14 and visiting at most 20 children per node. A
    /// parent is handled before its children, so the first spool colour accepted in that order is
    /// the one kept.
    /// </summary>
    private static unsafe void CollectLineNameHintsRecursive(nint tr, int depth, ref string hints, ref Color spoolCol, ref bool hasSpoolCol)
    {
        if (!IsAlive(tr) || depth > 14) return;
        string name = GetObjectName(tr).ToLowerInvariant();

        // Nodes named only "spool" or "shpul" still add their names and material names to the
        // hints. Their material counts as line-like only if its own name contains "leska" or
        // "line".
        bool isLineOrSpool = name.Contains("leska") || name.Contains("line") || name.Contains("braid") ||
                             name.Contains("mono") || name.Contains("fluor") || name.Contains("cord") ||
                             name.Contains("namot") || name.Contains("winding") || name.Contains("thread");

        if (isLineOrSpool || name.Contains("spool") || name.Contains("shpul"))
        {
            // The 400-character cap applies only to the node-name append. Material and texture
            // names below are appended without a length check.
            if (hints.Length < 400) hints += " " + name;

            nint go = GetGameObjectFromComponent(tr);
            // The renderer is looked up on the node's own GameObject. A transform without one, or
            // with no renderer type or shared-material handle bound, adds only its name.
            if (IsAlive(go) && _rendererTypeObj != nint.Zero && _rendererGetSharedMaterial != nint.Zero)
            {
                nint rend = GetComponent(go, _rendererTypeObj);
                if (IsAlive(rend))
                {
                    nint mat = Invoke(_rendererGetSharedMaterial, rend, null, "Spool.get_sharedMaterial");
                    if (IsAlive(mat))
                    {
                        string matName = GetObjectName(mat).ToLowerInvariant();
                        hints += " " + matName;

                        nint tex = nint.Zero;
                        if (_materialGetMainTexture != nint.Zero) {
                            tex = Invoke(_materialGetMainTexture, mat, null, "Spool.get_mainTexture");
                            if (IsAlive(tex)) hints += " " + GetObjectName(tex).ToLowerInvariant();
                        }

                        // Once a spool colour has been captured, later nodes still add hints but
                        // can no longer change it.
                        if (!hasSpoolCol)
                        {
                            // Prefer line-like spool materials first (yellow/green/red), NOT metallic reel frame.
                            bool looksLineMaterial = isLineOrSpool || matName.Contains("leska") || matName.Contains("line");
                            Color spoolMatCol = new Color(1f, 1f, 1f, 1f);
                            // For example, a material colour of (0.9,0.85,0.2) has saturation 0.7
                            // and is accepted. A chrome (0.8,0.8,0.8) has saturation 0 and
                            // luminance 0.8, so it is skipped.
                            if (looksLineMaterial && TryReadVividMaterialColor(mat, out spoolMatCol)) {
                                float satMat = MathF.Max(spoolMatCol.r, MathF.Max(spoolMatCol.g, spoolMatCol.b)) - MathF.Min(spoolMatCol.r, MathF.Min(spoolMatCol.g, spoolMatCol.b));
                                float lumMat = 0.299f * spoolMatCol.r + 0.587f * spoolMatCol.g + 0.114f * spoolMatCol.b;
                                // Only accept if material itself is vivid OR dark-ish (not chrome/white frame).
                                if (satMat > 0.06f || lumMat < 0.74f) {
                                    spoolCol = spoolMatCol;
                                    hasSpoolCol = true;
                                }
                            }
                            // The texture fallback multiplies by spoolMatCol, which stays white
                            // unless the material read above succeeded. Its luminance limit of
                            // 0.58 is stricter than the 0.74 used for the material.
                            if (!hasSpoolCol && looksLineMaterial && IsAlive(tex) && TrySampleTextureColor(tex, out Color sampled)) {
                                float sr = Math.Clamp(sampled.r * spoolMatCol.r, 0f, 1f);
                                float sg = Math.Clamp(sampled.g * spoolMatCol.g, 0f, 1f);
                                float sb = Math.Clamp(sampled.b * spoolMatCol.b, 0f, 1f);
                                float ssat = MathF.Max(sr, MathF.Max(sg, sb)) - MathF.Min(sr, MathF.Min(sg, sb));
                                float slum = 0.299f * sr + 0.587f * sg + 0.114f * sb;
                                // A flat grey texture sample of (0.7,0.7,0.7) has luminance 0.7,
                                // which is not below 0.58, so it is rejected. A darker
                                // (0.4,0.4,0.4) is accepted even though it has no hue.
                                if (ssat > 0.06f || slum < 0.58f) {
                                    spoolCol = new Color(sr, sg, sb, 1f);
                                    hasSpoolCol = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        int childCount = GetTransformChildCount(tr);
        for (int i = 0; i < childCount && i < 20; i++) {
            CollectLineNameHintsRecursive(GetTransformChild(tr, i), depth + 1, ref hints, ref spoolCol, ref hasSpoolCol);
        }
    }

    /// <summary>
    /// Returns the first usable renderer material found on the rod's prefab and caches it by the
    /// normalized key. Renderers whose GameObject name mentions rings, guides, line or masks are
    /// skipped.
    /// </summary>
    public static unsafe nint ExtractRealRodBlankMaterial(string rodKey)
    {
        rodKey = NormalizeRodKey(rodKey);
        if (string.IsNullOrEmpty(rodKey) || _rendererTypeObj == nint.Zero || _rendererGetSharedMaterial == nint.Zero) return nint.Zero;

        // A cached entry is reused only while it is still alive. A destroyed one falls through, is
        // looked up again, and is overwritten below.
        if (_rodSkinMatCache.TryGetValue(rodKey, out nint cached) && IsAlive(cached)) return cached;

        nint prefab = LoadRealRodPrefab(rodKey);
        if (!IsAlive(prefab)) return nint.Zero;

        nint bestMat = nint.Zero;
        nint[] renderers = GetComponentsInChildren(prefab, _rendererTypeObj, true);

        for (int i = 0; i < renderers.Length; i++) {
            nint rend = renderers[i];
            if (!IsAlive(rend)) continue;

            nint rgo = GetGameObjectFromComponent(rend);
            // A renderer whose GameObject cannot be read gets an empty name. It therefore passes
            // the exclusion filter and can be chosen.
            string name = IsAlive(rgo) ? GetObjectName(rgo).ToLowerInvariant() : "";

            // Avoid rings, line guides, and masks
            if (name.Contains("ring") || name.Contains("guide") || name.Contains("line") || name.Contains("leska") || name.Contains("mask")) continue;

            // The material is pinned before it is stored, because it is kept in the static cache
            // beyond this call.
            nint mat = Pin(Invoke(_rendererGetSharedMaterial, rend, null, "RodSkin.get_sharedMaterial"));
            if (IsAlive(mat)) {
                bestMat = mat;
                break; // Return first valid RF4 blank material mesh
            }
        }

        if (IsAlive(bestMat)) {
            _rodSkinMatCache[rodKey] = bestMat;
            ModLog.Info($"Extracted REAL RF4 rod skin material '{GetObjectName(bestMat)}' for '{rodKey}'!");
        }
        return bestMat;
    }

    /// <summary>
    /// Only a renderer on the GameObject itself is changed, not one on its children. True means the
    /// set_material call was issued; its outcome is not checked.
    /// </summary>
    public static unsafe bool ApplyMaterialToGameObject(nint go, nint material)
    {
        if (!IsAlive(go) || !IsAlive(material) || _rendererTypeObj == nint.Zero || _rendererSetMaterial == nint.Zero) return false;

        nint rend = GetComponent(go, _rendererTypeObj);
        if (!IsAlive(rend)) return false;

        nint* args = stackalloc nint[1];
        *args = material;
        Invoke(_rendererSetMaterial, rend, args, "Renderer.set_material(skin)");
        return true;
    }

    /// <summary>
    /// Returns how many renderers under the reel were tinted. Each line-like renderer gets a fresh
    /// material built from FindBestShader. When the shader, the material constructor or
    /// set_material is missing, it falls back to SetRendererColor on that renderer's GameObject.
    /// </summary>
    public static unsafe int TintReelSpoolLine(nint reelGo, Color color)
    {
        if (!IsAlive(reelGo) || _rendererTypeObj == nint.Zero) return 0;

        int count = 0;
        // Alpha is forced to 1, so a transparent input colour cannot hide the line.
        Color safe = new Color(color.r, color.g, color.b, 1f);
        nint shader = FindBestShader();

        nint* args1 = stackalloc nint[1];
        nint* args2 = stackalloc nint[2];
        // The second argument slot points at the local colour and is set once. Only the first slot
        // changes for each property name in the loop below.
        args2[1] = (nint)(&safe);

        nint[] rends = GetComponentsInChildren(reelGo, _rendererTypeObj, true);
        for (int i = 0; i < rends.Length; i++)
        {
            nint rend = rends[i];
            if (!IsAlive(rend)) continue;

            nint rgo = GetGameObjectFromComponent(rend);
            string name = IsAlive(rgo) ? GetObjectName(rgo).ToLowerInvariant() : "";

            string matName = "";
            nint mainTex = nint.Zero;
            if (_rendererGetSharedMaterial != nint.Zero) {
                nint baseMat = Invoke(_rendererGetSharedMaterial, rend, null, "ReelRend.get_sharedMaterial");
                if (IsAlive(baseMat)) {
                    matName = GetObjectName(baseMat).ToLowerInvariant();
                    if (_materialGetMainTexture != nint.Zero) {
                        mainTex = Invoke(_materialGetMainTexture, baseMat, null, "ReelLine.get_mainTexture");
                    }
                }
            }

            // Unlike the hint scan, a spool name alone does not count here. The GameObject name or
            // the material name must suggest line, cord, braid, thread or winding.
            bool isLine = name.Contains("leska") || name.Contains("line") || name.Contains("cord") ||
                          name.Contains("braid") || name.Contains("thread") || name.Contains("namot") ||
                          name.Contains("winding") || matName.Contains("leska") || matName.Contains("line") ||
                          matName.Contains("cord") || matName.Contains("braid") || matName.Contains("thread");

            if (isLine)
            {
                if (IsAlive(shader) && _materialCtorShader != nint.Zero && _rendererSetMaterial != nint.Zero)
                {
                    // il2cpp_object_new only allocates the object. The shader constructor has to
                    // be invoked explicitly before any setter touches the material.
                    nint mat = il2cpp_object_new(_materialClass);
                    *args1 = shader;
                    Invoke(_materialCtorShader, mat, args1, "SpoolMat.ctor");

                    if (IsAlive(mainTex) && _materialSetMainTexture != nint.Zero) {
                        // Keep the texture only when it is neutral (or cannot be sampled), so it does not fight the tint.
                        bool useTex = true;
                        if (TrySampleTextureColor(mainTex, out Color texSample)) {
                            float mx = MathF.Max(texSample.r, MathF.Max(texSample.g, texSample.b));
                            float mn = MathF.Min(texSample.r, MathF.Min(texSample.g, texSample.b));
                            // A texture whose sampled chroma is 0.14 or more would change the
                            // tint, so it is left off. A texture that cannot be sampled is kept.
                            useTex = (mx - mn) < 0.14f;
                        }
                        if (useTex) {
                            *args1 = mainTex;
                            Invoke(_materialSetMainTexture, mat, args1, "SpoolMat.set_mainTexture");
                        }
                    }

                    // The colour is written through set_color and also by name as "_Color" and
                    // "_BaseColor". This way shaders that read either property get the tint.
                    if (_materialSetColor != nint.Zero) {
                        *args1 = (nint)(&safe);
                        Invoke(_materialSetColor, mat, args1, "SpoolMat.set_color");
                    }
                    if (_materialSetColorByName != nint.Zero) {
                        string[] props = { "_Color", "_BaseColor" };
                        foreach (string p in props) {
                            *args2 = Il2CppApi.NewString(p);
                            Invoke(_materialSetColorByName, mat, args2, "SpoolMat.SetColor");
                        }
                    }

                    *args1 = mat;
                    // Every matching renderer receives its own new material, so several line
                    // meshes on one reel each count once.
                    Invoke(_rendererSetMaterial, rend, args1, "ReelLine.set_material");
                    count++;
                }
                else if (IsAlive(rgo)) {
                    SetRendererColor(rgo, safe);
                    count++;
                }
            }
        }
        return count;
    }

    // --- Rig animation bind: locate handle / rotor / spool sub-transforms inside the reel hierarchy
    // by scoring bone names, so reels of remote players can be animated by the mod itself.
    public static void FindReelAnimParts(nint reelGo, out nint handleTr, out nint rotorTr, out nint spoolTr)
    {
        // All three outputs are cleared first, so a dead reel or root leaves them at zero.
        handleTr = nint.Zero;
        rotorTr = nint.Zero;
        spoolTr = nint.Zero;
        if (!IsAlive(reelGo)) return;
        nint root = GetTransformFromGameObject(reelGo);
        if (!IsAlive(root)) return;

        int handleScore = 0, rotorScore = 0, spoolScore = 0;
        List<string> debugNames = new List<string>(24);
        // Scores start at 0 and must be beaten strictly. A part is chosen only if some node scores
        // at least 1, and on a tie the node visited earlier is kept.
        FindReelPartsRecursive(root, 0, ref handleTr, ref handleScore, ref rotorTr, ref rotorScore, ref spoolTr, ref spoolScore, debugNames);
        // The flag is static, so this log line appears for the first reel that has any named
        // child, and not for later reels.
        if (!_loggedReelPartsOnce && debugNames.Count > 0)
        {
            _loggedReelPartsOnce = true;
            ModLog.Info($"Reel '{GetObjectName(reelGo)}' parts: handle='{GetObjectName(handleTr)}', rotor='{GetObjectName(rotorTr)}', spool='{GetObjectName(spoolTr)}'");
        }
    }

    private static void FindReelPartsRecursive(nint tr, int depth, ref nint handleTr, ref int hScore,
        ref nint rotorTr, ref int rScore, ref nint spoolTr, ref int sScore, List<string> names)
    {
        // The root itself (depth 0) is never scored. The scan stops beyond depth 8 and visits at
        // most 24 children per node.
        if (!IsAlive(tr) || depth > 8) return;
        if (depth > 0)
        {
            string name = GetObjectName(tr);
            string ln = name.ToLowerInvariant();
            if (names.Count < 24) names.Add(name);
            // The exact name "shpindel" scores 6 and the exact name "rukoyat" scores 3. A name
            // containing one of the handle words, without "ik_", "end" or "mesh", scores 2. A name
            // such as "handle_mesh" scores 1, and "ik_handle" scores 0.
            int hs =
                ln == "shpindel" ? 6 :
                ln == "rukoyat" ? 3 :
                (ln.Contains("shpindel") || ln.Contains("rukoyat") || ln.Contains("handle") || ln.Contains("crank")) &&
                    !ln.Contains("ik_") && !ln.Contains("end") && !ln.Contains("mesh") ? 2 :
                (ln.Contains("handle") || ln.Contains("crank")) && !ln.Contains("ik_") ? 1 : 0;
            if (hs > hScore) { hScore = hs; handleTr = tr; }

            // Rotor scoring avoids a bare "rot" match so unrelated groups are not picked up.
            int rs =
                ln == "chelnok" ? 5 :
                ln == "inner_root" ? 4 :
                ln == "dugka" ? 3 :
                (ln.Contains("rotor") || ln.Contains("dugka") || ln.Contains("bail")) &&
                    !ln.Contains("helper") && !ln.Contains("mat") && !ln.Contains("mesh") ? 2 : 0;
            if (rs > rScore) { rScore = rs; rotorTr = tr; }

            // The exact name "shpulya" scores 5. Any name containing "shpul" or "spool" without
            // "mesh" scores 3.
            int ss = ln == "shpulya" ? 5 :
                (ln.Contains("shpul") || ln.Contains("spool")) && !ln.Contains("mesh") ? 3 : 0;
            if (ss > sScore) { sScore = ss; spoolTr = tr; }
        }
        int childCount = GetTransformChildCount(tr);
        for (int i = 0; i < childCount && i < 24; i++)
            FindReelPartsRecursive(GetTransformChild(tr, i), depth + 1, ref handleTr, ref hScore, ref rotorTr, ref rScore, ref spoolTr, ref sScore, names);
    }

    /// <summary>
    /// The clone is detached to the world origin with its alignment rotation and measured there. It
    /// is then rescaled into its class's size range, measured again, and reparented under the hook
    /// with an offset from the new bounds.
    /// </summary>
    public static void NormalizeBaitOrLureClone(nint cloneGo, nint parentHookTr, BaitSizeClass sizeClass)
    {
        if (!IsAlive(cloneGo) || !IsAlive(parentHookTr)) return;
        nint cloneTr = GetTransformFromGameObject(cloneGo);
        if (!IsAlive(cloneTr)) return;

        // Long worms and bloodworms are turned -72 degrees about Z; every other class keeps the
        // identity rotation.
        Quaternion align = (sizeClass == BaitSizeClass.LongWorm || sizeClass == BaitSizeClass.Bloodworm)
            ? Quaternion.Euler(0f, 0f, -72f)
            : Quaternion.Identity;

        Vector3 baseScale = GetLocalScale(cloneTr);
        // A near-zero scale would make the bounds useless for rescaling, so it is replaced with
        // one.
        if (baseScale.Magnitude < 0.00001f) baseScale = Vector3.One;
        // Detaching and zeroing the position makes the bounds read below independent of where the
        // hook is.
        SetParent(cloneTr, nint.Zero, false);
        SetPosition(cloneTr, Vector3.Zero);
        SetRotation(cloneTr, align);
        SetLocalScale(cloneTr, baseScale);

        // Scale the clone so its world bounds fall in the size range expected for its class,
        // independent of the asset's built-in scale.
        if (TryGetCombinedBounds(cloneGo, out Vector3 bLo, out Vector3 bHi, out _))
        {
            Vector3 worldSize = bHi - bLo;
            float maxDim = MathF.Max(worldSize.x, MathF.Max(worldSize.y, worldSize.z));
            (float minD, float maxD) = sizeClass switch
            {
                BaitSizeClass.Bloodworm => (0.009f, 0.016f),
                BaitSizeClass.Small     => (0.012f, 0.026f),
                BaitSizeClass.LongWorm  => (0.018f, 0.045f),
                BaitSizeClass.Sinker    => (0.025f, 0.065f),
                BaitSizeClass.Lure      => (0.040f, 0.120f),
                BaitSizeClass.LargeLure => (0.075f, 0.240f),
                BaitSizeClass.LiveBait  => (0.095f, 0.220f),
                BaitSizeClass.SpodOrFeeder => (0.140f, 0.260f),
                _                       => (0.012f, 0.026f)
            };
            // Only a clone outside its range is rescaled, and only up to the nearest limit. For
            // example, a Lure with a largest side of 0.3 is clamped to 0.12, giving a factor of
            // 0.4. A size of 0.0001 or less is skipped to avoid dividing by almost nothing.
            if (maxDim > 0.0001f && (maxDim < minD || maxDim > maxD))
            {
                float clamped = Math.Clamp(maxDim, minD, maxD);
                float factor = clamped / maxDim;
                SetLocalScale(cloneTr, baseScale * factor);
            }
        }

        // Re-read bounds now that scale might have changed.
        Vector3 placementOverride = new Vector3(0f, -0.005f, 0f);
        // The offset centres the bounds on x and z and lifts their top to 0.002 above the pivot.
        // If bounds cannot be read, a fixed offset of 0.005 straight down is used instead.
        if (TryGetCombinedBounds(cloneGo, out _, out Vector3 max, out Vector3 center))
        {
            placementOverride = new Vector3(-center.x, -max.y + 0.002f, -center.z);
        }

        SetParent(cloneTr, parentHookTr, false);
        SetLocalPosition(cloneTr, placementOverride);
        SetLocalRotation(cloneTr, align);
    }

    // ---------------------------------------------------------------
    // HEADLAMP: creates a spot light as a child of the given transform,
    // so it follows its look direction with the given cone settings.
    // ---------------------------------------------------------------
    public static unsafe nint CreateSpotLight(nint parentTr, Color color, float range, float spotAngle, float intensity)
    {
        // Returns the new GameObject, not the Light component. The "RF4MP_" name prefix is what
        // lets IsLocalFlashlightOn ignore it.
        if (_lightTypeObj == nint.Zero) return nint.Zero;

        nint go = CreateGameObject("RF4MP_HeadlampSpot");
        if (!IsAlive(go)) return nint.Zero;
        nint tr = GetTransformFromGameObject(go);
        SetParent(tr, parentTr, false);
        SetLocalPosition(tr, Vector3.Zero);
        SetLocalRotation(tr, Quaternion.Identity);

        nint light = AddComponent(go, _lightTypeObj);
        if (!IsAlive(light))
        {
            // If no Light can be added, the empty GameObject is destroyed, so no bare child is
            // left under the parent.
            Destroy(go);
            return nint.Zero;
        }

        nint* args = stackalloc nint[1];
        if (_lightSetType != nint.Zero)
        {
            int typeSpot = 0; // UnityEngine.LightType.Spot
            *args = (nint)(&typeSpot);
            Invoke(_lightSetType, light, args, "Light.set_type(Spot)");
        }
        // Each setter is skipped when its handle is unbound. In that case the light keeps that
        // property's default, and each value is passed by pointer to the parameter.
        if (_lightSetRange != nint.Zero) { *args = (nint)(&range); Invoke(_lightSetRange, light, args, "Light.set_range"); }
        if (_lightSetSpotAngle != nint.Zero) { *args = (nint)(&spotAngle); Invoke(_lightSetSpotAngle, light, args, "Light.set_spotAngle"); }
        if (_lightSetIntensity != nint.Zero) { *args = (nint)(&intensity); Invoke(_lightSetIntensity, light, args, "Light.set_intensity"); }
        
        // The internal call is preferred; the reflective set_color is tried only when that
        // delegate is not bound.
        if (_icallLightSetColor != null) {
            _icallLightSetColor(light, ref color);
        } else if (_lightSetColor != nint.Zero) {
            *args = (nint)(&color);
            Invoke(_lightSetColor, light, args, "Light.set_color");
        }
        return go;
    }

    /// <summary>
    /// Returns true when an active, enabled, non-directional light of the game (not one created
    /// by the mod) with enough intensity and range sits close to the camera.
    /// </summary>
    public static unsafe bool IsLocalFlashlightOn(Vector3 camPos)
    {
        if (_lightTypeObj == nint.Zero) return false;
        nint[] comps = FindAllObjectsOfType(_lightTypeObj);
        for (int i = 0; i < comps.Length; i++)
        {
            nint comp = comps[i];
            if (!IsAlive(comp)) continue;
            nint go = GetGameObjectFromComponent(comp);
            if (!IsActiveInHierarchy(go)) continue;
            string goName = GetObjectName(go);
            // Lights the mod creates carry this prefix and are skipped, so a remote player's
            // headlamp is never taken for the local one.
            if (goName.StartsWith("RF4MP_", StringComparison.Ordinal)) continue;

            if (_behaviourGetEnabled != nint.Zero)
            {
                nint ret = Invoke(_behaviourGetEnabled, comp, null, "Behaviour.get_enabled");
                // If get_enabled returns nothing, the light is treated as enabled rather than
                // skipped.
                byte on = ret != nint.Zero ? *(byte*)il2cpp_object_unbox(ret) : (byte)1;
                if (on == 0) continue;
            }
            if (_lightGetType != nint.Zero)
            {
                nint tp = Invoke(_lightGetType, comp, null, "Light.get_type");
                // A missing type result reads as 0 (Spot), so the light is not excluded. Only a
                // value of 1 (Directional) is skipped.
                int typeVal = tp != nint.Zero ? *(int*)il2cpp_object_unbox(tp) : 0;
                // 0 = Spot, 1 = Directional, 2 = Point, 3 = Area
                if (typeVal == 1) continue;
            }
            if (_lightGetIntensity != nint.Zero)
            {
                nint inret = Invoke(_lightGetIntensity, comp, null, "Light.get_intensity");
                // If intensity or range cannot be read, that check passes. Only a read value below
                // 0.08 intensity, or below 2.5 range, excludes the light.
                if (inret != nint.Zero && *(float*)il2cpp_object_unbox(inret) < 0.08f) continue;
            }
            if (_lightGetRange != nint.Zero)
            {
                nint rr = Invoke(_lightGetRange, comp, null, "Light.get_range");
                if (rr != nint.Zero && *(float*)il2cpp_object_unbox(rr) < 2.5f) continue;
            }

            nint tr = GetTransformFromGameObject(go);
            if (!IsAlive(tr)) continue;
            Vector3 p = GetPosition(tr);
            // Only lights close to the camera count.
            if (Vector3.Distance(p, camPos) <= 2.3f) return true;
        }
        return false;
    }

    /// <summary>
    /// The position count is set before any point is written, so every index in the loop is valid.
    /// If neither the internal calls nor the reflective handles are bound, the line is left
    /// unchanged.
    /// </summary>
    public static unsafe void SetLinePositions(nint lr, ReadOnlySpan<Vector3> pts)
    {
        if (!IsAlive(lr)) return;
        int count = pts.Length;

        // Fast path through the internal calls
        if (_icallLrSetPosCount != null && _icallLrSetPos != null)
        {
            _icallLrSetPosCount(lr, count);
            for (int i = 0; i < count; i++)
            {
                Vector3 v = pts[i];
                _icallLrSetPos(lr, i, ref v);
            }
            return;
        }
        
        if (_lrSetPositionCount == nint.Zero || _lrSetPosition == nint.Zero) return;

        nint* args1 = stackalloc nint[1];
        *args1 = (nint)(&count);
        Invoke(_lrSetPositionCount, lr, args1, "LR.set_positionCount");

        nint* args = stackalloc nint[2];
        for (int i = 0; i < count; i++) {
            int idx = i;
            // The span element is copied into a local, because its address is what gets passed to
            // SetPosition.
            Vector3 v = pts[i];
            *args = (nint)(&idx);
            args[1] = (nint)(&v);
            Invoke(_lrSetPosition, lr, args, "LR.SetPosition");
        }
    }

    /// <summary>
    /// Names are tried in the given order, and the first shader that comes back alive wins.
    /// Shader.Find is static, so no instance is passed.
    /// </summary>
    private static unsafe nint FindShaderByNames(params string[] names)
    {
        if (_shaderFind == nint.Zero) return nint.Zero;
        nint* args = stackalloc nint[1];
        foreach (string name in names)
        {
            *args = NewString(name);
            nint sh = Invoke(_shaderFind, nint.Zero, args, "Shader.Find(" + name + ")");
            if (IsAlive(sh)) return sh;
        }
        return nint.Zero;
    }

    /// <summary>
    /// Returns "" for a dead object or an unbound handle. Several callers call ToLowerInvariant on
    /// the result without a null check.
    /// </summary>
    public static unsafe string GetObjectName(nint unityObj)
    {
        if (!IsAlive(unityObj) || _objectGetName == nint.Zero) return "";
        nint strPtr = Invoke(_objectGetName, unityObj, null, "Object.get_name");
        return ReadString(strPtr);
    }

    public static unsafe nint GetGameObjectFromComponent(nint comp)
    {
        if (!IsAlive(comp) || _componentGetGameObject == nint.Zero) return nint.Zero;
        // The result is pinned before it is returned. A non-alive result is turned into zero, so
        // callers only need one kind of check.
        nint go = Pin(Invoke(_componentGetGameObject, comp, null, "Component.get_gameObject"));
        return IsAlive(go) ? go : nint.Zero;
    }

    public static unsafe nint GetTransformParent(nint tr)
    {
        if (!IsAlive(tr) || _transformGetParent == nint.Zero) return nint.Zero;
        nint p = Pin(Invoke(_transformGetParent, tr, null, "Transform.get_parent"));
        return IsAlive(p) ? p : nint.Zero;
    }

    public static unsafe int GetTransformChildCount(nint tr)
    {
        if (!IsAlive(tr) || _transformGetChildCount == nint.Zero) return 0;
        // The count comes back boxed and is unboxed as an int. An empty return is read as 0
        // children.
        nint retPtr = Invoke(_transformGetChildCount, tr, null, "Transform.get_childCount");
        if (retPtr == nint.Zero) return 0;
        return *(int*)il2cpp_object_unbox(retPtr);
    }

    public static unsafe nint GetTransformChild(nint tr, int index)
    {
        if (!IsAlive(tr) || _transformGetChild == nint.Zero) return nint.Zero;
        nint* args = stackalloc nint[1];
        *args = (nint)(&index);
        // The index is passed by pointer to the local parameter. A dead child comes back as zero.
        nint ch = Pin(Invoke(_transformGetChild, tr, args, "Transform.GetChild"));
        return IsAlive(ch) ? ch : nint.Zero;
    }

    /// <summary>
    /// Depth-limited scan for the first *descendant* (including `rootTr` itself) named exactly `exactName`.
    /// Keep `maxDepth` bounded so a bad hierarchy can never blow the stack.
    /// </summary>
    public static nint FindChildRecursive(nint rootTr, string exactName, int maxDepth = 16)
    {
        // maxDepth counts the root as one level: with 1, only rootTr itself is compared. Unlike
        // the other scans here, every child is visited, with no per-node cap.
        if (!IsAlive(rootTr) || maxDepth <= 0) return nint.Zero;
        if (string.Equals(GetObjectName(rootTr), exactName, StringComparison.Ordinal)) return rootTr;
        int childCount = GetTransformChildCount(rootTr);
        for (int i = 0; i < childCount; i++)
        {
            nint child = GetTransformChild(rootTr, i);
            if (!IsAlive(child)) continue;
            nint found = FindChildRecursive(child, exactName, maxDepth - 1);
            if (IsAlive(found)) return found;
        }
        return nint.Zero;
    }

    // Tries Object.FindObjectsOfType with the extra flag argument, then the single-Type form,
    // then Resources.FindObjectsOfTypeAll, and returns the first non-empty result (pinned).
    private static nint[] FindAllObjectsOfType(nint systemTypeObj)
    {
        return PinAll(FindAllObjectsOfTypeRaw(systemTypeObj));
    }

    /// <summary>
    /// Static calls, so no instance is passed. The first lookup passes a byte 0 as its second
    /// argument.
    /// </summary>
    private static unsafe nint[] FindAllObjectsOfTypeRaw(nint systemTypeObj)
    {
        if (systemTypeObj == nint.Zero) return Array.Empty<nint>();
        if (_objectFindObjectsOfType2 != nint.Zero)
        {
            byte include = 0;
            nint* a = stackalloc nint[2];
            *a = systemTypeObj;
            a[1] = (nint)(&include);
            nint arr = Invoke(_objectFindObjectsOfType2, nint.Zero, a, "Object.FindObjectsOfType(2)");
            nint[] r = ReadObjectArray(arr);
            if (r.Length > 0) return r;
        }
        if (_objectFindObjectsOfType1 != nint.Zero)
        {
            nint* a = stackalloc nint[1];
            *a = systemTypeObj;
            nint arr = Invoke(_objectFindObjectsOfType1, nint.Zero, a, "Object.FindObjectsOfType(1)");
            nint[] r = ReadObjectArray(arr);
            if (r.Length > 0) return r;
        }
        if (_resourcesFindObjectsOfTypeAll1 != nint.Zero)
        {
            nint* a = stackalloc nint[1];
            *a = systemTypeObj;
            nint arr = Invoke(_resourcesFindObjectsOfTypeAll1, nint.Zero, a, "Resources.FindObjectsOfTypeAll");
            nint[] r = ReadObjectArray(arr);
            if (r.Length > 0) return r;
        }
        // Reached only when every bound lookup returned an empty array or none is bound. Callers
        // then get an empty array, never null.
        return Array.Empty<nint>();
    }
}
