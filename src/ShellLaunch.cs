using System.Diagnostics;
using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>Opens addresses, files, settings pages and programs for the person.</summary>
internal static class ShellLaunch
{
    /// <summary>
    /// Opens a target the way the shell would. preferNoShellRoute starts it directly first and
    /// uses the shell only if that fails. False when nothing could be started.
    /// </summary>
    public static bool Open(string target, string args = "", bool preferNoShellRoute = false)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        if (preferNoShellRoute && Start(target, args, shell: false)) return true;
        return Start(target, args, shell: true);
    }

    private static bool Start(string target, string args, bool shell)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(target, args ?? "") { UseShellExecute = shell });
            return true;
        }
        catch (Exception ex) { Log.Warn("open " + target + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// Opens a page in a given browser, in one profile when profileDir is given. Browser pages
    /// such as chrome://settings open only when handed to the browser itself.
    /// </summary>
    public static bool OpenBrowserPage(string browserProcess, string profileDir, string url)
    {
        var exe = BrowserExe(browserProcess);
        if (exe == null) return false;
        var args = (string.IsNullOrEmpty(profileDir) ? "" : "--profile-directory=\"" + Path.GetFileName(profileDir.TrimEnd('\\', '/')) + "\" ")
            + "\"" + url + "\"";
        return Start(exe, args, shell: false);
    }

    /// <summary>The browser's program file: from a running copy, else from the registry's App Paths. Null when unknown.</summary>
    public static string? BrowserExe(string browserProcess)
    {
        var name = Path.GetFileNameWithoutExtension(browserProcess ?? "");
        if (name.Length == 0) return null;
        foreach (var p in Process.GetProcessesByName(name))
            using (p)
                try { var f = p.MainModule?.FileName; if (!string.IsNullOrEmpty(f) && File.Exists(f)) return f; } catch { }
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name + ".exe");
                var v = (k?.GetValue("") as string)?.Trim('"');
                if (!string.IsNullOrEmpty(v) && File.Exists(v)) return v;
            }
            catch { }
        }
        return null;
    }
}
