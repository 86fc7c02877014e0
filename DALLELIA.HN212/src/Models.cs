using System;

namespace DALLELIA.HN212;

/// <summary>Sự kiện từ thiết bị</summary>
public sealed record ReaderEvent(
    ReaderEventKind Kind,
    string State,
    string? Message = null,
    string? Step = null,
    DateTimeOffset? At = null)
{
    public DateTimeOffset Time { get; init; } = At ?? DateTimeOffset.Now;
}

/// <summary>Kết quả so khớp khuôn mặt thô từ SDK. Ngưỡng do caller quyết định.</summary>
public sealed record FaceMatch(
    double Percent,
    bool Live,
    string? Problem = null,
    string? Hint = null);

/// <summary>Kết quả enroll vân tay</summary>
public sealed record FingerResult(
    FingerStatus Status,
    double? Percent = null,
    string? Message = null);

/// <summary>Thông tin thiết bị</summary>
public sealed record DeviceInfo(
    string Model,
    string SerialNumber,
    string FirmwareVersion,
    string HardwareVersion,
    bool Connected,
    Edition Edition,
    string VendorSdk,
    string DalleliaSdk);

/// <summary>
/// Cờ bật/tắt theo edition.
/// </summary>
public sealed record Capabilities(
    bool ReadChip,
    bool ReadQr,
    bool FaceCapture,
    bool FaceCompare,
    bool FingerCapture,
    bool FingerMatchChip,
    bool AntiSpoofFace,
    bool AntiSpoofFinger)
{
    public static readonly Capabilities None = new(
        false, false, false, false, false, false, false, false);
}
