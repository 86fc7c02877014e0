// STAND-IN for DirectShowLib's device listing (Windows' DirectShow can't run here). Only the members that
// VellalioAdapter.PickFaceCamera reaches. Its video input devices are the lines `name|device path` of
// cameras.txt in the folder this DLL lies in; no file, no camera.
namespace DirectShowLib;

public static class FilterCategory
{
    /// <summary>DirectShow's video input device category.</summary>
    public static readonly Guid VideoInputDevice = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
}

public sealed class DsDevice(string name, string devicePath)
{
    public string Name { get; } = name;
    public string DevicePath { get; } = devicePath;

    public static DsDevice[] GetDevicesOfCat(Guid category)
    {
        var file = Path.Combine(Path.GetDirectoryName(typeof(DsDevice).Assembly.Location)!, "cameras.txt");
        if (category != FilterCategory.VideoInputDevice || !File.Exists(file)) return [];
        return File.ReadAllLines(file).Select(l => l.Split('|', 2)).Where(p => p.Length == 2)
            .Select(p => new DsDevice(p[0].Trim(), p[1].Trim())).ToArray();
    }
}
