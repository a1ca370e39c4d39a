namespace Doorstop;

/// <summary>The entry point Doorstop calls in IL2CPP mode once CoreCLR has loaded the mod.</summary>
public static class Entrypoint
{
    public static void Start()
    {
        // Bootstrap waits for the IL2CPP domain, so it runs on its own thread and Doorstop's call
        // returns at once.
        new Thread(RF4MultiplayerMod.ModMain.Bootstrap) { IsBackground = true, Name = "RF4MP_Bootstrap" }.Start();
    }
}
