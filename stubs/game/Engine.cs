// Stands in for the Unity engine of the game and the game's own scripts it runs: the images and
// classes the mod looks up, their methods as a table of (class, method name, parameter types) ->
// body, and the icalls in their _Injected forms. GameObjects, Transforms (local values, world
// values composed from the parents), components, scenes, time, camera, terrain height, the water
// level, TextMesh text, LineRenderer points, texture sizes and renderer state live here; there is
// no rendering and no physics. Getters and setters nothing else reads go to each object's property
// store.
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RF4GameStub;

internal sealed class GameObj : Obj
{
    public bool Active = true;
    /// <summary>Handle of the scene the object lives in; -1 for prefabs loaded by Resources.</summary>
    public int Scene;
    public readonly List<Comp> Comps = new();
    public Xform Tr => (Xform)Comps[0];
}

internal class Comp : Obj
{
    public GameObj Go = null!;
    public bool Enabled = true;
}

internal sealed class Xform : Comp
{
    public Vector3 LPos, LScale = Vector3.One;
    public Quaternion LRot = Quaternion.Identity;
    public Xform? Parent;
    public readonly List<Xform> Children = new();
}

internal static unsafe class Engine
{
    private const string Type = "System.Type", Str = "System.String", Bool = "System.Boolean", I32 = "System.Int32", F32 = "System.Single";
    private const string UObj = "UnityEngine.Object", Tr = "UnityEngine.Transform", V3 = "UnityEngine.Vector3", Col = "UnityEngine.Color";

    public static Klass UnityObject = null!;
    private static Klass _gameObject = null!, _transform = null!, _component = null!, _camera = null!, _mainCam = null!;
    public static int ActiveScene, FrameCount;
    public static float RealTime, DeltaTime, GroundY;
    public static readonly Dictionary<int, string> SceneNames = new();
    public static readonly Dictionary<string, GameObj> Prefabs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Obj> _pendingDestroy = new();
    public static int LateUpdateCalls;

    // ---- the class table ----

    public static void Define()
    {
        var mscorlib = Runtime.AddImage("mscorlib.dll");
        var sysObject = Runtime.ObjectClass = Runtime.AddClass(mscorlib, "System", "Object", null);
        var valueType = Runtime.AddClass(mscorlib, "System", "ValueType", sysObject);
        Runtime.StringClass = Runtime.AddClass(mscorlib, "System", "String", sysObject);
        Runtime.TypeClass = Runtime.AddClass(mscorlib, "System", "Type", sysObject);
        Runtime.AddClass(mscorlib, "System", "RuntimeType", Runtime.TypeClass);
        Runtime.ArrayClass = Runtime.AddClass(mscorlib, "System", "Array", sysObject);
        Runtime.AddClass(mscorlib, "System", "Exception", sysObject);
        foreach (var (n, size) in new[] { ("Int32", 4), ("Byte", 1), ("Single", 4), ("Boolean", 1) })
            Runtime.AddClass(mscorlib, "System", n, valueType, size);

        var core = Runtime.AddImage("UnityEngine.CoreModule.dll");
        foreach (var (n, size) in new[] { ("Vector3", 12), ("Vector2", 8), ("Quaternion", 16), ("Color", 16), ("Bounds", 24), ("Rect", 16), ("PrimitiveType", 4), ("LightType", 4) })
            Runtime.AddClass(core, "UnityEngine", n, valueType, size);
        Runtime.AddClass(core, "UnityEngine.Rendering", "ShadowCastingMode", valueType, 4);
        var obj = UnityObject = Runtime.AddClass(core, "UnityEngine", "Object", sysObject);
        Runtime.AddField(obj, "m_CachedPtr", 16, 8);
        var component = _component = Runtime.AddClass(core, "UnityEngine", "Component", obj);
        var transform = _transform = Runtime.AddClass(core, "UnityEngine", "Transform", component);
        var behaviour = Runtime.AddClass(core, "UnityEngine", "Behaviour", component);
        var monoBehaviour = Runtime.AddClass(core, "UnityEngine", "MonoBehaviour", behaviour);
        var gameObject = _gameObject = Runtime.AddClass(core, "UnityEngine", "GameObject", obj);
        _camera = Runtime.AddClass(core, "UnityEngine", "Camera", behaviour);
        var renderer = Runtime.AddClass(core, "UnityEngine", "Renderer", component);
        var meshRenderer = Runtime.AddClass(core, "UnityEngine", "MeshRenderer", renderer);
        var smr = Runtime.AddClass(core, "UnityEngine", "SkinnedMeshRenderer", renderer);
        var lr = Runtime.AddClass(core, "UnityEngine", "LineRenderer", renderer);
        var meshFilter = Runtime.AddClass(core, "UnityEngine", "MeshFilter", component);
        var light = Runtime.AddClass(core, "UnityEngine", "Light", behaviour);
        var material = Runtime.AddClass(core, "UnityEngine", "Material", obj);
        var shader = Runtime.AddClass(core, "UnityEngine", "Shader", obj);
        var mesh = Runtime.AddClass(core, "UnityEngine", "Mesh", obj);
        var texture = Runtime.AddClass(core, "UnityEngine", "Texture", obj);
        Runtime.AddClass(core, "UnityEngine", "Texture2D", texture);
        Runtime.AddClass(core, "UnityEngine", "RenderTexture", texture);
        Runtime.AddClass(core, "UnityEngine", "Graphics", sysObject);
        Runtime.AddClass(core, "UnityEngine", "Time", sysObject);
        var resources = Runtime.AddClass(core, "UnityEngine", "Resources", sysObject);
        var sceneManager = Runtime.AddClass(core, "UnityEngine.SceneManagement", "SceneManager", sysObject);
        var scene = Runtime.AddClass(core, "UnityEngine.SceneManagement", "Scene", valueType, 4);

        Runtime.AddImage("UnityEngine.UIModule.dll");
        var physics = Runtime.AddImage("UnityEngine.PhysicsModule.dll");
        var collider = Runtime.AddClass(physics, "UnityEngine", "Collider", component);
        Runtime.AddClass(physics, "UnityEngine", "CharacterController", collider);
        Runtime.AddClass(physics, "UnityEngine", "Rigidbody", component);
        var audio = Runtime.AddImage("UnityEngine.AudioModule.dll");
        Runtime.AddClass(audio, "UnityEngine", "AudioListener", behaviour);
        Runtime.AddClass(audio, "UnityEngine", "AudioSource", behaviour);
        var animator = Runtime.AddClass(Runtime.AddImage("UnityEngine.AnimationModule.dll"), "UnityEngine", "Animator", behaviour);
        var textMesh = Runtime.AddClass(Runtime.AddImage("UnityEngine.TextRenderingModule.dll"), "UnityEngine", "TextMesh", component);
        foreach (var n in new[] { "TextAnchor", "TextAlignment" }) Runtime.AddClass(textMesh.Image, "UnityEngine", n, valueType, 4);
        Runtime.AddClass(Runtime.AddImage("UnityEngine.ImageConversionModule.dll"), "UnityEngine", "ImageConversion", sysObject);
        var terrain = Runtime.AddClass(Runtime.AddImage("UnityEngine.TerrainModule.dll"), "UnityEngine", "Terrain", behaviour);
        Runtime.AddClass(Runtime.AddImage("UnityEngine.AssetBundleModule.dll"), "UnityEngine", "AssetBundle", obj);
        var game = Runtime.AddImage("Assembly-CSharp.dll");
        _mainCam = Runtime.AddClass(game, "", "MainCam", monoBehaviour);
        Runtime.AddClass(game, "RF4.Client.FishingScene", "Fisher", monoBehaviour);
        Runtime.AddClass(game, "RF4.Client.FishingScene", "Fish", monoBehaviour);
        var ocean = Runtime.AddClass(game, "Crest", "OceanRenderer", monoBehaviour);

        // Object
        M(obj, "get_name", "", (s, a) => Runtime.NewString(NameOf(Get<Obj>(s))));
        M(obj, "Destroy", UObj, (s, a) => { _pendingDestroy.Add(Get<Obj>(a[0])); return 0; });
        M(obj, "DestroyImmediate", UObj, (s, a) => { Destroy(Get<Obj>(a[0])); return 0; });
        M(obj, "Instantiate", UObj, (s, a) => Instantiate(Get<Obj>(a[0]), null, true));
        M(obj, "Instantiate", $"{UObj},{Tr}", (s, a) => Instantiate(Get<Obj>(a[0]), Get<Xform>(a[1]), false));
        M(obj, "Instantiate", $"{UObj},{Tr},{Bool}", (s, a) => Instantiate(Get<Obj>(a[0]), Get<Xform>(a[1]), B(a, 2)));
        M(obj, "FindObjectsOfType", Type, (s, a) => FindArray(a[0], false, false));
        M(obj, "FindObjectsOfType", $"{Type},{Bool}", (s, a) => FindArray(a[0], B(a, 1), false));
        M(resources, "FindObjectsOfTypeAll", Type, (s, a) => FindArray(a[0], true, true));
        M(resources, "Load", $"{Str},{Type}", (s, a) => Prefabs.TryGetValue(S(a, 0), out var p) ? Ref(p.K.Is(Runtime.TypeOf(a[1])) ? p : (Obj?)p.Comps.FirstOrDefault(c => c.K.Is(Runtime.TypeOf(a[1])))) : 0);

        // GameObject
        M(gameObject, ".ctor", Str, (s, a) => { CreateGo(S(a, 0), Get<GameObj>(s)); return 0; });
        M(gameObject, "CreatePrimitive", "UnityEngine.PrimitiveType", (s, a) => Primitive(*(int*)a[0]).P);
        M(gameObject, "GetComponent", Type, (s, a) => Ref(Get<GameObj>(s).Comps.FirstOrDefault(c => c.K.Is(Runtime.TypeOf(a[0])))));
        M(gameObject, "GetComponent", Str, (s, a) => Ref(Get<GameObj>(s).Comps.FirstOrDefault(c => c.K.Name == S(a, 0))));
        M(gameObject, "GetComponents", Type, (s, a) => Runtime.NewObjectArray(_component, Get<GameObj>(s).Comps.Where(c => c.K.Is(Runtime.TypeOf(a[0]))).ToList()));
        M(gameObject, "GetComponentsInChildren", Type, (s, a) => InChildren(Get<GameObj>(s), a[0], false));
        M(gameObject, "GetComponentsInChildren", $"{Type},{Bool}", (s, a) => InChildren(Get<GameObj>(s), a[0], B(a, 1)));
        M(gameObject, "AddComponent", Type, (s, a) => AddComp(Get<GameObj>(s), Runtime.TypeOf(a[0])).P);
        M(gameObject, "SetActive", Bool, (s, a) => { Get<GameObj>(s).Active = B(a, 0); return 0; });
        M(gameObject, "get_activeSelf", "", (s, a) => Runtime.Box(Bool, Get<GameObj>(s).Active));
        M(gameObject, "get_activeInHierarchy", "", (s, a) => Runtime.Box(Bool, ActiveInHierarchy(Get<GameObj>(s))));

        // Components
        M(component, "get_gameObject", "", (s, a) => Get<Comp>(s).Go.P);
        M(transform, "get_parent", "", (s, a) => Ref(Get<Xform>(s).Parent));
        M(transform, "get_childCount", "", (s, a) => Runtime.Box(I32, Get<Xform>(s).Children.Count));
        M(transform, "GetChild", I32, (s, a) => Get<Xform>(s).Children[*(int*)a[0]].P);
        foreach (var k in new[] { behaviour, renderer, collider })
        {
            M(k, "get_enabled", "", (s, a) => Runtime.Box(Bool, Get<Comp>(s).Enabled));
            M(k, "set_enabled", Bool, (s, a) => { Get<Comp>(s).Enabled = B(a, 0); return 0; });
        }
        Prop(renderer, "shadowCastingMode", "UnityEngine.Rendering.ShadowCastingMode");
        // Unity's material getter returns a per-renderer copy of the shared material. In this
        // stub, material and sharedMaterial both hand back one object, made on first read as
        // "Default-Material" when none was set.
        M(renderer, "get_material", "", (s, a) => MaterialOf(Get<Comp>(s)));
        M(renderer, "get_sharedMaterial", "", (s, a) => MaterialOf(Get<Comp>(s)));
        M(renderer, "set_material", "UnityEngine.Material", (s, a) => { Get<Comp>(s).Props["material"] = a[0]; return 0; });
        M(renderer, "get_bounds", "", (s, a) => Runtime.Box("UnityEngine.Bounds", BoundsOf(Get<Comp>(s))));
        Prop(smr, "updateWhenOffscreen", Bool);
        Prop(meshFilter, "sharedMesh", "UnityEngine.Mesh");
        foreach (var (n, t) in new[] { ("type", "UnityEngine.LightType"), ("intensity", F32), ("range", F32), ("spotAngle", F32), ("color", Col) }) Prop(light, n, t);
        foreach (var (n, t) in new[] { ("text", Str), ("fontSize", I32), ("characterSize", F32), ("anchor", "UnityEngine.TextAnchor"), ("alignment", "UnityEngine.TextAlignment"), ("color", Col) }) Prop(textMesh, n, t);

        // LineRenderer: the points are kept as a Vector3[] under "positions".
        foreach (var (n, t) in new[] { ("useWorldSpace", Bool), ("startWidth", F32), ("endWidth", F32), ("startColor", Col), ("endColor", Col) }) Prop(lr, n, t);
        M(lr, "get_positionCount", "", (s, a) => Runtime.Box(I32, Points(Get<Obj>(s)).Length));
        M(lr, "set_positionCount", I32, (s, a) => { SetPointCount(Get<Obj>(s), *(int*)a[0]); return 0; });
        M(lr, "SetPosition", $"{I32},{V3}", (s, a) => { Points(Get<Obj>(s))[*(int*)a[0]] = *(Vector3*)a[1]; return 0; });
        M(lr, "GetPosition", I32, (s, a) => Runtime.Box(V3, Points(Get<Obj>(s))[*(int*)a[0]]));

        // Materials, shaders and meshes
        M(material, ".ctor", "UnityEngine.Shader", (s, a) => { var m = Get<Obj>(s); m.Alive = true; m.Props["shader"] = a[0]; return 0; });
        Prop(material, "color", Col);
        Prop(material, "mainTexture", "UnityEngine.Texture");
        Prop(material, "shader", "UnityEngine.Shader", set: false);
        M(material, "GetColor", Str, (s, a) => Runtime.Box(Runtime.Class(Col), PropBytes(Get<Obj>(s), "color:" + S(a, 0), 16)));
        M(material, "SetColor", $"{Str},{Col}", (s, a) => { Get<Obj>(s).Props["color:" + S(a, 0)] = new ReadOnlySpan<byte>((void*)a[1], 16).ToArray(); return 0; });
        M(material, "GetTexture", Str, (s, a) => Get<Obj>(s).Props.TryGetValue("texture:" + S(a, 0), out var t) ? (nint)t : 0);
        M(shader, "Find", Str, (s, a) => FindShader(S(a, 0)));
        M(mesh, ".ctor", "", (s, a) => { Get<Obj>(s).Alive = true; return 0; });
        foreach (var (n, t) in new[] { ("vertices", "UnityEngine.Vector3[]"), ("normals", "UnityEngine.Vector3[]"), ("uv", "UnityEngine.Vector2[]"), ("triangles", "System.Int32[]") })
        {
            if (!Runtime.ByName.ContainsKey(t)) Runtime.AddClass(mscorlib, "", t, Runtime.ArrayClass);
            Prop(mesh, n, t, get: false);
        }
        // Both recalculations are empty bodies here: no normals or bounds are computed. In Unity,
        // RecalculateNormals rebuilds the normals from the triangles and RecalculateBounds refits
        // the mesh's bounds.
        M(mesh, "RecalculateNormals", "", (s, a) => 0);
        M(mesh, "RecalculateBounds", "", (s, a) => 0);

        // Scenes
        M(sceneManager, "GetActiveScene", "", (s, a) => Runtime.Box(scene, BitConverter.GetBytes(ActiveScene)));
        M(scene, "get_name", "", (s, a) => Runtime.NewString(SceneNames.GetValueOrDefault(*(int*)s, "")));

        // Animator: parameters are kept by name hash; the string overloads hash the name.
        foreach (var (n, t) in new[] { ("Float", F32), ("Integer", I32), ("Bool", Bool) })
        {
            int size = Runtime.Class(t).ValueSize;
            M(animator, "Set" + n, $"{Str},{t}", (s, a) => { Get<Obj>(s).Props["#" + Hash(S(a, 0))] = new ReadOnlySpan<byte>((void*)a[1], size).ToArray(); return 0; });
            M(animator, "Set" + n, $"{I32},{t}", (s, a) => { Get<Obj>(s).Props["#" + *(int*)a[0]] = new ReadOnlySpan<byte>((void*)a[1], size).ToArray(); return 0; });
            M(animator, "Get" + n, Str, (s, a) => Runtime.Box(Runtime.Class(t), PropBytes(Get<Obj>(s), "#" + Hash(S(a, 0)), size)));
            M(animator, "Get" + n, I32, (s, a) => Runtime.Box(Runtime.Class(t), PropBytes(Get<Obj>(s), "#" + *(int*)a[0], size)));
        }
        Prop(animator, "applyRootMotion", Bool);
        Prop(animator, "updateMode", I32);

        // Terrain: a flat ground at GroundY, sampled relative to the terrain's position.
        M(terrain, "get_activeTerrain", "", (s, a) => Ref(Find(terrain, false, false).FirstOrDefault()));
        // The Vector3 argument is ignored, so the ground is flat: every query gives GroundY minus
        // the terrain's world Y. Unity samples the heightmap at the x and z of the given world
        // position.
        M(terrain, "SampleHeight", V3, (s, a) => Runtime.Box(F32, GroundY - WorldPos(Get<Comp>(s).Go.Tr).Y));
        M(terrain, "GetPosition", "", (s, a) => Runtime.Box(V3, WorldPos(Get<Comp>(s).Go.Tr)));

        // The game's water: the sea level is the height of the ocean object.
        M(ocean, "get_Instance", "", (s, a) => Ref(Find(ocean, false, false).FirstOrDefault()));
        M(ocean, "get_SeaLevel", "", (s, a) => Runtime.Box(F32, WorldPos(Get<Comp>(s).Go.Tr).Y));

        // The game's camera script; its compiled code is what the frame loop calls.
        M(_mainCam, "LateUpdate", "", (s, a) => 0, (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&MainCamLateUpdate);

        // Textures keep only their size (nothing is drawn); LoadImage reads it from a PNG's header.
        // A UI RawImage shows a texture.
        M(Runtime.Class("UnityEngine.Texture2D"), ".ctor", $"{I32},{I32}", (s, a) => { var t = Get<Obj>(s); t.Alive = true; SetSize(t, *(int*)a[0], *(int*)a[1]); return 0; });
        Prop(texture, "width", I32, set: false);
        Prop(texture, "height", I32, set: false);
        Runtime.AddClass(mscorlib, "", "System.Byte[]", Runtime.ArrayClass);
        M(Runtime.Class("UnityEngine.ImageConversion"), "LoadImage", "UnityEngine.Texture2D,System.Byte[]", (s, a) => Runtime.Box(Bool, LoadPng(Get<Obj>(a[0]), a[1])));
        Prop(Runtime.AddClass(Runtime.AddImage("UnityEngine.UI.dll"), "UnityEngine.UI", "RawImage", behaviour), "texture", "UnityEngine.Texture");

        DefineIcalls();
    }

    // ---- icalls: native entry points with results through pointers and bools as one byte ----

    private const string T = "UnityEngine.Transform::", A = "UnityEngine.Animator::", L = "UnityEngine.LineRenderer::";

    private static void DefineIcalls()
    {
        Icall("UnityEngine.Camera::get_main", (nint)(delegate* unmanaged[Cdecl]<nint>)&CameraMain);
        Icall("UnityEngine.Component::get_transform", (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ComponentTransform);
        Icall("UnityEngine.GameObject::get_transform", (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&GameObjectTransform);
        Icall(T + "get_position_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector3*, void>)&GetPosition);
        Icall(T + "set_position_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector3*, void>)&SetPosition);
        Icall(T + "set_localPosition_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector3*, void>)&SetLocalPosition);
        Icall(T + "get_localScale_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector3*, void>)&GetLocalScale);
        Icall(T + "set_localScale_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector3*, void>)&SetLocalScale);
        Icall(T + "get_lossyScale_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector3*, void>)&GetLossyScale);
        Icall(T + "get_rotation_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Quaternion*, void>)&GetRotation);
        Icall(T + "set_rotation_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Quaternion*, void>)&SetRotation);
        Icall(T + "get_localRotation_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Quaternion*, void>)&GetLocalRotation);
        Icall(T + "set_localRotation_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Quaternion*, void>)&SetLocalRotation);
        Icall(T + "SetParent", (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte, void>)&SetParentIcall);
        Icall("UnityEngine.Time::get_deltaTime", (nint)(delegate* unmanaged[Cdecl]<float>)&TimeDelta);
        Icall("UnityEngine.Time::get_realtimeSinceStartup", (nint)(delegate* unmanaged[Cdecl]<float>)&TimeRealtime);
        Icall("UnityEngine.Time::get_frameCount", (nint)(delegate* unmanaged[Cdecl]<int>)&TimeFrameCount);
        Icall(A + "StringToHash", (nint)(delegate* unmanaged[Cdecl]<nint, int>)&StringToHash);
        Icall(A + "GetBoolID", (nint)(delegate* unmanaged[Cdecl]<nint, int, byte>)&GetBoolId);
        Icall(A + "SetBoolID", (nint)(delegate* unmanaged[Cdecl]<nint, int, byte, void>)&SetBoolId);
        Icall(A + "GetFloatID", (nint)(delegate* unmanaged[Cdecl]<nint, int, float>)&GetFloatId);
        Icall(A + "SetFloatID", (nint)(delegate* unmanaged[Cdecl]<nint, int, float, void>)&SetFloatId);
        Icall(A + "GetIntegerID", (nint)(delegate* unmanaged[Cdecl]<nint, int, int>)&GetIntId);
        Icall(A + "SetIntegerID", (nint)(delegate* unmanaged[Cdecl]<nint, int, int, void>)&SetIntId);
        Icall(L + "get_positionCount", (nint)(delegate* unmanaged[Cdecl]<nint, int>)&LrGetCount);
        Icall(L + "set_positionCount", (nint)(delegate* unmanaged[Cdecl]<nint, int, void>)&LrSetCount);
        Icall(L + "get_useWorldSpace", (nint)(delegate* unmanaged[Cdecl]<nint, byte>)&LrGetWorld);
        Icall(L + "set_useWorldSpace", (nint)(delegate* unmanaged[Cdecl]<nint, byte, void>)&LrSetWorld);
        Icall(L + "set_startWidth", (nint)(delegate* unmanaged[Cdecl]<nint, float, void>)&LrStartWidth);
        Icall(L + "set_endWidth", (nint)(delegate* unmanaged[Cdecl]<nint, float, void>)&LrEndWidth);
        Icall(L + "GetPosition_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, int, Vector3*, void>)&LrGetPos);
        Icall(L + "SetPosition_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, int, Vector3*, void>)&LrSetPos);
        Icall(L + "get_startColor_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector4*, void>)&LrGetStartColor);
        Icall(L + "set_startColor_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector4*, void>)&LrSetStartColor);
        Icall(L + "set_endColor_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector4*, void>)&LrSetEndColor);
        Icall("UnityEngine.Light::set_color_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, Vector4*, void>)&LightSetColor);
        Icall("UnityEngine.Renderer::get_bounds_Injected", (nint)(delegate* unmanaged[Cdecl]<nint, BoundsV*, void>)&RendererBounds);
    }

    /// <summary>
    /// Any enabled Camera on an active object in the active scene is returned here, the first in
    /// the object table. Unity's Camera.main returns the first enabled camera tagged "MainCamera",
    /// and tags don't exist in this stub.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint CameraMain() => Guard(() => Ref(Find(_camera, false, false).Cast<Comp>().FirstOrDefault(c => c.Enabled)));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ComponentTransform(nint c) => Guard(() => Get<Comp>(c).Go.Tr.P);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint GameObjectTransform(nint g) => Guard(() => Get<GameObj>(g).Tr.P);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void GetPosition(nint t, Vector3* v) => Guard(() => *v = WorldPos(Get<Xform>(t)));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetPosition(nint t, Vector3* v) => Guard(() => SetWorldPos(Get<Xform>(t), *v));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetLocalPosition(nint t, Vector3* v) => Guard(() => Get<Xform>(t).LPos = *v);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void GetLocalScale(nint t, Vector3* v) => Guard(() => *v = Get<Xform>(t).LScale);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetLocalScale(nint t, Vector3* v) => Guard(() => Get<Xform>(t).LScale = *v);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void GetLossyScale(nint t, Vector3* v) => Guard(() => *v = LossyScale(Get<Xform>(t)));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void GetRotation(nint t, Quaternion* q) => Guard(() => *q = WorldRot(Get<Xform>(t)));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetRotation(nint t, Quaternion* q) => Guard(() => SetWorldRot(Get<Xform>(t), *q));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void GetLocalRotation(nint t, Quaternion* q) => Guard(() => *q = Get<Xform>(t).LRot);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetLocalRotation(nint t, Quaternion* q) => Guard(() => Get<Xform>(t).LRot = *q);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetParentIcall(nint t, nint p, byte stays) => Guard(() => SetParent(Get<Xform>(t), p == 0 ? null : Get<Xform>(p), stays != 0));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static float TimeDelta() => DeltaTime;
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static float TimeRealtime() => RealTime;
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int TimeFrameCount() => FrameCount;
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int StringToHash(nint str) => Hash(Runtime.ReadString(str));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte GetBoolId(nint an, int id) => Guard(() => PropBytes(Get<Obj>(an), "#" + id, 1)[0]);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetBoolId(nint an, int id, byte v) => Guard(() => Get<Obj>(an).Props["#" + id] = new[] { v });
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static float GetFloatId(nint an, int id) => Guard(() => BitConverter.ToSingle(PropBytes(Get<Obj>(an), "#" + id, 4)));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetFloatId(nint an, int id, float v) => Guard(() => Get<Obj>(an).Props["#" + id] = BitConverter.GetBytes(v));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetIntId(nint an, int id) => Guard(() => BitConverter.ToInt32(PropBytes(Get<Obj>(an), "#" + id, 4)));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetIntId(nint an, int id, int v) => Guard(() => Get<Obj>(an).Props["#" + id] = BitConverter.GetBytes(v));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int LrGetCount(nint l) => Guard(() => Points(Get<Obj>(l)).Length);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrSetCount(nint l, int n) => Guard(() => SetPointCount(Get<Obj>(l), n));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte LrGetWorld(nint l) => Guard(() => PropBytes(Get<Obj>(l), "useWorldSpace", 1)[0]);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrSetWorld(nint l, byte v) => Guard(() => Get<Obj>(l).Props["useWorldSpace"] = new[] { v });
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrStartWidth(nint l, float v) => Guard(() => Get<Obj>(l).Props["startWidth"] = BitConverter.GetBytes(v));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrEndWidth(nint l, float v) => Guard(() => Get<Obj>(l).Props["endWidth"] = BitConverter.GetBytes(v));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrGetPos(nint l, int i, Vector3* v) => Guard(() => *v = Points(Get<Obj>(l))[i]);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrSetPos(nint l, int i, Vector3* v) => Guard(() => Points(Get<Obj>(l))[i] = *v);
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrGetStartColor(nint l, Vector4* c) => Guard(() => *c = MemoryMarshal.Read<Vector4>(PropBytes(Get<Obj>(l), "startColor", 16)));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrSetStartColor(nint l, Vector4* c) => Guard(() => Get<Obj>(l).Props["startColor"] = Bytes(*c));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LrSetEndColor(nint l, Vector4* c) => Guard(() => Get<Obj>(l).Props["endColor"] = Bytes(*c));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void LightSetColor(nint l, Vector4* c) => Guard(() => Get<Obj>(l).Props["color"] = Bytes(*c));
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void RendererBounds(nint r, BoundsV* b) => Guard(() => *b = BoundsOf(Get<Comp>(r)));

    [StructLayout(LayoutKind.Sequential)]
    private struct BoundsV { public Vector3 Center, Extents; }

    private static void Icall(string name, nint code) => Runtime.Icalls[name] = code;

    /// <summary>An icall cannot throw into the caller's native frame: a fault is reported and
    /// gives the default value, under the runtime's lock like every export.</summary>
    private static T Guard<T>(Func<T> f)
    {
        lock (Runtime.Gate)
        {
            try { return f(); }
            catch (Exception e) { Console.Error.WriteLine("RF4GameStub: icall failed: " + e.Message); return default!; }
        }
    }

    private static void Guard(Action f) => Guard(() => { f(); return 0; });

    private static void M(Klass k, string name, string paramTypes, Body body, nint code = 0) => Runtime.AddMethod(k, name, paramTypes, body, code);

    /// <summary>A get_/set_ pair backed by the object's property store.</summary>
    private static void Prop(Klass k, string name, string typeName, bool get = true, bool set = true)
    {
        var t = Runtime.Class(typeName);
        if (get) M(k, "get_" + name, "", (s, a) => t.ValueSize == 0
            ? (Get<Obj>(s).Props.TryGetValue(name, out var v) ? (nint)v : 0)
            : Runtime.Box(t, PropBytes(Get<Obj>(s), name, t.ValueSize)));
        if (set) M(k, "set_" + name, typeName, (s, a) =>
        {
            Get<Obj>(s).Props[name] = t.ValueSize == 0 ? a[0] : new ReadOnlySpan<byte>((void*)a[0], t.ValueSize).ToArray();
            return 0;
        });
    }

    /// <summary>A texture of the given size, as the game's assets hold them.</summary>
    public static Obj Texture(string name, int width, int height)
    {
        var t = Allocate(Runtime.Class("UnityEngine.Texture2D"));
        t.Name = name;
        t.Alive = true;
        SetSize(t, width, height);
        return t;
    }

    /// <summary>A texture's name and size for the scene print.</summary>
    public static string TextureText(nint p) => Runtime.Objects.TryGetValue(p, out var t)
        ? $"'{t.Name}' {BitConverter.ToInt32(PropBytes(t, "width", 4))}x{BitConverter.ToInt32(PropBytes(t, "height", 4))}" : "-";

    private static void SetSize(Obj t, int width, int height)
    {
        t.Props["width"] = BitConverter.GetBytes(width);
        t.Props["height"] = BitConverter.GetBytes(height);
    }

    /// <summary>ImageConversion.LoadImage for PNG data (the array's bytes from offset 32): the size
    /// comes from the IHDR chunk; anything else fails as a broken image does.</summary>
    private static bool LoadPng(Obj tex, nint array)
    {
        // Only the PNG signature and the IHDR width and height are read; no pixels are decoded.
        // Unity's LoadImage also accepts JPG data, which fails here.
        var b = new ReadOnlySpan<byte>((void*)(array + 32), (int)*(nint*)(array + 24));
        if (b.Length < 24 || b[0] != 0x89 || !b[1..8].SequenceEqual("PNG\r\n\x1A\n"u8) || !b[12..16].SequenceEqual("IHDR"u8)) return false;
        SetSize(tex, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b[16..]), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b[20..]));
        return true;
    }

    private static byte[] PropBytes(Obj o, string name, int size) => o.Props.TryGetValue(name, out var v) && v is byte[] b ? b : new byte[size];
    private static byte[] Bytes<T>(T v) where T : unmanaged => new ReadOnlySpan<byte>(&v, sizeof(T)).ToArray();
    private static T Get<T>(nint p) where T : Obj => Runtime.Get<T>(p);
    private static bool B(nint* a, int i) => *(byte*)a[i] != 0;
    private static string S(nint* a, int i) => Runtime.ReadString(a[i]);
    private static nint Ref(Obj? o) => o?.P ?? 0;

    /// <summary>Unity's parameter hash is a CRC of the name; any stable hash does here.</summary>
    public static int Hash(string s)
    {
        uint h = 2166136261;
        foreach (char c in s) h = (h ^ c) * 16777619;
        return (int)h;
    }

    // ---- objects and hierarchy ----

    /// <summary>What il2cpp_object_new allocates: an engine object whose native side is created
    /// only by its constructor (m_CachedPtr stays 0 until then).</summary>
    public static Obj Allocate(Klass k) => Runtime.New(k, k.Is(_gameObject) ? new GameObj { Scene = ActiveScene } : k.Is(_transform) ? new Xform() : k.Is(_component) ? new Comp() : new Obj());

    public static GameObj CreateGo(string name, GameObj? into = null, int? scene = null)
    {
        var go = into ?? (GameObj)Allocate(_gameObject);
        go.Name = name;
        go.Scene = scene ?? ActiveScene;
        go.Alive = true;
        AddComp(go, _transform);
        return go;
    }

    public static Comp AddComp(GameObj go, Klass k)
    {
        if (k.Is(_transform) && go.Comps.Count > 0) return go.Tr;
        var c = (Comp)Allocate(k);
        c.Go = go;
        c.Alive = true;
        go.Comps.Add(c);
        // A TextMesh needs a MeshRenderer to be seen, as in the engine.
        if (k.Name == "TextMesh") AddComp(go, Runtime.Class("UnityEngine.MeshRenderer"));
        return c;
    }

    public static Comp AddComp(GameObj go, string className) => AddComp(go, Runtime.Class(className));

    private static GameObj Primitive(int type)
    {
        var go = CreateGo(new[] { "Sphere", "Capsule", "Cylinder", "Cube", "Plane", "Quad" }[type]);
        // Unity's CreatePrimitive adds a shape-specific collider (SphereCollider, BoxCollider and
        // so on) and a MeshFilter that holds the primitive's mesh. This stub adds the base
        // Collider class and a MeshFilter whose sharedMesh stays unset.
        foreach (var c in new[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer", "UnityEngine.Collider" }) AddComp(go, c);
        return go;
    }

    private static string NameOf(Obj o) => o is Comp c ? c.Go.Name : o.Name;

    public static bool ActiveInHierarchy(GameObj g)
    {
        for (Xform? t = g.Tr; t != null; t = t.Parent) if (!t.Go.Active) return false;
        return true;
    }

    /// <summary>Destroys an object now; a GameObject takes its components and children along.</summary>
    public static void Destroy(Obj o)
    {
        if (!o.Alive) return;
        if (o is GameObj g)
        {
            foreach (var child in g.Tr.Children.ToList()) Destroy(child.Go);
            g.Tr.Parent?.Children.Remove(g.Tr);
            foreach (var c in g.Comps) c.Alive = false;
        }
        else if (o is Comp c)
        {
            // Destroying a Transform component is silently ignored here. Unity refuses it too, but
            // logs an error.
            if (c is Xform) return;
            c.Go.Comps.Remove(c);
        }
        o.Alive = false;
    }

    /// <summary>Object.Destroy takes effect at the end of the frame, as in the engine.</summary>
    public static void EndOfFrame()
    {
        foreach (var o in _pendingDestroy) Destroy(o);
        _pendingDestroy.Clear();
    }

    /// <summary>Every live object of class k (or a subclass): in the active scene and active
    /// unless asked otherwise, prefabs and assets only with <paramref name="assets"/>.</summary>
    public static List<Obj> Find(Klass k, bool inactive, bool assets) => Runtime.Objects.Values.Where(o =>
    {
        if (!o.K.Is(k) || !o.K.Is(UnityObject) || !o.Alive) return false;
        var g = o as GameObj ?? (o as Comp)?.Go;
        if (g == null || g.Scene < 0) return assets;
        return inactive || ActiveInHierarchy(g);
    }).ToList();

    private static nint FindArray(nint typeObj, bool inactive, bool assets)
    {
        var k = Runtime.TypeOf(typeObj);
        return Runtime.NewObjectArray(k, Find(k, inactive, assets));
    }

    private static nint InChildren(GameObj g, nint typeObj, bool inactive)
    {
        var k = Runtime.TypeOf(typeObj);
        var found = new List<Obj>();
        void Walk(Xform t)
        {
            if (!inactive && !t.Go.Active) return;
            found.AddRange(t.Go.Comps.Where(c => c.K.Is(k)));
            foreach (var child in t.Children) Walk(child);
        }
        if (inactive || ActiveInHierarchy(g)) Walk(g.Tr);
        return Runtime.NewObjectArray(k, found);
    }

    private static nint Instantiate(Obj original, Xform? parent, bool worldPositionStays)
    {
        var src = original as GameObj ?? ((Comp)original).Go;
        var map = new Dictionary<Obj, Obj>();
        var clone = Clone(src, map);
        clone.Name = src.Name + "(Clone)";
        if (parent != null) SetParent(clone.Tr, parent, worldPositionStays);
        return map[original].P;
    }

    private static GameObj Clone(GameObj src, Dictionary<Obj, Obj> map)
    {
        var go = (GameObj)Allocate(_gameObject);
        go.Name = src.Name;
        go.Active = src.Active;
        go.Alive = true;
        map[src] = go;
        foreach (var c in src.Comps)
        {
            var copy = (Comp)Allocate(c.K);
            copy.Go = go;
            copy.Enabled = c.Enabled;
            copy.Alive = true;
            foreach (var (key, v) in c.Props) copy.Props[key] = v is Vector3[] pts ? pts.ToArray() : v;
            if (c is Xform t && copy is Xform ct) { ct.LPos = t.LPos; ct.LRot = t.LRot; ct.LScale = t.LScale; }
            go.Comps.Add(copy);
            map[c] = copy;
        }
        foreach (var child in src.Tr.Children)
        {
            var cc = Clone(child.Go, map);
            cc.Tr.Parent = go.Tr;
            go.Tr.Children.Add(cc.Tr);
        }
        return go;
    }

    public static Vector3 WorldPos(Xform t) => t.Parent == null ? t.LPos : ToWorld(t.Parent, t.LPos);

    private static Vector3 ToWorld(Xform? t, Vector3 v)
    {
        for (; t != null; t = t.Parent) v = t.LPos + Vector3.Transform(v * t.LScale, t.LRot);
        return v;
    }

    private static Vector3 ToLocal(Xform? parent, Vector3 world)
        => parent == null ? world : Vector3.Transform(ToLocal(parent.Parent, world) - parent.LPos, Quaternion.Inverse(parent.LRot)) / parent.LScale;

    public static Quaternion WorldRot(Xform t)
    {
        var q = t.LRot;
        for (var p = t.Parent; p != null; p = p.Parent) q = p.LRot * q;
        return q;
    }

    private static Vector3 LossyScale(Xform t)
    {
        var s = t.LScale;
        for (var p = t.Parent; p != null; p = p.Parent) s *= p.LScale;
        return s;
    }

    public static void SetWorldPos(Xform t, Vector3 world) => t.LPos = ToLocal(t.Parent, world);

    private static void SetWorldRot(Xform t, Quaternion q) => t.LRot = t.Parent == null ? q : Quaternion.Inverse(WorldRot(t.Parent)) * q;

    public static void SetParent(Xform t, Xform? parent, bool worldPositionStays)
    {
        Vector3 pos = WorldPos(t), scale = LossyScale(t);
        Quaternion rot = WorldRot(t);
        t.Parent?.Children.Remove(t);
        t.Parent = parent;
        parent?.Children.Add(t);
        if (!worldPositionStays) return;
        SetWorldPos(t, pos);
        SetWorldRot(t, rot);
        t.LScale = parent == null ? scale : scale / LossyScale(parent);
    }

    /// <summary>
    /// The box is the object's world position with half its lossy scale as extents, a unit cube
    /// that ignores rotation and any mesh. Unity derives renderer bounds from the mesh's bounds in
    /// world space.
    /// </summary>
    private static BoundsV BoundsOf(Comp c) => new() { Center = WorldPos(c.Go.Tr), Extents = LossyScale(c.Go.Tr) * 0.5f };

    /// <summary>A renderer's material; reading it creates the renderer's own instance.</summary>
    private static nint MaterialOf(Comp r)
    {
        if (r.Props.TryGetValue("material", out var m)) return (nint)m;
        var mat = Allocate(Runtime.Class("UnityEngine.Material"));
        mat.Alive = true;
        mat.Name = "Default-Material";
        return (nint)(r.Props["material"] = mat.P);
    }

    private static nint FindShader(string name)
    {
        // Unity's Shader.Find returns null for a name it doesn't know. This stub never fails: it
        // reuses a shader object of that name or creates one.
        var found = Runtime.Objects.Values.FirstOrDefault(o => o.K.Name == "Shader" && o.Name == name);
        if (found != null) return found.P;
        var sh = Allocate(Runtime.Class("UnityEngine.Shader"));
        sh.Name = name;
        sh.Alive = true;
        return sh.P;
    }

    public static Vector3[] Points(Obj lr) => lr.Props.TryGetValue("positions", out var v) ? (Vector3[])v : [];

    private static void SetPointCount(Obj lr, int n)
    {
        var pts = Points(lr);
        Array.Resize(ref pts, n);
        lr.Props["positions"] = pts;
    }

    // ---- frames ----

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void MainCamLateUpdate(nint self, nint method) => LateUpdateCalls++;

    /// <summary>The MainCam components whose LateUpdate the engine calls this frame.</summary>
    public static List<Comp> MainCams() => Find(_mainCam, false, false).Cast<Comp>().Where(c => c.Enabled).ToList();

    public static nint LateUpdateMethod() => Runtime.Class("MainCam").Methods.Single(m => m.Name == "LateUpdate").Ptr;

    /// <summary>Unloads the active scene's objects and makes a new empty scene active.</summary>
    public static void LoadScene(string name)
    {
        foreach (var g in Runtime.Objects.Values.OfType<GameObj>().Where(g => g.Alive && g.Scene == ActiveScene && g.Tr.Parent == null).ToList()) Destroy(g);
        SceneNames[++ActiveScene] = name;
    }
}
