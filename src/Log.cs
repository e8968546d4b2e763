namespace ScamCheckPro;

/// <summary>
/// The program's log. Dir is the machine-wide data folder (under ProgramData) that elevated runs
/// write and the tray watches; UserDir is the signed-in person's own (under LocalAppData). Every
/// member works before Init and none throws.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();
    private const long MaxBytes = 2 * 1024 * 1024;

    /// <summary>The machine-wide data folder. The ProgramData variable wins, as on Windows.</summary>
    public static string Dir => Path.Combine(Root("ProgramData", Environment.SpecialFolder.CommonApplicationData), "ScamCheckPro");

    /// <summary>The per-user data folder. The LOCALAPPDATA variable wins, as on Windows.</summary>
    public static string UserDir => Path.Combine(Root("LOCALAPPDATA", Environment.SpecialFolder.LocalApplicationData), "ScamCheckPro");

    private static string Root(string variable, Environment.SpecialFolder folder)
    {
        var v = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrWhiteSpace(v)) return v!;
        var f = Environment.GetFolderPath(folder);
        return string.IsNullOrEmpty(f) ? Path.GetTempPath() : f;
    }

    /// <summary>Makes sure the folder exists and keeps the file from growing without end.</summary>
    public static void Init()
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                var path = Path.Combine(Dir, "log.txt");
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    File.Copy(path, Path.Combine(Dir, "log.old.txt"), true);
                    File.WriteAllText(path, "");
                }
            }
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine;
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                // Shared so that the tray's log viewer can read it while it is written.
                using var fs = new FileStream(Path.Combine(Dir, "log.txt"), FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                fs.Write(bytes, 0, bytes.Length);
            }
        }
        catch { }
    }
}
