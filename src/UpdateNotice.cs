using System;
using System.IO;
namespace ScamCheckPro {
/// <summary>
/// A check can find a release that is not installed straight away. The menu
/// item below makes that wait visible: the technician can see the machine
/// will update itself, and can start it with one click.
/// The note lives in the tray's data folder only, keyed to the version it
/// was written for.
/// </summary>
internal static class UpdateNotice {
    /// <summary>
    /// When set, this replaces the note's path.
    /// </summary>
    internal static string? FileOverride;
    private static string FilePath => FileOverride
        ?? Path.Combine(Log.Dir, "update-available.txt");

    /// <summary>Only a note for a NEWER build counts: an old one left behind must never raise this.</summary>
    internal static Version? Pending(string? fileText, Version current) =>
        Version.TryParse((fileText ?? "").Trim(), out var v) && v > current ? v : null;

    /// <summary>
    /// A note for the running build or an older one reads as null. For example, "1.2.0" while 1.2.0
    /// runs gives null.
    /// </summary>
    internal static Version? Read(Version current) {
        try { return File.Exists(FilePath) ? Pending(File.ReadAllText(FilePath), current) : null; }
        catch { return null; }
    }
    internal static void Write(string version) {
        // The data folder may not exist yet.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, version); }
        catch { /* a missing note only delays the link */ }
    }
    internal static void Clear() {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    /// <summary>
    /// ToString(3) shows major.minor.build, e.g. "version 1.4.2 is ready". Result code 1 and any
    /// other unlisted code get the "may not be running" line.
    /// </summary>
    internal static string LinkText(Version? newer) => newer is null
        ? "Check for updates"
        : "Update now (version " + newer.ToString(newer.Build < 0 ? 2 : 3) + " is ready)";

    /// <summary>The plain-English result line the check window shows (code from the tray's 'check-update now' verb).</summary>
    internal static string ResultText(int code) => code switch {
        0 => "A new version is installing. This program will restart in a moment.",
        2 => "You have the newest version.",
        3 => "Couldn't check. Make sure this computer is online and try again.",
        4 => "Automatic updates aren't set up on this computer.",
        5 => "No update has been published yet. You have the newest version.",
        _ => "Couldn't check right now. The protection app may not be running."
    };
}
}
