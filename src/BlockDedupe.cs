using System;
using System.Collections.Generic;

namespace ScamCheckPro
{
    /// <summary>
    /// One "we blocked this" card at a time.
    ///
    /// Two different banners must both appear, but the same banner must not appear again while it
    /// is still open or within a short window after it was shown.
    /// </summary>
    internal sealed class BlockDedupe
    {
        /// <summary>How long one store or one site gets to raise a card. Long enough that a page
        /// firing several warnings as it finishes loading only raises one.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Kept for the life of the instance: one entry per distinct key, never pruned.
        /// </summary>
        private readonly Dictionary<string, DateTime> _last = new Dictionary<string, DateTime>();
        private readonly HashSet<string> _open = new HashSet<string>();
        private readonly object _gate = new object();

        /// <summary>
        /// Kind and subject together, so two kinds of thing can share a name without being the
        /// same card. A site ignores a leading "www." and a trailing slash.
        /// </summary>
        internal static string Key(string kind, string subject)
        {
            string s = (subject ?? "").Trim().ToLowerInvariant();
            if (kind == "site") { if (s.StartsWith("www.")) s = s.Substring(4); s = s.TrimEnd('/'); }
            return kind + "|" + s;
        }

        public bool ShouldShow(string kind, string subject, DateTime now)
        {
            string key = Key(kind, subject);
            lock (_gate)
            {
                // An open card blocks its key until Closed is called, however long ago it was
                // shown.
                if (_open.Contains(key)) return false;   // still up
                // The window counts from when the card was shown, not when it closed. Example:
                // shown at 0 s, closed at 3 s; a repeat at 5 s is dropped and one at 9 s shows.
                if (_last.TryGetValue(key, out DateTime seen) && now - seen < Window) return false;
                _last[key] = now;
                _open.Add(key);
                return true;
            }
        }

        /// <summary>The card is gone, so the next block for it is news again.</summary>
        public void Closed(string kind, string subject) { lock (_gate) _open.Remove(Key(kind, subject)); }
    }
}
