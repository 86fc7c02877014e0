namespace DALLELIA.HN212;

/// <summary>
/// Ba tầng API chạy chung một controller:
/// 0 Native · 1 SafeWrapper · 2 Business. Tầng 2 là API khuyến nghị.
/// </summary>
public interface IDalleliaHn212 : IAsyncDisposable
{
    Edition Edition { get; }
    Capabilities Capabilities { get; }
    DeviceInfo Info();

    event Action<ReaderEvent>? OnEvent;

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();

    // Tầng 2 — Business
    Task<CitizenCard> ReadCardAsync(string? accessCode = null, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<CitizenCard?> ReadQrAsync(TimeSpan? timeout = null, CancellationToken ct = default);
    Task<(byte[]? Photo, FaceMatch? Match)> CaptureFaceAsync(TimeSpan? timeout = null, CancellationToken ct = default);
    Task<FaceMatch> CompareFaceAsync(byte[] chipPhoto, byte[] livePhoto, CancellationToken ct = default);
    Task<FingerResult> VerifyFingerAsync(CitizenCard card, TimeSpan? timeout = null, CancellationToken ct = default);
}

/// <summary>Sự kiện chuẩn hoá của bridge (mirror DALLELIA.Card.Events.dll).</summary>
public enum ReaderEventKind
{
    Reader, Card, Read, FaceCapture, Finger, Sensors, Camera, Qr, Scan, Error, Info
}
