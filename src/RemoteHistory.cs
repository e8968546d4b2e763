/*
 * Turns the connection lists and logs that TeamViewer, AnyDesk and RustDesk write, plus the
 * checker's own JSON-line journal, into RemoteSession rows with UTC start and end times, who
 * connected, from where, and notes. Each parser splits text with Lines, matches each line against
 * one of the compiled patterns at the bottom, and drops lines that fail to match or to parse.
 * Sessions are records, so changes are made as `with` copies that Replace swaps in at the old
 * copy's index, while AddNote adds to the Notes list in place. For AnyDesk, ParseAnyDeskTrace and
 * ParseAnyDeskConnectionTrace are run separately and joined by MergeAnyDesk, and Combine then adds
 * journal rows that the tools' own rows do not already cover. LengthText and ShortLine turn the
 * finished sessions into report text.
 */
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Media;
using System.Net.Sockets;
using System.Runtime;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace ScamCheckPro
{
    internal static class RemoteHistory
    {
        // How many recent connections each remote-control tool produces in the report.
        public const int ShowPerTool = 3;

        // ──────────────────────────────────────────────────────────────────────
        // Parsers. Each one takes text the tool already wrote down and turns it
        // into sessions. Junk lines are skipped. Keep them strictly as parsers (no I/O).
        // ──────────────────────────────────────────────────────────────────────

        // TeamViewer's incoming connections list, one line per connection:
        // <id> <name> <start dd-MM-yyyy HH:mm:ss> <end dd-MM-yyyy HH:mm:ss> <user> <type> <session id>
        // A file transfer shows in the connection type; the log, below, adds more.
        public static List<RemoteSession> ParseTeamViewerIncoming(string text)
        {
            var result = new List<RemoteSession>();
            foreach (var line in Lines(text))
            {
                // Tabs become spaces so the name captured between the ID and the start time holds
                // no tab characters.
                var t = line.Replace('\t', ' ');
                var m = TvIncomingRx.Match(t);
                if (!m.Success) { continue; }
                // A row without a readable start time is dropped; TryUtc reads the wall time as if
                // it were already UTC.
                var start = RemoteHistory.TryUtc(m.Groups["s"].Value, "dd-MM-yyyy HH:mm:ss", out var s);
                if (!start) { continue; }
                // An unreadable end time keeps the row but leaves its end open.
                DateTime? end = RemoteHistory.TryUtc(m.Groups["e"].Value, "dd-MM-yyyy HH:mm:ss", out var e) ? e : null;
                var who = m.Groups["name"].Value.Trim();
                var type = m.Groups["type"].Value;
                var notes = new List<string>();
                // A type containing "File" gets the transfer note; RemoteControl and RemoteSupport
                // are the ordinary types and get no note; any other type is quoted as written.
                if (type.Contains("File", StringComparison.OrdinalIgnoreCase))
                { notes.Add("It was a file transfer connection (files can be copied to or from this computer)."); }
                else if (type.Length > 0 && !type.Equals("RemoteControl", StringComparison.OrdinalIgnoreCase)
                    && !type.Equals("RemoteSupport", StringComparison.OrdinalIgnoreCase))
                { notes.Add("Connection type: " + type); }
                // Example: ID 123456789 with name PC1 becomes "TeamViewer ID 123 456 789 (PC1)"; a
                // name of "-" is left out. The list holds no address, so From starts empty and
                // AddTeamViewerLog may fill it.
                result.Add(new RemoteSession("TeamViewer", s, end,
                    "TeamViewer ID " + SpaceId(m.Groups["id"].Value) + (who.Length > 0 && who != "-" ? " (" + who + ")" : ""), "",
                    "TeamViewer's list of incoming connections", notes));
            }
            return result;
        }

        // TeamViewer's full log adds what the list lacks: the visitor's address
        // and any file transfer, attached to the session live at that time.
        public static void AddTeamViewerLog(List<RemoteSession> sessions, string text, TimeZoneInfo? tz = null)
        {
            // Log times carry no offset, so they are read in the given zone, which defaults to the
            // machine's.
            tz ??= TimeZoneInfo.Local;
            foreach (var line in Lines(text))
            {
                var m = TvLogRx.Match(line);
                if (!m.Success) { continue; }
                if (!DateTime.TryParseExact(m.Groups["t"].Value, "yyyy/MM/dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var naive)) { continue; }
                DateTime utc;
                // ConvertTimeToUtc throws for a wall time that does not exist in the zone, such as
                // one skipped by a clock change, and that line is then skipped.
                try { utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(naive, DateTimeKind.Unspecified), tz); }
                catch { continue; }
                var rest = m.Groups["rest"].Value;
                // Log lines outside every known session are ignored; the log only adds detail and
                // never creates sessions.
                var hit = SessionAt(sessions, utc);
                if (hit is null) { continue; }
                var ipm = TvIpRx.Match(rest);
                // Only the first address found is kept. Once From is set, later address lines fall
                // through to the transfer check.
                if (ipm.Success && hit.From.Length == 0)
                {
                    Replace(sessions, hit, hit with { From = ipm.Groups["ip"].Value });
                    continue;
                }
                if (TvTransferRx.IsMatch(rest))
                { AddNote(hit, "File transfer: " + Clip(Msg(rest))); }
            }
        }

        // AnyDesk's connections list:
        //    Incoming 2026-07-11, 5:29  Passwd  103314564 <address>:<port>
        public static List<RemoteSession> ParseAnyDeskConnectionTrace(string text)
        {
            var result = new List<RemoteSession>();
            foreach (var line in Lines(text))
            {
                var m = AdConnRx.Match(line);
                // Outgoing rows are skipped, since only connections into this computer count.
                if (!m.Success || !m.Groups["dir"].Value.Equals("Incoming", StringComparison.OrdinalIgnoreCase)) { continue; }
                // The hour may be one digit, so "5:29" is padded to "05:29" to fit HH:mm. The time
                // is read as UTC.
                if (!TryUtc(m.Groups["d"].Value + " " + m.Groups["t"].Value.PadLeft(5, '0'), "yyyy-MM-dd HH:mm", out var s)) { continue; }
                var how = m.Groups["how"].Value;
                // A REJECTED row is still kept, marked refused, so the report can show the
                // attempt.
                var refused = how.Equals("REJECTED", StringComparison.OrdinalIgnoreCase);
                var notes = new List<string>();
                if (how.Equals("Passwd", StringComparison.OrdinalIgnoreCase) || how.Equals("Token", StringComparison.OrdinalIgnoreCase))
                { notes.Add("Let in WITHOUT anyone clicking Accept (unattended access with a saved password). Whoever has that password can connect any time."); }
                // The list gives no end time or address.
                result.Add(new RemoteSession("AnyDesk", s, null,
                    "AnyDesk ID " + SpaceId(m.Groups["id"].Value),
                    "", "AnyDesk's connection list", notes, refused));
            }
            return result;
        }

        // AnyDesk's log of a connection (ad.trace):
        //    [DBUG] 2026-07-11 04:54:43.019 [DelayedScheduler] Accept request from 103314564.
        //    [INFO] 2026-07-11 04:54:44.947 [Incoming Connection] Accepting the connect request!
        //    [INFO] 2026-07-11 06:22:34.193 [Session] Logged in from [<address>] (GMT+0100)
        public static List<RemoteSession> ParseAnyDeskTrace(string text)
        {
            var result = new List<RemoteSession>();
            // live is the connection being built; lastRequestId and lastRequestUtc remember the
            // most recent "Accept request from" line so a later start line can name who asked.
            RemoteSession? live = null;
            var lastRequestId = "";
            var lastRequestUtc = DateTime.MinValue;
            foreach (var line in Lines(text))
            {
                var m = AdTraceRx.Match(line);
                if (!m.Success || !TryUtc(m.Groups["t"].Value, "yyyy-MM-dd HH:mm:ss", out var t)) { continue; }
                var rest = m.Groups["rest"].Value;
                var req = AdRequestRx.Match(rest);
                if (req.Success) { lastRequestId = req.Groups["id"].Value; lastRequestUtc = t; }
                if (AdStartRx.IsMatch(rest))
                {
                    // The requesting ID is used only if the request came at most three minutes
                    // before this start line. Example: a request at 04:54:43 and an accept at
                    // 04:54:44 are one second apart, so the ID is used.
                    var who = lastRequestId.Length > 0 && t - lastRequestUtc <= TimeSpan.FromMinutes(3) ? lastRequestId : "";
                    var ip = AdIpRx.Match(rest);
                    // Start lines within three minutes belong to one connection: keep one row,
                    // and keep taking whatever details turn up.
                    if (live is not null && t - live.StartUtc > TimeSpan.FromMinutes(3)) { live = null; }
                    if (live is null)
                    {
                        live = new RemoteSession("AnyDesk", t, null,
                            who.Length > 0 ? "AnyDesk ID " + SpaceId(who) : "",
                            ip.Success ? ip.Groups["ip"].Value.Trim('[', ']') : "",
                            "AnyDesk's log", new List<string>());
                        result.Add(live);
                    }
                    else
                    {
                        // Blank fields are filled from later lines. live must point to the new
                        // copy, because Replace finds entries by equality and the old copy no
                        // longer matches the list entry.
                        if (live.Who.Length == 0 && who.Length > 0) { var v = live with { Who = "AnyDesk ID " + SpaceId(who) }; Replace(result, live, v); live = v; }
                        if (live.From.Length == 0 && ip.Success) { var v = live with { From = ip.Groups["ip"].Value.Trim('[', ']') }; Replace(result, live, v); live = v; }
                    }
                    continue;
                }
                // An end line closes the live session; end lines with no live session are ignored.
                if (live is not null && AdEndRx.IsMatch(rest))
                { var v = live with { EndUtc = t }; Replace(result, live, v); live = null; continue; }
                // The note goes into the Notes list that the copies share, so it shows in the row
                // held in result.
                if (live is not null && AdTransferRx.IsMatch(rest))
                { AddNote(live, "File transfer: " + Clip(Msg(rest))); }
            }
            return result;
        }

        // Joins a session from AnyDesk's log (timed to the second) with the one-minute
        // line in the connection list. Matched by time (three minutes either way), never
        // by who. One connection = one row, whichever signal sees it.
        public static List<RemoteSession> MergeAnyDesk(List<RemoteSession> trace, List<RemoteSession> conn)
        {
            var used = new HashSet<RemoteSession>();
            var all = new List<RemoteSession>();
            // Trace rows are taken oldest first, and a trace row within three minutes of a row
            // already kept is dropped as the same connection.
            foreach (var t in trace.OrderBy(x => x.StartUtc))
            {
                if (all.Any(r => Math.Abs((r.StartUtc - t.StartUtc).TotalMinutes) <= 3)) { continue; }
                // Picks the nearest unused, non-refused list row within three minutes. Example:
                // for a trace start of 04:54:44, list rows at 04:54 (44 s away) and 04:57 (136 s
                // away) qualify, and 04:54 wins.
                var c = conn.Where(x => !x.Refused && !used.Contains(x) && Math.Abs((x.StartUtc - t.StartUtc).TotalMinutes) <= 3)
                            .OrderBy(x => Math.Abs((x.StartUtc - t.StartUtc).TotalSeconds)).FirstOrDefault();
                // Marking the row used stops it from joining a second trace row or being added
                // again below.
                if (c is not null) { used.Add(c); }
                // The log's details win where they exist; the list fills in the ID and adds its notes.
                all.Add(t with
                {
                    Who = t.Who.Length > 0 ? t.Who : c?.Who ?? "",
                    Notes = (c?.Notes ?? new List<string>()).Concat(t.Notes).Distinct().ToList(),
                    Source = c is not null ? "AnyDesk's log and connection list" : t.Source,
                });
            }
            // Unused list rows are added if refused, or if no kept row is within three minutes of
            // them.
            foreach (var c in conn.Where(x => !used.Contains(x)))
            {
                if (c.Refused || !all.Any(r => Math.Abs((r.StartUtc - c.StartUtc).TotalMinutes) <= 3))
                { all.Add(c); }
            }
            // Newest first.
            return all.OrderByDescending(x => x.StartUtc).ToList();
        }

        // RustDesk's log:
        //   [2026-07-11 05:32:24.964 +01:00] ... Connection opened from <address>:<port>
        //   [2026-07-11 05:33:52.699 +01:00] ... Connection closed
        // A close ends the connection opened last.
        public static List<RemoteSession> ParseRustDesk(string text)
        {
            var result = new List<RemoteSession>();
            RemoteSession? live = null;
            foreach (var line in Lines(text))
            {
                var m = RdRx.Match(line);
                if (!m.Success || !DateTime.TryParseExact(m.Groups["t"].Value, "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var wall)) { continue; }
                DateTime t;
                // The offset is applied by hand. Example: 05:32:24 at +01:00 becomes 04:32:24 UTC.
                // For "-05:00", TryParse gives minus five hours, which is negated again, so five
                // hours are added.
                if (m.Groups["z"].Success && TimeSpan.TryParse(m.Groups["z"].Value.TrimStart('+'), System.Globalization.CultureInfo.InvariantCulture, out var z))
                { t = DateTime.SpecifyKind(wall - (m.Groups["z"].Value.StartsWith("-") ? -z.Duration() : z.Duration()), DateTimeKind.Utc); }
                else { t = wall.ToUniversalTime(); }
                var rest = m.Groups["rest"].Value;
                var op = RdOpenRx.Match(rest);
                if (op.Success)
                {
                    // The first pattern branch matches only at the end of a line and leaves out a
                    // final dot; the other branch captures mid-line. Any trailing dot is trimmed
                    // either way.
                    var peer = (op.Groups["ip"].Success ? op.Groups["ip"].Value : op.Groups["ip2"].Value).TrimEnd('.');
                    // Only a single colon means host:port; an IPv6 address keeps its colons.
                    var last = peer.LastIndexOf(':');
                    // Example: "a.b.c.d:21118" becomes "a.b.c.d", while an address with several
                    // colons is left whole.
                    if (last > 0 && peer.Count(c => c == ':') == 1) { peer = peer[..last]; }
                    var s = new RemoteSession("RustDesk", t, null, "", peer,
                        "RustDesk's log", new List<string>());
                    result.Add(s);
                    // A new open replaces live, so an earlier connection that had no close keeps
                    // an open end.
                    live = s;
                    continue;
                }
                if (live is not null && RdCloseRx.IsMatch(rest))
                { Replace(result, live, live with { EndUtc = t }); live = null; continue; }
            }
            return result;
        }

        /// <summary>
        /// Kinds of event that Pair turns into sessions.
        /// </summary>
        public enum Ev { Start, End, Note }

        // Joins start/end events into sessions by key; a note without an open session
        // goes to the session live at its time.
        public static List<RemoteSession> Pair(string tool, string source, IEnumerable<(DateTime t, Ev k, string key, string who, string from, string note)> events)
        {
            var result = new List<RemoteSession>();
            var open = new Dictionary<string, RemoteSession>();
            // Events are handled in time order whatever order the caller gives.
            foreach (var e in events.OrderBy(x => x.t))
            {
                // A null key becomes "", so keyless events share one slot.
                var key = e.key ?? "";
                if (e.k == Ev.Start)
                {
                    // A second start for the same key less than a minute after the open one is
                    // treated as a repeat. A later start opens a new row, and the earlier row
                    // keeps an open end.
                    if (open.TryGetValue(key, out var existing) && e.t - existing.StartUtc < TimeSpan.FromMinutes(1)) { continue; }
                    var s = new RemoteSession(tool, e.t, null, e.who ?? "", e.from ?? "", source, new List<string>());
                    result.Add(s); open[key] = s;
                    continue;
                }
                // An end with no open session for its key is dropped.
                if (e.k == Ev.End && open.TryGetValue(key, out var o))
                { Replace(result, o, o with { EndUtc = e.t }); open.Remove(key); continue; }
                if (e.k == Ev.Note)
                {
                    // A note goes to the open session with its key, or else to whichever session
                    // covers its time; blank notes are dropped.
                    var target = open.TryGetValue(key, out var found) ? found : SessionAt(result, e.t);
                    if (target is not null && !string.IsNullOrWhiteSpace(e.note)) { AddNote(target, Clip(e.note!)); }
                }
            }
            return result;
        }


        // On Spot Scam Check Pro's own record of connections it saw, one JSON line each.
        // It cannot tell who connected; saying so is the point.
        public sealed record JournalLine(string Tool, string Kind, DateTime StartUtc, DateTime? EndUtc);
        public static List<RemoteSession> ParseJournal(IEnumerable<string> lines)
        {
            // Rows are keyed by tool and exact start tick, so repeated lines for one connection
            // fold into one row.
            var open = new Dictionary<string, RemoteSession>();
            foreach (var raw in lines)
            {
                try
                {
                    // Malformed JSON throws and is caught below.
                    var j = JsonSerializer.Deserialize<JournalLine>(raw);
                    if (j is null || string.IsNullOrWhiteSpace(j.Tool)) { continue; }

                    // SpecifyKind only labels the time as UTC and does not shift it.
                    var start = DateTime.SpecifyKind(j.StartUtc, DateTimeKind.Utc);
                    var end = j.EndUtc is { } z ? DateTime.SpecifyKind(z, DateTimeKind.Utc) : (DateTime?)null;
                    // The same start seen again may bring the end time.
                    var id = $"{j.Tool}|{start.Ticks}";
                    // A repeat line can only add or change the end time; its Kind and any missing
                    // end are ignored.
                    if (open.TryGetValue(id, out var s)) { if (end is not null) { open[id] = s with { EndUtc = end }; } continue; }
                    var notes = new List<string>();
                    // Kind "Sharing" and "Open" get a note; other kinds add none.
                    if (j.Kind == "Sharing") { notes.Add("Screen sharing (the other side could see the screen)."); }
                    if (j.Kind == "Open") { notes.Add("The program was open on screen (On Spot Scam Check Pro couldn't tell whether someone was connected)."); }
                    open[id] = new RemoteSession(j.Tool, start, end, "", "", "On Spot Scam Check Pro's own record", notes);
                }
                catch
                {
                    // A line cut mid-write is skipped.
                }
            }
            // Newest first.
            return open.Values.OrderByDescending(x => x.StartUtc).ToList();
        }

        // The tools' own sessions, plus the checker's records where they do not already say the same thing.
        public static List<RemoteSession> Combine(IEnumerable<RemoteSession> primary, IEnumerable<RemoteSession> journal)
        {
            var merged = primary.ToList();
            foreach (var j in journal)
            {
                // A journal row matches any non-refused tool row that started within three minutes
                // either side of it.
                var match = merged.FirstOrDefault(r => !r.Refused && Math.Abs((r.StartUtc - j.StartUtc).TotalMinutes) <= 3
                    || !r.Refused && r.EndUtc is null && j.StartUtc >= r.StartUtc && j.StartUtc - r.StartUtc <= TimeSpan.FromMinutes(3));
                // A journal row with no match is added as its own row.
                if (match is null) { merged.Add(j); continue; }
                // The tool gave no end time; the checker's record does.
                if (match.EndUtc is null && j.EndUtc is not null)
                { Replace(merged, match, match with { EndUtc = j.EndUtc, Notes = match.Notes.Concat(new[] { "End time from On Spot Scam Check Pro's own record." }).ToList() }); }
            }
            return merged.OrderByDescending(x => x.StartUtc).ToList();
        }

        // Line used by the checker and the narrative: "3 minutes", "1 hour 20 minutes", "less than a minute".
        public static string LengthText(TimeSpan? t)
        {
            // No length gives "", which ShortLine treats as not recorded.
            if (t is not { } x) { return ""; }
            // Anything under a minute, including a negative length, reads "less than a minute".
            if (x.TotalMinutes < 1) { return "less than a minute"; }
            // Whole hours include any days, and seconds are dropped. Example: 80 minutes gives h =
            // 1 and m = 20, so "1 hour 20 minutes"; 2 hours exactly gives "2 hours"; 3 minutes 59
            // seconds gives "3 minutes".
            var h = (int)x.TotalHours;
            var m = x.Minutes;
            if (h == 0) { return m + (m == 1 ? " minute" : " minutes"); }
            return h + (h == 1 ? " hour" : " hours") + (m > 0 ? " " + m + (m == 1 ? " minute" : " minutes") : "");
        }

        // One line per past connection, for the checker and the narrative.
        public static string ShortLine(RemoteSession s)
        {
            // The clock time is shown in local time, for example "5:29 AM"; the date part comes
            // from DateText.Mdy.
            var when = s.StartUtc.ToLocalTime();
            var date = DateText.Mdy(s.StartUtc) + " " + when.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            // A refused attempt gets its own wording and no length.
            if (s.Refused) { return date + ": someone tried to connect" + (s.Who.Length > 0 ? " (" + s.Who + ")" : "") + " and was refused"; }
            var len = LengthText(s.Length);
            // LengthText returns "" only for a null length, so this wording appears only when no
            // end time was found.
            return date + (len.Length > 0 ? " for " + len : " (how long isn't recorded)") + (s.Who.Length > 0 ? ", from " + s.Who : "");
        }

        // The past connections to show for one tool: the `ShowPerTool` most recent
        // people actually let in. A refused try isn't a remote-access session.
        public static List<RemoteSession> Latest(ToolHistory t, int n = ShowPerTool)
            => t.Sessions.Where(s => !s.Refused).OrderByDescending(s => s.StartUtc).Take(n).ToList();

        /// <summary>
        /// Removes NUL and byte-order-mark characters, splits on line feeds and trims a trailing
        /// carriage return, so both line-ending styles work. Null text gives a single empty line.
        /// </summary>
        internal static IEnumerable<string> Lines(string text)
            => (text ?? "").Replace("\0", "").Replace("\uFEFF", "").Split('\n').Select(l => l.TrimEnd('\r'));

        /// <summary>
        /// Text with no offset is read as UTC, and the result is marked Utc.
        /// </summary>
        private static bool TryUtc(string s, string fmt, out DateTime utc)
        {
            var ok = DateTime.TryParseExact(s, fmt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out utc);
            if (ok) { utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc); }
            return ok;
        }

        /// <summary>
        /// Digit-only IDs of seven or more digits are grouped in threes from the right: "103314564"
        /// becomes "103 314 564" and "1234567" becomes "1 234 567". Anything else is returned
        /// unchanged.
        /// </summary>
        internal static string SpaceId(string id)
        {
            if (!id.All(char.IsDigit) || id.Length < 7) { return id; }
            var groups = new List<string>();
            for (var i = id.Length; i > 0; i -= 3) { groups.Insert(0, id[Math.Max(0, i - 3)..i]); }
            return string.Join(" ", groups);
        }

        /// <summary>
        /// A session covers one minute before its start to one minute after its end, or four hours
        /// past its start if it has no end. Refused rows never match, and among overlapping
        /// sessions the latest start wins.
        /// </summary>
        private static RemoteSession? SessionAt(List<RemoteSession> list, DateTime utc)
            => list.Where(s => !s.Refused && utc >= s.StartUtc.AddMinutes(-1) && utc <= (s.EndUtc ?? s.StartUtc.AddHours(4)).AddMinutes(1))
                   .OrderByDescending(s => s.StartUtc).FirstOrDefault();

        /// <summary>
        /// IndexOf compares records by value; if the old copy is not found, the list is left
        /// unchanged.
        /// </summary>
        private static void Replace(List<RemoteSession> list, RemoteSession old, RemoteSession now)
        {
            var i = list.IndexOf(old);
            if (i >= 0) { list[i] = now; }
        }

        /// <summary>
        /// Changes the list in place, skips exact duplicates and stops at 40 notes per session.
        /// </summary>
        private static void AddNote(RemoteSession s, string note)
        {
            if (s.Notes.Count < 40 && !s.Notes.Contains(note)) { s.Notes.Add(note); }
        }

        /// <summary>
        /// Keeps the text after the first " - " separator, or the whole text if there is none.
        /// </summary>
        private static string Msg(string rest)
        {
            var i = rest.IndexOf(" - ", StringComparison.Ordinal);
            return (i >= 0 ? rest[(i + 3)..] : rest).Trim();
        }

        /// <summary>
        /// Collapses runs of whitespace, then cuts to max characters plus an ellipsis, so a clipped
        /// result is max + 1 long.
        /// </summary>
        internal static string Clip(string s, int max = 220)
        {
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            return s.Length <= max ? s : s[..max] + "…";
        }

        /// <summary>
        /// Anchored at both ends: the ID has 6 to 12 digits, the name is matched lazily, the user
        /// column may be empty, and both the type and the session ID are required.
        /// </summary>
        private static readonly Regex TvIncomingRx = new(@"^\s*(?<id>\d{6,12})\s+(?<name>.*?)\s+(?<s>\d{2}-\d{2}-\d{4} \d{2}:\d{2}:\d{2})\s+(?<e>\d{2}-\d{2}-\d{4} \d{2}:\d{2}:\d{2})\s+(?<user>\S*)\s+(?<type>\S+)\s+(?<sid>\S+)\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Any fractional seconds after the time are matched and dropped.
        /// </summary>
        private static readonly Regex TvLogRx = new(@"^(?<t>\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2})(?:\.\d+)?\s+(?<rest>.*)$", RegexOptions.Compiled);
        private static readonly Regex TvTransferRx = new(@"Send file|Write file|Download from|Upload|file transfer|FileTransfer|ReceiveFile|SendFile", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Both branches fill the group "ip": a bracketed address with colons, or a dotted
        /// four-part address.
        /// </summary>
        private static readonly Regex TvIpRx = new(@"punch received a=(?:\[(?<ip>[0-9a-fA-F:.]+)\]|(?<ip>\d{1,3}(?:\.\d{1,3}){3}))", RegexOptions.Compiled);
        /// <summary>
        /// The hour may have one or two digits, and the ID is 5 to 12 digits or an address
        /// containing "@".
        /// </summary>
        private static readonly Regex AdConnRx = new(@"^\s*(?<dir>Incoming|Outgoing)\s+(?<d>\d{4}-\d{2}-\d{2}),\s*(?<t>\d{1,2}:\d{2})\s+(?<how>\S+)\s+(?<id>\d{5,12}|\S+@\S+)(?:\s+(?<id2>\S+))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AdTraceRx = new(@"^\s*(?<lvl>[a-z]+)\s+(?<t>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})(?:\.\d+)?\s+(?<rest>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AdRequestRx = new(@"Accept request from (?<id>\d{5,12})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AdStartRx = new(@"Accepting the connect request|Accepting from|Incoming session request|Logged in from", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The address is matched lazily so a trailing ":port" is left out; brackets stay in and
        /// are trimmed by the caller.
        /// </summary>
        private static readonly Regex AdIpRx = new(@"Logged in from (?<ip>[0-9a-fA-F:.\[\]]+?)(?::\d+)?(?:\s|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AdEndRx = new(@"\bSession (?:stopped|closed|ended|terminated)\b|\bsession is closed\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AdTransferRx = new(@"app\.prepare_task|app\.local_file_transfer|app\.ft_src_session|app\.ft_dst_session|file_transfer|Preparing files|Download started|Upload started", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The offset group z is optional, and ParseRustDesk falls back to local time without it.
        /// </summary>
        private static readonly Regex RdRx = new(@"^\[(?<t>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})(?:\.\d+)?\s*(?<z>[+-]\d{2}:\d{2})?\]\s*(?<rest>.*)$", RegexOptions.Compiled);
        private static readonly Regex RdOpenRx = new(@"Connection opened from (?<ip>\S+?)\.?$|Connection opened from (?<ip2>\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RdCloseRx = new(@"Connection closed", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
