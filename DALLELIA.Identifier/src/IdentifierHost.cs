using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace DALLELIA.Identifier;

/// <summary>
/// DALLELIA-Identifier: máy chủ cục bộ (Kestrel) phục vụ giao diện và chuyển tiếp API tới engine DALLELIA-HN212 Bridge.
/// Toàn bộ nghiệp vụ eKYC chạy trong engine — ứng dụng chỉ là vỏ giao diện.
/// </summary>
public sealed class IdentifierHost
{
    public Paths Paths { get; }
    public Settings Settings { get; private set; }
    public BridgeManager Bridge { get; }
    public AuditLog Audit { get; }
    public Updater Updater { get; }
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/";
    public string DeviceId { get; }

    /// <summary>
    /// _busy and _lastBusy form a busy flag that expires: it only counts while its last change is
    /// under three minutes old, so a flag set and never refreshed stops counting after three
    /// minutes.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Sixteen random bytes give a 32-character hex token, new for each host instance; every /api
    /// request must carry it.
    /// </summary>
    readonly string _uiToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    DateTime _lastBusy = DateTime.MinValue;
    WebApplication? _app;

    public IdentifierHost(string? dataDir = null, int port = 8767)
    {
        Paths = new Paths(dataDir);
        Log.Init(Paths);
        Settings = Settings.Load(Paths);
        DeviceId = Paths.DeviceId();
        Port = port;
        // Settings is passed as a lambda, so a settings PUT that replaces the object is seen on
        // the bridge's next read; Restarted makes every bridge restart push the thresholds again.
        Bridge = new BridgeManager(Paths, () => Settings) { Restarted = PushPolicy };
        Audit = new AuditLog(Paths);
        // Uses the same three-minute expiring flag as the Busy property.
        Updater = new Updater(Paths, () => Settings, DeviceId) { IsBusy = () => _busy && DateTime.UtcNow - _lastBusy < TimeSpan.FromMinutes(3) };
    }

    public bool Busy => _busy && DateTime.UtcNow - _lastBusy < TimeSpan.FromMinutes(3);

    public async Task StartAsync(string webRoot)
    {
        Log.W($"DALLELIA-Identifier {AppInfo.Version}+{AppInfo.Build} khởi động · dữ liệu {Paths.Data}");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(Url.TrimEnd('/'));
        builder.Logging.ClearProviders();
        _app = builder.Build();
        var app = _app;
        var files = new PhysicalFileProvider(webRoot);

        // Bảo đảm cứng
        var J = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // Runs before every mapped route and static file; non-loopback clients get a bare 403, and
        // the security headers are set on every other response.
        app.Use(async (ctx, next) => {
            var ip = ctx.Connection.RemoteIpAddress;
            if (ip != null && !IPAddress.IsLoopback(ip)) { ctx.Response.StatusCode = 403; return; }
            var h = ctx.Response.Headers;
            h["X-Content-Type-Options"] = "nosniff"; h["X-Frame-Options"] = "DENY"; h["Referrer-Policy"] = "no-referrer";
            h["Content-Security-Policy"] = "default-src 'self'; img-src 'self' data: blob:; media-src 'self' blob: mediastream:; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-eval' 'wasm-unsafe-eval'; connect-src 'self'; worker-src 'self' blob:; frame-ancestors 'none'";
            h["Permissions-Policy"] = "camera=(self), microphone=()";
            if (ctx.Request.Path.StartsWithSegments("/api")) {
                h["Cache-Control"] = "no-store";
                // DNS-rebinding defence: một trang web độc hại rebind tên miền
                // của nó về 127.0.0.1 vẫn vướng Host header ≠ 127.0.0.1 và không có token UI.
                var host = ctx.Request.Host.Host;
                // The Host header must be a loopback name and the token must arrive as the x-ui
                // header or the ui query value. A request with Host "example.test" fails even if
                // it reaches 127.0.0.1. Either failure gives 401 with a JSON error.
                var okHost = host is "127.0.0.1" or "localhost";
                var okTok = ctx.Request.Headers["x-ui"] == _uiToken || ctx.Request.Query["ui"] == _uiToken;
                if (!okHost || !okTok) { ctx.Response.StatusCode = 401; await ctx.Response.WriteAsync("{\"error\":\"unauthorized\"}"); return; }
            }
            await next();
        });

        RequestDelegate index = async ctx => {
            // The file is read on each request, and the empty meta placeholder is replaced with
            // the token. If the placeholder text does not match exactly, no token is injected and
            // every API call gets 401. no-store keeps the token out of caches.
            var html = await File.ReadAllTextAsync(Path.Combine(webRoot, "index.html"));
            html = html.Replace("<meta name=\"dallelia-ui\" content=\"\">", $"<meta name=\"dallelia-ui\" content=\"{_uiToken}\"><meta name=\"dallelia-host\" content=\"app\">");
            ctx.Response.ContentType = "text/html; charset=utf-8"; ctx.Response.Headers["Cache-Control"] = "no-store";
            await ctx.Response.WriteAsync(html);
        };
        // These routes serve the page through the injection above rather than as a raw static
        // file.
        app.MapGet("/", index);
        app.MapGet("/index.html", index);
        // Giao diện tĩnh
        app.UseStaticFiles(new StaticFileOptions {
            FileProvider = files, ServeUnknownFileTypes = false,
            ContentTypeProvider = ContentTypes(),
            OnPrepareResponse = c => { c.Context.Response.Headers["Cache-Control"] = "no-cache"; }
        });

        // API ứng dụng (biên bản, updater, cấu hình) — còn lại là cầu nối thuần trong suốt
        app.MapGet("/api/app/info", () => Results.Json(new { name = "DALLELIA-Identifier", version = AppInfo.Version, build = AppInfo.Build, device_id = DeviceId, data_dir = Paths.Data, os = Environment.OSVersion.VersionString, bridge = new { source = Bridge.Source, mode = Bridge.Mode, running = Bridge.Token != null, last_error = Bridge.LastError, restarts = Bridge.Restarts }, settings = Settings, update = new { state = Updater.State, message = Updater.Message, progress = Updater.Progress, last_check = Updater.LastCheck, latest = Updater.Latest?["version"]?.ToString(), has_rollback = Updater.InstallRoot() != null } }, J));
        app.MapPut("/api/app/settings", async (HttpContext ctx) => {
            // A body that deserializes to null yields 400. The new object replaces Settings before
            // any restart, so a restarted bridge reads the new values. The thresholds are pushed
            // whether or not a restart happened.
            var s = (await JsonSerializer.DeserializeAsync<Settings>(ctx.Request.Body, J))?.Clean();
            if (s == null) return Results.BadRequest();
            var needRestart = s.Simulation != Settings.Simulation || s.FaceCamera != Settings.FaceCamera;
            Settings = s; s.Save(Paths);
            if (needRestart) await Bridge.RestartAsync();
            await PushPolicy();
            Log.W($"Cập nhật cấu hình (mô phỏng={s.Simulation}, mức mặc định={s.ModeDefault})");
            return Results.Json(new { ok = true, restarted = needRestart, settings = Settings }, J);
        });
        // v=1 sets busy and any other value clears it; each call refreshes the timestamp, so the
        // UI must repeat it within three minutes to stay busy.
        app.MapPost("/api/app/busy", (HttpContext ctx) => { _busy = ctx.Request.Query["v"] == "1"; _lastBusy = DateTime.UtcNow; return Results.Ok(); });
        // Check failures still return HTTP 200, with ok=false and the exception message.
        app.MapPost("/api/app/update/check", async () => { try { await Updater.CheckAsync(true); return Results.Json(new { ok = true, state = Updater.State, message = Updater.Message }); } catch (Exception ex) { return Results.Json(new { ok = false, message = ex.Message }); } });
        // ok is true only when the updater's state has become "applying".
        app.MapPost("/api/app/update/apply", () => { Updater.TryApply(true); return Results.Json(new { ok = Updater.State == "applying", state = Updater.State }); });
        app.MapPost("/api/app/bridge/restart", async () => { await Bridge.RestartAsync(); return Results.Json(new { ok = Bridge.Token != null, message = Bridge.LastError }); });
        app.MapPost("/api/app/record", async (HttpContext ctx) => {
            if (ctx.Request.ContentLength > 64_000) return Results.StatusCode(413);
            // Valid JSON that is not an object, such as an array, gives 400.
            if (await JsonNode.ParseAsync(ctx.Request.Body) is not JsonObject s) return Results.BadRequest();
            var rec = Audit.Append(s);
            Log.W($"Biên bản {rec["id"]} · {rec["ket_luan"]} · cccd …{rec["cccd4"]}");
            return Results.Json(rec);
        });
        // Returns up to 200 recent records together with the chain check's count and error.
        app.MapGet("/api/app/records", () => { var list = Audit.Recent(200); var (count, error) = Audit.Verify(); return Results.Json(new { records = list, chain = new { count, error } }); });
        app.MapGet("/api/app/records/{id}", (string id) => { var r = Audit.Find(id); return r == null ? Results.NotFound() : Results.Json(r); });
        // Engine được bọc pass-through hoàn toàn: ứng dụng không đụng vào nội dung.
        // Chỉ kiểm allowlist đường dẫn.
        app.Map("/api/dev/{**rest}", async (HttpContext ctx, string rest) => {
            // Returns 503 until the bridge has both an address and a token.
            if (Bridge.Base == null || Bridge.Token == null) { ctx.Response.StatusCode = 503; await ctx.Response.WriteAsJsonAsync(new { error = Bridge.LastError ?? "Thiết bị chưa sẵn sàng" }); return; }
            // "v1/session/start" passes; "v1/../x" fails because dots are not allowed, as do
            // uppercase letters and paths over 80 characters after v1/. A failure gives an empty
            // 404.
            if (!Regex.IsMatch(rest, "^v1/[a-z0-9/_-]{1,80}$")) { ctx.Response.StatusCode = 404; return; }
            // Only the path reaches the bridge; the incoming query string and headers are not
            // copied, and the token header is added instead.
            using var req = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), new Uri(Bridge.Base, rest));
            req.Headers.Add("x-dallelia-token", Bridge.Token);
            // Only POST and PUT bodies are buffered and forwarded, always labelled
            // application/json.
            if (HttpMethods.IsPost(ctx.Request.Method) || HttpMethods.IsPut(ctx.Request.Method)) {
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                req.Content = new ByteArrayContent(ms.ToArray());
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            }
            try {
                // ResponseHeadersRead, plus a flush after each 8 KB chunk, passes the bridge's
                // output to the UI as it arrives instead of after it completes.
                using var resp = await Bridge.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ctx.RequestAborted);
                ctx.Response.StatusCode = (int)resp.StatusCode;
                ctx.Response.ContentType = resp.Content.Headers.ContentType?.ToString() ?? "application/json";
                await using var st = await resp.Content.ReadAsStreamAsync(ctx.RequestAborted);
                var buf = new byte[8192]; int n;
                while ((n = await st.ReadAsync(buf, ctx.RequestAborted)) > 0) { await ctx.Response.Body.WriteAsync(buf.AsMemory(0, n), ctx.RequestAborted); await ctx.Response.Body.FlushAsync(ctx.RequestAborted); }
            } catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested) { } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { if (!ctx.Response.HasStarted) { ctx.Response.StatusCode = 502; await ctx.Response.WriteAsJsonAsync(new { error = "Mất kết nối DALLELIA-HN212 Bridge: " + ex.Message }); } }
        });

        // The bridge starts first so PushPolicy has an address and token, and the updater starts
        // only after the web server is up.
        await Bridge.StartAsync();
        await PushPolicy();
        await app.StartAsync();
        Updater.Start();
        Log.W($"Giao diện: {Url}");
    }

    /// <summary>
    /// Does nothing while the bridge is down and only logs errors, so startup, settings saves and
    /// restarts continue. face_retries is always 2.
    /// </summary>
    async Task PushPolicy()
    {
        if (Bridge.Base == null || Bridge.Token == null) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(Bridge.Base, "v1/policy"));
            req.Headers.Add("x-dallelia-token", Bridge.Token);
            req.Content = new StringContent(JsonSerializer.Serialize(new { face_min_percent = Settings.FaceMin, finger_min_percent = Settings.FingerMin, face_retries = 2 }), Encoding.UTF8, "application/json");
            using var resp = await Bridge.Http.SendAsync(req);
            resp.EnsureSuccessStatusCode();
        }
        catch (Exception e) { Log.W("Không đẩy được ngưỡng sang Bridge: " + e.Message); }
    }

    /// <summary>
    /// Adds these extensions to the default map so the static file middleware serves them.
    /// </summary>
    static FileExtensionContentTypeProvider ContentTypes()
        => new()
        {
            Mappings =
            {
                [".wasm"] = "application/wasm", [".data"] = "application/octet-stream", [".binarypb"] = "application/octet-stream",
                [".woff2"] = "font/woff2", [".webmanifest"] = "application/manifest+json"
            }
        };

    public async Task StopAsync()
    {
        // Gives the web server three seconds to stop and ignores any error, so the bridge is
        // stopped in every case.
        try { if (_app != null) { using var cts = new CancellationTokenSource(3000); await _app.StopAsync(cts.Token); } } catch { }
        Bridge.Stop();
    }
}
