// STAND-IN for the vendor's HN212 reader SDK (RAR.IdCard.Sdk.Reader.dll): a device's SDK that can't be had
// here. Only the members that VellalioAdapter and FingerModule reach by name. Its device is a folder, the
// vendor folder this DLL lies in:
//   card/dg13.bin (+ card/dg2.bin, card/dg3.bin)  the card on the reader, read when StartReadCard is called
//   qr.txt                                        the QR held to the scanner, read afresh at each poll
//   face.jpg                                      the face in front of the camera
//   finger.bin                                    the finger on the sensor
// CompareFace and the finger match score the plain byte similarity of the two arrays they compare.
namespace RAR.IdCard.Sdk.Reader.HN212;

public enum HN212SpoofMode { LOW, MID, HIGH }

public static class HN212Utils
{
    public static string sdkVersion = typeof(HN212Utils).Assembly.GetName().Version!.ToString(3) + "-standin";
    public static string sdkDate = File.GetLastWriteTime(typeof(HN212Utils).Assembly.Location).ToString("yyyy-MM-dd");
}

public sealed class VnHn212Config
{
    public bool AutoReadWhenPresent { get; set; }
    public bool DoVerifySOD { get; set; }
    public bool CheckAACAAuthen { get; set; }
    public int FaceMatchingPercent { get; set; }
    public bool AutoCaptureFaceAntiSpoofing { get; set; }
    public bool EnableFingerPrint { get; set; }
    public HN212SpoofMode SpoofingMode { get; set; } = HN212SpoofMode.MID;
    public string? CaptureFaceCameraPath { get; set; }
    public bool CaptureFaceUseFirstCamAvaiable { get; set; } = true;
}

public sealed class StatusEventArgs : EventArgs
{
    public string EventName { get; init; } = "";
    public string? NewState { get; init; }
    public string? Status { get; init; }
    public string? Step { get; init; }
    public string? Message { get; init; }
}

public sealed class FaceEventArgs : EventArgs
{
    public string FaceType { get; init; } = "";
    public string Status { get; init; } = "";
    public byte[]? FaceData { get; init; }
}

/// <summary>What the chip gave: raw data groups. SOD and AA/CA are not checked by this stand-in (null).</summary>
public sealed class CardData
{
    public byte[] Dg13 { get; init; } = [];
    public byte[]? Dg2 { get; init; }
    public byte[]? Dg3 { get; init; }
    public string? VerifySOD { get; init; }
    public string? AaCaAuthen { get; init; }
}

public sealed record CardQrcodeData(string rawtext);
public sealed record ManufactureConfig(string SerialNumber, string FwVersion);
public sealed record HardwareConfig(string HwVersion);
public sealed record Hn212Device(ManufactureConfig ManufactureConfig, HardwareConfig HardwareConfig);
public sealed record MatchResult(double matching, string invalidCode);

public sealed class VnHn212Reader
{
    static readonly string Dir = Path.GetDirectoryName(typeof(VnHn212Reader).Assembly.Location)!;
    static string F(string name) => Path.Combine(Dir, name);
    static byte[]? Bytes(string name) => File.Exists(F(name)) ? File.ReadAllBytes(F(name)) : null;

    byte[]? _finger;

    public event EventHandler? OnStatusChanged;
    public VnHn212Config? Config { get; private set; }
    public CardData? CardData { get; private set; }
    public string? FaceCaptureCamId { get; set; }
    public CardQrcodeData? CardQrcodeData => File.Exists(F("qr.txt")) ? new(File.ReadAllText(F("qr.txt")).Trim()) : null;
    public Hn212Device Hn212Device => new(new("STANDIN-" + Path.GetFileName(Dir), HN212Utils.sdkVersion), new("folder"));

    public void StartMonitor(VnHn212Config config)
    {
        Config = config;
        Raise(new StatusEventArgs { EventName = "READER", NewState = "ADDED", Message = Dir });
    }

    public void StopMonitor() => Config = null;
    public bool IsDeviceConnected() => Config != null && Directory.Exists(Dir);
    public string GetSensorsStatus() => File.Exists(F("card/dg13.bin")) ? "CARD_PRESENT" : "NO_CARD";

    public void StartReadCard(string? accessCode)
    {
        var dg13 = Bytes("card/dg13.bin");
        if (dg13 == null) return;
        Task.Run(async () =>
        {
            Raise(new StatusEventArgs { EventName = "CARD", NewState = "PRESENT" });
            foreach (var step in new[] { "CONNECT_CARD", "READ_DGS" })
            {
                Raise(new StatusEventArgs { EventName = "READ", Status = "SUCCESS", Step = step });
                await Task.Delay(50);
            }
            CardData = new CardData { Dg13 = dg13, Dg2 = Bytes("card/dg2.bin"), Dg3 = Bytes("card/dg3.bin") };
            Raise(new StatusEventArgs { EventName = "READ", Status = "SUCCESS", Step = "FINISH" });
        });
    }

    public void StartFaceCapture()
    {
        var face = Bytes("face.jpg");
        if (face != null)
            Task.Run(() => Raise(new FaceEventArgs { FaceType = "SUCCESS", Status = "SUCCESS", FaceData = face }));
    }

    public void StopFaceCapture() { }

    public MatchResult CompareFace(byte[] chipPhoto, byte[] livePhoto) => new(Similarity(chipPhoto, livePhoto), "OK");

    public void StartFingerCapture(int timeoutMs)
    {
        _finger = Bytes("finger.bin");
        if (_finger != null)
            Task.Run(() => Raise(new StatusEventArgs { EventName = "FINGER_PRINT", Status = "SUCCESS", Step = "CAPTURE" }));
    }

    public void StopFingerCapture() { }

    /// <summary>The captured finger against the chip's fingerprint (DG3) of the card read last.</summary>
    public MatchResult MatchFingerWithCard() => new(Similarity(_finger, CardData?.Dg3), "OK");

    /// <summary>Share of positions holding the same byte, over the longer array (0–1).</summary>
    static double Similarity(byte[]? a, byte[]? b)
    {
        if (a is not { Length: > 0 } || b is not { Length: > 0 }) return 0;
        int same = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) if (a[i] == b[i]) same++;
        return (double)same / Math.Max(a.Length, b.Length);
    }

    void Raise(EventArgs e) => OnStatusChanged?.Invoke(this, e);
}
