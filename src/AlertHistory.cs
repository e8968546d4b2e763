/*
 * Keeps a rolling local log of the alerts sent, in a JSON file under Log.Dir, and formats their
 * times for display. Add reads the file, appends, trims to the newest 30 and rewrites it, while
 * Recent reads and sorts newest first; both hold the same lock.
 */
using System.Text.Json;

namespace ScamCheckPro;

/// <summary>
/// The last alerts this computer has sent, kept in a local file, newest last.
/// </summary>
internal static class AlertHistory
{
    public sealed record Entry(DateTime At, string Title, bool Serious);

    private const int Keep = 30;
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(Log.Dir, "alerts.json");

    public static void Add(string title, bool serious)
    {
        try
        {
            lock (Gate)
            {
                var all = Load();
                all.Add(new Entry(DateTime.Now, title, serious));
                // Trims by list order, not by date: with 31 entries, Skip(1) drops the oldest one.
                if (all.Count > Keep) all = all.Skip(all.Count - Keep).ToList();
                Directory.CreateDirectory(Log.Dir);
                // The full list goes to a temp file first and is then moved over the real one, so
                // a failed write never leaves a half-written alerts.json.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(all));
                File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch { }
    }

    private static List<Entry> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) { Log.Error("alert history load: " + e.Message); }
        return new();
    }

    public static List<Entry> Recent(int count)
    {
        lock (Gate) return Load().OrderByDescending(e => e.At).Take(count).ToList();
    }

    public static string When(DateTime t)
    {
        // Counts calendar days rather than elapsed hours, so 11 PM yesterday against 1 AM today
        // gives 1. A future time gives a negative count and shows as Today.
        var days = (DateTime.Now.Date - t.Date).Days;
        var hm = t.ToString("h:mm tt");
        if (days <= 0) return "Today, " + hm;
        if (days == 1) return "Yesterday, " + hm;
        if (days < 7)  return t.ToString("dddd") + ", " + hm;
        return DateText.Mdy(t);
    }
}
