using System.Collections.Generic;

namespace ScamCheckPro;

internal static class FlagGroups
{
    public const string Programs = "Programs and apps";
    public const string StartUp = "Starts with Windows";
    public const string Extensions = "Browser extensions";
    public const string BrowserSettings = "Browser settings";
    public const string Files = "Setup files and shortcuts";
    public const string RemoteSessions = "Remote sessions (connections to this computer)";

    /// <summary>Maps a finding's kind to the group it is shown under.</summary>
    public static string Of(string kind)
    {
        // Trimmed and lower-cased so spacing and letter case never change the group.
        var k = (kind ?? "").Trim().ToLowerInvariant();
        // Checked first, so any kind that mentions an extension goes to Extensions.
        if (k.Contains("extension")) return Extensions;
        if (k == "web browser") return BrowserSettings;
        if (k.StartsWith("starts with windows") || k == "turned off") return StartUp;
        if (k.StartsWith("left in your downloads")) return Files;
        // Unknown, empty or null kinds land here.
        return Programs;
    }

    /// <summary>The group's title with its high-risk and to-check counts, when any.</summary>
    public static string Heading(string group, int highRisk, int check)
    {
        var parts = new List<string>();
        if (highRisk > 0) parts.Add(highRisk + " high risk");
        if (check > 0) parts.Add(check + " to check");
        // Counts of zero or below are left out; e.g. ("Files", 2, 0) gives "Files: 2 high risk".
        return parts.Count == 0 ? group : group + ": " + string.Join(", ", parts);
    }

    /// <summary>
    /// The groups, in priority order.
    /// </summary>
    public static readonly string[] Order =
    {
        Programs, Extensions, StartUp, Files, BrowserSettings,
    };
}
