using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// The "Remove software" button on the scan window.
/// </summary>
internal static class ProgramRemoval
{
    /// <summary>
    /// Only installed-program findings with a non-blank name count, and names differing only in
    /// case are offered once.
    /// </summary>
    public static string[] ProgramsIn(IEnumerable<RemoteToolScanner.Finding> group)
    {
        return group.Where(f => f.Kind == "Installed program" && f.Name.Length > 0)
            .Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    // MsiExec.exe /I{GUID} opens the "Change" dialog for MSI packages whose uninstall
    // entry uses /I instead of /X. Switch the flag to /X so the same entry removes
    // the program instead of reopening Change.
    internal static string FixMsi(string uninstall)
    {
        var u = (uninstall ?? "").Trim();
        // Only commands that start with msiexec and have /I right before a brace are touched.
        // Anything else comes back trimmed but otherwise unchanged.
        if (!Regex.IsMatch(u, @"^msiexec(\.exe)?\s+/I\s*\{", RegexOptions.IgnoreCase)) return u;
        // Every "/I{" or "/I {" becomes "/X{", so "MsiExec.exe /I {ABC}" gives "MsiExec.exe
        // /X{ABC}".
        return Regex.Replace(u, @"/I\s*\{", "/X{", RegexOptions.IgnoreCase);
    }

    /// <summary>Uninstalls ONLY names that are currently on the "Flagged" list and not handled
    /// as "Ignore" (a stale/hand-crafted request can never remove anything else). This only
    /// starts the uninstaller and never deletes files.</summary>
    public static List<string> RemoveFlagged(AppConfig cfg, IEnumerable<string> names)
    {
        var done = new List<string>();
        var ignores = IgnoreStore.Load();
        // The allow-list comes from a fresh scan at call time, so a name that was flagged earlier
        // but ignored since is refused.
        var flagged = RemoteToolScanner.Scan(cfg).Where(f => f.Kind == "Installed program" && !IgnoreStore.IsIgnored(ignores, f.Keyword))
            .Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!flagged.Contains(name)) { Log.Warn("remove program refused (not flagged): " + name); continue; }
                var entries = RemoteToolScanner.InstalledProgramsFrom().Where(p => RemoteToolScanner.Ascii(p.name).Equals(name, StringComparison.OrdinalIgnoreCase) && p.uninstall.Trim().Length > 0).ToList();
                if (entries.Count == 0) { Log.Warn("remove program: no uninstaller for " + name); continue; }
                // A machine-wide entry wins over per-user ones. When there is none, the check
                // below sends the request to the per-user branch.
                var machine = entries.FirstOrDefault(e => !e.perUser);
                if (machine.uninstall != null)
                {
                    // Machine-wide entry: run the uninstall command and wait for it to finish.
                    var psi = new ProcessStartInfo("cmd.exe", "/c \"" + FixMsi(machine.uninstall) + "\"") { UseShellExecute = false, CreateNoWindow = true };
                    using var p = Process.Start(psi);
                    // The limit is ten minutes (600000 ms). A timed-out uninstall is not counted
                    // as done, but a call that started no process is.
                    if (p != null && !p.WaitForExit(600000)) { Log.Warn("remove program: timed out " + name); continue; }
                }
                else
                {
                    // Per-user entry: start the uninstaller as the signed-in person.
                    if (!ShellLaunch.Open("cmd.exe", "/c \"" + FixMsi(entries[0].uninstall) + "\"", false)) { Log.Warn("remove program: couldn't start the per-user uninstaller for " + name); continue; }
                    Log.Info("remove program (per-user uninstaller, started as the person): " + name);
                }
                Log.Info("remove program ran: " + name);
                // Done means the uninstaller ran or was started, not that the program is gone.
                // StillInstalled is the check for that.
                done.Add(name);
            }
            catch (Exception ex) { Log.Error("remove program " + name + ": " + ex.Message); }
        }
        return done;
    }

    /// <summary>Which of `names` still show up in the installed-programs list. A straight
    /// re-read, no retrying or sleeping: the caller decides how long to wait and re-check.</summary>
    public static List<string> StillInstalled(IEnumerable<string> names)
    {
        var now = RemoteToolScanner.InstalledPrograms().Select(p => RemoteToolScanner.Ascii(p.name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return names.Where(now.Contains).ToList();
    }
}
