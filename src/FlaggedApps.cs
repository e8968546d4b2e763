using System.Text.RegularExpressions;

namespace ScamCheckPro;

internal static class FlaggedApps
{
    /// <summary>
    /// Any standalone word "browser" matches unless " assistant" follows it; null input never
    /// matches.
    /// </summary>
    static readonly Regex JunkBrowserRx = new Regex(
        "onelaunch|wavesor|wave browser|chromstera|artura|carbonate"
        + "|chedot|palikan|olcinium|webnavigator|web navigator|browserair"
        + "|tortuga|qword|kingpin|blazer"
        + "|\\bbrowser\\b(?! assistant)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static bool IsJunkBrowser(string text) => JunkBrowserRx.IsMatch(text ?? "");
}
