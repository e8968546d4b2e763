using System;
using System.IO;
using System.Linq;

namespace ScamCheckPro
{
    // Optional turn to save what each check read from the screen into a
    // text file. OFF by itself every time, and it switches OFF on its own
    // after 1 week.
    internal static class CheckRecord
    {
        public static readonly TimeSpan Lasts = TimeSpan.FromDays(7);   // It goes off on its own after this long

        private static string FlagPath => Path.Combine(Log.Dir, "save-checks.flag");
        public static string Folder => Path.Combine(Log.UserDir, "saved-checks");

        /// <summary>It is ON only while the flag file was written recently. The time is
        /// decided against the computer's own clock, so a machine with the clock wound
        /// forward gets this switch off rather than record forever.</summary>
        public static bool On
        {
            // Only the flag's write time counts, never its text. Calling Set(true) again restarts
            // the week, and any file error reads as off.
            get { try { return File.Exists(FlagPath) && IsFresh(File.GetLastWriteTimeUtc(FlagPath), DateTime.UtcNow); } catch { return false; } }
        }

        /// <summary>
        /// The window is half-open and needs setUtc not after nowUtc. Set at 10:00 UTC on day 1, it
        /// is on until just before 10:00 on day 8, and a flag stamped in the future counts as off.
        /// </summary>
        internal static bool IsFresh(DateTime setUtc, DateTime nowUtc) => nowUtc >= setUtc && (nowUtc - setUtc) < Lasts;

        public static void Set(bool on)
        {
            try
            {
                if (on)
                {
                    Directory.CreateDirectory(Log.Dir);
                    File.WriteAllText(FlagPath, "Turned on " + DateTime.Now.ToString("g") + " (switches off after 7 days)");
                }
                else if (File.Exists(FlagPath)) File.Delete(FlagPath);
                Log.Info("Save what each check reads: " + (on ? "on for 7 days" : "off"));
            }
            catch (Exception ex) { Log.Error("save checks switch: " + ex.Message); }
        }

        /// <summary>Saves what a check's screen was seen to say. Does nothing when the
        /// switch is off - and it never throws, because recording must not be able to
        /// disturb a check.</summary>
        public static void Save(string kind, string details, string screenText)
        {
            if (!On) return;
            try
            {
                Directory.CreateDirectory(Folder);
                var text = screenText ?? "";
                if (text.Length > 40000) text = text.Substring(0, 40000);
                // CRLF is folded to LF first, so the second Replace does not double existing CRLF
                // endings.
                File.WriteAllText(
                    Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "-" + kind + ".txt"),
                    details + "\r\n\r\n===== Text read from the screen =====\r\n" + text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                // The file just written counts among the newest forty. A delete that fails is
                // skipped and retried on the next save.
                foreach (var f in new DirectoryInfo(Folder).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Skip(40))
                {
                    try { f.Delete(); } catch { }
                }
            }
            catch (Exception ex) { Log.Error("save check details: " + ex.Message); }
        }
    }
}
