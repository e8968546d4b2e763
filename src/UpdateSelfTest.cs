using System.Diagnostics;
namespace ScamCheckPro;

/// <summary>
/// Asks a downloaded copy of the app to prove it can actually start, before anything is
/// switched over to it: the expected files must be present, and the staged exe must run
/// its self-test and answer with <see cref="ExitCode"/>.
/// </summary>
internal static class UpdateSelfTest
{
    /// <summary>The exit code a staged copy returns when its self-test passes.</summary>
    public const int ExitCode = 42;

    /// <summary>What's missing from the downloaded copy before it starts. A file the antivirus
    /// deleted on arrival shows up here first.</summary>
    public static System.Collections.Generic.List<string> Missing(System.Func<string, bool> exists)
        => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Needed, n => !exists(n)));

    /// <summary>
    /// The name of the staged folder, used to say which build refused. Everything staged is
    /// named after its own version.
    /// </summary>
    public static string VersionOf(string stagingDir, string stagingRoot)
    {
        try
        {
            // Both paths are made absolute so they compare like with like. For example, root
            // C:\x\staging and dir C:\x\staging\1.5.1\app give "1.5.1\app".
            string rel = Path.GetRelativePath(Path.GetFullPath(stagingRoot), Path.GetFullPath(stagingDir));
            string first = rel.Split('/', '\\')[0];
            // "." means dir is the root itself and ".." means it lies outside it. Either, or an
            // empty result, falls back to the folder's own name.
            return first is "." or ".." or "" ? Path.GetFileName(stagingDir.TrimEnd('\\')) : first;
        }
        catch { return Path.GetFileName((stagingDir ?? "").TrimEnd('\\')); }
    }

    /// <summary>
    /// The program itself and its .config file, which names the .NET Framework it runs on and its
    /// assembly redirects. Without either one the staged copy can't start.
    /// </summary>
    private static readonly string[] Needed =
    {
        "ScamCheckPro.exe",
        "ScamCheckPro.exe.config",
    };

    /// <summary>
    /// Runs the staged copy and waits for it. Any failure to start counts. An antivirus that
    /// deletes or blocks it shows up here as a missing file or a refusal.
    /// </summary>
    public static bool Runs(string stagedDir, out string why)
    {
        why = "";
        // Only stagedDir itself is checked, not its subfolders.
        var missing = Missing(n => File.Exists(Path.Combine(stagedDir, n)));
        if (missing.Count > 0)
        {
            why = "files missing from the download: " + string.Join(", ", missing) + " (antivirus may have removed them)";
            return false;
        }
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(stagedDir, "ScamCheckPro.exe"), "--update-selftest")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = stagedDir              // relative checks inside the app must
            };                                            // find their own files, not this app's
            using var p = Process.Start(psi);
            if (p is null) { why = "it couldn't be started"; return false; }
            // After 45 seconds the whole process tree is killed, so a hung copy doesn't keep
            // running.
            if (!p.WaitForExit(45000))
            {
                try { p.Kill(entireProcessTree: true); } catch (Exception) { }
                why = "it didn't answer within 45 seconds";
                return false;
            }
            // Only 42 counts. An exit code of 0 fails, so a copy that starts and exits normally
            // without running the self-test doesn't pass.
            if (p.ExitCode == ExitCode) return true;
            why = $"it stopped with code {p.ExitCode} (0x{p.ExitCode:X8}) instead of answering; " +
                  "antivirus may have blocked it, or a file is damaged";
            return false;
        }
        catch (Exception ex)
        {
            why = "it couldn't be started: " + ex.Message + " (antivirus may have blocked it)";
            return false;
        }
    }
}
