using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

/// <summary>
/// Runs the mod's frame callbacks inside the game's MainCam.LateUpdate by redirecting that
/// method's compiled code pointer to a function of our own that calls the original in between.
/// </summary>
internal static unsafe class FrameHook
{
    private static Action? _preUpdate;
    private static Action? _onFrame;
    private static delegate* unmanaged[Cdecl]<nint, nint, void> _original;

    /// <summary>LateUpdate runs after the animator has posed the bones for this frame.</summary>
    public static bool RunsAfterAnimator => true;

    public static bool Install(Action preUpdate, Action onFrame)
    {
        nint klass = Il2CppApi.FindClassInAllAssemblies("", "MainCam");
        nint method = Il2CppApi.GetMethod(klass, "LateUpdate", 0);
        // methodPointer is the first field of the runtime's MethodInfo.
        if (method == 0 || *(nint*)method == 0)
        {
            ModLog.Error($"FrameHook: MainCam.LateUpdate not found (class={klass != 0}, method={method != 0}).");
            return false;
        }
        _preUpdate = preUpdate;
        _onFrame = onFrame;
        _original = (delegate* unmanaged[Cdecl]<nint, nint, void>)*(nint*)method;
        *(nint*)method = (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&LateUpdateDetour;
        ModLog.Info($"FrameHook: MainCam.LateUpdate code pointer 0x{(nint)_original:X} redirected to the mod's frame callback.");
        return true;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void LateUpdateDetour(nint self, nint methodInfo)
    {
        // Each step is caught on its own so a fault in the mod never stops the game's frame.
        try { _preUpdate!(); } catch (Exception ex) { ModLog.Error("FrameHook: preUpdate failed", ex); }
        try { _original(self, methodInfo); } catch (Exception ex) { ModLog.Error("FrameHook: MainCam.LateUpdate failed", ex); }
        try { _onFrame!(); } catch (Exception ex) { ModLog.Error("FrameHook: onFrame failed", ex); }
    }
}
