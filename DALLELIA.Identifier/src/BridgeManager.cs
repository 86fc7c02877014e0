using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Identifier;

/// <summary>
/// Sở hữu tiến trình Bridge (DALLELIA.HN212.Bridge) đi kèm, kiểm tra bằng /v1/health.
///
/// Thứ tự: (1) dịch vụ DALLELIA-HN212 sẵn có ở cổng 8766 (khi không giả lập) →
/// (2) Bridge kèm theo ở cổng 8768. Nguồn đang dùng được công khai qua Source/Mode
/// – nhân viên phải biết mình đang nối chiếc đầu đọc nào.
/// </summary>
public sealed class BridgeManager : IDisposable
{
    private readonly Paths _p;
    private readonly Func<Settings> _settings;
    private Process? _child;
    private CancellationTokenSource _cts = new();
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(35) };

    public Uri? Base { get; private set; }
    public string? Token { get; private set; }
    public string Source { get; private set; } = "none";     // bundled | service | none
    public string? Mode { get; private set; }                // mock | real
    public string? LastError { get; private set; }
    public int Restarts { get; private set; }
    /// <summary>Chạy sau mỗi lần khởi động lại (nút, khay, watchdog): IdentifierHost đẩy ngưỡng đã lưu.</summary>
    public Func<Task>? Restarted { get; init; }

    public BridgeManager(Paths p, Func<Settings> settings) { _p = p; _settings = settings; }

    private static string ServiceTokenFile => OperatingSystem.IsWindows()
        ? @"C:\ProgramData\DALLELIA\HN212\bridge.token"            // DALLELIA-HN212 (SYSTEM)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "dallelia-hn212", "bridge.token");

    public async Task StartAsync()
    {
        bool sim = _settings().Simulation;
        // 1) Dịch vụ sẵn có – ưu tiên khi không giả lập
        if (!sim && await Healthy(new Uri("http://127.0.0.1:8766/")) is { } m &&
            File.Exists(ServiceTokenFile))
        {
            try
            {
                Token = File.ReadAllText(ServiceTokenFile).Trim();
                Base = new Uri("http://127.0.0.1:8766/");
                Source = "service"; Mode = m;
                Log.W("Bridge: dùng dịch vụ DALLELIA-HN212 sẵn có (" + m + ")");
                return;
            }
            catch (Exception e) { Log.W("Không đọc được mã thông hành dịch vụ: " + e.Message); }
        }
        await StartBundled(sim);
        _ = Task.Run(Watchdog);
    }

    private async Task StartBundled(bool sim)
    {
        var here = AppContext.BaseDirectory;
        var exe = Path.Combine(here, OperatingSystem.IsWindows() ? "DALLELIA.HN212.Bridge.exe"
                                                                 : "DALLELIA.HN212.Bridge");
        if (!File.Exists(exe))
        {
            var alt = Path.Combine(here, "bridge", Path.GetFileName(exe));
            if (File.Exists(alt)) exe = alt;
        }
        if (!File.Exists(exe))
        {
            LastError = "Thiếu DALLELIA.HN212.Bridge trong thư mục cài đặt";
            Source = "none"; Log.W(LastError); return;
        }
        int port = 8768;                            // KHÔNG đụng 8766 nếu dịch vụ đang chạy
        string tokFile = Path.Combine(_p.BridgeData, "bridge.token");
        // Bridge đã chạy từ trước CHỈ ĐƯỢC DÙNG LẠI nếu cùng chế độ.
        if (await Healthy(new Uri($"http://127.0.0.1:{port}/")) is { } hm && File.Exists(tokFile)
                && (hm == "mock") == sim)
        {
            Base = new Uri($"http://127.0.0.1:{port}/");
            Token = File.ReadAllText(tokFile).Trim();
            Source = "bundled"; Mode = hm; LastError = null;
            Log.W("Dùng lại Bridge kèm theo đang chạy (" + hm + ")");
            return;
        }
        var args = new List<string>{ "--port", port.ToString(), "--data", _p.BridgeData };
        if (sim) args.Add("--mock");
        if (_settings().FaceCamera is { } fc) { args.Add("--face-cam"); args.Add(fc); }
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            _child = Process.Start(psi)!;
            // Ống stdout/stderr PHẢI ĐƯỢC ĐỌC ngay (và lưu). Không đọc ống thì
            // tiến trình có thể nghẽn chính vào buffer và thành nguồn lỗi giả.
            var logf = Path.Combine(_p.Logs, $"bridge-{DateTime.Now:yyyyMMdd}.log");
            _child.OutputDataReceived += (_, e) => { if (e.Data != null)
                try { File.AppendAllText(logf, e.Data + Environment.NewLine); } catch { } };
            _child.ErrorDataReceived += (_, e) => { if (e.Data != null)
                try { File.AppendAllText(logf, "ERR " + e.Data + Environment.NewLine); } catch { } };
            _child.BeginOutputReadLine(); _child.BeginErrorReadLine();
        }
        catch (Exception e)
        {
            LastError = "Không chạy được Bridge: " + e.Message; Log.W(LastError); return;
        }
        Base = new Uri($"http://127.0.0.1:{port}/");
        Source = "bundled";

        // Đợi bridge.token do chính nó ghi và health phản hồi (tối đa 15 s)
        for (int i = 0; i < 60; i++)
        {
            await Task.Delay(250);
            if (_child.HasExited) { LastError = $"Bridge dừng ngay khi khởi động (mã {_child.ExitCode})"; Log.W(LastError); return; }
            if (File.Exists(tokFile) && await Healthy(Base) is { } mm)
            {
                Token = File.ReadAllText(tokFile).Trim();
                Mode = mm; LastError = null;
                Log.W($"Bridge kèm theo đã chạy ({mm}) cổng {port}");
                return;
            }
        }
        LastError = "Bridge không phản hồi sau 15 giây";
    }

    /// <summary>Khởi động lại Bridge kèm theo khi tiến trình đã dừng (tối đa 20 lần,
    /// chờ tăng dần). Chỉ khi Bridge RÕ RÀNG đã chết.</summary>
    private async Task Watchdog()
    {
        var ct = _cts.Token;   // của lần khởi động này: RestartAsync thay _cts, vòng cũ phải dừng
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(5000, ct); } catch { break; }
            if (Source != "bundled") continue;
            if (_child is { HasExited: true } && Restarts < 20)
            {
                Restarts++;
                Log.W($"Bridge đã dừng (mã {_child.ExitCode}) – khởi động lại lần {Restarts}");
                try { await Task.Delay(Math.Min(30000, 1000 * Restarts * Restarts), ct); } catch { break; }
                await StartBundled(_settings().Simulation);
                if (Restarted != null) await Restarted();
            }
        }
    }

    public async Task RestartAsync()
    {
        Stop(); _cts = new();
        Restarts = 0; Token = null; Base = null; Source = "none";
        await StartAsync();
        if (Restarted != null) await Restarted();
    }

    private async Task<string?> Healthy(Uri b)
    {
        try
        {
            using var t = new CancellationTokenSource(1500);
            var r = await Http.GetFromJsonAsync<JsonObject>(new Uri(b, "v1/health"), t.Token);
            return r is { } && r["ok"]?.GetValue<bool>() == true ? (r["mode"]?.ToString() ?? "?") : null;
        }
        catch { return null; }
    }

    public void Stop()
    {
        _cts.Cancel();
        try { if (_child is { HasExited: false }) { _child.Kill(true); _child.WaitForExit(4000); } }
        catch { }
        _child = null;
    }

    public void Dispose() => Stop();
}
