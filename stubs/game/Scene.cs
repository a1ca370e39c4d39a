// Stands in for the game's scenes and character prefab, built in code (no scene files): a menu
// scene with a logo, a water scene with the local player (Animator, Fisher and a rig) and its
// camera (Camera, MainCam), a terrain, the ocean, shore barrier colliders and a UI camera, and the
// Resources prefab characters/pers_m_1; boats placed by the key script. Also prints the scene at
// the end of a run.
using System.Numerics;

namespace RF4GameStub;

internal static class Scene
{
    private static GameObj? _player, _boat;

    /// <summary>A character rig: the bones the mod looks for, each (name, parent, local offset).</summary>
    private static void BuildRig(GameObj root)
    {
        var bones = new Dictionary<string, GameObj> { [""] = root };
        void Bone(string name, string parent, float x, float y, float z)
        {
            var b = bones[name] = Engine.CreateGo(name, scene: root.Scene);
            b.Tr.LPos = new Vector3(x, y, z);
            Engine.SetParent(b.Tr, bones[parent].Tr, false);
        }
        Bone("ex_Hips", "", 0, 1f, 0);
        Bone("ex_Spine", "ex_Hips", 0, 0.25f, 0);
        Bone("ex_Neck", "ex_Spine", 0, 0.3f, 0);
        Bone("ex_Head", "ex_Neck", 0, 0.12f, 0);
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            string s = side[0].ToString();
            Bone($"ex_{side}Shoulder", "ex_Spine", 0.08f * x, 0.25f, 0);
            Bone($"ex_{side}Arm", $"ex_{side}Shoulder", 0.12f * x, 0, 0);
            Bone($"ex_{side}ForeArm", $"ex_{side}Arm", 0.28f * x, 0, 0);
            Bone($"ex_{side}Hand", $"ex_{side}ForeArm", 0.25f * x, 0, 0);
            Bone($"DTF_{s}_GUN", $"ex_{side}Hand", 0.08f * x, 0, 0);
            Bone($"DTF_{s}_GUN_out", $"DTF_{s}_GUN", 0, 0, 0.05f);
        }
    }

    private static GameObj Character(string name, int scene)
    {
        var go = Engine.CreateGo(name, scene: scene);
        Engine.AddComp(go, "UnityEngine.Animator");
        var body = Engine.CreateGo("body", scene: scene);
        Engine.AddComp(body, "UnityEngine.SkinnedMeshRenderer");
        Engine.SetParent(body.Tr, go.Tr, false);
        BuildRig(go);
        return go;
    }

    public static void BuildPrefabs()
    {
        lock (Runtime.Gate) Engine.Prefabs["characters/pers_m_1"] = Character("pers_m_1", -1);
    }

    public static void BuildMenu()
    {
        Engine.LoadScene("MainMenu");
        var cam = Engine.CreateGo("Menu Camera");
        Engine.AddComp(cam, "UnityEngine.Camera");
        Engine.AddComp(cam, "MainCam");
        // The menu's logo, a UI RawImage showing the game's logo texture.
        Engine.AddComp(Engine.CreateGo("Logo"), "UnityEngine.UI.RawImage").Props["texture"] = Engine.Texture("menu_logo", 512, 256).P;
    }

    /// <summary>The water scene: the player at the origin on the ground, the camera at eye height
    /// under it, a terrain whose ground is at GroundY, and the ocean at the water level.</summary>
    public static void BuildWater(string name, float waterLevel)
    {
        Engine.LoadScene(name);
        _player = Character("Player", Engine.ActiveScene);
        Engine.AddComp(_player, "RF4.Client.FishingScene.Fisher");
        _player.Tr.LPos = new Vector3(0, Engine.GroundY, 0);
        var cam = Engine.CreateGo("Main Camera");
        foreach (var c in new[] { "UnityEngine.Camera", "MainCam", "UnityEngine.AudioListener" }) Engine.AddComp(cam, c);
        cam.Tr.LPos = new Vector3(0, 1.65f, 0);
        Engine.SetParent(cam.Tr, _player.Tr, false);
        var terrain = Engine.CreateGo("Terrain");
        Engine.AddComp(terrain, "UnityEngine.Terrain");
        terrain.Tr.LPos = new Vector3(-500, -20, -500);
        var ocean = Engine.CreateGo("Ocean");
        Engine.AddComp(ocean, "Crest.OceanRenderer");
        ocean.Tr.LPos = new Vector3(0, waterLevel, 0);
        // Invisible shore barriers (colliders that draw nothing) under a fence group, and a UI camera.
        var fence = Engine.CreateGo("ColliderFence_Shore");
        foreach (var n in new[] { "Wall_1", "Wall_2" })
        {
            var wall = Engine.CreateGo(n);
            Engine.AddComp(wall, "UnityEngine.Collider");
            Engine.SetParent(wall.Tr, fence.Tr, false);
        }
        Engine.AddComp(Engine.CreateGo("UI Camera"), "UnityEngine.Camera");
    }

    public static void MovePlayer(Vector3 world)
    {
        if (_player is { Alive: true }) Engine.SetWorldPos(_player.Tr, world);
    }

    /// <summary>A boat as the game's scenes hold them: a root named as its model with a hull and a
    /// motor (renderers) and a fisher_place, floating at pos.</summary>
    public static void PlaceBoat(string name, Vector3 pos)
    {
        _boat = Engine.CreateGo(name);
        _boat.Tr.LPos = pos;
        foreach (var (part, at, size) in new[] { ("_hull", Vector3.Zero, new Vector3(1.6f, 0.5f, 4.2f)), ("_omotor", new Vector3(0, 0.3f, -2.1f), new Vector3(0.3f, 0.6f, 0.4f)), ("fisher_place", new Vector3(0, 0.2f, -1.2f), Vector3.One) })
        {
            var p = Engine.CreateGo(part.StartsWith('_') ? name + part : part);
            if (part.StartsWith('_')) Engine.AddComp(p, "UnityEngine.MeshRenderer");
            p.Tr.LPos = at;
            p.Tr.LScale = size;
            Engine.SetParent(p.Tr, _boat.Tr, false);
        }
    }

    /// <summary>The local player at the helm, as the game puts one: parented to the boat at its
    /// fisher_place, with the animator's "boat" bool on.</summary>
    public static void Drive()
    {
        if (_player is not { Alive: true } || _boat is not { Alive: true }) return;
        Engine.SetParent(_player.Tr, _boat.Tr, false);
        _player.Tr.LPos = _boat.Tr.Children.First(c => c.Go.Name == "fisher_place").LPos;
        _player.Comps.First(c => c.K.Name == "Animator").Props["#" + Engine.Hash("boat")] = new byte[] { 1 };
    }

    /// <summary>Each live object of the active scene: name, active flag, world position, parent,
    /// TextMesh text, LineRenderer point count, RawImage texture and disabled components.</summary>
    public static void Print(TextWriter w)
    {
        foreach (var g in Runtime.Objects.Values.OfType<GameObj>().Where(g => g.Alive && g.Scene == Engine.ActiveScene))
        {
            var p = Engine.WorldPos(g.Tr);
            string line = FormattableString.Invariant($"  {g.Name} active={g.Active} pos=({p.X:F2}, {p.Y:F2}, {p.Z:F2}) parent={g.Tr.Parent?.Go.Name ?? "-"}");
            foreach (var c in g.Comps)
            {
                if (c.K.Name == "TextMesh") line += " text=\"" + Runtime.ReadString(c.Props.TryGetValue("text", out var t) ? (nint)t : 0) + "\"";
                if (c.K.Name == "LineRenderer") line += " linePoints=" + Engine.Points(c).Length;
                if (c.K.Name == "RawImage") line += " texture=" + Engine.TextureText(c.Props.TryGetValue("texture", out var tx) ? (nint)tx : 0);
                if (!c.Enabled) line += " off=" + c.K.Name;
            }
            w.WriteLine(line);
        }
    }
}
