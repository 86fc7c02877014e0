using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using DALLELIA.HN212;
using DALLELIA.HN212.Vellalio;
using DALLELIA.HN212.Bridge;

// ─── DALLELIA-HN212 Bridge ─────────────────────────────────────
// Cầu QR + Vellalio CR518-2 + VinCA eID NFC
//
// Chạy:  DALLELIA.HN212.Bridge.exe --port 8766 [--mock]
// ──────────────────────────────────────────────────────────

// ── parse args ──
var argv = Environment.GetCommandLineArgs();
// Has looks for an exact flag. Val returns the argument after a key, or null when the key is
// absent or is the last argument, so a bare "--port" falls back the same way as a missing one.
bool Has(string f) => argv.Contains(f);
string? Val(string k) { var i = Array.IndexOf(argv, k); return i >= 0 && i + 1 < argv.Length ? argv[i + 1] : null; }

// A missing or non-numeric --port gives 8766.
var port = int.TryParse(Val("--port"), out var p) ? p : 8766;

// dữ liệu trên ổ cài đặt (ProgramData trên Windows; nơi khác: thư mục dữ liệu riêng của người dùng,
// không phải thư mục tạm dùng chung mà người khác có thể tạo trước kèm token).
// Đổi port gì, kiosk vẫn tìm thấy token trong thư mục ổn định.
var dataDir = Val("--data")
    ?? (OperatingSystem.IsWindows()
        ? @"C:\ProgramData\DALLELIA\HN212"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "dallelia-hn212"));
// On Unix a folder created here is owner-only (read, write and execute for the user alone), the
// mode the data-folder test checks; an existing folder keeps its mode.
if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dataDir);
else Directory.CreateDirectory(dataDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
// The token is created once from 24 random bytes, giving 48 hex characters, and is reused on later
// starts. A client that has read it keeps working across restarts and port changes. Trim drops any
// trailing whitespace, such as a newline in an edited file.
var tokenPath = Path.Combine(dataDir, "bridge.token");
if (!File.Exists(tokenPath))
    File.WriteAllText(tokenPath, Convert.ToHexString(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));
var token = File.ReadAllText(tokenPath).Trim();

// ── chọn thiết bị đọc ──
var vendor = VendorLoader.Locate(Val("--vendor"));
// --face-cam wins over the face_camera entry of bridge.json in the data folder; with both absent
// the hint stays null.
VellalioAdapter.FaceCameraHint = Val("--face-cam") ?? FaceCamPref(dataDir);
IDalleliaHn212 dev;
string mode;
// The mock is used when --mock is given or when no vendor folder is located; --basic picks the
// HN212 edition, otherwise HN212_PLUS.
if (Has("--mock") || vendor == null)
{
    dev = new MockReader(Has("--basic") ? Edition.HN212 : Edition.HN212_PLUS);
    mode = "mock";
}
else
{
    IFingerModule? fp = null;
    // Without the plugin assembly, Type.GetType returns null and typeof(object) is instantiated
    // instead. The cast to IFingerModule then throws, and the catch swallows it, so fp stays null
    // and the adapter runs without a finger module.
    try { fp = (IFingerModule?)Activator.CreateInstance(Type.GetType("DALLELIA.HN212.Plus.FingerModule, DALLELIA.HN212.Plus") ?? typeof(object)); }
    catch { /* không có plugin → Basic */ }
    dev = new VellalioAdapter(vendor, finger: fp);
    mode = "vellalio";
}

// ── lõi ──
var policy = new VerificationPolicy(75, 75, 2);
// SweepAll at start removes whatever is already in the temp store, and /v1/info reports the count
// as temp_swept.
var store = new SecureTemp(Val("--temp"));
int swept = store.SweepAll();
// Sessions are keyed by their id; listeners are keyed by one Guid per open event stream.
var sessions = new ConcurrentDictionary<string, Sess>();
var listeners = new ConcurrentDictionary<Guid, Action<ReaderEvent>>();
// Every device event is handed synchronously to each listener; the stream listener only writes
// into its unbounded channel, so this loop does not wait on slow clients.
dev.OnEvent += e => { foreach (var cb in listeners.Values) cb(e); };

var builder = WebApplication.CreateSlimBuilder(args.Where(a => !a.StartsWith("--")).ToArray());
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;   // id_number ↔ idNumber
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;    // tiếng Việt
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();
var log = app.Logger;
// Scan events stay out of the log, and Message is logged only for Info, Error and Camera events.
dev.OnEvent += e => { if (e.Kind != ReaderEventKind.Scan)
    log.LogInformation("ev {k} {s} {st} {m}", e.Kind, e.State, e.Step, e.Kind is ReaderEventKind.Info or ReaderEventKind.Error or ReaderEventKind.Camera ? e.Message : null); };
await dev.StartAsync();   // sau khi gắn log: sự kiện STARTED/FACE_CAMERA vào nhật ký

// ── chỉ phục vụ trên 127.0.0.1 + token ──
app.Use(async (ctx, next) =>
{
    // The request's Origin is echoed back only when it starts with one of the allowed local, app
    // or "null" prefixes; any other origin gets the literal "null".
    ctx.Response.Headers["Access-Control-Allow-Origin"] = ctx.Request.Headers.Origin.FirstOrDefault() is { } o
        && (o.StartsWith("http://127.0.0.1") || o.StartsWith("http://localhost") || o == "null" || o.StartsWith("app://") || o.StartsWith("https://kiosk.example")) ? o : "null";
    ctx.Response.Headers["Access-Control-Allow-Headers"] = "content-type,x-dallelia-token";
    ctx.Response.Headers["Cache-Control"] = "no-store";
    // Preflight OPTIONS requests are answered with 204 before the loopback and token checks, since
    // browsers send them without the custom header.
    if (HttpMethods.IsOptions(ctx.Request.Method)) { ctx.Response.StatusCode = 204; return; }
    // Peers that are not loopback get 403; when the remote address is unknown (null), this check
    // is skipped.
    if (ctx.Connection.RemoteIpAddress is { } ip && !System.Net.IPAddress.IsLoopback(ip)) { ctx.Response.StatusCode = 403; return; }
    // Only /v1/health is open without the token. /v1/events also accepts the token as query
    // parameter t, for stream clients that cannot set request headers.
    bool auth = ctx.Request.Path == "/v1/health"
        || ctx.Request.Headers["x-dallelia-token"] == token
        || (ctx.Request.Path == "/v1/events" && ctx.Request.Query["t"] == token);
    if (!auth) { ctx.Response.StatusCode = 401; return; }
    await next();
});

// An unknown id gets a fresh Sess instead of an error, so every session route accepts any id.
Sess Session(string id) => sessions.GetOrAdd(id, _ => new Sess());
object CardDto(Sess s)
{
    // The copy drops the chip photo and the raw DG13; the photo is served by /photo, and has_photo
    // tells the client whether one exists.
    var c = s.Card is null ? null : s.Card with { AnhChip = null, Dg13Raw = new Dictionary<int, string>() };  // chip trả qua /photo
    return new
    {
        flags = new { f1 = s.Flags.F1.ToString(), f1_source = s.Flags.F1Source,
                      f1a = s.Flags.F1a.ToString(), f1a_percent = s.Flags.F1aPercent,
                      f1b = s.Flags.F1b.ToString(), f1b_percent = s.Flags.F1bPercent, summary = s.Flags.Summary(),
                      biometric_failed = s.Flags.BiometricFailed,
                      biometric_passed = s.Flags.BiometricPassed,
                      biometric_not_verified = s.Flags.BiometricNotVerified },
        card = c,
        has_photo = s.Card?.AnhChip is { Length: > 0 },
    };
}

// ── meta ──
app.MapGet("/v1/health", () => new { ok = true, mode, version = SdkInfo.Version });
// face_camera and cameras are null in mock mode, since only the vendor adapter supplies them.
app.MapGet("/v1/info", () => new { device = dev.Info(), capabilities = dev.Capabilities,
    mode, policy, temp_provider = store.Provider, temp_swept = swept,
    face_camera = (dev as VellalioAdapter)?.FaceCamera,
    cameras = (dev as VellalioAdapter)?.Cameras });
// Replaces the shared policy. Both thresholds are clamped to 50–99, so 120 becomes 99 and 10
// becomes 50, while the other fields are taken as sent.
app.MapPost("/v1/policy", (VerificationPolicy p) => policy = p with
{
    FaceMinPercent = Math.Clamp(p.FaceMinPercent, 50, 99), FingerMinPercent = Math.Clamp(p.FingerMinPercent, 50, 99)
});

// ── session ──
app.MapPost("/v1/session/start", () => { var id = Guid.NewGuid().ToString("N"); sessions[id] = new Sess(); return new { session = id }; });
// Temp files are wiped before the session is dropped; wiped is always reported as true, even for
// an unknown id.
app.MapPost("/v1/session/{id}/end", (string id) => { store.WipeSession(id); sessions.TryRemove(id, out _); return new { ok = true, wiped = true }; });
app.MapGet("/v1/session/{id}", (string id) => CardDto(Session(id)));

// ── F1 ──
app.MapPost("/v1/session/{id}/card", async (string id, ReadReq? r, CancellationToken ct) =>
{
    var s = Session(id);
    CitizenCard card;
    try
    {
        // The timeout defaults to 45 s and is clamped to 10–120 s, so 5 becomes 10 and 300 becomes
        // 120.
        card = await dev.ReadCardAsync(r?.AccessCode, TimeSpan.FromSeconds(Math.Clamp(r?.TimeoutSec ?? 45, 10, 120)), ct);
    }
    catch (TimeoutException ex) { log.LogWarning("card timeout: {m}", ex.Message); return Results.Json(new { message = ex.Message, step = "place_card", session = CardDto(s) }, statusCode: 408); }
    catch (Exception ex) when (ex is InvalidOperationException or MissingMethodException)
    { log.LogWarning("card fail: {m}", ex.Message); return Results.Json(new { message = ex.Message, session = CardDto(s) }, statusCode: 422); }
    // Exception types other than the three caught above escape the handler.
    s.Card = card;
    // The policy derives the new flags from the previous flags plus this card.
    s.Flags = policy.WithCard(s.Flags, card);
    store.Put(id, card);
    // Only the LogSafe() form of the card reaches the log.
    log.LogInformation("card read {c}", JsonSerializer.Serialize(card.LogSafe()));
    return Results.Json(CardDto(s));
});
app.MapPost("/v1/session/{id}/qr", async (string id, CancellationToken ct) =>
{
    var s = Session(id);
    // The wait is a fixed 20 s, and a null result means no QR was seen.
    var card = await dev.ReadQrAsync(TimeSpan.FromSeconds(20), ct);
    if (card is null) return Results.Json(new { message = "Chưa quét được mã QR" }, statusCode: 408);
    // KHÔNG ghi đè dữ liệu chip đã có (thiếu "anh_chip")
    if (s.Card?.Nguon != "chip") { s.Card = card; s.Flags = policy.WithCard(s.Flags, card); store.Put(id, card); }
    return Results.Json(CardDto(s));
});
app.MapGet("/v1/session/{id}/photo", (string id) =>
{
    var img = Session(id).Card?.AnhChip;
    // Fewer than four bytes counts as no photo.
    if (img is not { Length: > 3 }) return Results.NotFound();
    // FF D8 is the JPEG start marker; anything else is answered with 415 and format jp2 instead of
    // image bytes.
    if (img[0] == 0xFF && img[1] == 0xD8) return Results.Bytes(img, "image/jpeg");
    return Results.Json(new { message = "Ảnh chip dạng JPEG2000 – giao diện không hiển thị trực tiếp", format = "jp2" }, statusCode: 415);
});

// ── 1A ──
app.MapPost("/v1/session/{id}/face", async (string id, FaceReq? r, CancellationToken ct) =>
{
    var s = Session(id);
    // Skip passes a null face result through the policy, without any capture.
    if (r?.Skip == true) { s.Flags = policy.WithFace(s.Flags, null); return Results.Json(CardDto(s)); }

    var anh = s.Card?.AnhChip;
    // A QR-only card has no chip photo, so face matching answers 409 with step need_chip.
    if (anh is not { Length: > 0 })
        return Results.Json(new { message = "Chưa có ảnh chip – cần đọc chip CCCD (QR không có ảnh)", step = "need_chip" }, statusCode: 409);

    // The capture timeout defaults to 12 s and is not clamped.
    var (jpeg, check) = await dev.CaptureFaceAsync(TimeSpan.FromSeconds(r?.TimeoutSec ?? 12), ct);
    // When no frame is captured, the reply is 200 with ok true and a spoken hint, and the flags
    // are left unchanged, so the client can simply call again.
    if (jpeg is null)
        return Results.Json(new { ok = true, message = check?.Problem, hint = FaceHints.For(check?.Problem).Vi, hint_en = FaceHints.For(check?.Problem).En, session = CardDto(s) });

    var m = await dev.CompareFaceAsync(anh, jpeg, ct);
    System.Security.Cryptography.CryptographicOperations.ZeroMemory(jpeg); // xóa memory trước khi lưu, trả fail hay pass

    // chất lượng ảnh (quá nhỏ/thiếu đầu) = chưa đánh giá được, KHÔNG phải fail bảo mật.
    bool retryable = m.Problem is "FaceIsSmall" or "FaceIsShort" or "FaceImgNoFace";
    // FaceTries is compared before it is incremented, and nothing here resets it. With FaceRetries
    // 2, the first two retryable problems return a hint (tries 0 and 1), and the third is recorded
    // as the result.
    if (retryable && s.FaceTries++ < policy.FaceRetries)
        return Results.Json(new { ok = true, message = m.Problem, hint = FaceHints.For(m.Problem).Vi, hint_en = FaceHints.For(m.Problem).En, session = CardDto(s) });

    // Any problem outside the retryable list, or a retryable one once the retries are used up, is
    // recorded through the policy.
    s.Flags = policy.WithFace(s.Flags, m);
    log.LogInformation("face 1a {p}% live={l} -> {f}", Math.Round(m.Percent, 1), m.Live, s.Flags.F1a);
    return Results.Json(CardDto(s));
});

// ── 1B ──
app.MapPost("/v1/session/{id}/finger", async (string id, FaceReq? r, CancellationToken ct) =>
{
    var s = Session(id);
    // Skip sets F1b straight to Skipped, bypassing the policy, and reports a Canceled finger
    // result.
    if (r?.Skip == true) { s.Flags = s.Flags with { F1b = FlagState.Skipped }; return new { session = CardDto(s), finger = new FingerResult(FingerStatus.Canceled) }; }
    // The body reuses FaceReq for Skip and TimeoutSec. Before any card read, an empty CitizenCard
    // is passed, and the timeout defaults to 20 s with no clamp.
    var fr = await dev.VerifyFingerAsync(s.Card ?? new CitizenCard(), r?.TimeoutSec is { } t ? TimeSpan.FromSeconds(t) : TimeSpan.FromSeconds(20), ct);
    s.Flags = policy.WithFinger(s.Flags, fr);
    log.LogInformation("finger 1b {st} {p}", fr.Status, fr.Percent);
    return new { session = CardDto(s), finger = fr };
});

// ── SSE ──
app.MapGet("/v1/events", async (HttpContext ctx, CancellationToken ct) =>
{
    // Each client of this server-sent event stream gets its own unbounded channel.
    ctx.Response.ContentType = "text/event-stream";
    var ch = System.Threading.Channels.Channel.CreateUnbounded<ReaderEvent>();
    var key = Guid.NewGuid();
    // The listener is registered before the first write, so events raised while CONNECTED is being
    // sent are queued, not lost.
    listeners[key] = e => ch.Writer.TryWrite(e);
    try
    {
        await ctx.Response.WriteAsync("data: {\"kind\":\"Info\",\"state\":\"CONNECTED\"}\n\n", ct);
        await ctx.Response.Body.FlushAsync(ct);
        // The loop runs until the request is aborted; the resulting OperationCanceledException
        // ends the stream quietly, and finally unregisters the listener.
        await foreach (var e in ch.Reader.ReadAllAsync(ct))
        {
            // State, Step, Message and Time keep their member names here, because this Serialize
            // call does not use the snake_case options.
            await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(
                new { kind = e.Kind.ToString(), e.State, e.Step, e.Message, e.Time }) + "\n\n", ct);
            await ctx.Response.Body.FlushAsync(ct);
        }
    }
    catch (OperationCanceledException) { }
    finally { listeners.TryRemove(key, out _); }
});

// The background sweeper never stops. Every 2 minutes it sweeps temp files older than 20 minutes
// and wipes sessions created more than 20 minutes ago. A session created at 10:00 is therefore
// gone by the first pass after 10:20, at the latest about 10:22.
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(TimeSpan.FromMinutes(2));
        store.SweepAll(TimeSpan.FromMinutes(20));
        // ToList snapshots the expired keys before any of them are removed.
        foreach (var id in sessions.Where(x => DateTime.UtcNow - x.Value.Created > TimeSpan.FromMinutes(20))
                                   .Select(x => x.Key).ToList())
        { store.WipeSession(id); sessions.TryRemove(id, out _); }
    }
});

// On shutdown the whole temp store is swept and then disposed.
app.Lifetime.ApplicationStopping.Register(() => { store.SweepAll(); store.Dispose(); });

log.LogInformation("DALLELIA-HN212 Bridge {v} · {mode} · {ed} · 127.0.0.1:{port} · temp={prov}",
    SdkInfo.Version, mode, dev.Edition, port, store.Provider);
await app.RunAsync();

// Reads face_camera from bridge.json; a missing file, unparsable JSON or a non-string value gives
// null.
static string? FaceCamPref(string dir)
{
    try
    {
        var path = Path.Combine(dir, "bridge.json");
        if (!File.Exists(path)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return doc.RootElement.TryGetProperty("face_camera", out var v) ? v.GetString() : null;
    }
    catch { return null; }
}
