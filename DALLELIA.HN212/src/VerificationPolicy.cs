namespace DALLELIA.HN212;

/// <summary>
/// Chính sách ngưỡng. QUAN TRỌNG: phía thiết bị KHÔNG quyết định so khớp
/// — SDK trả khuôn mặt chụp (IsLiveness=true) + %. Các ngưỡng dưới
/// đây chỉ phục vụ UI/luồng; quyết định khớp thuộc tầng SoKhopKhuonMat +
/// ngưỡng thị lực theo quy định.
/// </summary>
public sealed record VerificationPolicy(
    double FaceMinPercent = 75,
    double FingerMinPercent = 75,
    int FaceRetries = 2)
{
    public VerificationFlags WithCard(VerificationFlags f, CitizenCard c) =>
        f with { F1 = FlagState.Passed, F1Source = c.Nguon };

    public VerificationFlags WithFace(VerificationFlags f, FaceMatch? m) =>
        m is null ? f with { F1a = FlagState.Skipped }
        : f with
        {
            F1a = m.Live && m.Percent >= FaceMinPercent ? FlagState.Passed : FlagState.Failed,
            F1aPercent = Math.Round(m.Percent, 1),
        };

    public VerificationFlags WithFinger(VerificationFlags f, FingerResult r) =>
        r.Status switch
        {
            FingerStatus.NotSupported or FingerStatus.CaptureOnly
                => f with { F1b = FlagState.NotSupported },
            FingerStatus.Canceled => f with { F1b = FlagState.Skipped },
            FingerStatus.Matched or FingerStatus.NotMatched when r.Percent is double p
                => f with { F1b = p >= FingerMinPercent && r.Status == FingerStatus.Matched
                                  ? FlagState.Passed : FlagState.Failed, F1bPercent = Math.Round(p, 1) },
            _ => f with { F1b = FlagState.Failed, F1bPercent = r.Percent },
        };
}
