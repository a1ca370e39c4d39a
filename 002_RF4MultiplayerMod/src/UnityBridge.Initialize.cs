/*
 * Resolves Unity engine classes, method handles and native internal calls once per process, and
 * stores each in a static field of UnityBridge. A field stays zero or null when its lookup fails.
 * Initialize does this work and sets Initialized only when the core handles are present, so a
 * failed run is repeated in full on the next call. Type objects get GC handles that are never
 * freed. Objects reached during play are pinned through Pin into _scenePins, which
 * ReleaseScenePins empties along with other per-scene caches. GetMainCamera and the transform
 * getters pin what they return, and IsAlive and TrySampleTerrainHeight read object state through
 * the cached handles.
 */
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

/// <summary>IL2CPP icall, type bookkeeping and GC pinning session.</summary>
internal static partial class UnityBridge
{
    /// <summary>
    /// Returns true only when the GameObject class, the Camera.main icall and both Transform
    /// position icalls have resolved. Every other lookup is optional: its result is either left at
    /// zero or null, or reported in the log line at the end. It never throws on a missing class or
    /// method; absence shows up only as zero handles, null delegates and a false return.
    /// </summary>
    public static bool Initialize()
    {
        // 已初始化后直接返回，不再每帧重跑解析
        if (Initialized)
        {
            return true;
        }
        // Without the CoreModule image none of the lookups below can succeed. The method therefore
        // leaves before any class lookup or pinning, keeps Initialized false, and returns false so
        // a later call can start again from scratch.
        if (Il2CppApi.GetImage("UnityEngine.CoreModule.dll") == IntPtr.Zero)
        {
            return false;
        }
        _objectClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Object");
        // IsAlive uses this field handle to read a Unity object's native pointer. If the field is
        // not found, IsAlive switches to reading a fixed offset instead.
        _cachedPtrField = Il2CppApi.il2cpp_class_get_field_from_name(_objectClass, "m_CachedPtr");
        _gameObjectClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "GameObject");
        _transformClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Transform");
        _cameraClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Camera");
        _behaviourClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Behaviour");
        // MonoBehaviour, MeshRenderer and SkinnedMeshRenderer are kept as locals here because only
        // their pinned Type objects, and for SkinnedMeshRenderer one setter, are needed
        // afterwards.
        var monoBehaviourClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "MonoBehaviour");
        _resourcesClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Resources");
        _rendererClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Renderer");
        _materialClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Material");
        _shaderClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Shader");
        _meshClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Mesh");
        _meshFilterClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "MeshFilter");
        var meshRendererClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "MeshRenderer");
        var skinnedMeshRendererClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "SkinnedMeshRenderer");
        // This class has no assembly file name, so it is searched for by namespace and name across
        // every loaded assembly. A miss gives zero, which PinType passes straight through, and the
        // log then reports rf4Fish=false.
        var fishClass = Il2CppApi.FindClassInAllAssemblies("RF4.Client.FishingScene", "Fish");
        _lineRendererClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "LineRenderer");
        _lightClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Light");
        _texture2DClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Texture2D");
        _sceneManagerClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine.SceneManagement", "SceneManager");
        _sceneClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine.SceneManagement", "Scene");
        _vector3Class = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3");
        _vector2Class = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Vector2");
        _int32Class = Il2CppApi.GetClass("mscorlib.dll", "System", "Int32");
        _byteClass = Il2CppApi.GetClass("mscorlib.dll", "System", "Byte");
        // These classes live in separate engine module assemblies. Each lookup names its own
        // module, and a module that is not loaded simply gives a zero class pointer here.
        var colliderClass = Il2CppApi.GetClass("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider");
        var rigidbodyClass = Il2CppApi.GetClass("UnityEngine.PhysicsModule.dll", "UnityEngine", "Rigidbody");
        var audioListenerClass = Il2CppApi.GetClass("UnityEngine.AudioModule.dll", "UnityEngine", "AudioListener");
        var audioSourceClass = Il2CppApi.GetClass("UnityEngine.AudioModule.dll", "UnityEngine", "AudioSource");
        _animatorClass = Il2CppApi.GetClass("UnityEngine.AnimationModule.dll", "UnityEngine", "Animator");
        _textMeshClass = Il2CppApi.GetClass("UnityEngine.TextRenderingModule.dll", "UnityEngine", "TextMesh");
        _imageConversionClass = Il2CppApi.GetClass("UnityEngine.ImageConversionModule.dll", "UnityEngine", "ImageConversion");

        // The System.Type objects are what the Type-taking methods below (GetComponent,
        // AddComponent, FindObjectsOfType and so on) accept. PinType's handles are not stored in
        // _scenePins, so ReleaseScenePins never releases these.
        _gameObjectTypeObj = PinType(_gameObjectClass);
        _cameraTypeObj = PinType(_cameraClass);
        _monoBehaviourTypeObj = PinType(monoBehaviourClass);
        _rendererTypeObj = PinType(_rendererClass);
        _colliderTypeObj = PinType(colliderClass);
        _rigidbodyTypeObj = PinType(rigidbodyClass);
        _audioListenerTypeObj = PinType(audioListenerClass);
        _audioSourceTypeObj = PinType(audioSourceClass);
        _animatorTypeObj = PinType(_animatorClass);
        _textMeshTypeObj = PinType(_textMeshClass);
        _meshFilterTypeObj = PinType(_meshFilterClass);
        _meshRendererTypeObj = PinType(meshRendererClass);
        _skinnedMeshRendererTypeObj = PinType(skinnedMeshRendererClass);
        _rf4FishTypeObj = PinType(fishClass);
        _lineRendererTypeObj = PinType(_lineRendererClass);
        _lightTypeObj = PinType(_lightClass);

        // GetMethod takes a name and an argument count, while GetMethodExact takes a name and
        // parameter type names. Where overloads share a name, the code tries the exact form first
        // and falls back to the count form only when the exact lookup returns zero.
        _goCtorString = Il2CppApi.GetMethod(_gameObjectClass, ".ctor", 1);
        _goCreatePrimitive = Il2CppApi.GetMethod(_gameObjectClass, "CreatePrimitive", 1);
        _goGetComponentType = Il2CppApi.GetMethodExact(_gameObjectClass, "GetComponent", "System.Type");
        if (_goGetComponentType == IntPtr.Zero)
        {
            _goGetComponentType = Il2CppApi.GetMethod(_gameObjectClass, "GetComponent", 1);
        }
        _goGetComponentsType = Il2CppApi.GetMethodExact(_gameObjectClass, "GetComponents", "System.Type");
        if (_goGetComponentsType == IntPtr.Zero)
        {
            _goGetComponentsType = Il2CppApi.GetMethod(_gameObjectClass, "GetComponents", 1);
        }
        _goGetComponentsInChildren2 = Il2CppApi.GetMethodExact(_gameObjectClass, "GetComponentsInChildren", "System.Type", "System.Boolean");
        if (_goGetComponentsInChildren2 == IntPtr.Zero)
        {
            // This retry uses short type names instead of full ones and has no count-based
            // fallback, so the handle stays zero if neither spelling matches. The same two-step
            // pattern is used for FindObjectsOfType further down.
            _goGetComponentsInChildren2 = Il2CppApi.GetMethodExact(_gameObjectClass, "GetComponentsInChildren", "Type", "Boolean");
        }
        // The one-argument GetComponentsInChildren is looked up only by exact signature. It is
        // stored separately from the two-argument form and can be zero on its own.
        _goGetComponentsInChildren1 = Il2CppApi.GetMethodExact(_gameObjectClass, "GetComponentsInChildren", "System.Type");
        _goAddComponentType = Il2CppApi.GetMethodExact(_gameObjectClass, "AddComponent", "System.Type");
        if (_goAddComponentType == IntPtr.Zero)
        {
            _goAddComponentType = Il2CppApi.GetMethod(_gameObjectClass, "AddComponent", 1);
        }
        _goSetActive = Il2CppApi.GetMethod(_gameObjectClass, "SetActive", 1);
        _goGetActiveInHierarchy = Il2CppApi.GetMethod(_gameObjectClass, "get_activeInHierarchy", 0);
        _objectDestroy1 = Il2CppApi.GetMethodExact(_objectClass, "Destroy", "UnityEngine.Object");
        if (_objectDestroy1 == IntPtr.Zero)
        {
            _objectDestroy1 = Il2CppApi.GetMethod(_objectClass, "Destroy", 1);
        }
        _objectInstantiate1 = Il2CppApi.GetMethodExact(_objectClass, "Instantiate", "UnityEngine.Object");
        // The three Instantiate variants are looked up independently by exact signature with no
        // fallback, so any one of them can be missing while the others resolve.
        _objectInstantiateParent3 = Il2CppApi.GetMethodExact(_objectClass, "Instantiate", "UnityEngine.Object", "UnityEngine.Transform", "System.Boolean");
        _objectInstantiateParent2 = Il2CppApi.GetMethodExact(_objectClass, "Instantiate", "UnityEngine.Object", "UnityEngine.Transform");
        _objectDestroyImmediate1 = Il2CppApi.GetMethodExact(_objectClass, "DestroyImmediate", "UnityEngine.Object");
        _resourcesLoad2 = Il2CppApi.GetMethodExact(_resourcesClass, "Load", "System.String", "System.Type");
        _behaviourSetEnabled = Il2CppApi.GetMethod(_behaviourClass, "set_enabled", 1);
        _behaviourGetEnabled = Il2CppApi.GetMethod(_behaviourClass, "get_enabled", 0);
        // The Light handles are looked up only when the class resolved. When it did not, these
        // fields keep whatever they held before, which is zero on a first run.
        if (_lightClass != IntPtr.Zero)
        {
            _lightGetType = Il2CppApi.GetMethod(_lightClass, "get_type", 0);
            _lightSetType = Il2CppApi.GetMethod(_lightClass, "set_type", 1);
            _lightGetIntensity = Il2CppApi.GetMethod(_lightClass, "get_intensity", 0);
            _lightSetIntensity = Il2CppApi.GetMethod(_lightClass, "set_intensity", 1);
            _lightGetRange = Il2CppApi.GetMethod(_lightClass, "get_range", 0);
            _lightSetRange = Il2CppApi.GetMethod(_lightClass, "set_range", 1);
            _lightSetSpotAngle = Il2CppApi.GetMethod(_lightClass, "set_spotAngle", 1);
            _lightSetColor = Il2CppApi.GetMethod(_lightClass, "set_color", 1);
        }
        _rendererSetEnabled = Il2CppApi.GetMethod(_rendererClass, "set_enabled", 1);
        _rendererGetEnabled = Il2CppApi.GetMethod(_rendererClass, "get_enabled", 0);
        _rendererSetShadowCastingMode = Il2CppApi.GetMethod(_rendererClass, "set_shadowCastingMode", 1);
        if (skinnedMeshRendererClass != IntPtr.Zero)
        {
            // SkinnedMeshRenderer is only a local here; apart from its pinned Type object, this
            // setter is the only handle taken from it.
            _smrSetUpdateWhenOffscreen = Il2CppApi.GetMethod(skinnedMeshRendererClass, "set_updateWhenOffscreen", 1);
        }
        if (_animatorClass != IntPtr.Zero)
        {
            _animatorSetApplyRootMotion = Il2CppApi.GetMethod(_animatorClass, "set_applyRootMotion", 1);
            _animatorSetUpdateMode = Il2CppApi.GetMethod(_animatorClass, "set_updateMode", 1);
            // 重载方法 — 按参数类型指定，避免误抓 hash 版本。
            _animatorSetFloatStr = Il2CppApi.GetMethodExact(_animatorClass, "SetFloat", "System.String", "System.Single");
            _animatorSetIntStr = Il2CppApi.GetMethodExact(_animatorClass, "SetInteger", "System.String", "System.Int32");
            _animatorSetBoolStr = Il2CppApi.GetMethodExact(_animatorClass, "SetBool", "System.String", "System.Boolean");
            _animatorGetFloatStr = Il2CppApi.GetMethodExact(_animatorClass, "GetFloat", "System.String");
            _animatorGetIntStr = Il2CppApi.GetMethodExact(_animatorClass, "GetInteger", "System.String");
            _animatorGetBoolStr = Il2CppApi.GetMethodExact(_animatorClass, "GetBool", "System.String");
        }

        var componentClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Component");
        // Component is needed only to find get_gameObject, so it is a local rather than a field.
        _objectGetName = Il2CppApi.GetMethod(_objectClass, "get_name", 0);
        _objectFindObjectsOfType2 = Il2CppApi.GetMethodExact(_objectClass, "FindObjectsOfType", "System.Type", "System.Boolean");
        if (_objectFindObjectsOfType2 == IntPtr.Zero)
        {
            _objectFindObjectsOfType2 = Il2CppApi.GetMethodExact(_objectClass, "FindObjectsOfType", "Type", "Boolean");
        }
        _objectFindObjectsOfType1 = Il2CppApi.GetMethodExact(_objectClass, "FindObjectsOfType", "System.Type");
        _resourcesFindObjectsOfTypeAll1 = Il2CppApi.GetMethodExact(_resourcesClass, "FindObjectsOfTypeAll", "System.Type");
        if (_resourcesFindObjectsOfTypeAll1 == IntPtr.Zero)
        {
            _resourcesFindObjectsOfTypeAll1 = Il2CppApi.GetMethod(_resourcesClass, "FindObjectsOfTypeAll", 1);
        }
        _componentGetGameObject = Il2CppApi.GetMethod(componentClass, "get_gameObject", 0);
        _transformGetParent = Il2CppApi.GetMethod(_transformClass, "get_parent", 0);
        _transformGetChildCount = Il2CppApi.GetMethod(_transformClass, "get_childCount", 0);
        _transformGetChild = Il2CppApi.GetMethod(_transformClass, "GetChild", 1);

        // ---- 地形 (湖底采样) ----
        var terrainClass = Il2CppApi.GetClass("UnityEngine.TerrainModule.dll", "UnityEngine", "Terrain");
        // TrySampleTerrainHeight checks all three of these handles and returns false unless each
        // is nonzero. A missing Terrain module therefore only turns off height sampling.
        if (terrainClass != IntPtr.Zero)
        {
            _terrainGetActive = Il2CppApi.GetMethod(terrainClass, "get_activeTerrain", 0);
            _terrainSampleHeight = Il2CppApi.GetMethod(terrainClass, "SampleHeight", 1);
            _terrainGetPosition = Il2CppApi.GetMethod(terrainClass, "GetPosition", 0);
        }

        // ---- LineRenderer (鱼线) ----
        if (_lineRendererClass != IntPtr.Zero)
        {
            // The same LineRenderer properties are resolved again as icalls further down. Both
            // sets of fields are filled independently, and either one can be absent without
            // affecting the other.
            _lrGetUseWorldSpace = Il2CppApi.GetMethod(_lineRendererClass, "get_useWorldSpace", 0);
            _lrSetUseWorldSpace = Il2CppApi.GetMethod(_lineRendererClass, "set_useWorldSpace", 1);
            _lrSetPositionCount = Il2CppApi.GetMethod(_lineRendererClass, "set_positionCount", 1);
            _lrGetPositionCount = Il2CppApi.GetMethod(_lineRendererClass, "get_positionCount", 0);
            _lrSetPosition = Il2CppApi.GetMethod(_lineRendererClass, "SetPosition", 2);
            _lrGetPosition = Il2CppApi.GetMethod(_lineRendererClass, "GetPosition", 1);
            _lrSetStartWidth = Il2CppApi.GetMethod(_lineRendererClass, "set_startWidth", 1);
            _lrSetEndWidth = Il2CppApi.GetMethod(_lineRendererClass, "set_endWidth", 1);
            _lrSetStartColor = Il2CppApi.GetMethod(_lineRendererClass, "set_startColor", 1);
            _lrSetEndColor = Il2CppApi.GetMethod(_lineRendererClass, "set_endColor", 1);
        }

        // ---- 鱼模型换肤（Renderer 材质 / Material 着色器与纹理属性）----
        _rendererGetMaterial = Il2CppApi.GetMethod(_rendererClass, "get_material", 0);
        _rendererGetSharedMaterial = Il2CppApi.GetMethod(_rendererClass, "get_sharedMaterial", 0);
        _rendererSetMaterial = Il2CppApi.GetMethod(_rendererClass, "set_material", 1);
        _rendererGetBounds = Il2CppApi.GetMethod(_rendererClass, "get_bounds", 0);
        _materialGetColor = Il2CppApi.GetMethod(_materialClass, "get_color", 0);
        _materialGetColorByName = Il2CppApi.GetMethodExact(_materialClass, "GetColor", "System.String");
        _materialGetMainTexture = Il2CppApi.GetMethod(_materialClass, "get_mainTexture", 0);
        _materialGetTextureByName = Il2CppApi.GetMethodExact(_materialClass, "GetTexture", "System.String");
        _materialGetShader = Il2CppApi.GetMethod(_materialClass, "get_shader", 0);
        _materialSetColor = Il2CppApi.GetMethod(_materialClass, "set_color", 1);
        _materialSetColorByName = Il2CppApi.GetMethod(_materialClass, "SetColor", 2);
        _materialSetMainTexture = Il2CppApi.GetMethod(_materialClass, "set_mainTexture", 1);
        // The Material constructor and Shader.Find are fetched by argument count alone, without a
        // class check. Only the Shader property-listing handles are guarded by _shaderClass.
        _materialCtorShader = Il2CppApi.GetMethod(_materialClass, ".ctor", 1);
        _shaderFind = Il2CppApi.GetMethod(_shaderClass, "Find", 1);
        if (_shaderClass != IntPtr.Zero)
        {
            _shaderGetPropertyCount = Il2CppApi.GetMethod(_shaderClass, "GetPropertyCount", 0);
            _shaderGetPropertyName = Il2CppApi.GetMethod(_shaderClass, "GetPropertyName", 1);
            _shaderGetPropertyType = Il2CppApi.GetMethod(_shaderClass, "GetPropertyType", 1);
        }
        if (_textMeshClass != IntPtr.Zero)
        {
            _textMeshSetText = Il2CppApi.GetMethod(_textMeshClass, "set_text", 1);
            _textMeshSetFontSize = Il2CppApi.GetMethod(_textMeshClass, "set_fontSize", 1);
            _textMeshSetCharSize = Il2CppApi.GetMethod(_textMeshClass, "set_characterSize", 1);
            _textMeshSetAnchor = Il2CppApi.GetMethod(_textMeshClass, "set_anchor", 1);
            _textMeshSetAlignment = Il2CppApi.GetMethod(_textMeshClass, "set_alignment", 1);
            _textMeshSetColor = Il2CppApi.GetMethod(_textMeshClass, "set_color", 1);
        }
        _sceneManagerGetActiveScene = Il2CppApi.GetMethod(_sceneManagerClass, "GetActiveScene", 0);
        _sceneGetName = Il2CppApi.GetMethod(_sceneClass, "get_name", 0);
        _meshCtor = Il2CppApi.GetMethod(_meshClass, ".ctor", 0);
        _meshSetVertices = Il2CppApi.GetMethod(_meshClass, "set_vertices", 1);
        _meshSetNormals = Il2CppApi.GetMethod(_meshClass, "set_normals", 1);
        _meshSetUV = Il2CppApi.GetMethod(_meshClass, "set_uv", 1);
        _meshSetTriangles = Il2CppApi.GetMethod(_meshClass, "set_triangles", 1);
        _meshRecalcNormals = Il2CppApi.GetMethod(_meshClass, "RecalculateNormals", 0);
        _meshRecalcBounds = Il2CppApi.GetMethod(_meshClass, "RecalculateBounds", 0);
        _meshFilterSetSharedMesh = Il2CppApi.GetMethod(_meshFilterClass, "set_sharedMesh", 1);

        // ---- RenderTexture 路径：摄像机画面 -> UI Texture2D（跨摄像机不依赖）----
        _tex2DCtor2 = Il2CppApi.GetMethod(_texture2DClass, ".ctor", 2);
        if (_texture2DClass != IntPtr.Zero)
        {
            // Either ReadPixels variant is enough. The texSample readiness check accepts the
            // four-argument form or the three-argument form.
            _tex2DReadPixels4 = Il2CppApi.GetMethodExact(_texture2DClass, "ReadPixels", "UnityEngine.Rect", "System.Int32", "System.Int32", "System.Boolean");
            if (_tex2DReadPixels4 == IntPtr.Zero)
            {
                _tex2DReadPixels4 = Il2CppApi.GetMethod(_texture2DClass, "ReadPixels", 4);
            }
            _tex2DReadPixels3 = Il2CppApi.GetMethodExact(_texture2DClass, "ReadPixels", "UnityEngine.Rect", "System.Int32", "System.Int32");
            if (_tex2DReadPixels3 == IntPtr.Zero)
            {
                _tex2DReadPixels3 = Il2CppApi.GetMethod(_texture2DClass, "ReadPixels", 3);
            }
            _tex2DGetPixel2 = Il2CppApi.GetMethodExact(_texture2DClass, "GetPixel", "System.Int32", "System.Int32");
            if (_tex2DGetPixel2 == IntPtr.Zero)
            {
                _tex2DGetPixel2 = Il2CppApi.GetMethod(_texture2DClass, "GetPixel", 2);
            }
            _tex2DApply0 = Il2CppApi.GetMethod(_texture2DClass, "Apply", 0);
        }
        var rtClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "RenderTexture");
        if (rtClass != IntPtr.Zero)
        {
            // The three-int and two-int GetTemporary forms are kept as alternatives, and texSample
            // accepts either one.
            _rtGetTemporary3 = Il2CppApi.GetMethodExact(rtClass, "GetTemporary", "System.Int32", "System.Int32", "System.Int32");
            if (_rtGetTemporary3 == IntPtr.Zero)
            {
                _rtGetTemporary3 = Il2CppApi.GetMethod(rtClass, "GetTemporary", 3);
            }
            _rtGetTemporary2 = Il2CppApi.GetMethodExact(rtClass, "GetTemporary", "System.Int32", "System.Int32");
            if (_rtGetTemporary2 == IntPtr.Zero)
            {
                _rtGetTemporary2 = Il2CppApi.GetMethod(rtClass, "GetTemporary", 2);
            }
            _rtReleaseTemporary = Il2CppApi.GetMethod(rtClass, "ReleaseTemporary", 1);
            _rtGetActive = Il2CppApi.GetMethod(rtClass, "get_active", 0);
            _rtSetActive = Il2CppApi.GetMethod(rtClass, "set_active", 1);
        }
        var graphicsClass = Il2CppApi.GetClass("UnityEngine.CoreModule.dll", "UnityEngine", "Graphics");
        if (graphicsClass != IntPtr.Zero)
        {
            // Blit is looked up with a texture source and a render-texture destination, falling
            // back to any two-argument Blit. texSample needs this handle.
            _graphicsBlit2 = Il2CppApi.GetMethodExact(graphicsClass, "Blit", "UnityEngine.Texture", "UnityEngine.RenderTexture");
            if (_graphicsBlit2 == IntPtr.Zero)
            {
                _graphicsBlit2 = Il2CppApi.GetMethod(graphicsClass, "Blit", 2);
            }
        }
        if (_imageConversionClass != IntPtr.Zero)
        {
            _imageConvLoadImage2 = Il2CppApi.GetMethod(_imageConversionClass, "LoadImage", 2);
        }

        // Icalls are native engine entry points called directly through delegates rather than
        // through IL2CPP method invocation. The _Injected names are the native forms Unity uses
        // for members whose values are structs such as Vector3, Quaternion and Color. Each
        // delegate type must match the native signature exactly, because
        // GetDelegateForFunctionPointer performs no signature check.
        _icallCameraGetMain = ResolveIcall<CameraGetMainDel>("UnityEngine.Camera::get_main");
        _icallComponentGetTransform = ResolveIcall<ComponentGetTransformDel>("UnityEngine.Component::get_transform");
        _icallGameObjectGetTransform = ResolveIcall<GameObjectGetTransformDel>("UnityEngine.GameObject::get_transform");
        _icallTransformGetPos = ResolveIcall<TransformGetVec3Del>("UnityEngine.Transform::get_position_Injected");
        _icallTransformSetPos = ResolveIcall<TransformSetVec3Del>("UnityEngine.Transform::set_position_Injected");
        _icallTransformSetLocalPos = ResolveIcall<TransformSetVec3Del>("UnityEngine.Transform::set_localPosition_Injected");
        _icallTransformGetLocalScale = ResolveIcall<TransformGetVec3Del>("UnityEngine.Transform::get_localScale_Injected");
        _icallTransformGetLossyScale = ResolveIcall<TransformGetVec3Del>("UnityEngine.Transform::get_lossyScale_Injected");
        _icallTransformSetLocalScale = ResolveIcall<TransformSetVec3Del>("UnityEngine.Transform::set_localScale_Injected");
        _icallTransformGetRot = ResolveIcall<TransformGetQuatDel>("UnityEngine.Transform::get_rotation_Injected");
        _icallTransformSetRot = ResolveIcall<TransformSetQuatDel>("UnityEngine.Transform::set_rotation_Injected");
        _icallTransformGetLocalRot = ResolveIcall<TransformGetQuatDel>("UnityEngine.Transform::get_localRotation_Injected");
        _icallTransformSetLocalRot = ResolveIcall<TransformSetQuatDel>("UnityEngine.Transform::set_localRotation_Injected");
        _icallTransformSetParent = ResolveIcall<TransformSetParentDel>("UnityEngine.Transform::SetParent");
        _icallTimeDeltaTime = ResolveIcall<TimeGetFloatDel>("UnityEngine.Time::get_deltaTime");
        _icallTimeRealtime = ResolveIcall<TimeGetFloatDel>("UnityEngine.Time::get_realtimeSinceStartup");
        _icallTimeFrameCount = ResolveIcall<TimeGetIntDel>("UnityEngine.Time::get_frameCount");
        _icallAnimStringToHash = ResolveIcall<AnimStringToHashDel>("UnityEngine.Animator::StringToHash");
        _icallAnimGetBoolID = ResolveIcall<AnimGetBoolIDDel>("UnityEngine.Animator::GetBoolID");
        _icallAnimSetBoolID = ResolveIcall<AnimSetBoolIDDel>("UnityEngine.Animator::SetBoolID");
        _icallAnimGetFloatID = ResolveIcall<AnimGetFloatIDDel>("UnityEngine.Animator::GetFloatID");
        _icallAnimSetFloatID = ResolveIcall<AnimSetFloatIDDel>("UnityEngine.Animator::SetFloatID");
        _icallAnimGetIntID = ResolveIcall<AnimGetIntIDDel>("UnityEngine.Animator::GetIntegerID");
        _icallAnimSetIntID = ResolveIcall<AnimSetIntIDDel>("UnityEngine.Animator::SetIntegerID");
        _icallLrGetPosCount = ResolveIcall<LrGetIntDel>("UnityEngine.LineRenderer::get_positionCount");
        _icallLrSetPosCount = ResolveIcall<LrSetIntDel>("UnityEngine.LineRenderer::set_positionCount");
        _icallLrGetUseWorldSpace = ResolveIcall<LrGetBoolDel>("UnityEngine.LineRenderer::get_useWorldSpace");
        _icallLrSetUseWorldSpace = ResolveIcall<LrSetBoolDel>("UnityEngine.LineRenderer::set_useWorldSpace");
        _icallLrSetStartWidth = ResolveIcall<LrSetFloatDel>("UnityEngine.LineRenderer::set_startWidth");
        _icallLrSetEndWidth = ResolveIcall<LrSetFloatDel>("UnityEngine.LineRenderer::set_endWidth");
        _icallLrGetPos = ResolveIcall<LrGetPosDel>("UnityEngine.LineRenderer::GetPosition_Injected");
        _icallLrSetPos = ResolveIcall<LrSetPosDel>("UnityEngine.LineRenderer::SetPosition_Injected");
        _icallLrGetStartColor = ResolveIcall<LrGetColorDel>("UnityEngine.LineRenderer::get_startColor_Injected");
        _icallLrSetStartColor = ResolveIcall<LrSetColorDel>("UnityEngine.LineRenderer::set_startColor_Injected");
        _icallLrSetEndColor = ResolveIcall<LrSetColorDel>("UnityEngine.LineRenderer::set_endColor_Injected");
        _icallLightSetColor = ResolveIcall<LightSetColorDel>("UnityEngine.Light::set_color_Injected");
        _icallRendererGetBounds = ResolveIcall<RendererGetBoundsDel>("UnityEngine.Renderer::get_bounds_Injected");
        // The AssetBundle icalls do not depend on the class lookup below. The Unload method handle
        // gives a second route to unloading, and matReleaseReady counts either route as ready.
        _icallAbGetAllLoaded = ResolveIcall<AbGetAllLoadedDel>("UnityEngine.AssetBundle::GetAllLoadedAssetBundles_Native");
        _icallAbLoadFromFile = ResolveIcall<AbLoadFromFileDel>("UnityEngine.AssetBundle::LoadFromFile_Internal");
        _icallAbGetAllAssetNames = ResolveIcall<AbGetAllAssetNamesDel>("UnityEngine.AssetBundle::GetAllAssetNames");
        _icallAbLoadAsset = ResolveIcall<AbLoadAssetDel>("UnityEngine.AssetBundle::LoadAsset_Internal");
        _icallAbUnload = ResolveIcall<AbUnloadDel>("UnityEngine.AssetBundle::Unload");
        var abClass = Il2CppApi.GetClass("UnityEngine.AssetBundleModule.dll", "UnityEngine", "AssetBundle");
        if (abClass != IntPtr.Zero)
        {
            _abUnloadMethod = Il2CppApi.GetMethod(abClass, "Unload", 1);
        }

        // Only this condition decides the return value. For example, if every other handle
        // resolved but the set_position icall is null, ok is false and Initialize runs again on
        // the next call.
        var ok = _gameObjectClass != IntPtr.Zero && _icallCameraGetMain != null && _icallTransformGetPos != null && _icallTransformSetPos != null;
        // 素材释放（资源边界：去掉临时打开的包）
        var matReleaseReady = _icallAbUnload != null || _abUnloadMethod != IntPtr.Zero;
        // texSample and shaderProps are computed only for logging. They summarise whether the
        // render-texture sampling chain and the shader property listing are complete, and they do
        // not change the result.
        var texSample = (_rtGetTemporary3 != IntPtr.Zero || _rtGetTemporary2 != IntPtr.Zero)
            && _graphicsBlit2 != IntPtr.Zero
            && (_tex2DReadPixels4 != IntPtr.Zero || _tex2DReadPixels3 != IntPtr.Zero)
            && _tex2DGetPixel2 != IntPtr.Zero;
        var shaderProps = _materialGetShader != IntPtr.Zero && _shaderGetPropertyCount != IntPtr.Zero
            && _shaderGetPropertyName != IntPtr.Zero && _shaderGetPropertyType != IntPtr.Zero;
        ModLog.Info($"UnityBridge init={ok} (cam={_icallCameraGetMain != null}, localRot={_icallTransformGetLocalRot != null}, animIcall={_icallAnimGetBoolID != null}, lrIcall={_icallLrGetPos != null}, abIcall={_icallAbLoadAsset != null && _icallAbGetAllLoaded != null}, abUnload={matReleaseReady}, rf4Fish={_rf4FishTypeObj != IntPtr.Zero}, terrain={_terrainSampleHeight != IntPtr.Zero}, texSample={texSample}, shaderProps={shaderProps})");
        // Initialized is set last, after every lookup. A false result therefore leaves the early
        // return at the top disabled, and the next call repeats every lookup and every PinType.
        Initialized = ok;
        return ok;
    }

    /// <summary>Resolves the System.Type object of an IL2CPP class and pins it for the whole process.</summary>
    private static IntPtr PinType(IntPtr klass)
    {
        // A missing class yields a zero Type object without any runtime call, which is how
        // optional classes end up as zero type fields.
        if (klass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }
        var typeObj = Il2CppApi.GetSystemTypeObject(klass);
        if (typeObj != IntPtr.Zero)
        {
            // The returned handle is discarded and never freed, so the Type object stays pinned
            // for the rest of the process. If no Type object was found, nothing is pinned and zero
            // is returned.
            Il2CppApi.il2cpp_gchandle_new(typeObj, false);
        }
        return typeObj;
    }

    private static T ResolveIcall<T>(string icallName) where T : Delegate
    {
        // A name that does not resolve logs a warning and returns null, the default of a delegate
        // type. Callers detect a missing icall by testing for null, as the ok check and the log
        // line do.
        var ptr = Il2CppApi.il2cpp_resolve_icall(icallName);
        if (ptr == IntPtr.Zero)
        {
            ModLog.Warn("icall not found: " + icallName);
            return default;
        }
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    /// <summary>
    /// A zero pointer is treated as dead. Otherwise liveness means a nonzero value in the object's
    /// cached native pointer: the value is copied into a local through the field handle when one
    /// was found. Without the field handle, the pointer-sized value at byte offset 16 of the object
    /// is read instead.
    /// </summary>
    public static unsafe bool IsAlive(IntPtr unityObj)
    {
        if (unityObj == IntPtr.Zero)
        {
            return false;
        }
        if (_cachedPtrField != IntPtr.Zero)
        {
            var cached = IntPtr.Zero;
            Il2CppApi.il2cpp_field_get_value(unityObj, _cachedPtrField, (IntPtr)(&cached));
            return cached != IntPtr.Zero;
        }
        return Marshal.ReadIntPtr(unityObj, 16) != IntPtr.Zero;
    }

    /// <summary>Pins an IL2CPP object with il2cpp_gchandle_new so the GC does not recycle it while
    /// the mod holds it. The pins live for the scene session and are dropped in ReleaseScenePins.</summary>
    public static IntPtr Pin(IntPtr obj)
    {
        if (obj == IntPtr.Zero)
        {
            return obj;
        }
        // Each object gets at most one handle. Pinning the same pointer twice leaves one
        // dictionary entry, so ReleaseScenePins frees it exactly once. A zero handle is not
        // recorded, which means a later Pin of that object tries again.
        if (!_scenePins.ContainsKey(obj))
        {
            var handle = Il2CppApi.il2cpp_gchandle_new(obj, false);
            if (handle != 0u)
            {
                _scenePins[obj] = handle;
            }
        }
        // The argument is returned unchanged, so calls can be wrapped in Pin inline, as the camera
        // and transform getters do.
        return obj;
    }

    /// <summary>
    /// Pins each nonzero element in place and returns the same array, so a lookup result can be
    /// pinned and passed on in one expression. Zero entries are skipped.
    /// </summary>
    private static IntPtr[] PinAll(IntPtr[] objs)
    {
        for (var i = 0; i < objs.Length; i++)
        {
            if (objs[i] != IntPtr.Zero)
            {
                Pin(objs[i]);
            }
        }
        return objs;
    }

    /// <summary>Drops the scene pins and forgets the per-scene cached objects.</summary>
    public static void ReleaseScenePins()
    {
        // Each free is wrapped in its own try so that a failure on one handle does not leave the
        // remaining handles held.
        foreach (var handle in _scenePins.Values)
        {
            try
            {
                Il2CppApi.il2cpp_gchandle_free(handle);
            }
            catch
            {
            }
        }
        // The dictionary is cleared after the loop, so later Pin calls take fresh handles. The
        // stripped-clone cache and the spawn holder references are reset at the same time, because
        // the objects they point to are no longer held by a scene pin.
        _scenePins.Clear();
        _strippedClones.Clear();
        _spawnHolderGo = IntPtr.Zero;
        _spawnHolderTr = IntPtr.Zero;
    }

    /// <summary>
    /// Returns zero when the icall did not resolve. Otherwise the current main camera is pinned for
    /// the scene session; calling this every frame adds no handles while the camera stays the same
    /// object.
    /// </summary>
    public static IntPtr GetMainCamera() =>
        Pin(_icallCameraGetMain != null ? _icallCameraGetMain() : IntPtr.Zero);

    /// <summary>
    /// A zero component or a missing icall gives zero, and Pin returns zero untouched. Any
    /// transform that is returned stays pinned until ReleaseScenePins.
    /// </summary>
    public static IntPtr GetTransformFromComponent(IntPtr comp) =>
        Pin(comp != IntPtr.Zero && _icallComponentGetTransform != null
            ? _icallComponentGetTransform(comp)
            : IntPtr.Zero);

    /// <summary>
    /// Works the same way as the component variant but starts from a GameObject, using the separate
    /// GameObject.get_transform icall.
    /// </summary>
    public static IntPtr GetTransformFromGameObject(IntPtr go) =>
        Pin(go != IntPtr.Zero && _icallGameObjectGetTransform != null
            ? _icallGameObjectGetTransform(go)
            : IntPtr.Zero);

    /// <summary>
    /// Ground height under worldPos from the active terrain. SampleHeight is relative to the
    /// terrain, so the terrain's own Y is added. False when there is no active terrain or a call
    /// gives no result.
    /// </summary>
    public static unsafe bool TrySampleTerrainHeight(Vector3 worldPos, out float height)
    {
        // height is zero on every false path, so callers that ignore the return value read zero.
        height = 0f;
        if (_terrainGetActive == IntPtr.Zero || _terrainSampleHeight == IntPtr.Zero || _terrainGetPosition == IntPtr.Zero)
        {
            return false;
        }
        // get_activeTerrain is static, so it is invoked with a zero instance and no arguments. A
        // null or destroyed result is rejected through IsAlive.
        var terrain = Il2CppApi.Invoke(_terrainGetActive, IntPtr.Zero, null, "Terrain.get_activeTerrain");
        if (!IsAlive(terrain))
        {
            return false;
        }
        // The Vector3 argument goes to Invoke as the address of the local, and both value results
        // come back boxed.
        var args = stackalloc IntPtr[1];
        // The pointer refers to the parameter copy on this stack frame, which stays valid for the
        // duration of the synchronous Invoke.
        args[0] = (IntPtr)(&worldPos);
        var sampled = Il2CppApi.Invoke(_terrainSampleHeight, terrain, args, "Terrain.SampleHeight");
        var origin = Il2CppApi.Invoke(_terrainGetPosition, terrain, null, "Terrain.GetPosition");
        if (sampled == IntPtr.Zero || origin == IntPtr.Zero)
        {
            return false;
        }
        // Both results are unboxed and added. For example, a sampled height of 3.5 on a terrain
        // whose position has y = -20 gives a height of -16.5.
        height = *(float*)Il2CppApi.il2cpp_object_unbox(sampled) + (*(Vector3*)Il2CppApi.il2cpp_object_unbox(origin)).y;
        return true;
    }
}
