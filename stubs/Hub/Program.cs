// STAND-IN for the update hub (a server that can't be had here).
//   Hub <packages folder> [--port N]
// Serves the files <app>-<version>-<build>.zip of that folder. It holds no hub key: the signature it
// hands out is empty, so the Identifier's Ed25519 check refuses its packages.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var dir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var pi = Array.IndexOf(args, "--port");
var port = pi >= 0 && pi + 1 < args.Length ? int.Parse(args[pi + 1]) : 8790;

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();

app.MapGet("/api/v1/updates/check", (HttpRequest q) =>
{
    int.TryParse(q.Query["build"], out var asked);
    var best = Directory.GetFiles(dir, q.Query["app"] + "-*.zip")
        .Select(f => (File: f, M: Regex.Match(Path.GetFileName(f), @"-(?<v>[^-]+)-(?<b>\d+)\.zip$")))
        .Where(x => x.M.Success && int.Parse(x.M.Groups["b"].Value) > asked)
        .OrderByDescending(x => int.Parse(x.M.Groups["b"].Value)).FirstOrDefault();
    if (best.File == null) return Results.Json(new { latest = (object?)null });
    using var s = File.OpenRead(best.File);
    return Results.Json(new
    {
        latest = new
        {
            version = best.M.Groups["v"].Value,
            build = int.Parse(best.M.Groups["b"].Value),
            url = "/api/v1/updates/files/" + Path.GetFileName(best.File),
            sha256 = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(),
            size = s.Length,
            signature = "",
        }
    });
});
app.MapGet("/api/v1/updates/files/{name}", (string name) =>
    File.Exists(Path.Combine(dir, Path.GetFileName(name)))
        ? Results.File(Path.Combine(dir, Path.GetFileName(name)), "application/zip") : Results.NotFound());
app.MapPost("/api/v1/updates/report", async (HttpRequest r) =>
{
    Console.WriteLine("report " + await new StreamReader(r.Body).ReadToEndAsync());
    return Results.Ok();
});

Console.WriteLine($"Hub stand-in on http://127.0.0.1:{port} serving {dir}");
app.Run();
