/*
 * Simulates the reader with fixed data so the device interface can be used without hardware. Each
 * call waits briefly, may raise progress events through OnEvent, and returns a canned card, QR
 * result, face capture or score. FacePercent, FingerPercent and FaceProblemOnce are settable, so a
 * demo can steer the results.
 */
namespace DALLELIA.HN212;

/// <summary>Đầu đọc mô phỏng — phát đủ sự kiện, để phát triển & demo mà không cần thiết bị/thẻ.</summary>
public sealed class MockReader : IDalleliaHn212, IAsyncDisposable
{
    public Edition Edition { get; }
    public Capabilities Capabilities { get; }
    public event Action<ReaderEvent>? OnEvent;

    /// <summary>Mức khớp khuôn mặt (chipface) phát ra — chỉnh để giả lập.</summary>
    public double FacePercent { get; set; } = 91.4;
    public double FingerPercent { get; set; } = 88.0;

    /// <summary>Mã sự cố chipFace sẽ trả ở lần chụp kế tiếp (null = chụp bình thường).</summary>
    public string? FaceProblemOnce { get; set; } = "too_close";

    public MockReader(Edition ed = Edition.HN212_PLUS)
    {
        Edition = ed;
        // Three of the eight flags are true only for HN212_PLUS; the other five are always true.
        Capabilities = new Capabilities(true, true, true, true, ed == Edition.HN212_PLUS,
            ed == Edition.HN212_PLUS, true, ed == Edition.HN212_PLUS);
    }

    public DeviceInfo Info() => new("HN212 (mô phỏng)", "MOCK-0001", "mock", "mock", true, Edition, "mock",
        SdkInfo.Version);

    public Task StartAsync(CancellationToken ct = default)
    {
        OnEvent?.Invoke(new ReaderEvent(ReaderEventKind.Reader, "ADDED", "Đầu đọc mô phỏng sẵn sàng"));
        return Task.CompletedTask;
    }

    public Task StopAsync() => Task.CompletedTask;

    public async Task<CitizenCard> ReadCardAsync(string? accessCode = null, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // Raises one START event per stage, 120 ms apart, so a full read takes at least 600 ms.
        // Cancelling ct makes Task.Delay throw before any card is returned. accessCode and timeout
        // are ignored.
        foreach (var stage in new[] { "CONNECT_CARD", "PACE", "READ_DGS", "VERIFY_SOD", "FINISH" })
        {
            OnEvent?.Invoke(new ReaderEvent(ReaderEventKind.Read, "START", Step: stage));
            await Task.Delay(120, ct);
        }
        return new CitizenCard
        {
            SoCccd = "087192000123",
            HoTen = "TRẦN BẢO NGỌC",
            NgaySinh = "12/04/1992",
            GioiTinh = "Nữ",
            QuocTich = "Việt Nam",
            DanToc = "Kinh",
            QueQuan = "Xã Lấp Vò, Tỉnh Đồng Tháp",
            NoiThuongTru = "Ấp Bình Thạnh 1, Xã Lấp Vò, Tỉnh Đồng Tháp",
            NgayCap = "15/06/2021",
            NgayHetHan = "12/04/2032",
            Nguon = "chip",
            SodHopLe = true,
            ChipXacThuc = true,
            AnhChip = [0xFF, 0xD8, 0xFF, 0xD9],
        };
    }

    public async Task<CitizenCard?> ReadQrAsync(TimeSpan? timeout = null, CancellationToken ct = default)
    {
        await Task.Delay(150, ct);
        // The canned string goes through CccdQr.Parse, so the result depends on that parser.
        return CccdQr.Parse("087192000123|371234567|TRẦN BẢO NGỌC|12041992|Nữ|Ấp Bình Thạnh 1, Xã Lấp Vò, Tỉnh Đồng Tháp|15062021");
    }

    public async Task<(byte[]? Photo, FaceMatch? Match)>
        CaptureFaceAsync(TimeSpan? timeout = null, CancellationToken ct = default)
    {
        await Task.Delay(150, ct);
        // The problem code is cleared before it is returned, so it appears only once and the next
        // call succeeds with 100. With the default value, the first capture fails.
        if (FaceProblemOnce is string prob)
        {
            FaceProblemOnce = null;
            return (null, new FaceMatch(0, false, prob, FaceHints.For(prob).Vi));
        }
        return (new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, new FaceMatch(100, true));
    }

    /// <summary>
    /// Ignores both photos, even null ones, and always reports FacePercent as a match.
    /// </summary>
    public Task<FaceMatch> CompareFaceAsync(byte[]? chipPhoto, byte[]? livePhoto,
        CancellationToken ct = default)
        => Task.FromResult(new FaceMatch(FacePercent, true));

    /// <summary>
    /// Non-PLUS editions return NotSupported; the card is never examined.
    /// </summary>
    public Task<FingerResult> VerifyFingerAsync(CitizenCard card, TimeSpan? timeout = null,
        CancellationToken ct = default)
        => Task.FromResult(Edition == Edition.HN212_PLUS
            ? new FingerResult(FingerStatus.Matched, FingerPercent)
            : new FingerResult(FingerStatus.NotSupported));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
