using System;
using System.Globalization;
using System.IO;
namespace ScamCheckPro {
/// <summary>
/// Remembers a version whose update failed, so the same failing install is not
/// retried over and over before <see cref="RetryAfter"/> has passed.
///
/// Decisions that stay testable are kept here; file I/O is a thin wrapper.
/// </summary>
internal static class UpdateFailures {
    /// <summary>
    /// The wait is counted from the recorded failure time.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromHours(6);
    // Files a successful swap left beside replaced tools.
    public const string AsideSuffix = ".old-update";
    public static string FilePath => Path.Combine(ScamCheckPro.Log.Dir, "update-failed.txt");

    /// <summary>True while the same version failed recently and we must not try it again yet.</summary>
    public static bool ShouldWait(string? fileText, string version, DateTime nowUtc, out DateTime retryAtUtc) {
        retryAtUtc = default;
        // No file or a blank file means nothing to wait for.
        if (string.IsNullOrWhiteSpace(fileText)) return false;
        var parts = fileText.Trim().Split('|');
        // The record is "version|timestamp". A failure of another version, compared ignoring case
        // and outer spaces, does not hold this one back. An extra '|' makes the record ignored.
        if (parts.Length != 2 || !parts[0].Trim().Equals(version.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        // An unreadable timestamp means no wait, so a damaged file cannot block updates.
        if (!DateTime.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out var t)) return false;
        // Example: a failure at 08:00 UTC gives a retry at 14:00 UTC.
        retryAtUtc = t.ToUniversalTime() + RetryAfter;
        return nowUtc < retryAtUtc;
    }

    /// <summary>
    /// The "o" round-trip format matches the RoundtripKind parse in ShouldWait.
    /// </summary>
    public static string Format(string version, DateTime utc) => version + "|" + utc.ToString("o");


    public static string? Read() {
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
        catch { return null; }
    }
    /// <summary>
    /// This overwrites, so only the latest failure is remembered.
    /// </summary>
    public static void Record(string version) {
        try { File.WriteAllText(FilePath, Format(version, DateTime.UtcNow)); }
        catch { }
    }
    public static void Clear() {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    /// <summary>
    /// Deletes the files named *.old-update under the install folder. Files
    /// still in use simply fail to delete and are left for a later run.
    /// </summary>
    public static void CleanAside(string installDir) {
        try {
            // Subfolders are searched too. The inner catch keeps one locked file from stopping the
            // rest.
            foreach (var f in Directory.EnumerateFiles(installDir, "*" + AsideSuffix, SearchOption.AllDirectories)) {
                try { File.Delete(f); } catch { }
            }
        } catch { }
    }
}
}
