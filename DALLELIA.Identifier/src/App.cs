/*
 * Holds the app's fixed identity constants and hub address, resolves the per-machine data folder
 * with its files, and loads, saves and normalises user settings. Paths creates the data folder
 * when constructed and each subfolder whenever its property is read. Settings are read and written
 * through Paths, and Clean brings edited values back into range before use.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Identifier;

public static class AppInfo
{
    public const string Name     = "DALLELIA-Identifier";
    public const string AppId    = "identifier";
    public const int    Build    = 101;
    public const string Platform = "win-x64";
    public const string AppExe   = "DALLELIA-Identifier.exe";

    /// <summary>
    /// Drops build metadata after '+', so "1.4.2+9f3c" yields "1.4.2"; without the informational
    /// attribute the result is "1.0.0".
    /// </summary>
    public static string Version =>
        typeof(AppInfo).Assembly
          .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
          .InformationalVersion.Split('+')[0] ?? "1.0.0";

    /// <summary>SPKI Ed25519 DER base64 của hub.</summary>
    public const string HubPubKeySpki =
        "MCowBQYDK2VwAyEA607cY40+XAELIGNJrH7hA5GrQ+w9Gro9JZi/svRhjrU=";

    public const string HubBase = "https://hub.example";
}

public static class HubClient
{
    /// <summary>Địa chỉ Hub: biến môi trường DALLELIA_HUB nếu có, không thì AppInfo.HubBase.</summary>
    public static string Base =>
        Environment.GetEnvironmentVariable("DALLELIA_HUB") is { Length: > 0 } h ? h.TrimEnd('/') : AppInfo.HubBase;
}

public sealed class Paths
{
    public string Data { get; }
    /// <summary>
    /// Reading this property creates the folder, so callers can write into it without checking.
    /// </summary>
    public string Updates => Dir(Path.Combine(Data, "updates"));
    public string Audit => Path.Combine(Data, "audit.jsonl");
    public string SettingsFile => Path.Combine(Data, "settings.json");
    public string DeviceIdFile => Path.Combine(Data, "device.id");
    public string BridgeData => Dir(Path.Combine(Data, "bridge"));
    public string Logs => Dir(Path.Combine(Data, "logs"));

    public Paths(string? data = null)
    {
        // A caller-supplied folder wins; otherwise Windows uses the shared program-data folder and
        // other systems use the per-user local folder.
        Data = data ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                           "DALLELIA", "Identifier")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "dallelia-identifier"));
        // On non-Windows the folder is created with owner-only read, write and execute
        // permissions.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(Data);
        else Directory.CreateDirectory(Data, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string Dir(string p) { Directory.CreateDirectory(p); return p; }

    /// <summary>
    /// The first call generates an ID and stores it, and later calls return the stored text
    /// trimmed, so the ID stays the same across runs.
    /// </summary>
    public string DeviceId()
    {
        if (File.Exists(DeviceIdFile)) return File.ReadAllText(DeviceIdFile).Trim();
        // Takes at most 12 characters of the upper-cased machine name with spaces as dashes, then
        // 6 hex digits from a new GUID; "front desk pc" gives "PID-FRONT-DESK-P-" plus those
        // digits.
        var id = "PID-" + Environment.MachineName.ToUpperInvariant()
                                .Replace(' ', '-')[..Math.Min(12, Environment.MachineName.Length)]
                 + "-" + Convert.ToHexString(Guid.NewGuid().ToByteArray())[..6];
        File.WriteAllText(DeviceIdFile, id);
        return id;
    }
}

public sealed record Settings
{
    /// <summary>
    /// Snake-case naming maps DonVi to "don_vi" in the JSON file.
    /// </summary>
    private static readonly JsonSerializerOptions J = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
    public string DonVi { get; init; } = "";
    public string DiaChi { get; init; } = "";
    public string CanBo { get; init; } = "";
    public string ModeDefault { get; init; } = "1a";   // off | 1a | 1b | any | both
    public double FaceMin { get; init; } = 75;
    public double FingerMin { get; init; } = 75;
    public bool Simulation { get; init; } = true;
    public bool KioskWindow { get; init; } = true;     // toàn màn hình
    public bool AutoUpdate { get; init; } = true;
    public bool MaskId { get; init; } = true;          // che CCCD trên màn thao tác
    public string? FaceCamera { get; init; }

    /// <summary>
    /// A missing, unreadable or malformed file, or a literal null, all yield default settings; no
    /// error reaches the caller.
    /// </summary>
    public static Settings Load(Paths p)
    {
        try { if (File.Exists(p.SettingsFile))
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(p.SettingsFile), J) ?? new(); }
        catch { }
        return new();
    }

    public void Save(Paths p)
    {
        // Writes a temp file and then moves it over the target with overwrite, so a crash
        // mid-write leaves the old file intact.
        var tmp = p.SettingsFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, J));
        File.Move(tmp, p.SettingsFile, true);
    }

    /// <summary>
    /// Returns a trimmed copy; for example FaceMin 120 becomes 99, ModeDefault "2" becomes "1a",
    /// and a blank FaceCamera becomes null.
    /// </summary>
    public Settings Clean() => this with {
        DonVi = Cut(DonVi, 160), DiaChi = Cut(DiaChi, 200), CanBo = Cut(CanBo, 80),
        ModeDefault = ModeDefault is "off" or "1a" or "1b" or "any" or "both" ? ModeDefault : "1a",
        FaceMin = Math.Clamp(FaceMin, 50, 99), FingerMin = Math.Clamp(FingerMin, 50, 99),
        FaceCamera = string.IsNullOrWhiteSpace(FaceCamera) ? null : Cut(FaceCamera!, 300), };

    // Cắt theo SỐ KÝ TỰ .NET (không phải byte).
    private static string Cut(string s, int n) =>
        (s ?? "").Trim() is var t && t.Length <= n ? t : t[..n];
}
