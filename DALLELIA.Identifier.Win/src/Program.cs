/*
 * Runs the Identifier as a single Windows tray app. It may first hand off to the folder named in
 * current.txt; otherwise it takes a session-wide mutex and starts IdentifierHost on port 8767 over
 * the web folder. The UI opens in an Edge app window or the default browser. When an update is
 * applied, the host is stopped, the mutex released and the new executable started in background
 * mode before this process exits.
 */
namespace DALLELIA.Identifier.Win;

static class Program
{
    /// <summary>
    /// These are set once in Main and read later by the tray handlers, the update callback and
    /// Exit.
    /// </summary>
    static IdentifierHost? _host;
    static NotifyIcon? _tray;
    static Mutex? _mutex;

    /// <summary>
    /// WinForms tray icons and message boxes need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Phiên bản mới do hệ thống cập nhật khởi động: chuyển quyền cho bản đó rồi thoát.
        if (!args.Contains("--no-forward") && Forward(args)) return 0;

        // Local\ scopes the mutex to the current login session; fresh is false when another
        // process in that session already owns it.
        _mutex = new Mutex(true, "Local\\DALLELIA-Identifier", out bool fresh);
        if (!fresh)
        {
            // A second launch opens a window on the running instance's fixed URL, using default
            // Settings, and exits; a second launch with --background does nothing.
            if (!args.Contains("--background"))
            {
                // Đã có bản đang chạy thì chỉ mở cửa sổ.
                OpenWindow(new Settings(), "http://127.0.0.1:8767/");
            }
            return 0;
        }

        ApplicationConfiguration.Initialize();
        var web = Path.Combine(AppContext.BaseDirectory, "web");
        _host = new IdentifierHost(null, 8767);
        // The host is started synchronously; if it fails, the app shows a message box and exits
        // with code 2.
        try { _host.StartAsync(web).GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            Log.W("Không khởi động được: " + ex);
            MessageBox.Show($"DALLELIA-Identifier không khởi động được:\n{ex.Message}\n\nCổng 8767 có thể đang bị ứng dụng khác dùng.", "DALLELIA-Identifier", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        Updater.Prune();
        // Khi cập nhật áp dụng: dừng phục vụ, giải phóng phiên hiện tại cho bản mới dùng.
        _host.Updater.OnApply = exe =>
        {
            Log.W("Khởi động bản mới: " + exe);
            _tray?.ShowBalloonTip(4000, "DALLELIA-Identifier", "Đang chuyển sang phiên bản mới…", ToolTipIcon.Info);
            Task.Run(async () =>
            {
                // The host is stopped and the mutex disposed before the new process starts, so the
                // new instance finds the port free and can take the mutex afresh. --no-forward
                // stops it forwarding again, and Environment.Exit ends this process outside the
                // message loop.
                await _host!.StopAsync();
                _mutex?.Dispose();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--no-forward --after-update --background")
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! });
                Environment.Exit(0);
            });
        };

        _tray = new NotifyIcon
        {
            Icon = LoadIcon(),
            Visible = true,
            Text = $"DALLELIA-Identifier {AppInfo.Version}",
            ContextMenuStrip = new ContextMenuStrip()
        };
        _tray.ContextMenuStrip.Items.Add("Mở DALLELIA-Identifier", null, (_, _) => OpenWindow(_host.Settings, _host.Url));
        _tray.ContextMenuStrip.Items.Add("Kiểm tra cập nhật", null, async (_, _) =>
        {
            // Check errors show as a warning balloon; otherwise Updater.Message is shown.
            try { await _host.Updater.CheckAsync(true); }
            catch (Exception ex) { _tray!.ShowBalloonTip(4000, "DALLELIA-Identifier", ex.Message, ToolTipIcon.Warning); return; }
            _tray!.ShowBalloonTip(4000, "DALLELIA-Identifier", _host.Updater.Message ?? "", ToolTipIcon.Info);
        });
        _tray.ContextMenuStrip.Items.Add("Khởi động lại thiết bị đọc", null, async (_, _) => await _host.Bridge.RestartAsync());
        _tray.ContextMenuStrip.Items.Add("Mở thư mục nhật ký", null, (_, _) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", _host.Paths.Logs) { UseShellExecute = true }));
        _tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        _tray.ContextMenuStrip.Items.Add("Thoát", null, (_, _) => Exit());
        _tray.DoubleClick += (_, _) => OpenWindow(_host.Settings, _host.Url);

        bool startedByUpdate = args.Contains("--after-update");
        // The window opens on a normal start and after an update; a plain --background start only
        // shows the tray icon.
        if (!args.Contains("--background") || startedByUpdate)
        {
            OpenWindow(_host.Settings, _host.Url);
        }
        // When the app exits, stopping the host is capped at 4 s, and its errors are ignored.
        Application.ApplicationExit += (_, _) =>
        {
            try { _host.StopAsync().Wait(4000); } catch { /* ignore */ }
        };
        // Application.Run with no form keeps a message loop alive for the tray icon until
        // Application.Exit.
        Application.Run();
        return 0;
    }

    static void Exit()
    {
        // During a verification session the user must confirm, and any answer but Yes leaves the
        // app running.
        if (_host?.Busy == true && MessageBox.Show(
            "Đang có phiên xác minh. Thoát sẽ xoá dữ liệu tạm của phiên. Vẫn thoát?",
            "DALLELIA-Identifier", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The tray icon is hidden first, then the host gets up to 5 s to stop before the message
        // loop ends.
        if (_tray != null) _tray.Visible = false;
        try { _host?.StopAsync().Wait(5000); } catch { /* ignore */ }
        Application.Exit();
    }

    static Icon LoadIcon()
    {
        try
        {
            // Loads the embedded icon; a missing resource or unreadable data falls back to the
            // shield system icon.
            using var s = typeof(Program).Assembly.GetManifestResourceStream("DALLELIA.Identifier.Win.dallelia-identifier.ico");
            if (s != null) return new Icon(s);
        }
        catch { /* ignore */ }
        return SystemIcons.Shield;
    }

    /// <summary>Có bản mới đặt ở current.txt thì chuyển sang bản đó; trả true khi đã chuyển xong.</summary>
    static bool Forward(string[] args)
    {
        // Any failure, such as a missing current.txt, means no forwarding, and this copy keeps
        // running.
        try
        {
            var root = Updater.InstallRoot();
            if (root == null) return false;
            var cur = File.ReadAllText(Path.Combine(root, "current.txt")).Trim();
            // Running from root\B while current.txt says A starts root\A\DALLELIA-Identifier.exe;
            // if it says B, in any letter case, nothing is forwarded.
            var mine = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Name;
            if (string.Equals(cur, mine, StringComparison.OrdinalIgnoreCase)) return false;
            var exe = Path.Combine(root, cur, "DALLELIA-Identifier.exe");
            if (!File.Exists(exe)) return false;
            var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            // --no-forward goes first so the started copy does not forward again; the original
            // arguments follow it.
            psi.ArgumentList.Add("--no-forward");
            foreach (var a in args) psi.ArgumentList.Add(a);
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    public static void OpenWindow(Settings s, string url)
    {
        // Takes the first msedge.exe that exists under x86 Program Files, Program Files or the
        // user's local app data.
        var edge = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        }
            .Select(d => Path.Combine(d, "Microsoft", "Edge", "Application", "msedge.exe"))
            .FirstOrDefault(File.Exists);

        try
        {
            if (edge != null)
            {
                // Cửa sổ app riêng (không thanh địa chỉ/tab) + profile riêng để bật được điều khiển camera.
                var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALLELIA", "Identifier", "window");
                var psi = new System.Diagnostics.ProcessStartInfo(edge) { UseShellExecute = false };
                psi.ArgumentList.Add("--app=" + url);
                psi.ArgumentList.Add("--user-data-dir=" + profile);
                psi.ArgumentList.Add("--no-first-run");
                psi.ArgumentList.Add("--no-default-browser-check");
                psi.ArgumentList.Add("--disable-features=Translate");
                psi.ArgumentList.Add("--window-size=1440,900");
                // Tắt hộp "cho phép camera" để trang tự chọn camera.
                psi.ArgumentList.Add("--use-fake-ui-for-media-stream");
                // The KioskWindow setting starts the window full screen.
                if (s.KioskWindow) psi.ArgumentList.Add("--start-fullscreen");
                System.Diagnostics.Process.Start(psi);
                return;
            }
        }
        catch (Exception ex) { Log.W("Không mở được Edge: " + ex.Message); }
        // Without Edge, or when starting it throws, the URL is handed to the shell, which opens it
        // in the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}
