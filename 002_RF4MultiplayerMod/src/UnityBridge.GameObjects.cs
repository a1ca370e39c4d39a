/*
 * Wraps Unity engine calls made through the IL2CPP runtime in static helpers that take raw native
 * object pointers. The transform and time helpers call cached internal-call delegates directly.
 * Most GameObject, component, material, mesh and scene helpers go through Il2CppApi.Invoke with an
 * argument array, where value types are passed by address and reference types by object pointer.
 * Most helpers first check that their cached delegate or method pointer was resolved and return a
 * neutral default otherwise. Clones made by Instantiate can be parented under an inactive holder,
 * stripped, and recorded so that StripCloneComponents does not strip them a second time.
 */
using System.Collections.Concurrent;

namespace RF4MultiplayerMod;

internal static partial class UnityBridge
{
    public static Vector3 GetPosition(nint transform)
    {
        // A zero pointer or an unresolved internal call yields the origin, and no engine call is
        // made.
        if (transform == 0 || _icallTransformGetPos == null) return Vector3.Zero;
        // The internal call writes the world position into the out parameter instead of returning
        // a boxed struct.
        _icallTransformGetPos(transform, out var p);
        return p;
    }

    public static void SetPosition(nint transform, Vector3 pos)
    {
        if (transform == 0 || _icallTransformSetPos == null) return;
        _icallTransformSetPos(transform, ref pos);
    }

    public static void SetLocalPosition(nint transform, Vector3 pos)
    {
        if (transform == 0 || _icallTransformSetLocalPos == null) return;
        _icallTransformSetLocalPos(transform, ref pos);
    }

    public static Vector3 GetLocalScale(nint transform)
    {
        // Defaults to unit scale rather than zero, so multiplying a size by the result leaves it
        // unchanged when the call is unavailable.
        if (transform == 0 || _icallTransformGetLocalScale == null) return Vector3.One;
        _icallTransformGetLocalScale(transform, out var s);
        return s;
    }

    public static Vector3 GetLossyScale(nint transform)
    {
        if (transform == 0) return Vector3.One;
        // Without the lossy-scale call this falls back to the local scale, which equals the world
        // scale only when every ancestor has unit scale.
        if (_icallTransformGetLossyScale != null)
        {
            _icallTransformGetLossyScale(transform, out var s);
            return s;
        }
        // Also returns One when neither internal call is resolved, because GetLocalScale has the
        // same unit default.
        return GetLocalScale(transform);
    }

    public static void SetLocalScale(nint transform, Vector3 scale)
    {
        if (transform == 0 || _icallTransformSetLocalScale == null) return;
        _icallTransformSetLocalScale(transform, ref scale);
    }

    public static Quaternion GetRotation(nint transform)
    {
        if (transform == 0 || _icallTransformGetRot == null) return Quaternion.Identity;
        _icallTransformGetRot(transform, out var q);
        return q;
    }

    public static void SetRotation(nint transform, Quaternion q)
    {
        if (transform == 0 || _icallTransformSetRot == null) return;
        _icallTransformSetRot(transform, ref q);
    }

    public static Quaternion GetLocalRotation(nint transform)
    {
        if (transform == 0 || _icallTransformGetLocalRot == null) return Quaternion.Identity;
        _icallTransformGetLocalRot(transform, out var q);
        return q;
    }

    public static void SetLocalRotation(nint transform, Quaternion q)
    {
        if (transform == 0 || _icallTransformSetLocalRot == null) return;
        _icallTransformSetLocalRot(transform, ref q);
    }

    public static void SetParent(nint childTransform, nint parentTransform, bool worldPosStays = false)
    {
        // A zero parent is passed through, which detaches the child to the scene root; Instantiate
        // relies on this. With worldPosStays false the local values are kept relative to the new
        // parent.
        if (childTransform == 0 || _icallTransformSetParent == null) return;
        _icallTransformSetParent(childTransform, parentTransform, worldPosStays);
    }

    /// <summary>
    /// Without the internal call, a 0.016 second frame (about 60 per second) is assumed so
    /// per-frame math still advances; realtime and frame count fall back to zero.
    /// </summary>
    public static float GetDeltaTime() => _icallTimeDeltaTime?.Invoke() ?? 0.016f;
    public static float GetRealtime() => _icallTimeRealtime?.Invoke() ?? 0f;
    public static int GetFrameCount() => _icallTimeFrameCount?.Invoke() ?? 0;

    public static unsafe string GetActiveSceneName()
    {
        // Both method pointers must be resolved, and every failure along the chain returns an
        // empty string rather than null.
        if (_sceneManagerGetActiveScene == 0 || _sceneGetName == 0) return "";
        // GetActiveScene is static, so the instance is 0. The Scene struct comes back boxed, and
        // unboxing yields a pointer to its data, which get_name then takes as its instance.
        var sceneBoxed = Il2CppApi.Invoke(_sceneManagerGetActiveScene, 0, null, "GetActiveScene");
        if (sceneBoxed == 0) return "";
        var scenePtr = Il2CppApi.il2cpp_object_unbox(sceneBoxed);
        if (scenePtr == 0) return "";
        var nameStr = Il2CppApi.Invoke(_sceneGetName, scenePtr, null, "Scene.get_name");
        return Il2CppApi.ReadString(nameStr);
    }

    public static unsafe nint CreateGameObject(string name)
    {
        if (_gameObjectClass == 0 || _goCtorString == 0) return 0;
        // il2cpp_object_new only allocates, so the string constructor must still run on the new
        // object before it is a usable GameObject.
        var go = Il2CppApi.il2cpp_object_new(_gameObjectClass);
        if (go == 0) return 0;
        var nameStr = Il2CppApi.NewString(name);
        // A managed string is a reference type, so the argument slot holds the string object
        // pointer itself, not its address.
        var a = stackalloc nint[1] { nameStr };
        Pin(go);
        Il2CppApi.Invoke(_goCtorString, go, a, "GameObject.ctor");
        return go;
    }

    public static unsafe nint CreatePrimitive(int primitiveType)
    {
        if (_goCreatePrimitive == 0) return 0;
        var arg = stackalloc nint[1];
        // The primitive type is a value type, so its address goes in the slot; the call is static,
        // hence instance 0.
        arg[0] = (nint)(&primitiveType);
        return Pin(Il2CppApi.Invoke(_goCreatePrimitive, 0, arg, "GameObject.CreatePrimitive"));
    }

    public static unsafe void SetActive(nint go, bool active)
    {
        if (!IsAlive(go) || _goSetActive == 0) return;
        // Boolean arguments are passed as a single byte by address.
        byte b = active ? (byte)1 : (byte)0;
        var a = stackalloc nint[1] { (nint)(&b) };
        Il2CppApi.Invoke(_goSetActive, go, a, "GameObject.SetActive");
    }

    public static unsafe bool IsActiveInHierarchy(nint go)
    {
        if (!IsAlive(go)) return false;
        // An unresolved getter is treated as active, but a null boxed result counts as inactive.
        if (_goGetActiveInHierarchy == 0) return true;
        var res = Il2CppApi.Invoke(_goGetActiveInHierarchy, go, null, "GameObject.get_activeInHierarchy");
        if (res == 0) return false;
        // The boxed bool is unboxed and its first byte is read; any nonzero value means true.
        var b = Il2CppApi.il2cpp_object_unbox(res);
        return *(byte*)b != 0;
    }

    public static unsafe nint GetComponent(nint go, nint systemTypeObj)
    {
        // systemTypeObj is a runtime System.Type object, and a zero value returns 0 without making
        // a call.
        if (!IsAlive(go) || systemTypeObj == 0 || _goGetComponentType == 0) return 0;
        var a = stackalloc nint[1];
        a[0] = systemTypeObj;
        return Pin(Il2CppApi.Invoke(_goGetComponentType, go, a, "GameObject.GetComponent"));
    }

    public static unsafe nint AddComponent(nint go, nint systemTypeObj)
    {
        if (!IsAlive(go) || systemTypeObj == 0 || _goAddComponentType == 0) return 0;
        var a = stackalloc nint[1];
        a[0] = systemTypeObj;
        return Pin(Il2CppApi.Invoke(_goAddComponentType, go, a, "GameObject.AddComponent"));
    }

    public static unsafe void Destroy(nint unityObj)
    {
        if (!IsAlive(unityObj) || _objectDestroy1 == 0) return;
        var a = stackalloc nint[1] { unityObj };
        // Object.Destroy is static, so the target goes in the argument slot and the instance is 0.
        Il2CppApi.Invoke(_objectDestroy1, 0, a, "Object.Destroy");
    }

    public static void RemoveCollider(nint go)
    {
        if (!IsAlive(go) || _colliderTypeObj == 0) return;
        // Only the first Collider returned by GetComponent is removed; any others on the same
        // object stay.
        var col = GetComponent(go, _colliderTypeObj);
        if (IsAlive(col)) Destroy(col);
    }

    public static unsafe void SetRendererColor(nint go, Color color)
    {
        if (!IsAlive(go) || _rendererTypeObj == 0 || _rendererGetMaterial == 0) return;
        var rend = GetComponent(go, _rendererTypeObj);
        if (!IsAlive(rend)) return;
        var mat = Il2CppApi.Invoke(_rendererGetMaterial, rend, null, "Renderer.get_material");
        if (!IsAlive(mat)) return;
        // When both setters are resolved, both run, so the color lands on the plain color property
        // and also on the _BaseColor property of materials that use that name.
        if (_materialSetColor != 0)
        {
            var args = stackalloc nint[1];
            args[0] = (nint)(&color);
            Il2CppApi.Invoke(_materialSetColor, mat, args, "Material.set_color");
        }
        if (_materialSetColorByName != 0)
        {
            var args2 = stackalloc nint[2];
            args2[0] = Il2CppApi.NewString("_BaseColor");
            args2[1] = (nint)(&color);
            Il2CppApi.Invoke(_materialSetColorByName, mat, args2, "Material.SetColor(_BaseColor)");
        }
    }

    public static unsafe void SetRendererUnlitColor(nint go, Color color)
    {
        if (!IsAlive(go) || _rendererTypeObj == 0) return;
        var rend = GetComponent(go, _rendererTypeObj);
        if (!IsAlive(rend)) return;

        // Tries the listed shader names in order. The first one found gets a fresh Material with
        // the color applied, which replaces the renderer's material, and the method returns.
        if (_shaderFind != 0 && _materialCtorShader != 0 && _rendererSetMaterial != 0)
        {
            var args = stackalloc nint[1];
            foreach (var shaderName in new[] { "Unlit/Color", "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended" })
            {
                // The single argument slot is reused: first for the shader name, then the shader,
                // then the color address, then the material.
                args[0] = Il2CppApi.NewString(shaderName);
                var shader = Il2CppApi.Invoke(_shaderFind, 0, args, $"Shader.Find({shaderName})");
                if (!IsAlive(shader)) continue;
                // The material is allocated and then its constructor is run with the found shader
                // as its only argument.
                var mat = Il2CppApi.il2cpp_object_new(_materialClass);
                args[0] = shader;
                Il2CppApi.Invoke(_materialCtorShader, mat, args, $"Material.ctor(unlit)");
                if (_materialSetColor != 0)
                {
                    args[0] = (nint)(&color);
                    Il2CppApi.Invoke(_materialSetColor, mat, args, "Material.set_color");
                }
                args[0] = mat;
                Il2CppApi.Invoke(_rendererSetMaterial, rend, args, "Renderer.set_material");
                return;
            }
        }
        // Reached when a binding is missing or no listed shader exists, and tints the renderer's
        // existing material instead.
        SetRendererColor(go, color);
    }

    public static unsafe nint CreateTextMesh(nint parentTransform, string text, Color color, float charSize = 0.08f, int fontSize = 36)
    {
        if (_textMeshTypeObj == 0) return 0;
        // Builds a child object carrying a TextMesh and returns the TextMesh component, not the
        // GameObject; callers reach the object through the component.
        var go = CreateGameObject("RF4MP_Nameplate");
        if (!IsAlive(go)) return 0;
        // The new object starts at zero local position, and worldPosStays false keeps it that way,
        // so the label begins at the parent's origin.
        SetParent(GetTransformFromGameObject(go), parentTransform);
        var tm = AddComponent(go, _textMeshTypeObj);
        // If the TextMesh cannot be added, the half-built object is destroyed so nothing is left
        // behind.
        if (!IsAlive(tm)) { Destroy(go); return 0; }
        SetTextMeshText(tm, text);
        // Each property is set only if its setter was resolved. An unresolved setter leaves the
        // TextMesh default, and the rest are still applied.
        if (_textMeshSetFontSize != 0)
        {
            var a = stackalloc nint[1];
            a[0] = (nint)(&fontSize);
            Il2CppApi.Invoke(_textMeshSetFontSize, tm, a, "TextMesh.set_fontSize");
        }
        if (_textMeshSetCharSize != 0)
        {
            var a = stackalloc nint[1];
            a[0] = (nint)(&charSize);
            Il2CppApi.Invoke(_textMeshSetCharSize, tm, a, "TextMesh.set_characterSize");
        }
        if (_textMeshSetAnchor != 0)
        {
            int anchor = 4;
            var a = stackalloc nint[1];
            a[0] = (nint)(&anchor);
            Il2CppApi.Invoke(_textMeshSetAnchor, tm, a, "TextMesh.set_anchor");
        }
        if (_textMeshSetAlignment != 0)
        {
            int align = 1;
            var a = stackalloc nint[1];
            a[0] = (nint)(&align);
            Il2CppApi.Invoke(_textMeshSetAlignment, tm, a, "TextMesh.set_alignment");
        }
        if (_textMeshSetColor != 0)
        {
            var a = stackalloc nint[1];
            a[0] = (nint)(&color);
            Il2CppApi.Invoke(_textMeshSetColor, tm, a, "TextMesh.set_color");
        }
        return tm;
    }

    public static unsafe void SetTextMeshText(nint textMesh, string text)
    {
        if (!IsAlive(textMesh) || _textMeshSetText == 0) return;
        // A new runtime string is created for every call, so this can be used each frame to update
        // a label.
        var s = Il2CppApi.NewString(text);
        var a = stackalloc nint[1] { s };
        Il2CppApi.Invoke(_textMeshSetText, textMesh, a, "TextMesh.set_text");
    }

    public static unsafe nint CreateCustomMeshObject(string name, ObjMeshData data, string texturePath, Color fallbackTint)
    {
        // All three class and type handles are required, because the object needs a MeshFilter, a
        // MeshRenderer and a Mesh.
        if (_meshClass == 0 || _meshFilterTypeObj == 0 || _meshRendererTypeObj == 0) return 0;

        var go = CreateGameObject(name);
        if (!IsAlive(go)) return 0;

        var mf = AddComponent(go, _meshFilterTypeObj);
        var mr = AddComponent(go, _meshRendererTypeObj);
        // If either component fails, the GameObject is destroyed and 0 is returned, so a
        // half-built object never escapes.
        if (!IsAlive(mf) || !IsAlive(mr)) { Destroy(go); return 0; }

        var mesh = Il2CppApi.il2cpp_object_new(_meshClass);
        Il2CppApi.Invoke(_meshCtor, mesh, null, "Mesh.ctor");

        // The managed vertex, UV and index arrays are copied into runtime arrays whose element
        // class matches each struct type.
        var vertArray = Il2CppApi.NewStructArray<Vector3>(_vector3Class, data.Vertices);
        var uvArray = Il2CppApi.NewStructArray<Vector2>(_vector2Class, data.UVs);
        var triArray = Il2CppApi.NewStructArray<int>(_int32Class, data.Triangles);

        var a = stackalloc nint[1];
        // Vertices are assigned before triangles, because Unity checks triangle indices against
        // the current vertex count when they are set.
        a[0] = vertArray; Il2CppApi.Invoke(_meshSetVertices, mesh, a, "Mesh.set_vertices");
        a[0] = uvArray; Il2CppApi.Invoke(_meshSetUV, mesh, a, "Mesh.set_uv");
        a[0] = triArray; Il2CppApi.Invoke(_meshSetTriangles, mesh, a, "Mesh.set_triangles");

        // Supplied normals are used when present; otherwise they are computed from the triangles,
        // and the bounds are always recomputed when that call exists.
        if (data.HasNormals && _meshSetNormals != 0)
        {
            var normArray = Il2CppApi.NewStructArray<Vector3>(_vector3Class, data.Normals);
            a[0] = normArray;
            Il2CppApi.Invoke(_meshSetNormals, mesh, a, "Mesh.set_normals");
        }
        else if (_meshRecalcNormals != 0)
        {
            Il2CppApi.Invoke(_meshRecalcNormals, mesh, null, "Mesh.RecalculateNormals");
        }
        if (_meshRecalcBounds != 0)
            Il2CppApi.Invoke(_meshRecalcBounds, mesh, null, "Mesh.RecalculateBounds");

        a[0] = mesh;
        // The mesh is assigned as the shared mesh, so the filter uses this instance directly.
        Il2CppApi.Invoke(_meshFilterSetSharedMesh, mf, a, "MeshFilter.set_sharedMesh");

        var shader = FindBestShader();
        // Without a shader or the material bindings, the object is still returned, keeping
        // whatever material the new renderer has by default.
        if (IsAlive(shader) && _materialCtorShader != 0 && _rendererSetMaterial != 0)
        {
            var mat = Il2CppApi.il2cpp_object_new(_materialClass);
            a[0] = shader;
            Il2CppApi.Invoke(_materialCtorShader, mat, a, "Material.ctor(shader)");

            // A texture is used only when the path exists. If it exists but loading fails, neither
            // a texture nor the fallback tint is applied.
            if (!string.IsNullOrEmpty(texturePath) && System.IO.File.Exists(texturePath))
            {
                var tex = LoadTextureFromFile(texturePath);
                if (IsAlive(tex) && _materialSetMainTexture != 0)
                {
                    a[0] = tex;
                    Il2CppApi.Invoke(_materialSetMainTexture, mat, a, "Material.set_mainTexture");
                }
            }
            else if (_materialSetColor != 0)
            {
                a[0] = (nint)(&fallbackTint);
                Il2CppApi.Invoke(_materialSetColor, mat, a, "Material.set_color");
            }

            a[0] = mat;
            Il2CppApi.Invoke(_rendererSetMaterial, mr, a, "Renderer.set_material");
        }

        return go;
    }

    private static unsafe nint FindBestShader()
    {
        if (_shaderFind == 0) return 0;
        var a = stackalloc nint[1];
        // Shader names are tried in order, and the first one Shader.Find returns is used; if none
        // is found the result is 0.
        foreach (var name in new[] { "Standard", "Universal Render Pipeline/Lit", "HDRP/Lit", "Legacy Shaders/Diffuse", "Unlit/Texture" })
        {
            a[0] = Il2CppApi.NewString(name);
            var shader = Il2CppApi.Invoke(_shaderFind, 0, a, $"Shader.Find({name})");
            if (IsAlive(shader)) return shader;
        }
        return 0;
    }

    public static unsafe nint LoadResourceGameObject(string resourcePath)
    {
        // Resources.Load(path, type) is static. Its second argument is the GameObject System.Type,
        // so only a GameObject asset is returned.
        if (_resourcesLoad2 == 0 || _gameObjectTypeObj == 0) return 0;
        var a = stackalloc nint[2];
        a[0] = Il2CppApi.NewString(resourcePath);
        a[1] = _gameObjectTypeObj;
        var result = Pin(Il2CppApi.Invoke(_resourcesLoad2, 0, a, $"Resources.Load({resourcePath})"));
        if (!IsAlive(result)) return 0;
        return result;
    }

    private static nint EnsureSpawnHolder()
    {
        // Reuses the holder while both the object and its transform are alive; if either is gone,
        // a new one is created.
        if (IsAlive(_spawnHolderGo) && IsAlive(_spawnHolderTr)) return _spawnHolderTr;
        _spawnHolderGo = CreateGameObject("RF4MP_SpawnHolder");
        if (!IsAlive(_spawnHolderGo))
        {
            // Both cached fields are reset on failure, so the next call tries again from scratch.
            _spawnHolderGo = 0;
            _spawnHolderTr = 0;
            return 0;
        }
        // The holder is made inactive, so anything cloned under it is inactive in the hierarchy
        // until it is moved out.
        SetActive(_spawnHolderGo, false);
        _spawnHolderTr = GetTransformFromGameObject(_spawnHolderGo);
        return _spawnHolderTr;
    }

    public static unsafe nint Instantiate(nint original)
    {
        if (!IsAlive(original) || _objectInstantiate1 == 0) return 0;
        // The holder path needs DestroyImmediate and one of the parented Instantiate overloads;
        // otherwise the plain clone below is made and not stripped.
        if (_objectDestroyImmediate1 != 0 && (_objectInstantiateParent3 != 0 || _objectInstantiateParent2 != 0))
        {
            // Clone under an inactive holder so components can be stripped before they wake up.
            var holder = EnsureSpawnHolder();
            if (IsAlive(holder))
            {
                nint clone;
                if (_objectInstantiateParent3 != 0)
                {
                    // The third argument is the worldPositionStays bool, passed as a zero byte by
                    // address.
                    byte worldStays = 0;
                    var args3 = stackalloc nint[3];
                    args3[0] = original;
                    args3[1] = holder;
                    args3[2] = (nint)(&worldStays);
                    clone = Il2CppApi.Invoke(_objectInstantiateParent3, 0, args3, "Object.Instantiate(parent,bool)");
                }
                else
                {
                    var args2 = stackalloc nint[2];
                    args2[0] = original;
                    args2[1] = holder;
                    clone = Il2CppApi.Invoke(_objectInstantiateParent2, 0, args2, "Object.Instantiate(parent)");
                }
                Pin(clone);
                if (IsAlive(clone))
                {
                    // Components are removed immediately while the clone is still inactive, which
                    // is why this happens before it is reparented.
                    StripCloneComponentsCore(clone, immediate: true);
                    // Recording the clone lets StripCloneComponents skip it later.
                    _strippedClones.Add(clone);
                    // Reparenting to 0 moves the clone to the scene root, out of the inactive
                    // holder.
                    SetParent(GetTransformFromGameObject(clone), 0);
                    return clone;
                }
            }
        }
        // Also reached when the holder cannot be created or the parented clone comes back dead.
        var a = stackalloc nint[1];
        a[0] = original;
        var go = Pin(Il2CppApi.Invoke(_objectInstantiate1, 0, a, "Object.Instantiate"));
        if (!IsAlive(go)) return 0;
        return go;
    }

    private static unsafe void DestroyImmediate(nint unityObj)
    {
        if (!IsAlive(unityObj)) return;
        // Falls back to the deferred Destroy when DestroyImmediate was not resolved.
        if (_objectDestroyImmediate1 == 0)
        {
            Destroy(unityObj);
            return;
        }
        var a = stackalloc nint[1] { unityObj };
        Il2CppApi.Invoke(_objectDestroyImmediate1, 0, a, "Object.DestroyImmediate");
    }

    private static void CollectComponentsRecursive(nint tr, nint systemTypeObj, List<nint> result, bool includeInactive, int depth)
    {
        // The walk stops below depth 16 (17 levels, 0 to 16) or once 512 components have been
        // found. Every call that returns early also skips that node's whole subtree.
        if (!IsAlive(tr) || depth > 16 || result.Count >= 512) return;
        var go = GetGameObjectFromComponent(tr);
        if (!IsAlive(go)) return;
        // Inactive objects are pruned along with everything beneath them when includeInactive is
        // false.
        if (!includeInactive && !IsActiveInHierarchy(go)) return;
        // Only the first component of the type on each object is collected, so objects with
        // several are under-counted.
        var comp = GetComponent(go, systemTypeObj);
        if (IsAlive(comp)) result.Add(comp);
        int childCount = GetTransformChildCount(tr);
        for (int i = 0; i < childCount; i++)
            CollectComponentsRecursive(GetTransformChild(tr, i), systemTypeObj, result, includeInactive, depth + 1);
    }

    public static nint[] GetComponentsInChildren(nint go, nint systemTypeObj, bool includeInactive = true)
        => PinAll(GetComponentsInChildrenRaw(go, systemTypeObj, includeInactive));

    private static unsafe nint[] GetComponentsInChildrenRaw(nint go, nint systemTypeObj, bool includeInactive)
    {
        if (!IsAlive(go) || systemTypeObj == 0) return Array.Empty<nint>();

        // Strategies run in order: the two-argument runtime call, the one-argument call, a manual
        // transform walk, then a single GetComponent on the root. Each moves on when the previous
        // result is empty.
        if (_goGetComponentsInChildren2 != 0)
        {
            byte inc = includeInactive ? (byte)1 : (byte)0;
            var a2 = stackalloc nint[2];
            a2[0] = systemTypeObj;
            a2[1] = (nint)(&inc);
            var arr = Il2CppApi.ReadObjectArray(Il2CppApi.Invoke(_goGetComponentsInChildren2, go, a2, "GameObject.GetComponentsInChildren(2)"));
            // An empty array, even from a successful call, falls through to the next strategy, so
            // a tree that truly has no such component is searched every way.
            if (arr.Length != 0) return arr;
        }
        if (_goGetComponentsInChildren1 != 0)
        {
            var a1 = stackalloc nint[1];
            a1[0] = systemTypeObj;
            var arr = Il2CppApi.ReadObjectArray(Il2CppApi.Invoke(_goGetComponentsInChildren1, go, a1, "GameObject.GetComponentsInChildren(1)"));
            if (arr.Length != 0) return arr;
        }

        var tr = GetTransformFromGameObject(go);
        if (IsAlive(tr))
        {
            var list = new List<nint>(16);
            CollectComponentsRecursive(tr, systemTypeObj, list, includeInactive, 0);
            if (list.Count > 0) return list.ToArray();
        }

        var single = GetComponent(go, systemTypeObj);
        // The single-component fallback still respects includeInactive by checking the root's
        // hierarchy state.
        if (!IsAlive(single) || (!includeInactive && !IsActiveInHierarchy(go))) return Array.Empty<nint>();
        return new[] { single };
    }

    public static unsafe void SetBehaviourEnabled(nint behaviour, bool enabled)
    {
        if (!IsAlive(behaviour) || _behaviourSetEnabled == 0) return;
        byte b = enabled ? (byte)1 : (byte)0;
        var a = stackalloc nint[1] { (nint)(&b) };
        Il2CppApi.Invoke(_behaviourSetEnabled, behaviour, a, "Behaviour.set_enabled");
    }

    public static void StripCloneComponents(nint go)
    {
        if (!IsAlive(go)) return;
        // Clones already stripped during Instantiate are skipped.
        if (_strippedClones.Contains(go)) return;
        StripCloneComponentsCore(go, immediate: false);
    }

    private static unsafe void StripCloneComponentsCore(nint go, bool immediate)
    {
        // Immediate mode destroys right away; otherwise destruction is deferred until Unity
        // processes it.
        void Kill(nint obj)
        {
            if (immediate) DestroyImmediate(obj);
            else Destroy(obj);
        }

        if (!IsAlive(go)) return;

        int mbCount = 0, colCount = 0;

        // Immediate mode runs the MonoBehaviour sweep twice. Each pass queries the children again,
        // so anything still returned after the first pass is disabled and destroyed again, and
        // mbCount includes both passes.
        int passes = immediate ? 2 : 1;
        for (int pass = 0; pass < passes; pass++)
        {
            var allMbs = GetComponentsInChildren(go, _monoBehaviourTypeObj);
            foreach (var mb in allMbs)
            {
                if (!IsAlive(mb)) continue;
                // Disabling first stops the behaviour from running during a deferred Destroy.
                SetBehaviourEnabled(mb, false);
                Kill(mb);
                mbCount++;
            }
        }

        var cols = GetComponentsInChildren(go, _colliderTypeObj);
        foreach (var col in cols)
        {
            if (!IsAlive(col)) continue;
            Kill(col);
            colCount++;
        }
        // Only MonoBehaviours and Colliders are counted in the log line; the later removals are
        // not counted.
        if (mbCount > 0 || colCount > 0)
            ModLog.Info($"StripCloneComponents: removed {mbCount} MonoBehaviours, {colCount} Colliders{(immediate ? " (inactive, immediate)" : "")}");

        // Rigidbodies are destroyed without being disabled, unlike cameras and audio components.
        foreach (var rb in GetComponentsInChildren(go, _rigidbodyTypeObj))
            Kill(rb);

        foreach (var cam in GetComponentsInChildren(go, _cameraTypeObj))
        {
            SetBehaviourEnabled(cam, false);
            Kill(cam);
        }

        foreach (var al in GetComponentsInChildren(go, _audioListenerTypeObj))
        {
            SetBehaviourEnabled(al, false);
            Kill(al);
        }

        foreach (var aud in GetComponentsInChildren(go, _audioSourceTypeObj))
        {
            SetBehaviourEnabled(aud, false);
            Kill(aud);
        }

        // LineRenderers are disabled and then always destroyed with the deferred Destroy, even in
        // immediate mode. The false byte is reused for every call.
        if (_lineRendererTypeObj != 0)
        {
            byte b0 = 0;
            var a0 = stackalloc nint[1] { (nint)(&b0) };
            foreach (var lr in GetComponentsInChildren(go, _lineRendererTypeObj))
            {
                if (!IsAlive(lr)) continue;
                if (_rendererSetEnabled != 0)
                    Il2CppApi.Invoke(_rendererSetEnabled, lr, a0, "LR.set_enabled(false)");
                Destroy(lr);
            }
        }
    }

    public static unsafe bool TryGetRendererBounds(nint rend, out Bounds b)
    {
        b = default;
        if (!IsAlive(rend)) return false;
        // The internal call is preferred; the boxed Invoke path is tried only when it is missing.
        if (_icallRendererGetBounds != null)
        {
            _icallRendererGetBounds(rend, out b);
            return true;
        }
        if (_rendererGetBounds != 0)
        {
            var boxed = Il2CppApi.Invoke(_rendererGetBounds, rend, null, "Renderer.get_bounds");
            if (boxed != 0)
            {
                var p = Il2CppApi.il2cpp_object_unbox(boxed);
                // The unboxed pointer is read as a Bounds struct and copied out.
                b = *(Bounds*)p;
                return true;
            }
        }
        return false;
    }

    public static bool TryGetCombinedBounds(nint rootGo, out Vector3 min, out Vector3 max, out Vector3 center)
    {
        min = max = center = Vector3.Zero;
        if (!IsAlive(rootGo) || _rendererTypeObj == 0) return false;

        // Only renderers on active objects count. Objects whose names contain the listed
        // substrings are skipped, as are bounds with extents magnitude below 0.0001 or above 50.
        var renderers = GetComponentsInChildren(rootGo, _rendererTypeObj, includeInactive: false);
        bool inited = false;
        // Sentinel extremes let the first accepted box set both corners, and inited tells whether
        // any box was accepted at all.
        var mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);

        foreach (var rend in renderers)
        {
            if (!IsAlive(rend)) continue;
            var go = GetGameObjectFromComponent(rend);
            var name = IsAlive(go) ? GetObjectName(go).ToLowerInvariant() : "";
            if (name.Contains("mask") || name.Contains("shadow") || name.Contains("line") || name.Contains("leska")) continue;
            if (!TryGetRendererBounds(rend, out var b)) continue;
            if (b.extents.Magnitude < .0001f) continue;
            if (b.extents.Magnitude > 50f) continue;

            // Example: center (0,1,0) with extents (0.5,0.5,0.5) gives min (-0.5,0.5,-0.5) and max
            // (0.5,1.5,0.5). A second box centered at (2,1,0) raises max x to 2.5, so the combined
            // center becomes (1,1,0).
            var bn = b.center - b.extents;
            var bx = b.center + b.extents;
            if (bn.x < mn.x) mn.x = bn.x;
            if (bn.y < mn.y) mn.y = bn.y;
            if (bn.z < mn.z) mn.z = bn.z;
            if (bx.x > mx.x) mx.x = bx.x;
            if (bx.y > mx.y) mx.y = bx.y;
            if (bx.z > mx.z) mx.z = bx.z;
            inited = true;
        }
        // If every renderer was filtered out, the outputs stay at zero and false is returned.
        if (!inited) return false;
        min = mn; max = mx;
        center = (mn + mx) * .5f;
        return true;
    }

    public static int SetRenderersEnabled(nint go, bool enabled)
    {
        if (!IsAlive(go) || _rendererSetEnabled == 0) return 0;
        // Inactive children are included, so hidden subtrees are toggled too; the result is the
        // number of renderers set.
        var renderers = GetComponentsInChildren(go, _rendererTypeObj);
        return SetRendererArrayEnabled(renderers, enabled);
    }

    public static unsafe int SetRendererArrayEnabled(nint[] renderers, bool enabled)
    {
        if (renderers == null || renderers.Length == 0 || _rendererSetEnabled == 0) return 0;
        byte b = enabled ? (byte)1 : (byte)0;
        var a0 = stackalloc nint[1];
        a0[0] = (nint)(&b);
        int cnt = 0;
        foreach (var rend in renderers)
        {
            // Dead entries are skipped and not counted, so the count can be less than the array
            // length.
            if (!IsAlive(rend)) continue;
            Il2CppApi.Invoke(_rendererSetEnabled, rend, a0, "Renderer.set_enabled");
            cnt++;
        }
        return cnt;
    }

    public static unsafe bool GetRendererEnabled(nint rend)
    {
        if (!IsAlive(rend)) return false;
        // A missing getter or a null result reports enabled.
        if (_rendererGetEnabled == 0) return true;
        var res = Il2CppApi.Invoke(_rendererGetEnabled, rend, null, "Renderer.get_enabled");
        if (res == 0) return true;
        var p = Il2CppApi.il2cpp_object_unbox(res);
        return *(byte*)p != 0;
    }

    public static bool IsHiddenColliderOrMaskRenderer(nint rend)
    {
        if (!IsAlive(rend)) return false;
        var go = GetGameObjectFromComponent(rend);
        if (!IsAlive(go)) return false;
        string n = GetObjectName(go).ToLowerInvariant();
        // These are name heuristics on the renderer's own object, using substring checks plus an
        // exact match on "physics".
        if (n.Contains("collider") || n.Contains("trigger") || n.Contains("occlud") || n.Contains("relativelyblock")
            || n.Contains("navmesh") || n.Contains("water_plane") || n == "physics")
            return true;
        var tr = GetTransformFromGameObject(go);
        var par = IsAlive(tr) ? GetTransformParent(tr) : 0;
        if (IsAlive(par))
        {
            // The parent is checked against a narrower list, so a renderer under a collider- or
            // trigger-named parent also counts as hidden.
            string pn = GetObjectName(par).ToLowerInvariant();
            if (pn.Contains("collider") || pn.Contains("trigger") || pn == "physics")
                return true;
        }
        return false;
    }

    /// <summary>Renderers currently visible on a visual root.</summary>
    public static nint[] GetCurrentlyEnabledRenderers(nint rootGo)
    {
        if (!IsAlive(rootGo) || _rendererTypeObj == 0) return Array.Empty<nint>();
        // Renderers on inactive objects are gathered too, but only those whose own enabled flag is
        // set are kept.
        var all = GetComponentsInChildren(rootGo, _rendererTypeObj);
        var list = new List<nint>(all.Length);
        foreach (var rend in all)
        {
            if (!IsAlive(rend)) continue;
            // Collider, trigger and mask renderers identified by name are left out even when
            // enabled.
            if (IsHiddenColliderOrMaskRenderer(rend)) continue;
            if (GetRendererEnabled(rend)) list.Add(rend);
        }
        return list.ToArray();
    }
}
