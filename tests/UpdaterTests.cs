/*
 * Starts the Hub executable on a free port over a folder holding one zip package. An update check
 * is then run against it, either from a fresh IdentifierHost's Updater or, in the last test, from
 * a copied Identifier install started as its own process. Check points DALLELIA_HUB at the hub
 * only for the duration of the call, then clears it and kills the hub in a finally block. The
 * variable is process-wide and the installed Identifier uses the fixed port 8767, so the class
 * shares the identifier collection.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DALLELIA.Identifier;

namespace DALLELIA.Tests;

/// <summary>The Updater against the hub stand-in, started here on a folder of packages.</summary>
[Collection("identifier")]
public class UpdaterTests
{
    static Process Hub(string packages, out string url)
    {
        int port = Util.FreePort();
        url = $"http://127.0.0.1:{port}";
        var p = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Hub"), $"{packages} --port {port}")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        var check = url + "/api/v1/updates/check?app=identifier&build=0";
        // The hub counts as ready once its check endpoint answers with success. Errors while it is
        // still starting count as not ready.
        Util.WaitFor(() => { try { return http.GetAsync(check).Result.IsSuccessStatusCode; } catch { return false; } });
        return p;
    }

    static string Packages(string version, int build)
    {
        var dir = Util.TempDir();
        // The file name carries the version and build. The zip holds only an empty entry named
        // after the app executable.
        using (var z = ZipFile.Open(Path.Combine(dir, $"identifier-{version}-{build}.zip"), ZipArchiveMode.Create))
            z.CreateEntry(AppInfo.AppExe);
        return dir;
    }

    static async Task<Updater> Check(string packages)
    {
        using var hub = Hub(packages, out var url);
        Environment.SetEnvironmentVariable("DALLELIA_HUB", url);
        try
        {
            var u = new IdentifierHost(Util.TempDir(), Util.FreePort()).Updater;
            // The outcome of the check is read back from the updater's State and Message.
            await u.CheckAsync(true);
            return u;
        }
        finally { Environment.SetEnvironmentVariable("DALLELIA_HUB", null); hub.Kill(); }
    }

    [Fact]
    public async Task NoNewerPackageIsUpToDate()
    {
        // A package carrying the running build number is not newer, whatever its version string
        // says.
        var u = await Check(Packages("0.9.0", AppInfo.Build));
        Assert.Equal("uptodate", u.State);
        Assert.Equal("Đang dùng bản mới nhất " + AppInfo.Version, u.Message);
    }

    [Fact]
    public async Task ABuildFolderOnlyReportsTheNewerPackage()
    {
        // A newer build is announced but not installed from this build folder, so ReadyDir stays
        // null.
        var u = await Check(Packages("2.0.0", AppInfo.Build + 1));
        Assert.Equal("idle", u.State);
        Assert.Equal($"Có bản 2.0.0 (build {AppInfo.Build + 1}) – bản chạy thử không tự cài, hãy dùng bộ cài", u.Message);
        Assert.Null(u.ReadyDir);
    }

    [Fact]
    public async Task AnInstalledAppRefusesTheUnsignedPackage()
    {
        var root = Util.TempDir();
        var app = Directory.CreateDirectory(Path.Combine(root, "app-1.0.0")).FullName;
        var here = AppContext.BaseDirectory;
        // Copies the app's assemblies and the BouncyCastle library, leaving out the test
        // assemblies and the Bridge executable, then copies the web folder.
        foreach (var f in Directory.GetFiles(here, "DALLELIA.*").Append(Path.Combine(here, "BouncyCastle.Cryptography.dll"))
                     .Where(f => !Path.GetFileName(f).StartsWith("DALLELIA.Tests") && Path.GetFileName(f) != "DALLELIA.HN212.Bridge"))
            File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
        File.SetUnixFileMode(Path.Combine(app, "DALLELIA.Identifier"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(app, "web"));
        foreach (var f in Directory.GetFiles(Path.Combine(here, "web"))) File.Copy(f, Path.Combine(app, "web", Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(root, "current.txt"), "app-1.0.0");

        using var hub = Hub(Packages("2.0.0", AppInfo.Build + 1), out var hubUrl);
        var tmp = Util.TempDir();
        var psi = new ProcessStartInfo(Path.Combine(app, "DALLELIA.Identifier")) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.Environment["DALLELIA_HUB"] = hubUrl;
        psi.Environment["XDG_DATA_HOME"] = tmp;
        using var id = Process.Start(psi)!;
        try
        {
            // The installed Identifier is reached on the fixed port 8767.
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8767/") };
            string page = "";
            Util.WaitFor(() => { try { page = http.GetStringAsync("/").Result; return true; } catch { return false; } }, 30);
            http.DefaultRequestHeaders.Add("x-ui", Regex.Match(page, "name=\"dallelia-ui\" content=\"([0-9A-F]+)\"").Groups[1].Value);
            var r = JsonNode.Parse(await (await http.PostAsync("/api/app/update/check", null)).Content.ReadAsStringAsync())!;
            Assert.False(r["ok"]!.GetValue<bool>());
            Assert.Equal("Chữ ký Hub không hợp lệ – từ chối gói cập nhật", r["message"]!.ToString());
        }
        finally { id.Kill(true); hub.Kill(); }
        // After the refusal the install is untouched: no new version folder, current.txt
        // unchanged, and no zip left in the data folder.
        Assert.Equal(["app-1.0.0"], Directory.GetDirectories(root).Select(Path.GetFileName));
        Assert.Equal("app-1.0.0", File.ReadAllText(Path.Combine(root, "current.txt")));
        Assert.Empty(Directory.GetFiles(tmp, "*.zip*", SearchOption.AllDirectories));
    }
}
