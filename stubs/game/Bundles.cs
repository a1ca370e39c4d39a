// Stands in for the game's asset bundles: the "fishes" bundle the game keeps loaded, holding fish
// prefabs (a root with an Animator over a skinned body 0.4 m long), and the AssetBundle icalls that
// read loaded bundles (GetAllLoadedAssetBundles_Native, GetAllAssetNames, LoadAsset_Internal).
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RF4GameStub;

internal static unsafe class Bundles
{
    private const string Ab = "UnityEngine.AssetBundle::";
    private static readonly List<(Obj Bundle, Dictionary<string, GameObj> Assets)> _loaded = new();

    public static void Load()
    {
        lock (Runtime.Gate)
        {
            var assets = new Dictionary<string, GameObj>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in new[] { "g_tench_m", "c_carp_b", "perch_b" })
            {
                var fish = Engine.CreateGo(name, scene: -1);
                Engine.AddComp(fish, "UnityEngine.Animator");
                var body = Engine.CreateGo("body", scene: -1);
                Engine.AddComp(body, "UnityEngine.SkinnedMeshRenderer");
                body.Tr.LScale = new Vector3(0.1f, 0.12f, 0.4f);
                Engine.SetParent(body.Tr, fish.Tr, false);
                assets[$"assets/fishes/{name}.prefab"] = fish;
            }
            var bundle = Runtime.New(Runtime.Class("UnityEngine.AssetBundle"), new Obj { Name = "fishes" });
            bundle.Alive = true;
            _loaded.Add((bundle, assets));
        }
        Runtime.Icalls[Ab + "GetAllLoadedAssetBundles_Native"] = (nint)(delegate* unmanaged[Cdecl]<nint>)&GetAllLoaded;
        Runtime.Icalls[Ab + "GetAllAssetNames"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&GetAllAssetNames;
        Runtime.Icalls[Ab + "LoadAsset_Internal"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint>)&LoadAsset;
    }

    private static Dictionary<string, GameObj> Assets(nint bundle) => _loaded.Single(b => b.Bundle.P == bundle).Assets;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint GetAllLoaded() => Guard(() => Runtime.NewObjectArray(Runtime.Class("UnityEngine.AssetBundle"), _loaded.Select(b => b.Bundle).ToList()));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint GetAllAssetNames(nint bundle) => Guard(() =>
    {
        var names = Assets(bundle).Keys.ToList();
        nint arr = Runtime.NewArray(Runtime.StringClass, names.Count);
        for (int i = 0; i < names.Count; i++) *(nint*)(arr + 32 + 8 * i) = Runtime.NewString(names[i]);
        return arr;
    });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint LoadAsset(nint bundle, nint name, nint type) => Guard(() =>
        Assets(bundle).TryGetValue(Runtime.ReadString(name), out var p) && p.K.Is(Runtime.TypeOf(type)) ? p.P : 0);

    /// <summary>As the engine's icalls: under the runtime's lock, a fault reported and answered with nothing.</summary>
    private static nint Guard(Func<nint> f)
    {
        lock (Runtime.Gate)
        {
            try { return f(); }
            catch (Exception e) { Console.Error.WriteLine("RF4GameStub: icall failed: " + e.Message); return 0; }
        }
    }
}
