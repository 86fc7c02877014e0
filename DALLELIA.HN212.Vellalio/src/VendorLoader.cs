using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.HN212.Vellalio;

/// <summary>
/// Host for the vendor assemblies. Two jobs:
///
///   ① <b>Prefer the host’s own copy</b> of any assembly a vendor assembly
///   references, when the host has the same or a newer version; everything else
///   comes from the vendor directory.
///
///   ② <b>Load the native DLLs from the vendor directory</b>, with that
///   directory on PATH.
///
/// <b>Privacy:</b> <see cref="EnforcePrivacy"/> switches <c>saveocrerrorimage</c>
/// off in the vendor runtime config under <see cref="Dir"/>.
/// </summary>
public sealed class VendorLoader : AssemblyLoadContext {
    public static readonly string[] DefaultDirs = {
        @"D:\Driver\Vellalio-HN212\ReadIdCard",
        @"C:\Vellalio-HN212\ReadIdCard",
        @"C:\Program Files\Vellalio\ReadIdCard",
    };

    private readonly string[] _managedDirs;
    private readonly string[] _nativeDirs;
    public string Dir { get; }

    public VendorLoader(string dir) : base("Vellalio-HN212", isCollectible: false) {
        Dir = dir;
        string arch = RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "x86" : "x64";
        _managedDirs = new[] {
            dir,
            Path.Combine(dir, "runtimes", "win", "lib", "net6.0"),
        };
        _nativeDirs = new[] {
            dir,
            Path.Combine(dir, "runtimes", $"win-{arch}", "native"),
            Path.Combine(dir, "viewfacecore", "win", arch),
        };
    }

    /// <summary>First directory that holds the vendor SDK (explicit → $DALLELIA_HN212_VENDOR_DIR → defaults).</summary>
    public static string? Locate(string? hint = null) {
        foreach (var d in new[] { hint, Environment.GetEnvironmentVariable("DALLELIA_HN212_VENDOR_DIR") }
            .Concat(DefaultDirs)) {
            if (!string.IsNullOrWhiteSpace(d) && File.Exists(Path.Combine(d, "RAR.IdCard.Sdk.Reader.dll")))
                return d;
        }
        return null;
    }

    /// <summary>Must run in the vendor process before the first vendor type loads (native PATH + APP_CONTEXT_BASE_DIRECTORY + cwd = vendor dir).</summary>
    public void PrepareProcess() {
        Environment.CurrentDirectory = Dir;
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY",
                           Dir.EndsWith(Path.DirectorySeparatorChar) ? Dir : Dir + Path.DirectorySeparatorChar);
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("PATH",
            string.Join(Path.PathSeparator, _nativeDirs) + Path.PathSeparator + path);
    }

    /// <summary>Sets the <c>saveocrerrorimage</c> parameter in the vendor runtime config to <c>no</c>, with an <c>apply</c> of <c>force</c>. Idempotent; keeps a one-time .dallelia-bak. Returns true if the file was changed.</summary>
    public bool EnforcePrivacy() {
        string path = Path.Combine(Dir, "hn212runtime.json");
        try {
            if (!File.Exists(path)) return false;
            JsonNode cfg = JsonNode.Parse(File.ReadAllText(path))!;
            JsonArray parameters = cfg["parameters"]?.AsArray() ?? new JsonArray();
            bool changed = false;
            foreach (JsonNode? p in parameters) {
                if (p?["name"]?.GetValue<string>() != "saveocrerrorimage") continue;
                if (p["value"]?.GetValue<string>() == "no" && p["apply"]?.GetValue<string>() == "force")
                    continue;
                p["value"] = "no";
                p["apply"] = "force";
                changed = true;
            }
            if (!changed) return false;
            if (!File.Exists(path + ".dallelia-bak")) File.Copy(path, path + ".dallelia-bak");
            File.WriteAllText(path, cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return true;
        } catch { return false; }
    }

    /// <summary>Trusted platform assemblies keyed by simple name → highest version.</summary>
    private static readonly Dictionary<string, Version> Tpa =
        (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .Select(p => { try { return AssemblyName.GetAssemblyName(p); } catch { return null; } })
        .Where(a => a?.Name != null && a.Version != null)
        .GroupBy(a => a!.Name!, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.Max(a => a!.Version!), StringComparer.OrdinalIgnoreCase);

    protected override Assembly? Load(AssemblyName name) {
        // ① a reference the host already has in the same or a newer version →
        //   the host’s own copy.
        if (name.Name is { } n && Tpa.TryGetValue(n, out Version? v)
            && (name.Version is null || v >= name.Version))
            return null; // host supplies (newer, or compatible)
        // ② otherwise from the vendor's managed dirs.
        foreach (string d in _managedDirs) {
            string candidate = Path.Combine(d, name.Name + ".dll");
            if (File.Exists(candidate)) return LoadFromAssemblyPath(candidate);
        }
        return null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName) {
        foreach (string d in _nativeDirs) {
            foreach (string candidate in new[] { unmanagedDllName, unmanagedDllName + ".dll", "lib" + unmanagedDllName + ".dll" }) {
                string p = Path.Combine(d, candidate);
                if (File.Exists(p)) return LoadUnmanagedDllFromPath(p);
            }
        }
        return IntPtr.Zero;
    }

    public Assembly Reader => LoadFromAssemblyName(new AssemblyName("RAR.IdCard.Sdk.Reader"));
}
