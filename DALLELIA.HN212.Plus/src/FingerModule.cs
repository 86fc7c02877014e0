using System.Reflection;
using System.Text.RegularExpressions;
using DALLELIA.HN212.Vellalio;

namespace DALLELIA.HN212.Plus;

/// <summary>
/// Vân tay: lấy mẫu vân tay sống qua driver hãng (StartFingerCapture) và nhận
/// diện cảm biến NextBiometrics nếu SDK có. Khi SDK hãng có hàm so khớp vân tay
/// thì lấy score và so với ngưỡng.
/// </summary>
public sealed class FingerModule : IFingerModule
{
    public bool Available { get; private set; }
    private MethodInfo? _match;
    private static readonly Regex MatchApi = new(@"Finger.*(Verify|Match|Compare)|(Verify|Match|Compare).*Finger",
        RegexOptions.IgnoreCase);
    public bool CanMatchChip => _match != null;
    public int? DeviceCount { get; private set; }

    public void Attach(Assembly vendor, object reader)
    {
        var ty = reader.GetType();
        Available = ty.GetMethod("StartFingerCapture") != null;
        _match = ty.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => MatchApi.IsMatch(m.Name));
        try
        {
            // Nhận diện cảm biến vân tay: không thấy thiết bị → không có cảm biến;
            // lỗi khi dò thì bỏ qua.
            var dev = vendor.GetType("NextBiometrics.Devices.NBDevices");
            dev?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "Initialize" && m.GetParameters().Length == 0)?.Invoke(null, null);
            if (dev?.GetMethod("GetDevices", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)
                    ?.Invoke(null, null) is Array arr) DeviceCount = arr.Length;
            Available = Available && DeviceCount is null or > 0;
        }
        catch { }
    }

    public async Task<FingerResult> VerifyAsync(IDalleliaHn212 adapter, object reader, CitizenCard? card,
        TimeSpan timeout, CancellationToken ct)
    {
        if (!Available) return new FingerResult(FingerStatus.NotSupported, null, "Không phát hiện cảm biến vân tay");

        var tcs = new TaskCompletionSource<FingerResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(ReaderEvent e)
        {
            if (e.Kind != ReaderEventKind.Finger) return;
            switch (e.State)
            {
                case "SUCCESS": tcs.TrySetResult(new FingerResult(FingerStatus.CaptureOnly, null, "Đã lấy vân tay sống")); break;
                case "TIMEOUT": tcs.TrySetResult(new FingerResult(FingerStatus.Timeout, null, "Hết thời gian chờ đặt ngón tay")); break;
                case "FAILURE":
                    // Thông báo lỗi chứa "poof" = sai cấu hình.
                    tcs.TrySetResult(new FingerResult(e.Message?.Contains("poof", StringComparison.OrdinalIgnoreCase) == true
                        ? FingerStatus.Spoof : FingerStatus.Error, null, e.Message));
                    break;
            }
        }
        adapter.OnEvent += Handler;
        try
        {
            reader.GetType().GetMethod("StartFingerCapture")!.Invoke(reader, new object[] { (int)timeout.TotalMilliseconds });
            using var reg = ct.Register(() => tcs.TrySetResult(new FingerResult(FingerStatus.Canceled, null, null)));
            // Không truyền ct cho Delay: hủy đi qua reg (Canceled), không thành Timeout.
            var first = await Task.WhenAny(tcs.Task, Task.Delay(timeout + TimeSpan.FromSeconds(2)));
            var result = first == tcs.Task ? tcs.Task.Result : new FingerResult(FingerStatus.Timeout, null, null);
            if (result.Status != FingerStatus.CaptureOnly || _match == null) return result;
            // So khớp mẫu sống ⇄ vân tay trên CCCD (nén chip).
            object? score = _match.GetParameters().Length == 0
                ? _match.Invoke(reader, null)                                 // đã nạp sẵn mẫu
                : null;
            var val = score?.GetType().GetProperty("Score")?.GetValue(score)
                ?? score?.GetType().GetProperty("matching")?.GetValue(score);
            if (val == null)
                return result with { Message = $"SDK hãng có {_match.Name} nhưng chưa ánh xạ kết quả – cần DALLELIA hiệu chỉnh" };
            double pct = Convert.ToDouble(val) <= 1 ? Convert.ToDouble(val) * 100 : Convert.ToDouble(val);
            return new FingerResult(pct >= 50 ? FingerStatus.Matched : FingerStatus.NotMatched, pct, null);
        }
        finally
        {
            adapter.OnEvent -= Handler;
            try { reader.GetType().GetMethod("StopFingerCapture")?.Invoke(reader, null); } catch { }
        }
    }
}
