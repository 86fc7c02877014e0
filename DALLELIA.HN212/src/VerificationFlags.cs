namespace DALLELIA.HN212;

public enum FlagState { NotDone = 0, Skipped = 1, Passed = 2, Failed = 3, NotSupported = 4 }

/// <summary>
/// Cờ đối soát (dalleliaQuerySensors).
/// 1 = thẻ/QR khớp hệ thống, 1a = khuôn mặt, 1b = vân tay.
/// BiometricFailed = 1a hoặc 1b = 3 (retval đặc tả); BiometricNotVerified ≠ fail.
/// </summary>
public sealed record VerificationFlags
{
    public FlagState F1 { get; init; } = FlagState.NotDone;
    public string? F1Source { get; init; }     // chip | qr
    public FlagState F1a { get; init; } = FlagState.NotDone;
    public double? F1aPercent { get; init; }
    public FlagState F1b { get; init; } = FlagState.NotDone;
    public double? F1bPercent { get; init; }

    public bool BiometricFailed => F1a == FlagState.Failed || F1b == FlagState.Failed;
    public bool BiometricPassed => F1a == FlagState.Passed || F1b == FlagState.Passed;
    public bool BiometricNotVerified => !BiometricPassed && !BiometricFailed;

    public string Summary() =>
        $"1:{F1}{(F1Source is null ? "" : "/" + F1Source)} 1a:{F1a}{(F1aPercent is null ? "" : $" {F1aPercent:0.#}%")} 1b:{F1b}{(F1bPercent is null ? "" : $" {F1bPercent:0.#}%")}";
}
