using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

// The computer keeps score with its own words — a user account being made, a website being opened,
// a program being added — and those words are often hard to follow. This file gives a general
// sentence of context before every small list: pure text work, no computer access, so it can be
// tested directly.
//
// Two pieces: ONE sentence that covers the whole period, and one plain sentence per item,
// grouped so the same point is not repeated a dozen times.
internal static class ActivityText
{
    // What each screen is about, worded once so the two sentences agree.
    public static readonly (string Kind, string Heading, string One, string Many)[] Groups =
    {
        ("logs",     "Windows records erased",                                  "record erased",                    "records erased"),
        ("account",  "User accounts changed",                                   "account change",                   "account changes"),
        ("security", "Antivirus and firewall changes",                          "security change",                  "security changes"),
        ("command",  "Commands run in PowerShell",                              "command",                          "commands"),
        ("program",  "Programs installed or removed",                           "program installed or removed",     "programs installed or removed"),
        ("service",  "Background services added or changed",                    "background service",               "background services"),
        ("task",     "Scheduled tasks added",                                   "scheduled task",                   "scheduled tasks"),
        ("startup",  "Set to start with Windows",                               "start-up change",                  "start-up changes"),
        ("download", "Files downloaded",                                        "file downloaded",                  "files downloaded"),
        ("web",      "Websites visited",                                        "website",                          "websites"),
        ("opened",   "Files opened",                                            "file opened",                      "files opened"),
        ("newfile",  "New files on this computer",                              "new file",                         "new files"),
        ("scp",      "What On Spot Scam Check Pro blocked or warned about",     "block or warning",                 "blocks or warnings"),
    };

    /// <summary>
    /// A missing kind yields the default tuple, whose Heading is null, so the raw kind is shown
    /// instead.
    /// </summary>
    public static string Heading(string kind) => Groups.FirstOrDefault(g => g.Kind == kind).Heading ?? kind;

    // ─────────────────────────────── Activity from other programs ───────────────────────────────

    private static readonly Regex SignInRx = new(@"(^|\.)(accounts\.google\.com|login\.live\.com|login\.microsoftonline\.com|account\.microsoft\.com|appleid\.apple\.com|login\.yahoo\.com)$|sign[\s-]?in|log[\s-]?in|password", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ScamWordsRx = new(@"\b(refund|tech(nical)? support|customer support number|geek ?squad|norton|mcafee|paypal (support|refund)|amazon (refund|support))\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A page that takes a payment or a remote connection — the things that empty an account.
    public static (int Level, string Point) Web(string url, string title)
    {
        string host = PaymentPages.HostOf(url);
        if (host.Length == 0) return (0, "");

        // Payment pages are checked first, so a page that both takes money and belongs to a known
        // tool is reported as the payment.
        var pay = PaymentPages.Classify(url, title, riskContext: true);
        if (pay != null)
            return (2, pay.Key switch { "giftcard" => "gift cards", "wire" => "wiring money", "crypto" => "Bitcoin or crypto", "transfer" => "sending money", _ => "a bank or credit card account" });

        string product = ToolCatalog.ProductOfDomain(host);
        if (product != null)
        {
            var tool = ToolCatalog.Find(product);
            // A domain whose product is not in the catalogue gives a null tool, falls to the
            // default arm and names the raw product at level 1.
            return tool?.Category switch { "remote" => (2, $"a remote-control program ({tool.Pretty})"), "crypto" => (2, $"crypto ({tool.Pretty})"), "spy" => (2, $"spy software ({tool.Pretty})"), _ => (1, $"junk software ({tool?.Pretty ?? product})") };
        }

        // The domain list is anchored to the whole host or a subdomain of it, but the word
        // alternatives match anywhere in the host or the title.
        if (SignInRx.IsMatch(host) || SignInRx.IsMatch(title ?? ""))
            return (1, "a sign-in or password page");
        if (ScamWordsRx.IsMatch(title ?? ""))
            return (1, $"\"{ScamWordsRx.Match(title ?? "").Value}\"");
        return (0, "");
    }

    // Programs, setup files, and the things Windows' own downloader likes to save.
    private static readonly Regex RunnableRx = new(@"\.(exe|msi|msix|msixbundle|appx|appxbundle|bat|cmd|ps1|vbs|js|jse|wsf|hta|scr|com|pif|lnk|reg|iso|img)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsRunnable(string path) => RunnableRx.IsMatch(path ?? "");

    /// <summary>
    /// Unanchored, so words such as "seed" or "account" match inside longer file names too.
    /// </summary>
    private static readonly Regex PrivateRx = new(@"bank|statement|tax|1099|w-?2\b|password|passwd|login|ssn|social security|medicare|passport|license|credit|account|invoice|checking|savings|wallet|seed|recovery", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static (int Level, string Point) File(string kind, string path, Func<string, string>? flaggedTool = null)
    {
        string name = Path.GetFileName(path ?? "");

        // The loudest thing about a file is what it claims to be. A download carrying a flagged
        // tool's name is not a small note — it is the cause, and the picture has to say so
        // rather than read like the other downloads around it.
        string? tool = flaggedTool?.Invoke(name);
        // A flagged tool's name outranks the runnable check, so it is level 2 even for a file that
        // was only opened.
        if (tool != null) return (2, $"setup file for {tool}");

        if (IsRunnable(name))
            return (kind == "opened" ? 0 : 1, "a program or setup file");
        if (kind == "opened" && PrivateRx.IsMatch(name))
            return (1, "may hold private information");
        return (0, "");
    }

    // ──────────────────────────────── The general sentences ────────────────────────────────

    // The window a session is summarised over: a minute before it started, through to a minute
    // after it ended, then onwards until the next session, capped at a week (a month when no
    // session follows), and never into the future.
    public static (DateTime From, DateTime To, DateTime SummaryTo) Window(RemoteSession s, DateTime? nextStartUtc, DateTime nowUtc)
    {
        var from = s.StartUtc.AddMinutes(-1);
        // An open session (no EndUtc) is taken to last one hour. Example: start 10:00, end 10:30,
        // now 12:00, next session tomorrow 09:00 gives from 09:59, to 10:31, and summaryTo capped
        // at now, 12:00.
        var to = (s.EndUtc ?? s.StartUtc.AddHours(1)).AddMinutes(1); if (to > nowUtc) to = nowUtc;          // do not summarise the future
        var realEnd = to + (nextStartUtc == null ? TimeSpan.FromDays(30) : TimeSpan.FromDays(7));
        var summaryTo = (nextStartUtc is { } ns && ns < realEnd) ? ns : realEnd;
        if (summaryTo > nowUtc) summaryTo = nowUtc;
        // Only when the next session starts before this one's window closes: the summary is then
        // stretched to at least the window's own end.
        if (summaryTo < to) summaryTo = to;
        return (from, to, summaryTo);
    }

    /// <summary>
    /// Both ends are inclusive; results are oldest first.
    /// </summary>
    public static List<Activity> Between(IEnumerable<Activity> all, DateTime from, DateTime to)
        => all.Where(a => a.Utc >= from && a.Utc <= to).OrderBy(a => a.Utc).ToList();

    // "3 files opened, 2 programs installed or removed and 1 website" — one count per kind.
    public static string Summary(IEnumerable<Activity> items)
    {
        var all = items.ToList();
        var said = new List<string>();
        foreach (var g in Groups)
        {
            // A "website" is one visit, or twenty to the same site — the sentence names the site once.
            int n = g.Kind == "web" ? all.Where(a => a.Kind == "web").Select(a => SiteOf(a.Detail)).Distinct().Count()
                                    : all.Count(a => a.Kind == g.Kind);
            if (n > 0) said.Add($"{n} {(n == 1 ? g.One : g.Many)}");
        }
        if (said.Count == 0) return "";
        // Two parts join as "A and B" with no comma; the order always follows Groups, not the
        // items.
        return said.Count == 1 ? said[0]
             : string.Join(", ", said.Take(said.Count - 1)) + " and " + said[^1];
    }

    // The serious items only, worst kind first and oldest first within a kind. A roundup is one
    // line per thing, not one line per event: the same site visited twenty times, or the same
    // record seen twice, is listed once. Up to max lines.
    public static List<Activity> WorthALook(IEnumerable<Activity> items, int max = 12)
    {
        var order = Groups.Select((g, i) => (g.Kind, i)).ToDictionary(x => x.Kind, x => x.i);
        var seenKind = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var picked = new List<Activity>();

        // Only level 2 and above; kinds missing from Groups sort after every known kind.
        foreach (var a in items.Where(x => x.Level >= 2).OrderBy(x => order.TryGetValue(x.Kind, out var i) ? i : 99).ThenBy(x => x.Utc))
        {
            // One page revisited many times inside a session is one page.
            string key = a.Kind + "|" + (a.Kind == "web" ? SiteOf(a.Detail) : a.Title);
            if (!seenKind.Add(key)) continue;
            picked.Add(a);
            if (picked.Count >= max) break;
        }
        return picked;
    }

    public static string SiteOf(string url)
    {
        string h = PaymentPages.HostOf(url);
        return h.StartsWith("www.") ? h[4..] : h;
    }

    // ────────────────────────────────── From the computer's own record ──────────────────────────────────

    // Turn one record into plain words, or null when it is not worth including at all.
    public static Activity? FromEvent(DateTime utc, string channel, int id, string text, Func<string, string>? flaggedTool = null)
    {
        text = (text ?? "").Trim();
        string first = FirstLine(text);
        string ch = (channel ?? "").ToLowerInvariant();

        // A task, an installer or a network client that carries a flagged brand brought
        // something in on purpose, and the sentence says so.
        string? tool = flaggedTool?.Invoke(text);

        if (ch == "security")
        {
            // A security-channel record always returns here; unlisted ids give null and never
            // reach the checks below.
            return id switch
            {
                1102 => new Activity(utc, "logs", "Windows' security record was erased", first, 2),
                4720 => new Activity(utc, "account", $"A new user account was made: {Field(text, "Account Name", 1)}", first, 2),
                4722 => new Activity(utc, "account", $"A user account was switched on: {Field(text, "Account Name", 1)}", first, 1),
                4724 => new Activity(utc, "account", $"Someone reset an account's password: {Field(text, "Account Name", 1)}", first, 2),
                4732 => new Activity(utc, "account", $"An account was added to the group {Quote(Field(text, "Group Name", 0))}", first, Field(text, "Group Name", 0).Contains("Admin", StringComparison.OrdinalIgnoreCase) ? 2 : 1),
                4698 => OwnTask(Field(text, "Task Name", 0)) ? null : Task(utc, Field(text, "Task Name", 0), Regex.Match(text, @"<Command>(?<c>[^<]*)</Command>") is var m && m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups["c"].Value) : "", flaggedTool),
                _ => null,
            };
        }

        if (ch == "system")
        {
            if (id == 104) return new Activity(utc, "logs", "A Windows record (event log) was erased", first, 2);
            if (id == 7045)
            {
                string svc = Field(text, "Service Name", 0), img = Field(text, "Service File Name", 0);
                bool inUserFolder = Regex.IsMatch(img, @"\\(Users|Temp|AppData|ProgramData\\[^\\]+\.exe)|powershell|cmd(\.exe)?\s*/c|mshta|rundll32", RegexOptions.IgnoreCase);
                return new Activity(utc, "service", $"A background service was added: {(svc.Length > 0 ? svc : first)}", img.Length > 0 ? img : first, tool != null || inUserFolder ? 2 : 1, tool != null ? $"belongs to {tool}" : inUserFolder ? "runs from an unusual place" : "");
            }
            if (id == 7040)
            {
                // Only the safety ones, and only turned OFF. Saying "SSDP Discovery changed from
                // manual to automatic" as though it were an attack would be crying wolf.
                bool off = text.Contains(" to disabled", StringComparison.OrdinalIgnoreCase);
                // " to disabled" keeps its leading space so only a change ending in disabled
                // counts; any safety service turned on, or any other service, gives null.
                bool safety = Regex.IsMatch(text, @"Defender|Firewall|Security Center|Windows Update|wuauserv|WinDefend|mpssvc|wscsvc", RegexOptions.IgnoreCase);
                return off && safety ? new Activity(utc, "service", first, "", 2) : null;
            }
        }

        if (ch == "application")
        {
            if (id is 1033 or 11707) return new Activity(utc, "program", $"Installed: {Product(text)}", first, tool != null ? 2 : 1, tool ?? "");
            // Removals are always level 0, even for a flagged tool.
            if (id is 1034 or 11724) return new Activity(utc, "program", $"Removed: {Product(text)}", first, 0);
        }

        if (ch.Contains("windows defender"))
        {
            if (id is 1116 or 1117) return new Activity(utc, "security", $"Microsoft Defender found a threat: {Field(text, "Name", 0)}", first, 2);
            if (id == 5001) return new Activity(utc, "security", "Microsoft Defender's real-time protection was turned OFF", first, 2);
            if (id is 5010 or 5012) return new Activity(utc, "security", "Microsoft Defender scanning was turned off", first, 2);
            if (id == 5013) return new Activity(utc, "security", "Tamper Protection stopped a change to Microsoft Defender", first, 1);
            // Not every settings change — that would be crying wolf — but every exclusion, because
            // an exclusion tells the antivirus to skip a folder, and every protection switched off.
            if (id == 5007 && Regex.IsMatch(text, @"\\Exclusions\\", RegexOptions.IgnoreCase))
                return new Activity(utc, "security", "Something was excluded from Microsoft Defender's scans", ExclusionOf(text), 2);
            if (id == 5007 && Regex.IsMatch(text, @"Disable(RealtimeMonitoring|AntiSpyware|BehaviorMonitoring|IOAVProtection|OnAccessProtection|ScanOnRealtimeEnable)\s*=\s*0x1", RegexOptions.IgnoreCase))
                return new Activity(utc, "security", "A Microsoft Defender protection was switched off", ExclusionOf(text), 2);
        }

        if (ch.Contains("firewall"))
        {
            // Allows up to 80 characters between the setting's name and "Value: No", lazily, so
            // the nearest value is read.
            if (id == 2003 && Regex.IsMatch(text, @"Enable Windows (Defender )?Firewall[\s\S]{0,80}?Value:\s*No", RegexOptions.IgnoreCase))
                return new Activity(utc, "security", "Windows Firewall was turned OFF", first, 2);
            if (id is 2004 or 2071 or 2097)
            {
                string rule = Field(text, "Rule Name", 0), app = Field(text, "Application Path", 0);
                // Firewall rules are level 0 unless the record names a flagged tool.
                return new Activity(utc, "security", $"A firewall rule was added: {(rule.Length > 0 ? rule : first)}", app, tool != null ? 2 : 0, tool ?? "");
            }
        }

        if (ch.Contains("powershell") && id == 4104)
            return new Activity(utc, "command", "A PowerShell command Windows marked as suspicious ran", RemoteHistory.Clip(ScriptOf(text), 400), 2);

        // A task the computer has not created is rare, and worth one line.
        if (ch.Contains("taskscheduler") && id == 106)
        {
            // The custom pattern replaces the label-based one, so the label is unused here; the
            // pattern has to define a group named v.
            string name = Field(text, "", 0, "task \"(?<v>[^\"]+)\"");
            return OwnTask(name) ? null : new Activity(utc, "task", $"A scheduled task was made: {name}", first, 1);
        }

        return null;
    }

    /// <summary>
    /// Leading backslashes are trimmed so "\Microsoft\..." matches; a null or empty name is not
    /// treated as this program's own.
    /// </summary>
    public static bool OwnTask(string name) =>
        Regex.IsMatch((name ?? "").TrimStart('\\'), @"^(ScamCheckPro|On Spot|Microsoft\\)", RegexOptions.IgnoreCase);

    // The same record often lands in two logs with two record ids.
    public static List<Activity> Dedupe(IEnumerable<Activity> items) =>
        items.GroupBy(a => a.Kind + "|" + a.Title + "|" + (a.Utc.Ticks / TimeSpan.TicksPerMinute))
             .Select(g => g.OrderByDescending(x => x.Level).First()).ToList();

    public static Activity Task(DateTime utc, string name, string command, Func<string, string>? flaggedTool = null)
    {
        string? tool = flaggedTool?.Invoke(command + " " + name);
        bool runsScript = Regex.IsMatch(command ?? "", @"\\(Users|AppData|Temp)\\|powershell|cmd(\.exe)?\b|mshta|wscript|cscript|rundll32|regsvr32|\.(ps1|vbs|js|hta|bat)\b", RegexOptions.IgnoreCase);
        return new Activity(utc, "task", $"A scheduled task was made: {name}", command ?? "", tool != null || runsScript ? 2 : 1, tool != null ? $"belongs to {tool}" : runsScript ? "runs a script or a program from a user folder" : "");
    }

    private static string FirstLine(string text)
    {
        // Trim also removes the \r of a CRLF line ending.
        foreach (var l in (text ?? "").Split('\n'))
            if (l.Trim().Length > 0) return RemoteHistory.Clip(l.Trim(), 300);
        return "";
    }

    // An event-log record is "Field:   value" — the value is on the LINE, not after the name.
    // Accept a run of spaces or tabs but never the newline, so an empty field does not swallow
    // the next line, and clip the result.
    internal static string Field(string text, string label, int nth, string? pattern = null)
    {
        // The value can be BLANK or "-", so find every value the label has and keep the nth one
        // that actually says something (or the last one, when there are fewer).
        var rx = new Regex(pattern ?? @"^[ \t]*" + Regex.Escape(label) + @":[ \t]*(?<v>[^\r\n]*?)[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Blank and "-" values are dropped before counting, so nth counts only values that say
        // something.
        var all = rx.Matches(text ?? "").Where(m => m.Groups["v"].Value.Trim().Length > 0 && m.Groups["v"].Value.Trim() != "-").ToList();
        if (all.Count == 0) return "";
        // An nth past the end falls back to the last value rather than returning empty.
        return RemoteHistory.Clip(all[Math.Min(nth, all.Count - 1)].Groups["v"].Value.Trim(), 160);
    }

    private static string Quote(string s) => s.Length > 0 ? $"\"{s}\"" : "(unknown)";
    // "Product Name: X." and "Product: X -- ..." are the two shapes; the install event text is
    // "Windows Installer installed the product. Product Name: X." — anchor it mid-sentence too.
    private static string Product(string text)
    {
        var m = Regex.Match(text ?? "", @"Product:\s*(?<v>[^\r\n]+?)\s*--|Product Name:\s*(?<v>[^\r\n.]+)|Windows Installer (?:installed|removed) the product\.\s*Product Name:\s*(?<v>[^.]+)", RegexOptions.IgnoreCase);
        return m.Success ? RemoteHistory.Clip(m.Groups["v"].Value.Trim(), 120) : FirstLine(text);
    }

    // A Defender exclusion is not a field anything labels: take the rest of the line after
    // "New value:".
    private static string ExclusionOf(string text)
    {
        var m = Regex.Match(text ?? "", @"New value:\s*(?<v>[^\r\n]+)", RegexOptions.IgnoreCase);
        return m.Success ? RemoteHistory.Clip(m.Groups["v"].Value.Trim(), 300) : FirstLine(text);
    }
    // 4104 wraps the script body and a page of block ids; a sentence wants the body.
    private static string ScriptOf(string text)
    {
        // Without Multiline, $ is the end of the text, so a record with no ScriptBlock ID line
        // keeps everything after the header.
        var m = Regex.Match(text ?? "", @"Creating Scriptblock text \(\d+ of \d+\):\s*(?<v>[\s\S]*?)(\r?\n\s*ScriptBlock ID:|$)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups["v"].Value.Trim() : (text ?? "");
    }

    // ────────────────────────────────── Times, in the user's own clock ──────────────────────────────────

    // A record is stored in utc; the person reads their clock, and says "when" in it.
    public static string When(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // InvariantCulture keeps English day names and AM/PM whatever the user's language
        // settings.
        return $"{local.ToString("ddd", CultureInfo.InvariantCulture)} {DateText.Mdy(utc)} {local.ToString("h:mm tt", CultureInfo.InvariantCulture)}";
    }

    public static string Time(DateTime utc) => utc.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture);

    // A time on the same local day as the given day is said as a bare time; any other day
    // needs the date too.
    public static string Stamp(Activity a, DateTime dayOfUtc)
    {
        bool sameDay = a.Utc.ToLocalTime().Date == dayOfUtc.ToLocalTime().Date;
        // A day-only item never shows a time: "That day" on the same local day, otherwise the date
        // alone.
        if (a.DayOnly) return sameDay ? "That day" : DateText.Mdy(a.Utc);
        return sameDay ? Time(a.Utc) : $"{DateText.Mdy(a.Utc)} {Time(a.Utc)}";
    }
}
