using System.Text.Json;

namespace ScamCheckPro;

/// <summary>
/// The checks that cannot be automated, and the reminder to do them.
/// </summary>
internal static class ManualChecks
{
    /// <summary>The due-date menu, in days. 0 means the reminder is off.</summary>
    public static readonly (int Days, string Label)[] Choices =
    {
        (90, "Every 3 months"),
        (180, "Every 6 months"),
        (365, "Every 12 months"),
        (0, "Never"),
    };

    /// <summary>
    /// Every read-modify-write of the file takes this lock, so two callers in this process cannot
    /// overwrite each other's change.
    /// </summary>
    private static readonly object Gate = new();

    // ——— Persistence: one small file holding when the checks were done ———

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScamCheckPro", "manual.json");

    /// <summary>
    /// Property names are the JSON keys in the file; renaming one makes existing files load that
    /// value as its default.
    /// </summary>
    private sealed class State
    {
        public int Days { get; set; } = 180;                 // how often, in days; 0 = off
        public DateTime? StartedAt { get; set; }             // when this round began (pop-up due date)
        public DateTime? DoneAt { get; set; }                // null while some are still open
        public DateTime? NudgedAt { get; set; }
        public bool? EmailReminder { get; set; }             // null = on, until turned off
        public DateTime? EmailedFor { get; set; }            // which round's date was emailed
        public Dictionary<string, DateTime> Clicked { get; set; } = new();   // service key -> when it was set up
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding only null, gives a fresh State with
    /// Days 180, so callers always get a State.
    /// </summary>
    private static State Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) { Log.Error("manual checks load: " + ex.Message); }
        return new();
    }

    /// <summary>
    /// A failed write is logged and dropped; the next Load then returns the previous state.
    /// </summary>
    private static void Save(State s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
        }
        catch (Exception ex) { Log.Error("manual checks save: " + ex.Message); }
    }

    public static int Days { get { lock (Gate) return Load().Days; } }    // 0 = the reminder is off

    public static void SetDays(int days)
    {
        lock (Gate)
        {
            var s = Load();
            // Negative values become 0, which turns the reminder off.
            s.Days = Math.Max(0, days);
            // Changing between intervals keeps StartedAt and DoneAt, so the due date shifts at
            // once: done 100 days ago, switching from 180 to 90 makes it due now.
            s.StartedAt ??= DateTime.Now;       // switching on starts the count now
            Save(s);
        }
    }

    // ——— A service link counts as done once the button has been pressed ———
    // Scam Check Pro has no access to any of these accounts, so it cannot know the
    // setting was changed in them. Pressing the button is the click.

    /// <summary>A button is grey while its service was set up within the last 48 hours.</summary>
    public static readonly TimeSpan GrayFor = TimeSpan.FromHours(48);

    public static void MarkClicked(string key)
    {
        lock (Gate)
        {
            var s = Load();
            // A file holding "Clicked": null deserializes to null, overriding the initializer.
            s.Clicked ??= new();
            var now = DateTime.Now;
            // Entries older than the grey period are dropped.
            foreach (var k in s.Clicked.Where(kv => now - kv.Value > GrayFor).Select(kv => kv.Key).ToList())
                s.Clicked.Remove(k);
            // Pressing the same button again restarts its 48-hour grey period.
            s.Clicked[key] = now;
            Save(s);
        }
    }

    public static bool RecentlyClicked(string key)
    {
        lock (Gate)
        {
            var s = Load();
            // A clock set back gives a negative difference, which still counts as recent.
            return s.Clicked != null && s.Clicked.TryGetValue(key, out var at) && DateTime.Now - at <= GrayFor;
        }
    }

    public static void MarkDone()
    {
        lock (Gate)
        {
            var s = Load();
            // The next due date is counted from this moment: DoneAt plus Days.
            s.DoneAt = DateTime.Now;
            s.StartedAt ??= s.DoneAt;     // a check marked done before it was ever "started"
            Save(s);
        }
    }

    /// <summary>When the next check is due, or none at all when the reminder is off.</summary>
    public static DateTime? DueAt()
    {
        lock (Gate)
        {
            var s = Load();
            if (s.Days <= 0) return null;
            // The first query with the reminder on stores a start, so later calls give the same
            // due date instead of one that moves with the clock.
            if (s.StartedAt == null) { s.StartedAt = DateTime.Now; Save(s); }
            // Days 180 and DoneAt set 10 days ago gives a due date 170 days from now.
            return (s.DoneAt ?? s.StartedAt.Value).AddDays(s.Days);
        }
    }

    /// <summary>
    /// Due from the exact due moment onward, since the comparison is &gt;=.
    /// </summary>
    public static bool IsDue() { var d = DueAt(); return d != null && DateTime.Now >= d.Value; }

    /// <summary>Text for the Manual checks tab title, so the tab says how many there are to do.</summary>
    public static string TabText(AppConfig cfg)
    {
        var due = DueAt();
        // With the reminder off the tab shows the item count, five with the current list.
        if (due == null) return Items(cfg).Count + " to check";
        return DateTime.Now >= due.Value ? "Due now" : "Due " + DateText.Mdy(due.Value);
    }

    /// <summary>One sentence describing the setting, used under the menu.</summary>
    public static string Describe()
    {
        var days = Days;
        var due = DueAt();
        // No matching menu entry yields a default tuple with a null Label, so 30 days reads "Every
        // 30 days".
        var label = Choices.FirstOrDefault(c => c.Days == days).Label ?? $"Every {days} days";
        if (due == null) return "Turned off. Change it on the Manual checks tab.";
        return DateTime.Now >= due.Value
            ? "Due now. Open the Manual checks tab."
            : label + ". Next one " + DateText.Mdy(due.Value) + ".";
    }

    public static bool EmailReminder
    {
        // A file without the key reads as on.
        get { lock (Gate) return Load().EmailReminder ?? true; }
        set { lock (Gate) { var s = Load(); s.EmailReminder = value; Save(s); } }
    }

    /// <summary>
    /// The due date of the round that should be emailed now, or null.
    /// One email per round (EmailedFor).
    /// </summary>
    internal static DateTime? EmailDueFor(int days, DateTime? started, DateTime? done, DateTime? emailedFor, bool wanted, DateTime now)
    {
        // Takes now as a parameter, so it touches no clock or file.
        if (!wanted || days <= 0) return null;
        // With neither started nor done, issued is now plus days, which is always in the future,
        // so nothing is sent.
        var issued = (done ?? started ?? now).AddDays(days);   // the issue date, never the send date
        if (now < issued) return null;                         // not due yet
        // Days 90 and done on day 0 give issued day 90; every call from day 90 on returns it until
        // EmailedFor holds it. Marking done again moves issued, opening a new round.
        return emailedFor == issued ? null : issued;           // already emailed for this round
    }

    public static bool ShouldEmail()
    {
        lock (Gate)
        {
            var s = Load();
            var issued = EmailDueFor(s.Days, s.StartedAt, s.DoneAt, s.EmailedFor, s.EmailReminder ?? true, DateTime.Now);
            if (issued == null) return false;
            // Saved before returning true, so later calls return false for this round even if no
            // email went out.
            s.EmailedFor = issued;                             // the dated round: one email however often this runs
            s.StartedAt ??= DateTime.Now;
            Save(s);
            return true;
        }
    }

    /// <summary>Once each day at most, after the due date.</summary>
    public static bool ShouldNudge()
    {
        lock (Gate)
        {
            var s = Load();
            if (s.Days <= 0) return false;
            var due = (s.DoneAt ?? s.StartedAt ?? DateTime.Now).AddDays(s.Days);
            if (DateTime.Now < due) return false;
            // Compares local calendar days: one nudge at 23:59 and another at 00:01 are both
            // allowed.
            if (s.NudgedAt != null && s.NudgedAt.Value.Date == DateTime.Now.Date) return false;
            s.NudgedAt = DateTime.Now;
            s.StartedAt ??= DateTime.Now;
            Save(s);
            return true;
        }
    }

    /// <summary>
    /// Run returns null when the browser opened, otherwise the steps text for opening the page by
    /// hand.
    /// </summary>
    private static (string Label, Func<string?> Run) Web(string label, string url, string steps)
        => (label, () => ShellLaunch.Open(url) ? null
            : "To open this: " + steps);

    /// <summary>
    /// Returns a factory; each call hands out a new list over the same tuples.
    /// </summary>
    private static Func<List<(string, Func<string?>)>> Links(params (string, Func<string?>)[] l)
        => () => l.ToList();
    private const string ClickLead = "Click the email service(s) you use:";

    internal const string YahooFilters = "https://mail.yahoo.com/n/settings/8?.src=ym&reason=unexpected_ymv";
    internal const string YahooForwarding = "https://mail.yahoo.com/n/settings/1";

    public static List<Item> Items(AppConfig cfg) => new()
    {
        new Item("Subscriptions and charges",
            "Look for subscriptions or charges you don't recognize, on your bank and card statements and in these accounts.",
            Links(
                Web("Microsoft", "https://account.microsoft.com/services", "go to account.microsoft.com/services."),
                Web("Google / Android", "https://play.google.com/store/account/subscriptions", "go to play.google.com/store/account/subscriptions."),
                Web("Apple", "https://account.apple.com/account/manage/section/subscriptions", "go to account.apple.com and open Subscriptions."),
                Web("Best Buy / GeekSquad", "https://www.bestbuy.com/services/planlist", "go to bestbuy.com/services/planlist."))),
        new Item("Email forwarding",
            "Someone who gets into an email account often sets it to forward your mail to them. Make sure nothing is forwarded to an address you don't know.",
            Links(
                Web("Gmail", "https://mail.google.com/mail/u/0/#settings/fwdandpop", "Gmail → Settings → See all settings → Forwarding and POP/IMAP."),
                Web("Outlook.com", "https://outlook.live.com/mail/0/options/mail/forwarding", "Outlook.com → Settings → Mail → Forwarding."),
                Web("Spectrum", "https://mail3.spectrum.net/user/setting/forwarding", "Spectrum Webmail → Settings → Forwarding."),
                Web("Yahoo/AT&T", YahooForwarding, "Yahoo Mail → Settings → Mailboxes → your mailbox → Forwarding (only on a paid Yahoo Mail Plus account)."))
            , ClickLead),
        new Item("Email filtering",
            "A filter (also called a rule) can quietly move, hide or delete your mail, or send a copy somewhere else. Make sure every filter is one you set up yourself.",
            Links(
                Web("Gmail", "https://mail.google.com/mail/u/0/#settings/filters", "Gmail → Settings → See all settings → Filters and Blocked Addresses."),
                Web("Outlook.com", "https://outlook.live.com/mail/options/mail/rules?culture=en-us&country=us", "Outlook.com → Settings → Mail → Rules."),
                Web("Spectrum", "https://mail3.spectrum.net/user/setting/filter", "Spectrum Webmail → Settings → Filters."),
                Web("Yahoo/AT&T", YahooFilters, "Yahoo Mail → Settings → Filters."))
            , ClickLead),
        new Item("Sign-in security",
            "Turn on 2-step verification for your email and bank, and make sure the recovery phone number and email are really yours.",
            Links(
                Web("Google", "https://myaccount.google.com/security", "go to myaccount.google.com/security."),
                Web("Microsoft", "https://account.microsoft.com/security", "go to account.microsoft.com/security."),
                Web("Spectrum", "https://www.spectrum.net/user-preferences/your-info", "go to spectrum.net and open your account information."),
                Web("Yahoo", "https://login.yahoo.com/myaccount/security/?anchorId=verificationMethodsSectionCard", "go to login.yahoo.com/myaccount/security."),
                Web("AT&T", "https://www.att.com/acctmgmt/profile/overview", "go to att.com and open your profile."),
                Web("AOL", "https://login.aol.com/myaccount/security/", "go to login.aol.com/myaccount/security."))),
        new Item("Devices and apps with access",
            "Look for devices, apps or sign-ins on your accounts that you don't recognize.",
            Links(
                Web("Google: devices", "https://myaccount.google.com/device-activity", "go to myaccount.google.com/device-activity."),
                Web("Google: connected apps", "https://myaccount.google.com/connections", "go to myaccount.google.com/connections."),
                Web("Microsoft: recent sign-ins", "https://account.live.com/activity", "go to account.live.com/activity."))),
    };

    /// <summary>
    /// Lead is optional text shown above the buttons; items without it leave it null.
    /// </summary>
    public sealed record Item(string Title, string Detail, Func<List<(string Label, Func<string?> Run)>> Buttons, string? Lead = null);
}
