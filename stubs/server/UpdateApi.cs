// Stands in for the game server's launcher update API (/api/launcher/...): the manifest, the
// launcher exe and the mod archive, all served from one folder. The manifest's sizes and SHA-256
// are computed from the files; the versions come from launcher.ver and mod.ver. A manifest.json
// placed in the folder is served as it is instead (for example, to announce a wrong SHA-256).
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RF4ServerStub;

internal static class UpdateApi
{
    private const string LauncherFile = "RF4_Launcher.exe";
    private const string ModFile = "mp3dmod.zip";

    public static void Map(WebApplication app, string dir)
    {
        // Requests are not filtered by Host: the launcher sends a host name while connecting by IP.
        app.MapGet("/api/launcher/{name}", (string name) =>
        {
            if (name == "manifest.json")
            {
                string fixedManifest = Path.Combine(dir, "manifest.json");
                if (File.Exists(fixedManifest))
                {
                    return Results.File(Path.GetFullPath(fixedManifest), "application/json");
                }

                return Results.Json(new
                {
                    launcher_version = ReadVersion(dir, "launcher.ver"),
                    launcher_sha256 = Sha256(dir, LauncherFile),
                    launcher_size = Size(dir, LauncherFile),
                    mod_version = ReadVersion(dir, "mod.ver"),
                    mod_sha256 = Sha256(dir, ModFile),
                    mod_size = Size(dir, ModFile),
                    notes = "",
                });
            }

            string path = Path.Combine(dir, name);
            if ((name != LauncherFile && name != ModFile) || !File.Exists(path))
            {
                return Results.NotFound();
            }

            return Results.File(Path.GetFullPath(path), "application/octet-stream");
        });
    }

    private static string ReadVersion(string dir, string file)
    {
        string path = Path.Combine(dir, file);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }

    private static string Sha256(string dir, string file)
    {
        string path = Path.Combine(dir, file);
        return File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "";
    }

    private static long Size(string dir, string file)
    {
        string path = Path.Combine(dir, file);
        return File.Exists(path) ? new FileInfo(path).Length : 0;
    }
}
