/*
 * Renders a self-contained HTML page describing remote-control sessions, grouped by tool, and
 * returns it as a string without writing it anywhere. Build writes the head and a section for each
 * visible tool, and picks the recent sessions through RemoteHistory. For each of those sessions,
 * Session takes its time windows from ActivityText, splits the recorded activity into during and
 * after, and calls Part once for each half. Build finishes with fixed guidance text. Every value
 * that comes from records or configuration passes through E for HTML encoding before it reaches
 * the page.
 */
using System.Net;
using System.Text;

namespace ScamCheckPro;

/// <summary>Builds the HTML remote-connection report: browser + CSS only, no JavaScript, nothing from the network.</summary>
internal static class SessionReport
{
    /// <summary>
    /// Partial adds a note about admin-only records not being read. OnlyTool limits the page to one
    /// tool name, compared case-insensitively, and null shows every tool. NowUtc is both the "Made"
    /// time and the latest end of an "after" window.
    /// </summary>
    public sealed record Options(string AppName, string HelpText, bool Partial, DateTime NowUtc, string? OnlyTool = null);

    /// <summary>
    /// Inlined because the page's Content-Security-Policy permits only inline styles; the media
    /// query swaps the palette for dark mode.
    /// </summary>
    const string Css = @"
:root{--bg:#f4f6f9;--card:#fff;--fg:#1b2430;--muted:#5d6b7c;--brand:#0466C8;--red:#b3261e;--redbg:#fdecea;--amber:#8a5a00;--amberbg:#fff4dc;--green:#1e7b3a;--line:#dde3ea}
@media (prefers-color-scheme:dark){:root{--bg:#12161c;--card:#1b222b;--fg:#e8edf3;--muted:#9aa7b6;--brand:#5aa7f0;--red:#ff8a80;--redbg:#3a1f1d;--amber:#ffcc66;--amberbg:#33290f;--green:#7fd69b;--line:#2c3642}}
body{margin:0;background:var(--bg);color:var(--fg);font:17px/1.5 'Segoe UI',system-ui,sans-serif}
main{max-width:860px;margin:0 auto;padding:24px 16px 48px}
header .brand{color:var(--brand);font-weight:700;letter-spacing:.04em;text-transform:uppercase;font-size:13px}
h1{font-size:28px;margin:4px 0 4px}h2{font-size:23px;margin:28px 0 6px}h3{font-size:19px;margin:0 0 4px}h4{font-size:16px;margin:18px 0 6px;color:var(--brand)}
.muted{color:var(--muted)}.small{font-size:14px}.big{font-size:18px;margin:2px 0}
.card{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:16px 18px;margin:14px 0}
.card.warn{border-left:6px solid var(--red)}.card.ok{border-left:6px solid var(--green)}
.worry{background:var(--redbg);color:var(--fg);border-radius:8px;padding:8px 12px}.worry ul{margin:4px 0 0 0;padding-left:20px}
.alert{background:var(--redbg);border-radius:8px;padding:8px 12px;font-weight:600}
.note{background:var(--amberbg);border-radius:8px;padding:8px 12px}
.okline{color:var(--green);font-weight:600}
details{margin:6px 0}summary{cursor:pointer;color:var(--brand);font-weight:600;padding:4px 0}
table{border-collapse:collapse;width:100%;font-size:15px}td{border-top:1px solid var(--line);padding:5px 6px;vertical-align:top;overflow-wrap:anywhere}
td.t,span.t{white-space:nowrap;color:var(--muted)}tr.hi td{background:var(--redbg)}tr.mid td{background:var(--amberbg)}
ul.raw li,ul.logs li{overflow-wrap:anywhere;font-size:14px}a{color:var(--brand)}
";

    /// <summary>One section per tool shown. For each that has actual session records, the most recent connections are
    /// shown with what happened around each one (during it, and after); the program's recorded starts are listed
    /// separately, so nothing reads as a logged connection.</summary>
    public static string Build(List<ToolHistory> tools, List<Activity> all, Options o)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        // default-src 'none' blocks scripts and all external loads; inline styles and data: images
        // are the only exceptions.
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:\">");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.Append("<title>Remote connections - ").Append(E(o.AppName)).Append("</title><style>").Append(Css).Append("</style></head><body><main>");

        sb.Append("<header><div class=\"brand\">").Append(E(o.AppName)).Append("</div>");
        sb.Append("<h1>Remote connections to this computer</h1>");
        sb.Append("<p class=\"muted\">Made ").Append(E(ActivityText.When(o.NowUtc)))
          .Append(". This page was made on this computer and stays on it.</p></header>");

        var visible = tools.Where(t => o.OnlyTool == null || t.Tool.Equals(o.OnlyTool, StringComparison.OrdinalIgnoreCase)).ToList();
        // No tools, or an OnlyTool that matches none, gives a single all-clear card; the guidance
        // section still follows.
        if (visible.Count == 0)
            sb.Append("<section class=\"card ok\"><h2>No remote connections were found</h2>")
              .Append("<p>None of the remote-control programs' records on this computer show a connection.</p></section>");

        foreach (var th in visible)
        {
            sb.Append("<section class=\"tool\"><h2>").Append(E(th.Tool)).Append("</h2>");
            var recent = RemoteHistory.Latest(th, RemoteHistory.ShowPerTool);
            // Refused attempts are only counted here, never listed.
            var refused = th.Sessions.Count(s => s.Refused);
            if (recent.Count == 0)
                sb.Append("<p>No finished connections are recorded").Append(th.RunsUtc.Count > 0 ? ", but the program itself ran (see below)." : ".").Append("</p>");
            else
            {
                // With 3 recent out of 10 non-refused sessions this reads "The 3 most recent
                // connections (of 10 in its records), newest first."; with one it reads "The most
                // recent connection."
                sb.Append("<p class=\"muted\">The ").Append(recent.Count == 1 ? "most recent connection" : recent.Count + " most recent connections")
                  .Append(th.Sessions.Count(s => !s.Refused) > recent.Count ? " (of " + th.Sessions.Count(s => !s.Refused) + " in its records)" : "")
                  .Append(recent.Count > 1 ? ", newest first.</p>" : ".</p>");
            }
            if (refused > 0)
                sb.Append("<p>").Append(refused).Append(refused == 1 ? " other attempt to connect was" : " other attempts to connect were").Append(" refused.</p>");

            // Sorted oldest first so each shown session can find the start of the one after it,
            // which bounds its "after" window. With starts at 9:00 and 14:00, the 9:00 session
            // gets next = 14:00 and the 14:00 one gets null.
            var allSessions = th.Sessions.Where(s => !s.Refused).OrderBy(s => s.StartUtc).ToList();
            foreach (var s in recent)
            {
                int idx = allSessions.IndexOf(s);
                // If the session is the last one, or is not found in the list (idx -1), next stays
                // null.
                DateTime? next = idx >= 0 && idx + 1 < allSessions.Count ? allSessions[idx + 1].StartUtc : null;
                Session(sb, s, next, all, o);
            }

            if (th.RunsUtc.Count > 0)
            {
                sb.Append("<details><summary>When Windows says the ").Append(E(th.Tool)).Append(" program ran (")
                  .Append(th.RunsUtc.Count).Append(")</summary>");
                sb.Append("<p class=\"muted\">Windows keeps the last 8 times each program started. A start isn't always a connection.</p><ul>");
                foreach (var r in th.RunsUtc.OrderByDescending(x => x)) sb.Append("<li>").Append(E(ActivityText.When(r))).Append("</li>");
                sb.Append("</ul></details>");
            }
            if (th.Logs.Count > 0)
            {
                sb.Append("<details><summary>The program's own log files (").Append(th.Logs.Count).Append(")</summary><ul class=\"logs\">");
                // FileUrl gives an empty href when a path can't form a URI.
                foreach (var f in th.Logs)
                    sb.Append("<li><a href=\"").Append(E(FileUrl(f))).Append("\">").Append(E(Path.GetFileName(f))).Append("</a><br><span class=\"muted\">").Append(E(f)).Append("</span></li>");
                sb.Append("</ul></details>");
            }
            sb.Append("</section>");
        }

        sb.Append("<section class=\"card\"><h2>What these records can and can't show</h2><ul>");
        sb.Append("<li>This comes from Windows' own records, the web browsers' history, and the remote programs' own logs. Times are this computer's time.</li>");
        sb.Append("<li>Someone in control can also delete history, use a private browsing window, or copy files off the computer without leaving a record here, so “nothing found” is not a guarantee.</li>");
        sb.Append("<li>Websites and files are listed when the browser or Windows recorded them during the connection, even if it was you who opened them.</li>");
        if (o.Partial) sb.Append("<li>Some of Windows' records need administrator rights and weren't read this time (the protection app wasn't running).</li>");
        sb.Append("</ul>");
        sb.Append("<h3>If something here worries you</h3><ol>");
        sb.Append("<li>Don't let that person connect again. Close the remote program, or uninstall it on the Flagged programs tab.</li>");
        sb.Append("<li>From a different phone or computer, change the passwords for email and any bank or shopping site listed above.</li>");
        sb.Append("<li>Call your bank or card company using the number on the back of your card, and tell them a stranger had access to your computer.</li>");
        sb.Append("</ol>");
        if (!string.IsNullOrWhiteSpace(o.HelpText)) sb.Append("<p>").Append(E(o.HelpText)).Append("</p>");
        sb.Append("</section></main></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The "after" range starts one tick past end so it never shares that instant with the "during"
    /// range.
    /// </summary>
    static void Session(StringBuilder sb, RemoteSession s, DateTime? next, List<Activity> all, Options o)
    {
        (DateTime from, DateTime end, DateTime until) = ActivityText.Window(s, next, o.NowUtc);
        var during = ActivityText.Between(all, from, end);
        var after = ActivityText.Between(all, end.AddTicks(1), until);
        var duringWorry = ActivityText.WorthALook(during, 12);
        var afterWorry = ActivityText.WorthALook(after, 12);
        // Matches notes that start with "File transfer" (any case) or contain "file transfer
        // connection" (exact case). Either match, or any worrying activity during the session,
        // gives the card the red "warn" border.
        bool xfer = s.Notes.Any(n => n.StartsWith("File transfer", StringComparison.OrdinalIgnoreCase) || n.Contains("file transfer connection"));

        sb.Append("<article class=\"card").Append(duringWorry.Count > 0 || xfer ? " warn" : "").Append("\">");
        var len = RemoteHistory.LengthText(s.Length);
        sb.Append("<h3>").Append(E(ActivityText.When(s.StartUtc)));
        // If the end falls on the same local day as the start, only its time is shown; otherwise
        // the full date is shown.
        if (s.EndUtc is DateTime e)
            sb.Append(" to ").Append(E(e.ToLocalTime().Date == s.StartUtc.ToLocalTime().Date ? ActivityText.Time(e) : ActivityText.When(e)));
        // An empty length text means the duration is unknown, and this sentence is shown in its
        // place.
        sb.Append("</h3><p class=\"big\">").Append(len.Length > 0 ? "Connected for <b>" + E(len) + "</b>." : "How long it lasted isn't recorded; the hour after it started is shown as “during”.");
        sb.Append("</p><p>");
        if (s.Who.Length > 0) sb.Append("From ").Append(E(s.Who)).Append(". ");
        if (s.From.Length > 0) sb.Append("Internet address ").Append(E(s.From)).Append(". ");
        sb.Append("<span class=\"muted\">Recorded in ").Append(E(s.Source)).Append(".</span></p>");

        // Lines prefixed "File transfer:" go into a collapsible list with the prefix removed, so
        // "File transfer: a.docx" shows as "a.docx". All other notes are shown as separate notes.
        var notes = s.Notes.Where(n => !n.StartsWith("File transfer:", StringComparison.OrdinalIgnoreCase)).ToList();
        var raw = s.Notes.Where(n => n.StartsWith("File transfer:", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var n in notes) sb.Append("<p class=\"note\">").Append(E(n)).Append("</p>");
        if (raw.Count > 0)
        {
            sb.Append("<p class=\"alert\">Files were moved through the remote program during this connection.</p>");
            sb.Append("<details><summary>Show the program's file transfer lines (").Append(raw.Count).Append(")</summary><ul class=\"raw\">");
            foreach (var n in raw) sb.Append("<li>").Append(E(n["File transfer:".Length..].Trim())).Append("</li>");
            sb.Append("</ul></details>");
        }

        Part(sb, "During the connection", during, duringWorry, "Nothing alarming was found in the records during this connection.", s.StartUtc);
        // An "until" time more than five minutes before now is printed as a date; otherwise the
        // heading says "until now".
        Part(sb, "After it ended" + (until < o.NowUtc.AddMinutes(-5) ? " (until " + ActivityText.When(until) + ")" : " (until now)"),
             after, afterWorry, "Nothing alarming was found in the records after it.", s.StartUtc);
        sb.Append("</article>");
    }

    /// <summary>
    /// Writes the worrying items or an all-clear line, then a summary, then a collapsible table for
    /// each activity kind, in the order given by ActivityText.Groups.
    /// </summary>
    static void Part(StringBuilder sb, string heading, List<Activity> items, List<Activity> worry, string allClear, DateTime dayOfUtc)
    {
        sb.Append("<h4>").Append(E(heading)).Append("</h4>");
        if (worry.Count > 0)
        {
            sb.Append("<div class=\"worry\"><b>Worth a look:</b><ul>");
            foreach (var x in worry)
            {
                sb.Append("<li><span class=\"t\">").Append(E(ActivityText.Stamp(x, dayOfUtc))).Append("</span> ").Append(E(x.Title));
                // For web entries the tag is printed whatever its length; for other kinds it is
                // printed only when non-empty.
                if (x.Kind == "web") sb.Append(" <span class=\"muted\">(").Append(E(x.Tag)).Append(")</span>");
                else if (x.Tag.Length > 0) sb.Append(" <span class=\"muted\">(").Append(E(x.Tag)).Append(")</span>");
                sb.Append("</li>");
            }
            sb.Append("</ul></div>");
        }
        else sb.Append("<p class=\"okline\">✓ ").Append(E(allClear)).Append("</p>");

        var summary = ActivityText.Summary(items);
        // The worry block or all-clear line has already been written before this early return.
        if (summary.Length == 0) { sb.Append("<p class=\"muted\">No records from this time.</p>"); return; }
        sb.Append("<p>Recorded: ").Append(E(summary)).Append(".</p>");

        foreach (var g in ActivityText.Groups)
        {
            // Items whose Kind matches none of the groups appear in no table.
            var rows = items.Where(a => a.Kind == g.Kind).ToList();
            if (rows.Count == 0) continue;
            sb.Append("<details><summary>Show ").Append(E(g.Heading.ToLowerInvariant())).Append(" (").Append(rows.Count).Append(")</summary><table>");
            // Each table is capped at 400 rows; with 450 rows, 400 are shown followed by "… and 50
            // more".
            foreach (var a in rows.Take(400))
            {
                // Level 2 or higher gets the red "hi" row style and level 1 the amber "mid" style;
                // other levels get no class.
                sb.Append("<tr").Append(a.Level >= 2 ? " class=\"hi\"" : a.Level == 1 ? " class=\"mid\"" : "")
                  .Append("><td class=\"t\">").Append(E(ActivityText.Stamp(a, dayOfUtc))).Append("</td><td>").Append(E(a.Title));
                if (a.Tag.Length > 0) sb.Append(" <span class=\"muted\">(").Append(E(a.Tag)).Append(")</span>");
                // The detail text is clipped to 300 before it is encoded.
                if (a.Detail.Length > 0) sb.Append("<br><span class=\"muted small\">").Append(E(RemoteHistory.Clip(a.Detail, 300))).Append("</span>");
                sb.Append("</td></tr>");
            }
            if (rows.Count > 400) sb.Append("<tr><td></td><td class=\"muted\">… and ").Append(rows.Count - 400).Append(" more</td></tr>");
            sb.Append("</table></details>");
        }
    }

    /// <summary>
    /// Null becomes an empty string; everything written into markup or attributes goes through
    /// this.
    /// </summary>
    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    internal static string FileUrl(string path)
    {
        try { return new Uri(path).AbsoluteUri; } catch { return ""; }
    }
}
