/*
 * Builds the log wording for a browser freezing and recovering, plus a plain-text freeze report
 * built from log lines. Report finds lines by the exact phrases that Started and Ended write, so
 * changing those phrases changes what Report counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ScamCheckPro
{
    /// <summary>
    /// The words and the report for "a browser stopped responding".
    /// Pure functions, so it can be read and checked without running anything.
    /// </summary>
    internal static class HangText
    {
        /// <summary>
        /// Known process names get a display name; any other name is returned unchanged.
        /// </summary>
        public static string Pretty(string proc) => proc switch
        {
            "chrome"  => "Chrome",
            "msedge"  => "Edge",
            "brave"   => "Brave",
            "firefox" => "Firefox",
            "opera"   => "Opera",
            "vivaldi" => "Vivaldi",
            _         => proc,
        };

        public static string Started(string proc, string title, string reading)
        {
            var t = (title ?? "").Trim();
            // A 100-character title keeps its first 80 characters plus an ellipsis.
            if (t.Length > 80) t = t.Substring(0, 80) + "…";
            // Report counts a freeze as happening during a read only when the line contains "WAS
            // reading it", so a null or empty reading yields the other sentence.
            return "BROWSER NOT RESPONDING: " + Pretty(proc) + " stopped responding"
                + (t.Length > 0 ? " (window \"" + t + "\")" : "") + ". "
                + (string.IsNullOrEmpty(reading)
                    ? "Scam Check Pro was NOT reading it at that moment."
                    : "Scam Check Pro WAS reading it at that moment: " + reading + ".");
        }

        public static string Ended(string proc, TimeSpan howLong) =>
            "BROWSER RESPONDING AGAIN: " + Pretty(proc) + " answered again after "
            + Math.Max(1, (int)Math.Round(howLong.TotalSeconds)) + " s.";

        public static string Report(IEnumerable<string> logLines, string appName)
        {
            // The matching lines keep their log order and are printed unchanged after the summary.
            var rel = logLines.Where(l => l.Contains("BROWSER NOT RESPONDING")
                                       || l.Contains("BROWSER RESPONDING AGAIN")
                                       || l.Contains("Slow screen read")
                                       || l.Contains("Screen reading of browsers"))
                              .ToList();
            int n = rel.Count(l => l.Contains("BROWSER NOT RESPONDING"));
            int whileReading = rel.Count(l => l.Contains("BROWSER NOT RESPONDING") && l.Contains("WAS reading it"));
            int slow = rel.Count(l => l.Contains("Slow screen read"));

            var sb = new StringBuilder();
            sb.AppendLine(appName + " - browser freezes");
            sb.AppendLine(new string('=', 40));
            if (n == 0)
            {
                sb.AppendLine("No browser has stopped responding since this log started.");
            }
            else
            {
                sb.AppendLine("A browser stopped responding " + n + " time" + (n == 1 ? "" : "s") + ".");
                // With 3 freezes, 0 during reads, 3 during reads, or 1 during a read pick the
                // first, second or third sentence respectively.
                sb.AppendLine(whileReading == 0
                    ? "Scam Check Pro was not reading the browser at any of those moments, so they are probably not caused by it."
                    : whileReading == n
                        ? "Scam Check Pro was reading the browser EVERY time. Send this file to Harbor Lane Support."
                        : "Scam Check Pro was reading the browser " + whileReading + " of those times. Send this file to Harbor Lane Support.");
            }
            if (slow > 0) sb.AppendLine("Slow screen reads (over 1.5 s): " + slow + ".");
            sb.AppendLine();
            foreach (var l in rel) sb.AppendLine(l);
            return sb.ToString();
        }
    }
}
