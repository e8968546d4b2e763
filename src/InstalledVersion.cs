using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>
/// Records an installed update's version where Windows lists installed programs, so that the
/// program's own uninstall entry names the version that is really in place.
/// </summary>
internal static class InstalledVersion
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public static void Set(string version)
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(Uninstall, writable: false);
            if (root == null) return;
            foreach (var name in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(name, writable: true);
                if ((k?.GetValue("DisplayName") as string)?.IndexOf("Scam Check Pro", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    k!.SetValue("DisplayVersion", version);
                    Log.Info("installed version recorded: " + version);
                }
            }
        }
        catch (Exception ex) { Log.Warn("installed version: " + ex.Message); }
    }
}

/// <summary>Which blocked names are left without an IFEO Debugger value (config IfeoSkipNames).</summary>
internal static class IfeoPolicy
{
    public static bool Skip(IEnumerable<string>? names, string key)
    {
        var k = Norm(key);
        return names != null && k.Length > 0 && names.Any(n => Norm(n) == k);
    }

    private static string Norm(string? name)
    {
        var n = (name ?? "").Trim().ToLowerInvariant();
        return n.EndsWith(".exe", StringComparison.Ordinal) ? n[..^4] : n;
    }
}

/// <summary>
/// The uninstaller's last step, after the blocks, services and DNS are restored: the start-up
/// task and watchdog, and the data the program kept on this computer.
/// </summary>
internal static class LeftoverCleanup
{
    public static void Run(AppConfig cfg)
    {
        try { AutoStart.Remove(); } catch (Exception ex) { Log.Warn("leftover task: " + ex.Message); }
        foreach (var dir in new[] { Log.UserDir, Log.Dir })
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception ex) { Log.Warn("leftover folder " + dir + ": " + ex.Message); }
        }
    }
}
