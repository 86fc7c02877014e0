/*
 * Exposes a card reader object from an assembly loaded at runtime through the IDalleliaHn212
 * interface, reaching every member only by name through reflection. The constructor loads the
 * assembly, creates the reader, works out capabilities from which methods and types exist, and
 * routes reader events into OnVendor through lambdas compiled at runtime. StartAsync must run
 * before any read: it builds the reader config, picks a face camera and starts monitoring.
 * ReadCardAsync and CaptureFaceAsync each park a TaskCompletionSource that OnVendor completes when
 * the matching event arrives, and every event is also forwarded to OnEvent subscribers.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace DALLELIA.HN212.Vellalio;

/// <summary>
/// Adapter kết nối SDK hãng HN212 với API chuẩn DALLELIA-HN212.
/// Delegate được tạo runtime cho các event của SDK hãng nạp qua VendorLoader.
/// </summary>
public sealed class VellalioAdapter : IDalleliaHn212, IAsyncDisposable
{
    /// <summary>
    /// Every reader type lookup prefixes this namespace, for example NsReader +
    /// ".HN212.VnHn212Config".
    /// </summary>
    private const string NsReader = "RAR.IdCard.Sdk.Reader";
    private readonly VendorLoader _ld;
    private readonly Assembly _asm;
    /// <summary>
    /// Typed as object because its type is only known at runtime, so all access to it goes through
    /// Call, Get and Set.
    /// </summary>
    private readonly object _reader;
    private readonly Type _readerT;
    /// <summary>
    /// Null means no finger support, which turns off FingerCapture, FingerMatchChip and AntiSpoofFinger in
    /// Capabilities.
    /// </summary>
    private readonly IFingerModule? _finger;
    /// <summary>
    /// Count 1, max 1: serialises ReadCardAsync so only one _readTcs is live at a time.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);

    // Sự kiện phần cứng đặt lên đầu dò (CARD hoặc SENSORS) – cổng xác nhận có thẻ.
    private volatile int _cardEvents;
    // Trạng thái thẻ mới nhất từ vendor (CARD.NewState)
    private string? _cardState;
    private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;

    /// <summary>
    /// Raised only through Emit, which swallows subscriber exceptions.
    /// </summary>
    public event Action<ReaderEvent>? OnEvent;
    public Edition Edition { get; }
    public Capabilities Capabilities { get; }

    /// <summary>
    /// Never throws: a null status gives "null", and a failure gives "?" plus the exception type
    /// name, with the reflection wrapper unwrapped first.
    /// </summary>
    private string SensorsText()
    {
        try
        {
            var v = Call(_reader, "GetSensorsStatus");
            return v?.ToString() ?? "null";
        }
        catch (Exception x)
        {
            return "?" + (x.InnerException ?? x).GetType().Name;
        }
    }
    /// <summary>Ngưỡng khớp khuôn mặt chip↔camera (0–100).</summary>
    public double FaceMatchingPercent { get; init; } = 75;
    /// <summary>Chế độ logic anti‑spoofing mặt (tên giá trị enum của SDK hãng).</summary>
    public string SpoofingMode { get; init; } = "MID";
    /// <summary>Danh sách camera mặt mà máy thấy (friendlyName | DevicePath).</summary>
    public IReadOnlyList<string> Cameras { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Throws DirectoryNotFoundException when no vendor directory is found; EnforcePrivacy and
    /// PrepareProcess run before the reader assembly is taken from the loader.
    /// </summary>
    public VellalioAdapter(string? vendorDir = null, Edition? edition = null, IFingerModule? finger = null)
    {
        var dir = VendorLoader.Locate(vendorDir)
            ?? throw new DirectoryNotFoundException("Không tìm thấy SDK Vellalio HN212 (ReadIdCard). Đặt DALLELIA_HN212_VENDOR_DIR.");
        _ld = new VendorLoader(dir);
        _ld.EnforcePrivacy();
        _ld.PrepareProcess();
        _asm = _ld.Reader;
        // The throwOnError flag makes a missing reader type fail here with TypeLoadException
        // instead of returning null.
        _readerT = _asm.GetType(NsReader + ".HN212.VnHn212Reader", true)!;
        _reader = Activator.CreateInstance(_readerT)!;
        _finger = finger;
        // An Attach failure is ignored, so the module is still used later whenever it reports
        // Available.
        try { _finger?.Attach(_asm, _reader); } catch { }

        // Matches by name only, so any overload counts as present.
        bool Has(string m) => _readerT.GetMethod(m, PublicInstance) != null;
        // Both sides are required: with StartFingerCapture present but finger null, sdkFinger is
        // false, so FingerMatchChip and AntiSpoofFinger are false and Edition defaults to HN212.
        bool sdkFinger = Has("StartFingerCapture") && finger?.Available == true;
        Capabilities = new Capabilities(
            ReadChip: Has("StartReadCard") || Has("StartMonitor"),
            ReadQr: _readerT.GetProperty("CardQrcodeData") != null,
            FaceCapture: Has("StartFaceCapture"),
            FaceCompare: Has("CompareFace"),
            FingerCapture: sdkFinger,
            FingerMatchChip: sdkFinger && finger!.CanMatchChip,
            AntiSpoofFace: _asm.GetType(NsReader + ".HN212.HN212SpoofMode") != null,
            AntiSpoofFinger: sdkFinger);
        // An explicit edition overrides detection, even when no sensor is present.
        Edition = edition ?? (sdkFinger ? Edition.HN212_PLUS : Edition.HN212);
        // Events are hooked last, after Capabilities and Edition are set.
        HookEvents();
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // Throws if the config type is missing from the loaded assembly.
        var cfgT = _asm.GetType(NsReader + ".HN212.VnHn212Config", true)!;
        var cfg = Activator.CreateInstance(cfgT)!;
        Set(cfg, "AutoReadWhenPresent", true);
        Set(cfg, "DoVerifySOD", true);
        Set(cfg, "CheckAACAAuthen", true);
        // The cast truncates, so a threshold of 75.9 is sent as 75.
        Set(cfg, "FaceMatchingPercent", (int)FaceMatchingPercent);
        Set(cfg, "AutoCaptureFaceAntiSpoofing", true);
        // Follows Edition, which may come from the constructor argument rather than detection.
        Set(cfg, "EnableFingerPrint", Edition == Edition.HN212_PLUS);
        // An unknown mode name leaves the vendor default in place, because SetEnum ignores values
        // it cannot parse.
        SetEnum(cfg, "SpoofingMode", SpoofingMode);
        // Camera chụp mặt từ DirectShow
        FaceCamera = PickFaceCamera();
        // With no camera picked, the path and first-camera flags are left at their defaults, so
        // the vendor chooses.
        if (FaceCamera != null)
        {
            Set(cfg, "CaptureFaceCameraPath", FaceCamera);
            Set(cfg, "CaptureFaceUseFirstCamAvaiable", false);
        }
        // Call matches StartMonitor by name and argument count and throws MissingMethodException
        // if there is no one-argument version.
        Call(_reader, "StartMonitor", cfg);
        if (FaceCamera != null)
        {
            // Đặt lại tên camera sau StartMonitor.
            try { Set(_reader, "FaceCaptureCamId", FaceCamera); } catch { }
        }
        // The STARTED event carries the SDK version, edition and vendor directory for diagnostics.
        Emit(new ReaderEvent(ReaderEventKind.Info, "STARTED", $"DALLELIA-HN212 {SdkInfo.Version} · {Edition} · SDK hãng tại {_ld.Dir}"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Errors from StopMonitor, including its absence, are swallowed, so stopping twice or before
    /// StartAsync does not throw.
    /// </summary>
    public Task StopAsync() { TryCall(_reader, "StopMonitor"); return Task.CompletedTask; }
    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// Get and Text accept null, so a missing object anywhere in the device chain yields null fields
    /// instead of throwing; only a missing IsDeviceConnected method throws.
    /// </summary>
    public DeviceInfo Info()
    {
        var dev = Get(_reader, "Hn212Device");
        // ManufactureConfig is preferred, and Manufacture is read only when the first is null or
        // absent.
        var man = Get(dev, "ManufactureConfig") ?? Get(dev, "Manufacture");
        return new DeviceInfo(
            Model: "HN212" + (Edition == Edition.HN212_PLUS ? " PLUS" : ""),
            SerialNumber: Text(man, "SerialNumber") ?? Text(dev, "SerialNumber"),
            FirmwareVersion: Text(man, "FwVersion"),
            HardwareVersion: Text(Get(dev, "HardwareConfig"), "HwVersion"),
            Connected: Call(_reader, "IsDeviceConnected") is true,
            Edition: Edition, VendorSdk: VendorVersion(), DalleliaSdk: SdkInfo.Version);
    }

    /// <summary>
    /// Joins the non-empty parts with single spaces: a version "1.2", no date and an informational
    /// version "1.2+x" give "1.2 1.2+x", and an empty string results when all three are missing.
    /// </summary>
    public string VendorVersion()
    {
        var u = _asm.GetType(NsReader + ".HN212.HN212Utils");
        var v = u?.GetField("sdkVersion", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)?.ToString();
        var d = u?.GetField("sdkDate", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)?.ToString();
        var attr = _asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.Join(" ", new[] { v, d, attr }.Where(x => !string.IsNullOrEmpty(x)));
    }

    /// <summary>
    /// Takes _busy, waits up to the limit for OnVendor to complete _readTcs from a READ event, then
    /// maps CardData.
    /// </summary>
    public async Task<CitizenCard> ReadCardAsync(string? accessCode = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        await _busy.WaitAsync(ct);
        try
        {
            // RunContinuationsAsynchronously keeps this method's continuation off the thread that
            // calls TrySetResult inside OnVendor.
            _readTcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Snapshot of the CARD/SENSORS counter; an unchanged value later means no card
            // activity was seen during this wait.
            var startedAt = _cardEvents;
            // Baseline = chỉ số phần cứng mỗi lần chờ
            Emit(new ReaderEvent(ReaderEventKind.Info, "WAIT_CARD", "sensors=" + SensorsText() + " card=" + (_cardState ?? "?")));
            // null/rỗng = để vendor tự đọc
            if (!string.IsNullOrEmpty(accessCode)) Call(_reader, "StartReadCard", accessCode);
            // Cancellation completes _readTcs as canceled, so the later await on it throws; the
            // delays below take no ct, so a canceled delay never wins WhenAny as a timeout.
            using var reg = ct.Register(() => _readTcs.TrySetCanceled());
            var limit = timeout ?? TimeSpan.FromSeconds(45);
            // Sau 3 giây (hoặc cả giới hạn, nếu ngắn hơn) chưa có kết quả và chưa thấy thẻ: gọi lại StartReadCard(null) để vendor đọc lại.
            var kick = limit < TimeSpan.FromSeconds(3) ? limit : TimeSpan.FromSeconds(3);
            var first = await Task.WhenAny(_readTcs.Task, Task.Delay(kick));
            // The read is restarted only when no access code was given, because with a code
            // StartReadCard was already called explicitly.
            if (first != _readTcs.Task && _cardEvents == startedAt && string.IsNullOrEmpty(accessCode))
            {
                // The null is wrapped in an array so it is passed as the single argument; a bare
                // null would be taken as the params array itself.
                try { Call(_reader, "StartReadCard", new object?[] { null }); Emit(new ReaderEvent(ReaderEventKind.Info, "KICK_READ", "StartReadCard(null)")); }
                catch (Exception e) { Emit(new ReaderEvent(ReaderEventKind.Error, "KICK_READ", (e.InnerException ?? e).Message)); }
            }
            // The second wait covers the rest of the limit: with the default 45 s, 3 s are already
            // spent and 42 s remain. The timeout message then depends on whether any card activity
            // was counted.
            if (await Task.WhenAny(_readTcs.Task, Task.Delay(limit - kick)) != _readTcs.Task)
                throw new TimeoutException(_cardEvents == startedAt
                    ? $"Không thấy thẻ được đặt lên đầu đọc trong {limit.TotalSeconds:0} giây (cảm biến: {SensorsText()})"
                    : "Thẻ đã đặt nhưng đọc chip chưa xong – giữ yên thẻ, đặt mặt sau (mã MRZ) úp xuống kính đầu đọc");
            // A READ failure completes the task with its message string, which becomes this
            // exception; success completes it with true.
            if (await _readTcs.Task is string err) throw new InvalidOperationException(err);
            var full = Get(_reader, "CardData") ?? throw new InvalidOperationException("SDK hãng không trả dữ liệu thẻ");
            return MapCard(full);
        }
        finally { _readTcs = null; _busy.Release(); }
    }

    /// <summary>
    /// Bytes accepts either raw bytes or a non-empty Base64 string and returns null for anything else
    /// or for bad Base64; TriState maps a bool, or the texts SUCCESS/True and FAILURE/False, to a
    /// tri-state, with any other text giving null.
    /// </summary>
    private CitizenCard MapCard(object full)
    {
        // Chính sách dự án: chỉ đọc DG13 + DG2.
        static byte[]? Bytes(object f, string p) => Get(f, p) is byte[] b ? b :
            Get(f, p) is string s && s.Length > 0 ? TryB64(s) : null;
        static bool? TriState(object f, string p) => Get(f, p) switch { bool b => b, null => null, var v => v.ToString() switch { "SUCCESS" or "True" => true, "FAILURE" or "False" => false, _ => null } };
        // DG13 is mandatory, while a null from Bytes for Dg2 is passed on to Dg2Image.Extract.
        var dg13 = Bytes(full, "Dg13") ?? throw new InvalidOperationException("Thiếu DG13");
        var face = Dg2Image.Extract(Bytes(full, "Dg2")); // ảnh gốc từ chip
        return Dg13Parser.ToCard(dg13, face, TriState(full, "VerifySOD"), TriState(full, "AaCaAuthen"));
    }

    /// <summary>
    /// Polls every 250 ms until the deadline (default 20 s). Text already present at the start is
    /// skipped, so a QR from an earlier scan is never returned. Text that does not parse keeps the
    /// loop going; the result is null on timeout, and cancellation throws from Task.Delay.
    /// </summary>
    public async Task<CitizenCard?> ReadQrAsync(TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        var last = QrText(Get(_reader, "CardQrcodeData"));
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(250, ct);
            var q = QrText(Get(_reader, "CardQrcodeData"));
            if (string.IsNullOrEmpty(q) || q == last) continue;
            if (CccdQr.Parse(q) is { } card) return card;
        }
        return null;
    }

    /// <summary>DevicePath của camera được chọn để chụp mặt (DirectShow).</summary>
    public string? FaceCamera { get; private set; }
    /// <summary>Từ khóa ép chọn camera (để trống = lấy DALLELIA_HN212_FACE_CAM, nếu không có thì tự chọn).</summary>
    public static string? FaceCameraHint { get; set; }

    /// <summary>
    /// Loads DirectShowLib through the loader and enumerates video input devices by reflection,
    /// recording them in Cameras. It prefers a hint match and otherwise takes the first device
    /// without the vid_058f marker. Any failure emits an Error event and returns null, leaving the
    /// choice to the vendor.
    /// </summary>
    private string? PickFaceCamera()
    {
        try
        {
            var ds = _ld.LoadFromAssemblyName(new AssemblyName("DirectShowLib"));
            var cat = (Guid)ds.GetType("DirectShowLib.FilterCategory", true)!.GetField("VideoInputDevice", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            var devs = (Array)ds.GetType("DirectShowLib.DsDevice", true)!.GetMethod("GetDevicesOfCat", BindingFlags.Public | BindingFlags.Static)!
                .Invoke(null, new object[] { cat })!;
            var list = new List<(string Name, string Path)>();
            foreach (var d in devs)
            {
                var p = Get(d, "DevicePath")?.ToString();
                if (!string.IsNullOrEmpty(p)) list.Add((Get(d, "Name")?.ToString() ?? "", p));
            }
            Cameras = list.Select(x => x.Name + " | " + x.Path).ToList(); // thấy thiết bị gì
            // FaceCameraHint is static and shared by every adapter; the environment variable is
            // read only when it is null.
            var hint = FaceCameraHint ?? Environment.GetEnvironmentVariable("DALLELIA_HN212_FACE_CAM");
            // A case-insensitive substring match on path or name: hint "usb" picks the first
            // device whose name or path contains it. With no match, the default tuple gives a null
            // Path and the auto-pick below runs.
            var path = !string.IsNullOrWhiteSpace(hint)
                ? list.FirstOrDefault(x => x.Path.Contains(hint, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(hint, StringComparison.OrdinalIgnoreCase)).Path
                : null;
            // Tự chọn: camera đầu tiên có DevicePath không chứa VID 058f.
            path ??= list.FirstOrDefault(x => !x.Path.Contains("vid_058f", StringComparison.OrdinalIgnoreCase)).Path;
            Emit(new ReaderEvent(ReaderEventKind.Info, "FACE_CAMERA", $"{path ?? "(SDK tự chọn)"} · có {list.Count} camera"));
            return path;
        }
        catch (Exception e) { Emit(new ReaderEvent(ReaderEventKind.Error, "FACE_CAMERA", (e.InnerException ?? e).Message)); return null; }
    }

    /// <summary>
    /// _faceTcs is created before StartFaceCapture so an immediate event is not lost. A timeout
    /// returns a no_face result instead of throwing. Cancellation also ends the delay and returns
    /// no_face, and StopFaceCapture always runs in finally.
    /// </summary>
    public async Task<(byte[]? Photo, FaceMatch? Match)> CaptureFaceAsync(TimeSpan? timeout = null, CancellationToken ct = default)
    {
        _faceTcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (FaceCamera != null) { try { Set(_reader, "FaceCaptureCamId", FaceCamera); } catch { } } // ép lại ngay trước khi chụp
        Call(_reader, "StartFaceCapture");
        try
        {
            var timeoutTask = Task.Delay(timeout ?? TimeSpan.FromSeconds(15), ct);
            if (await Task.WhenAny(_faceTcs.Task, timeoutTask) != _faceTcs.Task)
                return (null, new FaceMatch(0, false, "no_face", FaceHints.For("no_face").Vi));
            // Holds the raw vendor event object that OnVendor passed to TrySetResult.
            var ev = await _faceTcs.Task!;
            var type = Get(ev, "FaceType")?.ToString();
            var data = Get(ev, "FaceData") as byte[];
            // Some vendor builds emit FACECAPTURE/UNKNOWN but carry the captured image with
            // Status=SUCCESS. Trust the image bytes over the enum label in that case.
            if ((type == null || type == "UNKNOWN") && Get(ev, "Status")?.ToString() == "SUCCESS"
                && data != null && data.Length > 0) type = "SUCCESS";
            // Only SUCCESS returns the image; every unlisted type, including a null one, falls
            // through to no_face.
            return type switch
            {
                "SUCCESS" => (data, new FaceMatch(100, true)),
                "FAIL_SPOOR_FACE" => (null, new FaceMatch(0, false, "spoof", FaceHints.For("spoof").Vi)),
                "FAIL_MULTI_FACE" => (null, new FaceMatch(0, false, "multi", FaceHints.For("multi").Vi)),
                _ => (null, new FaceMatch(0, false, "no_face", FaceHints.For("no_face").Vi)),
            };
        }
        finally { TryCall(_reader, "StopFaceCapture"); _faceTcs = null; }
    }

    /// <summary>
    /// Runs the vendor call on the thread pool. A missing matching value counts as 0, and values on
    /// a 0–1 scale are scaled, so 0.82 becomes 82 while 87 stays 87. Live is false only for the
    /// two listed codes: any other code still matches but carries a reason and hint, and
    /// FaceMatchingPercent is not applied here.
    /// </summary>
    public Task<FaceMatch> CompareFaceAsync(byte[] chipPhoto, byte[] livePhoto, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var r = Call(_reader, "CompareFace", chipPhoto, livePhoto) ?? throw new InvalidOperationException("CompareFace không trả kết quả");
            var matching = Convert.ToDouble(Get(r, "matching") ?? 0);
            if (matching <= 1) matching *= 100; // thang 0-1 → %
            var invalid = Get(r, "invalidCode")?.ToString();
            var code = invalid is null or "OK" ? null : invalid;
            return new FaceMatch(matching,
                Live: code is not ("FaceFromImage" or "CardImgIsSpoofing"),
                Problem: code, Hint: code == null ? null : FaceHints.For(code).Vi);
        }, ct);

    /// <summary>
    /// Without an available module or the capture capability, it returns NotSupported at once instead
    /// of throwing; the default timeout is 20 s.
    /// </summary>
    public Task<FingerResult> VerifyFingerAsync(CitizenCard card, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var finger = _finger;
        if (finger is not { Available: true } || !Capabilities.FingerCapture)
            return Task.FromResult(new FingerResult(FingerStatus.NotSupported, null, "Thiết bị không có cảm biến vân tay (cần HN212 PLUS)"));
        return finger.VerifyAsync(this, _reader, card, timeout ?? TimeSpan.FromSeconds(20), ct);
    }

    // ---------------- bridge & event ----------------
    private TaskCompletionSource<object?>? _readTcs, _faceTcs;

    /// <summary>
    /// Delegate types exist only in the loaded assembly, so each handler is built as an expression
    /// matching the delegate's parameters. It forwards only the last argument, boxed: a (sender,
    /// args) event becomes OnVendor((object)args), and a parameterless one passes null, which
    /// OnVendor ignores. Events the reader lacks are skipped.
    /// </summary>
    private void HookEvents()
    {
        foreach (var name in new[] { "OnStatusChanged", "OnVideoFrame" })
        {
            var ev = _readerT.GetEvent(name);
            var h = ev?.EventHandlerType;
            if (h == null) continue;
            var ps = h.GetMethod("Invoke")!.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var body = Expression.Call(Expression.Constant(this),
                typeof(VellalioAdapter).GetMethod(nameof(OnVendor), BindingFlags.NonPublic | BindingFlags.Instance)!,
                ps.Length == 0 ? (Expression)Expression.Constant(null, typeof(object)) : Expression.Convert(ps[^1], typeof(object)));
            ev!.AddEventHandler(_reader, Expression.Lambda(h, body, ps).Compile());
        }
    }

    /// <summary>
    /// Objects with a FaceType property are handled first and never reach the EventName switch. Any
    /// exception during mapping becomes an Error "MAP" event instead of propagating back into the
    /// vendor callback.
    /// </summary>
    private void OnVendor(object? e)
    {
        if (e == null) return;
        try
        {
            var evName = Get(e, "EventName")?.ToString() ?? e.GetType().Name;
            if (e.GetType().GetProperty("FaceType", PublicInstance) != null)
            {
                var status = Get(e, "Status")?.ToString() ?? "";
                var faceType = Get(e, "FaceType")?.ToString() ?? "";
                // Chẩn đoán: mỗi loại event báo 1 lần
                var diagKey = $"{e.GetType().Name}:{evName}:{status}:{faceType}";
                bool firstOfKind;
                // HashSet is not safe for concurrent use, so the check-and-add runs under a lock.
                lock (_seenTypes) firstOfKind = _seenTypes.Add(diagKey);
                if (firstOfKind)
                    Emit(new ReaderEvent(ReaderEventKind.Info, "VENDOR_EVENT",
                        $"{diagKey} face={(Get(e, "FaceData") as byte[])?.Length ?? 0}B"));
                // Only these two statuses complete the face wait; others are reported once through
                // the diagnostic event and otherwise dropped.
                if (status == "SUCCESS" || status == "FAILURE")
                {
                    Emit(new ReaderEvent(ReaderEventKind.FaceCapture, status, faceType));
                    _faceTcs?.TrySetResult(e);
                }
                return;
            }
            switch (evName)
            {
                case "READER": Emit(new ReaderEvent(ReaderEventKind.Reader, Get(e, "NewState")?.ToString() ?? "", Get(e, "Message")?.ToString())); break;
                // Besides counting presence for ReadCardAsync, the latest state is kept for the
                // WAIT_CARD diagnostic text.
                case "CARD": _cardEvents++; _cardState = Get(e, "NewState")?.ToString(); Emit(new ReaderEvent(ReaderEventKind.Card, _cardState ?? "")); break;
                case "READ":
                    {
                        var step = Get(e, "Step")?.ToString();
                        var status = Get(e, "Status")?.ToString();
                        Emit(new ReaderEvent(ReaderEventKind.Read, status ?? "", Get(e, "Message")?.ToString(), step));
                        // SUCCESS at any step other than FINISH is only reported; a FAILURE
                        // without a message completes the wait with a text naming the step.
                        if (status == "SUCCESS" && step == "FINISH") _readTcs?.TrySetResult(true);
                        else if (status == "FAILURE") _readTcs?.TrySetResult(Get(e, "Message")?.ToString() ?? "Đọc chip lỗi ở bước " + step);
                        break;
                    }
                case "FACECAPTURE":
                    {
                        var status = Get(e, "Status")?.ToString();
                        Emit(new ReaderEvent(ReaderEventKind.FaceCapture, status ?? "", Get(e, "Message")?.ToString()));
                        // Reached only for event types without a FaceType property, since those
                        // are handled above.
                        if (status is "SUCCESS" or "FAILURE") _faceTcs?.TrySetResult(e);
                        break;
                    }
                case "FINGER_PRINT":
                    {
                        Emit(new ReaderEvent(ReaderEventKind.Finger, Get(e, "Status")?.ToString() ?? "",
                            Get(e, "Message")?.ToString(), Get(e, "Step")?.ToString()));
                        break;
                    }
                case "SENSORS": // thay đổi trạng thái cảm biến – tính là có thẻ đặt lên
                    _cardEvents++;
                    Emit(new ReaderEvent(ReaderEventKind.Sensors, Get(e, "NewState")?.ToString() ?? ""));
                    break;
                case "READER_CAMERA":
                    Emit(new ReaderEvent(ReaderEventKind.Camera,
                        Get(e, "NewState")?.ToString() ?? "", Get(e, "Message")?.ToString()));
                    break;
                case "SCAN":
                    Emit(new ReaderEvent(ReaderEventKind.Scan, "DATA", Get(e, "Message")?.ToString()));
                    break;
                // Unknown event names are still surfaced as Info events carrying the name.
                default: Emit(new ReaderEvent(ReaderEventKind.Info, evName)); break;
            }
        }
        catch (Exception x) { Emit(new ReaderEvent(ReaderEventKind.Error, "MAP", x.Message)); }
    }

    // các loại event mặt đã báo (chẩn đoán)
    private readonly HashSet<string> _seenTypes = new();

    private void Emit(ReaderEvent e) { try { OnEvent?.Invoke(e); } catch { /* lỗi của app không làm hỏng luồng vendor */ } }

    // --- reflection helpers ---
    private static object? Get(object? o, string name) => o == null ? null :
        o.GetType().GetProperty(name, PublicInstance)?.GetValue(o) ??
        o.GetType().GetField(name, PublicInstance)?.GetValue(o);
    /// <summary>
    /// Tries a writable property first, converting to the underlying type of a nullable, so int 75
    /// sets an int? property to 75; then it tries a field. A missing member is ignored, and an
    /// inconvertible value makes Convert.ChangeType throw.
    /// </summary>
    private static void Set(object o, string name, object v)
    {
        var p = o.GetType().GetProperty(name, PublicInstance);
        if (p is { CanWrite: true }) { p.SetValue(o, Convert.ChangeType(v, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType)); return; }
        var f = o.GetType().GetField(name, PublicInstance);
        if (f != null) f.SetValue(o, Convert.ChangeType(v, f.FieldType));
    }
    /// <summary>
    /// Parses case-insensitively, so "mid" sets the MID member. A non-enum member, a missing member
    /// or an unknown name changes nothing.
    /// </summary>
    private static void SetEnum(object o, string name, string val)
    {
        var p = o.GetType().GetProperty(name, PublicInstance);
        var f = o.GetType().GetField(name, PublicInstance);
        var t = p?.PropertyType ?? f?.FieldType;
        if (t?.IsEnum != true || !Enum.TryParse(t, val, true, out var parsed)) return;
        if (p != null) p.SetValue(o, parsed); else f!.SetValue(o, parsed);
    }
    /// <summary>
    /// Picks the first public instance method with the right name and argument count, ignoring
    /// parameter types. Invoke wraps vendor exceptions in TargetInvocationException, which is why
    /// callers unwrap InnerException.
    /// </summary>
    private static object? Call(object o, string name, params object?[] args) =>
        (o.GetType().GetMethods(PublicInstance).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length)
            ?? throw new MissingMethodException($"SDK hãng thiếu {o.GetType().Name}.{name}({args.Length}) – cần hiệu chỉnh DALLELIA-HN212")).Invoke(o, args);
    /// <summary>
    /// Any failure, including a missing method, is ignored.
    /// </summary>
    private static void TryCall(object o, string name) { try { Call(o, name); } catch { } }
    /// <summary>
    /// Returns null instead of throwing on malformed Base64.
    /// </summary>
    private static byte[]? TryB64(string s) { try { return Convert.FromBase64String(s); } catch { return null; } }
    internal static string? Text(object? o, string p) => o == null ? null : Get(o, p)?.ToString();
    /// <summary>
    /// Reads the QR raw text under either casing of the member name; null when the object or both
    /// members are missing.
    /// </summary>
    internal static string? QrText(object? q) { var s = Get(q, "rawtext") ?? Get(q, "RawText"); return s?.ToString(); }
}
