using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
namespace ScamCheckPro {
/// <summary>
/// Which release this computer is allowed to take. "" = stable, which is ALL of
/// a fleet unless an operator deliberately asks for the other word.
/// </summary>
internal static class UpdateChannel {
    /// <summary>
    /// When set, this replaces the channel-file path.
    /// </summary>
    internal static string? FileOverride;
    private static string FilePath => FileOverride
        ?? Path.Combine(ScamCheckPro.Log.Dir, "update-channel.txt");

    /// <summary>Which manifest to read first. Only an early PC ever tries the beta one.</summary>
    internal static string[] ManifestNames(bool early) =>
        early ? ["manifest-beta.json", "manifest.json"] : ["manifest.json"];

    /// <summary>
    /// Picks the newest candidate that parses. An unparseable version is skipped,
    /// never treated as newest: a manifest we cannot read must not be able to
    /// crown itself.
    /// </summary>
    internal static int Pick(IReadOnlyList<string> versions) {
        // Returns -1 when nothing parses. Only a strictly greater version replaces the best, so
        // ties keep the earlier index. ["1.2","x","1.10"] gives 2, because Version compares
        // numerically.
        int best = -1; Version? bestV = null;
        for (int i = 0; i < versions.Count; i++)
            if (Version.TryParse(versions[i], out var v) && (bestV is null || v > bestV))
                { best = i; bestV = v; }
        return best;
    }

    /// <summary>True only for a PC that asked for test releases, in its settings or in the channel file. An unreadable file counts as stable.</summary>
    public static bool IsEarly(AppConfig cfg) {
        // The setting is trimmed and ignores case. The file must read exactly "beta" after
        // trimming.
        if (string.Equals((cfg.UpdateChannel ?? "").Trim(), "beta", StringComparison.OrdinalIgnoreCase)) return true;
        try { return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "beta"; }
        catch { return false; }
    }

    /// <summary>
    /// Records the channel only on a change, and never creates the file for a
    /// stable PC - the default is simply its absence. A stable PC that still has
    /// an old file from a test is put back.
    /// </summary>
    public static void Remember(bool early) {
        try {
            string word = early ? "beta" : "stable";
            // If the file already holds the wanted word, nothing is written.
            if (File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == word) return;
            // A stable PC with no file needs nothing, because absence already means stable.
            if (!early && !File.Exists(FilePath)) return;
            // The data folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, word);
            Log.Info(early ? "update channel: early (test) updates are on for this PC." : "update channel: normal updates.");
        } catch (Exception ex) { Log.Warn("update channel: " + ex.Message); }
    }
}
}
