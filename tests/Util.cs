using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DALLELIA.Tests;

/// <summary>
/// Shared test helpers: locating the repository root, making temp folders, picking a free port,
/// running a program with a time limit and polling a condition.
/// </summary>
static class Util
{
    public static string Root { get; } = FindRoot();

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "DALLELIA.slnx"))) d = d.Parent;
        return d?.FullName ?? throw new DirectoryNotFoundException("DALLELIA.slnx");
    }

    public static string TempDir()
    {
        // Eight hex characters of a new GUID make the folder name unique.
        var d = Path.Combine(Path.GetTempPath(), "dallelia-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a port. The listener is stopped so the caller can bind
        // that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs a program to its end and returns its exit code.</summary>
    public static int Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // After 60 seconds the process tree is killed and a TimeoutException is raised.
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException(exe); }
        return p.ExitCode;
    }

    public static void WaitFor(Func<bool> ok, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 100 ms. An exception thrown by ok ends the wait at once.
        while (!ok())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            Thread.Sleep(100);
        }
    }
}
