using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// DALLELIA-Identifier launcher:
//   - It resolves the current version through <base>\current.txt (a one-line file holding
//     the app folder name, e.g. "app-6.0.3") and runs <base>\app-6.0.3\DALLELIA-Identifier.exe
//     directly, passing --no-forward followed by the launcher's own arguments.
//   - If current.txt is missing or points to a folder without the executable, the newest
//     complete version folder is used and written back to current.txt.
internal static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            string currentPath = Path.Combine(baseDir, "current.txt");
            string cur = File.Exists(currentPath) ? File.ReadAllText(currentPath).Trim() : null;
            string exe = cur != null ? Path.Combine(baseDir, cur, "DALLELIA-Identifier.exe") : null;
            if (exe == null || !File.Exists(exe))
            {
                // current.txt missing/corrupt (or points somewhere gone): pick the newest
                // fully-installed (not mid-apply-staged) version folder directly.
                string newest = Directory.GetDirectories(baseDir, "app-*")
                    .Where(d => !d.EndsWith(".staging") && File.Exists(Path.Combine(d, "DALLELIA-Identifier.exe")))
                    .OrderByDescending(d => new Version(Path.GetFileName(d).Substring(4).Split('-')[0]))
                    .FirstOrDefault();
                if (newest == null)
                {
                    MessageBox.Show("Không tìm thấy bản cài DALLELIA-Identifier. Hãy cài lại.", "DALLELIA-Identifier", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                exe = Path.Combine(newest, "DALLELIA-Identifier.exe");
                File.WriteAllText(currentPath, Path.GetFileName(newest));
            }
            var psi = new ProcessStartInfo(exe, "--no-forward " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "") + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DALLELIA-Identifier", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }
}
