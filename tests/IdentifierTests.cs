/*
 * IdentifierFixture starts one IdentifierHost in-process per test class, with auto-update turned
 * off. It scrapes the UI token from the served page and sends it as the x-ui header on every
 * request, and Json asserts a success status before parsing the reply. The tests share that host
 * and its stored data. They use /api/app for the host's own features and /api/dev for calls passed
 * on to the Bridge it starts. The collection attribute keeps these tests and UpdaterTests from
 * running at the same time.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DALLELIA.Identifier;

namespace DALLELIA.Tests;

/// <summary>One IdentifierHost in simulation, on a free port with a temp data folder, and its bundled Bridge.</summary>
public sealed class IdentifierFixture : IAsyncLifetime
{
    public IdentifierHost Host = null!;
    public HttpClient Http = null!;
    public string Ui = "";

    public async Task InitializeAsync()
    {
        var data = Util.TempDir();
        // Setting auto_update to false keeps the host from checking for updates during the tests.
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"auto_update\": false}");
        Host = new IdentifierHost(data, Util.FreePort());
        await Host.StartAsync(Path.Combine(AppContext.BaseDirectory, "web"));
        Http = new HttpClient { BaseAddress = new Uri(Host.Url), Timeout = TimeSpan.FromSeconds(60) };
        // The token is read from the dallelia-ui meta tag of the start page. If the tag is absent,
        // the header is empty.
        Ui = Regex.Match(await Http.GetStringAsync("/"), "name=\"dallelia-ui\" content=\"([0-9A-F]+)\"").Groups[1].Value;
        Http.DefaultRequestHeaders.Add("x-ui", Ui);
    }

    public async Task<JsonNode> Json(HttpMethod m, string path, string? body = null)
    {
        using var req = new HttpRequestMessage(m, path);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var r = await Http.SendAsync(req);
        // The path and status code go into the failure message, so a refused call identifies
        // itself.
        Assert.True(r.IsSuccessStatusCode, $"{path}: {(int)r.StatusCode}");
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
    }

    public Task DisposeAsync() => Host.StopAsync();
}

/// <summary>The bundled Bridge's port 8768 and the Identifier start's 8767 are fixed: these classes run one by one.</summary>
[CollectionDefinition("identifier")]
public class IdentifierCollection { }

[Collection("identifier")]
public class IdentifierTests(IdentifierFixture f) : IClassFixture<IdentifierFixture>
{
    [Fact]
    public async Task PageCarriesTheUiTokenAndTheApiRefusesStrangers()
    {
        Assert.Equal(32, f.Ui.Length);
        Assert.Contains("app.js", await f.Http.GetStringAsync("/"));
        using var anon = new HttpClient { BaseAddress = f.Http.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/app/info")).StatusCode);
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/app/info");
        // Even with the right token, a request whose Host header is a foreign name is refused.
        req.Headers.Host = "evil.example";
        Assert.Equal(HttpStatusCode.Unauthorized, (await f.Http.SendAsync(req)).StatusCode);
    }

    [Fact]
    public async Task SimulationStartsTheBundledMockBridgeAndPassesCallsThrough()
    {
        var bridge = (await f.Json(HttpMethod.Get, "/api/app/info"))["bridge"]!;
        Assert.Equal(("bundled", "mock", true), (bridge["source"]!.ToString(), bridge["mode"]!.ToString(), bridge["running"]!.GetValue<bool>()));
        var id = (await f.Json(HttpMethod.Post, "/api/dev/v1/session/start"))["session"]!.ToString();
        var card = await f.Json(HttpMethod.Post, $"/api/dev/v1/session/{id}/card", "{}");
        // A card read on the simulated Bridge passes f1 with no reader attached.
        Assert.Equal("Passed", card["flags"]!["f1"]!.ToString());
    }

    [Fact]
    public async Task RecordsChainAndReportTheEditedLine()
    {
        var a = await f.Json(HttpMethod.Post, "/api/app/record", "{\"thu_tuc\":\"1.001\",\"cccd4\":\"0123\",\"ket_luan\":\"Đạt\"}");
        var b = await f.Json(HttpMethod.Post, "/api/app/record", "{\"thu_tuc\":\"1.002\",\"cccd4\":\"4567\",\"ket_luan\":\"Đạt\"}");
        var list = await f.Json(HttpMethod.Get, "/api/app/records");
        Assert.Equal(2, list["records"]!.AsArray().Count);
        Assert.Equal(2, list["chain"]!["count"]!.GetValue<int>());
        Assert.Equal("1.002", (await f.Json(HttpMethod.Get, "/api/app/records/" + b["id"]))["thu_tuc"]!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await f.Http.GetAsync("/api/app/records/PID-nope")).StatusCode);

        var audit = f.Host.Paths.Audit;
        // Changing one stored value in the audit file breaks the chain at that record. Only the
        // first record still verifies, and the error names the second record's id.
        File.WriteAllText(audit, File.ReadAllText(audit).Replace("\"1.002\"", "\"9.999\""));
        var chain = (await f.Json(HttpMethod.Get, "/api/app/records"))["chain"]!;
        Assert.Equal(1, chain["count"]!.GetValue<int>());
        Assert.Equal(b["id"]!.ToString(), chain["error"]!.ToString());
    }

    [Fact]
    public async Task SavedSettingsAreCleanedAndPushedToTheBridge()
    {
        var saved = (await f.Json(HttpMethod.Put, "/api/app/settings",
            "{\"face_min\":120,\"finger_min\":60,\"mode_default\":\"x\",\"simulation\":true,\"auto_update\":false}"))["settings"]!;
        Assert.Equal(99, saved["face_min"]!.GetValue<double>());
        Assert.Equal("1a", saved["mode_default"]!.ToString());
        var policy = (await f.Json(HttpMethod.Get, "/api/dev/v1/info"))["policy"]!;
        Assert.Equal(99, policy["face_min_percent"]!.GetValue<double>());
        Assert.Equal(60, policy["finger_min_percent"]!.GetValue<double>());
    }

    [Fact]
    public async Task BridgeRestartBringsTheBridgeBack()
    {
        // The thresholds saved before the restart must still be in the Bridge's policy afterwards,
        // so the restarted Bridge receives them again.
        await f.Json(HttpMethod.Put, "/api/app/settings", "{\"face_min\":90,\"finger_min\":85,\"simulation\":true,\"auto_update\":false}");
        var r = await f.Json(HttpMethod.Post, "/api/app/bridge/restart");
        Assert.True(r["ok"]!.GetValue<bool>());
        Assert.True((await f.Json(HttpMethod.Get, "/api/app/info"))["bridge"]!["running"]!.GetValue<bool>());
        Assert.NotNull((await f.Json(HttpMethod.Post, "/api/dev/v1/session/start"))["session"]);
        var policy = (await f.Json(HttpMethod.Get, "/api/dev/v1/info"))["policy"]!;
        Assert.Equal((90, 85), (policy["face_min_percent"]!.GetValue<double>(), policy["finger_min_percent"]!.GetValue<double>()));
    }
}
