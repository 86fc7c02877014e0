/*
 * Writes timestamped lines to the console and, once Init has run, appends them under a lock to a
 * log file named by date.
 */
namespace DALLELIA.Identifier;

public static class Log
{
  private static string? _file;

  public static void Init(Paths p)
    => _file = Path.Combine(p.Logs, $"identifier-{DateTime.Now:yyyyMMdd}.log");

  private static readonly object L = new();

  public static void W(string m)
  {
    string line = DateTime.Now.ToString("HH:mm:ss") + " " + m;
    Console.WriteLine(line);
    if (_file == null) return;
    lock (L)
    {
      try
      {
        var fi = new FileInfo(_file);
        // Once the file passes 5,000,000 bytes, later lines reach only the console.
        if (fi.Exists && fi.Length > 5000000) return;
        File.AppendAllText(_file, line + Environment.NewLine);
      }
      catch { }
    }
  }
}
