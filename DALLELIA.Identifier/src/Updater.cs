using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DALLELIA.Identifier;

/// <summary>
/// Auto-update riêng giống DALLELIA.App (đáng tin y hệt): manifest được Hub KÝ Ed25519, client tải về →
/// verify chữ ký bằng public key TIN BUILD (đặc tả updates.md) → verify SHA-256 → giải nén cạnh bản cũ →
/// chuyển sang bản mới. Bắt buộc verify chữ ký TRƯỚC sha (sha từ Hub thì sha không chứng minh được gì).
/// </summary>
public sealed class Updater
{
    public string State { get; private set; } = "idle"; // idle,checking,downloading,ready,applying,uptodate,error
    public string Message { get; private set; }
    public JsonObject Latest { get; private set; }
    public string ReadyDir { get; private set; }
    public DateTimeOffset? LastCheck { get; private set; }
    public int Progress { get; private set; }

    private readonly Paths _p;
    private readonly Func<Settings> _s;
    private readonly string _device;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    public Action<string> OnApply;   // exe path mới → Program dời update.cmd/đổi @app rồi thoát
    public Func<bool> IsBusy;        // đang có phiên xác minh → không chuyển bản

    public Updater(Paths p, Func<Settings> s, string device)
    {
        _p = p; _s = s; _device = device;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DALLELIA-Identifier/" + AppInfo.Version);
    }

    // ---------- thư mục versioned ----------
    public static string InstallRoot()   // .../Identifier/ (cha của app-<ver> và current.txt)
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        if (!d.Name.StartsWith("app-", StringComparison.OrdinalIgnoreCase)) return null;
        var root = d.Parent?.FullName;
        return root != null && File.Exists(Path.Combine(root, "current.txt")) ? root : null;
    }

    public void Start() => Task.Run(async () =>
    {
        await Task.Delay(TimeSpan.FromSeconds(25));   // chờ Hub
        while (true)
        {
            if (_s().AutoUpdate) try { await CheckAsync(download: true); }
                catch (Exception e) { State = "error"; Message = e.Message; Log.W("Cập nhật: " + e.Message); }
            for (int i = 0; i < 360; i++) { await Task.Delay(TimeSpan.FromMinutes(1)); TryApply(); } // thử chuyển bản mỗi phút, check lại sau 6 giờ
        }
    });

    public async Task CheckAsync(bool download)
    {
        if (State is "downloading" or "applying" or "ready") return;   // bản đã sẵn sàng chờ hết phiên: giữ nguyên
        State = "checking"; Message = null; LastCheck = DateTimeOffset.Now;
        var url = $"{HubClient.Base}/api/v1/updates/check?app={AppInfo.AppId}" +
                  $"&platform={AppInfo.Platform}&version={AppInfo.Version}" +
                  $"&build={AppInfo.Build}&device={Uri.EscapeDataString(_device)}";
        var j = await _http.GetFromJsonAsync<JsonObject>(url);
        var l = j?["latest"] as JsonObject;
        Latest = l;
        var b = l?["build"]?.GetValue<int>() ?? 0;
        if (l == null || b <= AppInfo.Build) { State = "uptodate"; Message = "Đang dùng bản mới nhất " + AppInfo.Version; return; }
        Message = $"Có bản {l["version"]} (build {b})";
        if (!download) { State = "idle"; return; }
        await DownloadAsync(l);
    }

    private async Task DownloadAsync(JsonObject l)
    {
        var root = InstallRoot();
        if (root == null) { State = "idle"; Message += " – bản chạy thử không tự cài, hãy dùng bộ cài"; return; }
        State = "downloading"; Progress = 0;
        var ver = l["version"].ToString();
        var sha = l["sha256"].ToString();
        var sig = l["signature"].ToString();
        var build = l["build"].GetValue<int>();

        // 1) xác thực nguồn TRƯỚC (chữ ký Ed25519 của Hub) – không verify là không được cài
        if (!VerifySig(AppInfo.AppId, AppInfo.Platform, ver, build, sha, sig))
            throw new InvalidOperationException("Chữ ký Hub không hợp lệ – từ chối gói cập nhật");

        // 2) tải (cache) rồi verify SHA-256
        var file = Path.Combine(_p.Updates, $"identifier-{ver}-{build}.zip");
        if (!File.Exists(file) || await ShaFile(file) != sha)
        {
            var url = new Uri(new Uri(HubClient.Base), l["url"].ToString());
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? l["size"]?.GetValue<long>() ?? 0;
            var tmp = file + ".part";
            await using (var fs = File.Create(tmp))
            await using (var rs = await resp.Content.ReadAsStreamAsync())
            {
                var buf = new byte[64 * 1024]; long got = 0; int n;
                while ((n = await rs.ReadAsync(buf)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    if (total > 0) Progress = (int)(got * 100 / total);
                    if (got > 600L * 1000 * 1000) throw new InvalidOperationException("Gói cập nhật quá lớn bất thường");
                }
            }
            if (await ShaFile(tmp) != sha)        // SHA HỤT → huỷ tuyệt đối (vẫn đang chạy bản cũ)
            {
                File.Delete(tmp);
                throw new InvalidOperationException("Gói tải về lệch SHA-256 với bản Hub đã ký – đã huỷ");
            }
            File.Move(tmp, file, true);
        }

        // 3) giải nén cạnh bản cũ rồi đặt tên versioned (hoặc dọn cạnh sau flatten)
        var dst = Path.Combine(root, "app-" + ver);
        var staging = dst + ".staging";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        System.IO.Compression.ZipFile.ExtractToDirectory(file, staging);
        var inner = Directory.GetDirectories(staging).Length == 1 && Directory.GetFiles(staging).Length == 0
            ? Directory.GetDirectories(staging)[0] : staging;   // tự chịu lỗi zip có thư mục gốc (lỗi DALLELIA.App cũ)
        if (!File.Exists(Path.Combine(inner, AppInfo.AppExe))) throw new InvalidOperationException("Gói cập nhật thiếu " + AppInfo.AppExe);
        if (Directory.Exists(dst)) Directory.Delete(dst, true);
        Directory.Move(inner, dst);
        if (Directory.Exists(staging)) Directory.Delete(staging, true);

        ReadyDir = dst;
        State = "ready"; Progress = 100;
        Message = "Bản " + ver + " đã tải và kiểm tra chữ ký – sẽ chuyển khi không có phiên xác minh";
        Log.W(Message);
        await Report("downloaded", ver);
        TryApply(); // ngay nếu không bận; còn lại vòng 1 phút sẽ chuyển khi hết phiên
    }

    /// <summary>Chuyển sang bản mới khi không bận. current.txt rồi bàn giao cho Program.</summary>
    public void TryApply(bool force = false)
    {
        if (State != "ready" || ReadyDir == null) return;
        if (!force && (IsBusy?.Invoke() ?? false)) return;
        State = "applying";
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(ReadyDir), "current.txt"), Path.GetFileName(ReadyDir));
        _ = Report("applied", Latest?["version"]?.ToString());
        Log.W("Chuyển sang " + ReadyDir);
        OnApply?.Invoke(Path.Combine(ReadyDir, AppInfo.AppExe));
    }

    public static void Prune()
    {
        var root = InstallRoot(); if (root == null) return;
        try
        {
            var cur = File.ReadAllText(Path.Combine(root, "current.txt")).Trim();
            foreach (var d in Directory.GetDirectories(root, "app-*").Where(d => !d.EndsWith(".staging"))
                         .Select(d => new DirectoryInfo(d)).Where(d => d.Name != cur).OrderByDescending(d => d.CreationTimeUtc).Skip(1))
                try { d.Delete(true); } catch { }                 // giữ bản trước (mục "Quay lại")
        }
        catch { }
    }

    // ---------- crypto (đặc tả updates.md) ----------
    public static bool VerifySig(string app, string pf, string ver, int build, string sha, string sigB64)
    {
        try
        {
            var raw = Convert.FromBase64String(AppInfo.HubPubKeySpki);
            var pub = new Ed25519PublicKeyParameters(raw, raw.Length - 32); // SPKI: 12 byte đầu là header
            var v = new Ed25519Signer(); v.Init(false, pub);
            var msg = System.Text.Encoding.UTF8.GetBytes(string.Join("|", app, pf, ver, build, sha));
            v.BlockUpdate(msg, 0, msg.Length);
            return v.VerifySignature(Convert.FromBase64String(sigB64));
        }
        catch { return false; }
    }

    private static async Task<string> ShaFile(string f)
    {
        await using var s = File.OpenRead(f);
        return Convert.ToHexString(await SHA256.HashDataAsync(s)).ToLowerInvariant();
    }

    public async Task Report(string ev, string ver)
    {
        try
        {
            await _http.PostAsJsonAsync(HubClient.Base + "/api/v1/updates/report",
                new { app = AppInfo.AppId, device_id = _device, ev, version = ver ?? AppInfo.Version, platform = AppInfo.Platform });
        }
        catch { }
    }
}
