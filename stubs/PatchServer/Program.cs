// Stand-in for the game's patch server (game-portal.example/patch/), so the launcher can be tried on this machine.
// Serves a client folder over HTTPS with the ASP.NET Core development certificate:
// /version.txt, /manifest.json computed from the folder as it is now, and the folder's files.
// Usage: dotnet run --project stubs/PatchServer -- CLIENT_FOLDER VERSION
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

string root = Path.GetFullPath(args[0]), version = args[1];
var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/version.txt", () => version);
app.MapGet("/manifest.json", () => Results.Json(new
{
    Version = version,
    Files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(path =>
    {
        using var stream = File.OpenRead(path);
        return new { Path = Path.GetRelativePath(root, path).Replace('\\', '/'), Size = stream.Length, Hash = Convert.ToHexStringLower(SHA256.HashData(stream)) };
    }).ToList()
}, new JsonSerializerOptions()));
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });
app.Run("https://localhost:5443");
