// Stands in for the game program (rf4_x64.exe) with Doorstop inside it: reads doorstop_config.ini
// from the game folder, loads the target assembly and calls Doorstop.Entrypoint.Start(), then runs
// the engine's frames on the main thread, calling MainCam.LateUpdate through the code pointer in
// its MethodInfo, drives the keyboard from a frame script and prints the scene at the end.
//
//   RF4GameStub [--game-dir DIR] [--frames N | --seconds S] [--fps N] [--fixed-step]
//               [--scene NAME] [--menu-frames N] [--script FILE] [--water Y] [--ground Y]
//               [--mic-wav FILE] [--speaker-wav FILE] [-region XX (as the launcher passes it; shown only)]
//   RF4GameStub --install GAMEDIR [run options]   writes GAMEDIR/rf4_x64.exe, a script that starts
//                                                 this program on GAMEDIR with those options
//
// Script lines (# starts a comment): "<frame> down <key>", "<frame> up <key>" (key names as
// F9, A, SHIFT, or virtual-key numbers), "<frame> move <x> <y> <z>" (the local player's world
// position), "<frame> print" (prints the scene then, headed by the frame and the engine's time),
// "<frame> boat <name> <x> <y> <z>" (a boat of the scene at that spot), "<frame> drive" (the
// local player takes the helm of the last boat placed) and "<frame> scene <name>" (loads another
// water scene, as travelling to another location does).
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.Loader;

namespace RF4GameStub;

internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "--install") return Install(args[1], args[2..]);

        var opt = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--fixed-step") opt["fixed-step"] = "";
            else if (args[i].StartsWith('-') && i + 1 < args.Length) opt[args[i].TrimStart('-')] = args[++i];
            else throw new ArgumentException("Unexpected argument: " + args[i]);
        }
        string gameDir = Path.GetFullPath(opt.GetValueOrDefault("game-dir", Directory.GetCurrentDirectory()));
        float fps = F(opt.GetValueOrDefault("fps", "60"));
        int frames = opt.TryGetValue("seconds", out var sec) ? (int)(F(sec) * fps) : int.Parse(opt.GetValueOrDefault("frames", "600"));
        int menuFrames = int.Parse(opt.GetValueOrDefault("menu-frames", "0"));
        string sceneName = opt.GetValueOrDefault("scene", "lake_stub");
        float water = F(opt.GetValueOrDefault("water", "0")), ground = F(opt.GetValueOrDefault("ground", "0.5"));
        var script = opt.TryGetValue("script", out var scriptPath) ? File.ReadAllLines(scriptPath) : [];
        Console.WriteLine($"RF4GameStub: game folder {gameDir}, {frames} frames at {fps} fps" + (opt.TryGetValue("region", out var region) ? ", region " + region : ""));

        Engine.Define();
        Runtime.Start(Native.Load("libGameAssembly.so"));
        Devices.Start(Native.Load("user32.dll.so"), Native.Load("winmm.dll.so"), opt.GetValueOrDefault("mic-wav"),
            opt.GetValueOrDefault("speaker-wav", Path.Combine(gameDir, "rf4_stub_speaker.wav")));
        Engine.GroundY = ground;
        Scene.BuildPrefabs();
        Bundles.Load();
        lock (Runtime.Gate)
        {
            if (menuFrames > 0) Scene.BuildMenu();
            else Scene.BuildWater(sceneName, water);
        }

        RunDoorstop(gameDir);

        nint lateUpdate = Engine.LateUpdateMethod();
        nint original = *(nint*)lateUpdate;
        int redirected = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 1; frame <= frames; frame++)
        {
            List<Comp> cams;
            lock (Runtime.Gate)
            {
                float now = opt.ContainsKey("fixed-step") ? frame / fps : (float)clock.Elapsed.TotalSeconds;
                Engine.DeltaTime = frame == 1 ? 1 / fps : now - Engine.RealTime;
                Engine.RealTime = now;
                Engine.FrameCount = frame;
                if (frame == menuFrames + 1 && menuFrames > 0) Scene.BuildWater(sceneName, water);
                foreach (var line in script) RunScriptLine(line, frame, water);
                cams = Engine.MainCams();
            }
            foreach (var cam in cams)
            {
                // As the runtime's invoke does: the compiled code is whatever methodPointer holds now.
                var code = (delegate* unmanaged[Cdecl]<nint, nint, void>)Volatile.Read(ref *(nint*)lateUpdate);
                if ((nint)code != original) redirected++;
                code(cam.P, lateUpdate);
            }
            lock (Runtime.Gate) Engine.EndOfFrame();
            double wait = frame / fps - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        lock (Runtime.Gate)
        {
            Console.WriteLine($"RF4GameStub: scene '{Engine.SceneNames[Engine.ActiveScene]}' after {frames} frames ({clock.Elapsed.TotalSeconds:F1} s); " +
                $"MainCam.LateUpdate called {redirected} times through a redirected code pointer, the game's own code ran {Engine.LateUpdateCalls} times");
            Scene.Print(Console.Out);
        }
        Console.Out.Flush();
        // The mod's threads do not keep the game running.
        Environment.Exit(0);
        return 0;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static void RunScriptLine(string line, int frame, float water)
    {
        var p = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 2 || int.Parse(p[0]) != frame) return;
        switch (p[1])
        {
            case "down": Devices.SetKey(Devices.KeyCode(p[2]), true); break;
            case "up": Devices.SetKey(Devices.KeyCode(p[2]), false); break;
            case "move": Scene.MovePlayer(new Vector3(F(p[2]), F(p[3]), F(p[4]))); break;
            case "boat": Scene.PlaceBoat(p[2], new Vector3(F(p[3]), F(p[4]), F(p[5]))); break;
            case "drive": Scene.Drive(); break;
            case "scene": Scene.BuildWater(p[2], water); break;
            case "print":
                Console.WriteLine(FormattableString.Invariant($"RF4GameStub: scene at frame {frame} ({Engine.RealTime:F2} s)"));
                Scene.Print(Console.Out);
                break;
            default: throw new ArgumentException("Unknown script line: " + line);
        }
    }

    /// <summary>Doorstop's part: doorstop_config.ini's [General] enabled and target_assembly
    /// (a Windows path relative to the game folder).</summary>
    private static void RunDoorstop(string gameDir)
    {
        string ini = Path.Combine(gameDir, "doorstop_config.ini");
        if (!File.Exists(ini))
        {
            Console.WriteLine("RF4GameStub: no doorstop_config.ini, starting without a mod");
            return;
        }
        var cfg = File.ReadAllLines(ini).Select(l => l.Split('=', 2)).Where(kv => kv.Length == 2).GroupBy(kv => kv[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        if (cfg.GetValueOrDefault("enabled") != "true")
        {
            Console.WriteLine("RF4GameStub: Doorstop disabled in doorstop_config.ini");
            return;
        }
        string target = Path.GetFullPath(Path.Combine(gameDir, cfg["target_assembly"].Replace('\\', '/')));
        string targetDir = Path.GetDirectoryName(target)!;
        // The mod's own dependencies resolve from its folder.
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            string dep = Path.Combine(targetDir, name.Name + ".dll");
            return File.Exists(dep) ? ctx.LoadFromAssemblyPath(dep) : null;
        };
        var asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(target);
        Console.WriteLine("RF4GameStub: Doorstop loaded " + target);
        asm.GetType("Doorstop.Entrypoint", true)!.GetMethod("Start", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, null);
    }

    /// <summary>Writes GAMEDIR/rf4_x64.exe, a script the launcher can start as the game.</summary>
    private static int Install(string gameDir, string[] runOptions)
    {
        gameDir = Path.GetFullPath(gameDir);
        Directory.CreateDirectory(gameDir);
        string self = Environment.ProcessPath!;
        string command = Path.GetFileNameWithoutExtension(self) == "dotnet"
            ? $"{Quote(self)} {Quote(typeof(Program).Assembly.Location)}"
            : Quote(self);
        string path = Path.Combine(gameDir, "rf4_x64.exe");
        File.WriteAllText(path,
            "#!/usr/bin/env bash\n" +
            "# Stands in for the game's rf4_x64.exe: starts the game stand-in (stubs/game) on this folder.\n" +
            $"exec {command} --game-dir {Quote(gameDir)} {string.Join(' ', runOptions.Select(Quote))} \"$@\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        Console.WriteLine("RF4GameStub: wrote " + path);
        return 0;
    }

    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";
}
