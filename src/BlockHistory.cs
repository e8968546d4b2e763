using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ScamCheckPro;

/// <summary>
/// Everything the tool blocked or stopped — including the quiet ones that have no on-screen
/// notice of their own — kept as a history and as a human-readable file the tech can hand to
/// anyone asking "what did your app block?".
/// </summary>
internal static class BlockHistory
{
    private const int Keep = 2000;      // how many recent entries to remember
    private const int TrimTo = 1500;    // when the file grows past Keep, cut back to this
    private static readonly object Gate = new();

    /// <summary>
    /// Each entry is written as one JSON object per line. A damaged line can then be skipped on
    /// load without losing the rest.
    /// </summary>
    public sealed record Entry(DateTime At, string Kind, string What, string How);

    private static string FilePath => System.IO.Path.Combine(Log.Dir, "block-history.jsonl");

    public static void Add(string kind, string what, string how)
    {
        // Every failure is swallowed, so recording history never interrupts or delays a block.
        try
        {
            // Gate keeps append, trim and read from interleaving within this process.
            lock (Gate)
            {
                Directory.CreateDirectory(Log.Dir);
                File.AppendAllText(FilePath, JsonSerializer.Serialize(
                    new Entry(DateTime.Now, kind, Clip(what), Clip(how))) + "\n");

                // The file is re-read after every append. Cutting back to 1500 once past 2000
                // means a rewrite happens only about every 500 adds.
                string[] lines = File.ReadAllLines(FilePath);
                if (lines.Length > Keep)                       // trim occasionally, not every write
                    File.WriteAllLines(FilePath, lines.Skip(lines.Length - TrimTo));
            }
        }
        catch { }
    }

    private static string Clip(string s)
    {
        // Line breaks become spaces so one value can't split an entry across lines. Values are
        // capped at 200 characters.
        s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= 200 ? s : s[..200];
    }

    public static List<Entry> Load()
    {
        var list = new List<Entry>();
        try
        {
            lock (Gate)
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        try
                        {
                            var e = JsonSerializer.Deserialize<Entry>(line);
                            if (e != null) list.Add(e);
                        }
                        catch { /* skip a garbled line */ }
                    }
            }
        }
        catch { }
        return list;
    }

    /// <summary>The plain-text version the tech shows a customer who asks about quiet blocks.</summary>
    public static string ToText(IEnumerable<Entry> entries, string product)
    {
        var sb = new StringBuilder();
        sb.AppendLine(product + " - everything it blocked or stopped (newest first)");
        sb.AppendLine("Quiet blocks are included. Programs and web sites that are blocked ahead of time (always) are in the block lists, not here.");
        sb.AppendLine();
        // The h:mm tt format prints a 12-hour clock with AM or PM, such as 3:07 PM.
        foreach (var e in entries.OrderByDescending(x => x.At))
            sb.AppendLine($"{e.At:yyyy-MM-dd h:mm tt}  [{e.Kind}]  {e.What}  -  {e.How}");
        return sb.ToString();
    }

    /// <summary>Write the readable list to the user data folder; returns the path, or null on failure.</summary>
    public static string? WriteReadable(string product)
    {
        try
        {
            string path = System.IO.Path.Combine(Log.UserDir, "everything-blocked.txt");
            Directory.CreateDirectory(Log.UserDir);
            // Load gives an empty list on any failure, in which case the file holds only the
            // header lines.
            File.WriteAllText(path, ToText(Load(), product));
            return path;
        }
        catch (Exception ex) { Log.Error("block history file: " + ex.Message); return null; }
    }
}
