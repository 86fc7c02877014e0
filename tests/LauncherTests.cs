/*
 * Runs the built Launcher.exe under Mono in a temporary install folder. Its app-* folders hold
 * shell scripts named like the Identifier, and each script appends its folder name and arguments
 * to args.txt. A test can therefore read which version started and with which arguments.
 */
namespace DALLELIA.Tests;

/// <summary>The .NET Framework launcher, run under Mono on an install folder made here.</summary>
public class LauncherTests
{
    /// <summary>
    /// Takes the most recently written Launcher.exe found under any build output folder.
    /// </summary>
    static string Launcher() =>
        Directory.GetFiles(Path.Combine(Util.Root, "Launcher", "bin"), "Launcher.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

    static string Install(params string[] apps)
    {
        var b = Util.TempDir();
        File.Copy(Launcher(), Path.Combine(b, "Launcher.exe"));
        foreach (var a in apps)
        {
            var exe = Path.Combine(b, a, "DALLELIA-Identifier.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            File.WriteAllText(exe, $"#!/bin/sh\necho \"{a} $*\" >> \"{b}/args.txt\"\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return b;
    }

    static string Launch(string b)
    {
        // The launcher must exit with 0. The app it starts writes args.txt a moment later, hence
        // the wait.
        Assert.Equal(0, Util.Run("mono", Path.Combine(b, "Launcher.exe"), "--background", "x y"));
        var args = Path.Combine(b, "args.txt");
        Util.WaitFor(() => File.Exists(args) && File.ReadAllText(args).EndsWith("\n"));
        return File.ReadAllText(args).Trim();
    }

    [Fact]
    public void StartsTheVersionNamedInCurrentTxt()
    {
        var b = Install("app-1.2.0", "app-1.10.0");
        File.WriteAllText(Path.Combine(b, "current.txt"), "app-1.2.0\n");
        // The launcher puts --no-forward before the arguments it was given. "x y" arrives as one
        // argument, but $* prints it with its space.
        Assert.Equal("app-1.2.0 --no-forward --background x y", Launch(b));
    }

    [Fact]
    public void WithoutCurrentTxtStartsTheNewestCompleteVersionAndRecordsIt()
    {
        var b = Install("app-1.2.0", "app-1.10.0", "app-2.0.0.staging");
        // Versions compare by number, so 1.10.0 beats 1.2.0, and the .staging folder is not a
        // candidate. The choice is then written to current.txt.
        Assert.Equal("app-1.10.0 --no-forward --background x y", Launch(b));
        Assert.Equal("app-1.10.0", File.ReadAllText(Path.Combine(b, "current.txt")));
    }
}
