/*
 * Keeps a queue of pending alerts that persists as JSON in the log folder, and builds the subject
 * and body of the email that sends them. Callers queue items, ask when the oldest one makes the
 * batch due, then take the whole queue in time order and pass a main alert and routine notes to
 * the text builders. Queue access goes through one lock and a cached list that is loaded from disk
 * on first use, and each change rewrites the file. It also records a first-seen install time,
 * which decides whether a quiet period after installation still applies.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ScamCheckPro;

/// <summary>Alerts waiting to be sent together in one email, kept on disk between runs.</summary>
internal static class AlertBatch
{
    /// <summary>
    /// At is when the alert happened; What is its text, which is also the key used to drop
    /// duplicates.
    /// </summary>
    public sealed record Item(DateTime At, string What);

    /// <summary>
    /// Guards _pending and the pending file; every public queue method locks it before touching
    /// either.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first Load; after that the in-memory list is what counts, and the file is
    /// only written, not reread, until ResetForTests clears it.
    /// </summary>
    private static List<Item>? _pending;
    /// <summary>
    /// When set, this replaces the default file location under Log.Dir.
    /// </summary>
    internal static string? PathOverride;
    internal static string? InstalledPathOverride;

    public const string ReminderSubject = "Reminder: Time for your Manual checks";

    private static string PendingPath => PathOverride ?? Path.Combine(Log.Dir, "alerts-pending.json");
    private static string InstalledPath => InstalledPathOverride ?? Path.Combine(Log.Dir, "installed-at.txt");

    /// <summary>When the app was installed: read from disk, otherwise taken from the log folder's creation time and stored.</summary>
    public static DateTime InstalledAtUtc()
    {
        try
        {
            // A stored value that is missing, unreadable or unparseable falls through to the
            // fallback instead of throwing; RoundtripKind keeps the UTC marker that the "o" format
            // writes.
            if (File.Exists(InstalledPath)
                && DateTime.TryParse(File.ReadAllText(InstalledPath).Trim(), null, DateTimeStyles.RoundtripKind, out var stored))
                return stored.ToUniversalTime();
        }
        catch { }

        var installed = DateTime.UtcNow;
        try
        {
            var dir = Path.GetDirectoryName(InstalledPath);
            // The folder's creation time stands in for when the app first ran; if it can't be
            // read, the current time is used.
            if (Directory.Exists(dir)) installed = Directory.GetCreationTimeUtc(dir);
        }
        catch { }
        // A folder time ahead of the clock is clamped so that the quiet period can't start in the
        // future.
        if (installed > DateTime.UtcNow) installed = DateTime.UtcNow;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledPath)!);
            // Storing the value makes later calls return the same time, even if the folder's
            // creation time changes.
            File.WriteAllText(InstalledPath, installed.ToString("o"));
        }
        catch (Exception ex) { Log.Error("installed-at: " + ex.Message); }
        return installed;
    }

    /// <summary>
    /// Example: installed at 10:00 UTC with quietHours 24, this is true at 09:59 the next day and
    /// false at 10:00; quietHours 0 or less turns the quiet period off.
    /// </summary>
    public static bool InQuietPeriod(DateTime installedUtc, DateTime nowUtc, int quietHours) =>
        quietHours > 0 && nowUtc < installedUtc.AddHours(quietHours);

    private static List<Item> Load()
    {
        if (_pending != null) return _pending;
        try
        {
            if (File.Exists(PendingPath))
                _pending = JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(PendingPath)) ?? new List<Item>();
        }
        catch (Exception ex) { Log.Error("pending alerts load: " + ex.Message); }
        return _pending ??= new List<Item>();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
            File.WriteAllText(PendingPath, JsonSerializer.Serialize(_pending ?? new List<Item>()));
        }
        catch (Exception ex) { Log.Error("pending alerts save: " + ex.Message); }
    }

    /// <summary>Queues an alert unless one with the same text is already waiting; keeps the newest 50.</summary>
    public static void Add(Item item)
    {
        lock (Gate)
        {
            var list = Load();
            // Only the text is compared, so a repeat with a later time keeps the first one's time.
            if (!list.Any(x => x.What == item.What)) list.Add(item);
            // Trims from the front, dropping the entries added earliest: with 53 items, the first
            // 3 are removed.
            if (list.Count > 50) list.RemoveRange(0, list.Count - 50);
            Save();
        }
    }

    public static DateTime? OldestUtc()
    {
        lock (Gate)
        {
            var list = Load();
            return list.Count != 0 ? list.Min(x => x.At) : null;
        }
    }

    public static int Count()
    {
        lock (Gate) return Load().Count;
    }

    /// <summary>Removes and returns every waiting alert, oldest first.</summary>
    public static List<Item> Take()
    {
        lock (Gate)
        {
            // Sorting into a new list keeps the returned items apart from _pending, which is then
            // swapped for a fresh empty list.
            var taken = Load().OrderBy(x => x.At).ToList();
            _pending = new List<Item>();
            // The file is rewritten, as an empty list, only when something was actually removed.
            if (taken.Count > 0) Save();
            return taken;
        }
    }

    /// <summary>How long until the batch is due (zero if overdue), or null when nothing is waiting.</summary>
    public static TimeSpan? DueIn(DateTime nowUtc, int batchMinutes)
    {
        // OldestUtc takes the lock itself, so this method doesn't.
        var oldest = OldestUtc();
        if (!oldest.HasValue) return null;
        // The batch is due batchMinutes after the oldest alert, with at least one minute: oldest
        // 12:00, batchMinutes 15 and now 12:10 give 5 minutes; at 12:20 the result is zero.
        var left = oldest.Value.AddMinutes(Math.Max(1, batchMinutes)) - nowUtc;
        return left < TimeSpan.Zero ? TimeSpan.Zero : left;
    }

    internal static void ResetForTests()
    {
        lock (Gate) _pending = null;
    }

    /// <summary>
    /// Note times are shown in local time, such as a weekday, month, day and 12-hour clock.
    /// </summary>
    private static string When(DateTime at) => at.ToLocalTime().ToString("ddd MMM d, h:mm tt");

    public static string ReminderBody(AppConfig cfg)
    {
        var person = AlertEmails.PersonName(cfg);
        // Without a person name the text reads "this computer"; otherwise AlertEmails.Possessive
        // builds the wording from the name.
        var whose = person.Length == 0 ? "this" : AlertEmails.Possessive(person, "this");
        return "Hello,\n\nIt's time for the Manual checks on " + whose
            + " computer: a few things BelleZa Scam Check Pro can't check by itself, so they are looked over by hand (subscriptions you pay for, email forwarding and filters, sign-in security, and devices that can get into your accounts).\n\nTo do: open BelleZa Scam Check Pro on the computer and click the Manual checks tab. Each check has a button that opens the right page.\n\nThis is only a reminder, nothing is wrong. You can turn these reminder emails off in the Email alerts part of the app.";
    }

    private static void AppendNotes(StringBuilder sb, List<Item> notes)
    {
        foreach (var note in notes)
            sb.Append("    • ").Append(note.What).Append(" — ").Append(When(note.At)).Append('\n');
    }

    public static string Body(AppConfig cfg, Item? main, List<Item> notes)
    {
        // A blank business name falls back to the built-in default, which is used in the phone
        // offer and in the signature.
        var business = string.IsNullOrWhiteSpace(cfg.BusinessName) ? "BelleZa Techs" : cfg.BusinessName;
        var person = AlertEmails.PersonName(cfg);
        var who = person.Length == 0 ? "your family member" : person;
        // Decides, in both branches, whether the business name and phone number are offered as
        // someone to call.
        var local = ServiceArea.Local(cfg);
        var sb = new StringBuilder("Hello,\n\n");

        // With a main alert the email leads with it as urgent, and any notes follow as a routine
        // extra.
        if (main != null)
        {
            sb.Append("BelleZa Scam Check Pro on ").Append(who)
              .Append("'s computer just noticed something that often happens during a scam:\n\n")
              .Append("    ").Append(main.What).Append('\n')
              .Append("    ").Append(main.At.ToLocalTime().ToString("dddd, MMMM d 'at' h:mm tt")).Append("\n\n")
              .Append("BelleZa Scam Check Pro has already warned them on screen. It may be nothing — but scammers often stay on the phone while this happens, so a quick call to check in can make all the difference.\n\n")
              .Append("If you think they're being scammed: ask them to hang up and not to pay anything")
              .Append(local ? ", and to call " + business + " at " + cfg.BusinessPhone + "." : ".")
              .Append("\n\n");
            if (notes.Count > 0)
            {
                sb.Append("Also noted since the last email (routine):\n");
                AppendNotes(sb, notes);
                sb.Append('\n');
            }
        }
        else
        {
            // Without a main alert, only the routine notes are listed.
            sb.Append("BelleZa Scam Check Pro on ").Append(who)
              .Append("'s computer has a few routine notes. None of them is an emergency:\n\n");
            AppendNotes(sb, notes);
            sb.Append("\nThese are things that were allowed or changed on purpose. If you don't recognize one, it's worth a quick call to check in")
              .Append(local ? " (or call " + business + " at " + cfg.BusinessPhone + ")." : ".")
              .Append("\n\n");
        }

        // Both branches end with the same signature and computer label.
        sb.Append("— BelleZa Scam Check Pro by ").Append(business).Append('\n')
          .Append("Computer: ").Append(AlertEmails.ComputerLabel(cfg));
        return sb.ToString();
    }

    public static string Subject(Item? main, List<Item> notes)
    {
        // Example: a 100-character text becomes its first 80 characters plus an ellipsis.
        if (main != null)
            return main.What.Length <= 80 ? main.What : main.What.Substring(0, 80) + "…";
        // Any count other than one uses the summary form; a single note is quoted, cut to 60
        // characters.
        if (notes.Count != 1)
            return "Routine notes: " + notes.Count + " things were allowed or changed";
        var what = notes[0].What;
        return "Routine note: " + (what.Length > 60 ? what.Substring(0, 60) + "…" : what);
    }
}
