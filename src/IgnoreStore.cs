using System.Text.Json;

namespace ScamCheckPro;

/// <summary>
/// What the technician allowed: tool keywords, products, process names and "site:" tokens, kept
/// lower-cased in Log.Dir/ignored.json (the tray's file watcher reloads it).
/// </summary>
internal static class IgnoreStore
{
    public static string FilePath => Path.Combine(Log.Dir, "ignored.json");

    private static string Norm(string? token) => (token ?? "").Trim().ToLowerInvariant();

    public static HashSet<string> Load()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FilePath))
                foreach (var t in JsonSerializer.Deserialize<List<string>>(Bytes.StripBom(File.ReadAllBytes(FilePath))) ?? new())
                    if (Norm(t).Length > 0) set.Add(Norm(t));
        }
        catch (Exception ex) { Log.Warn("ignore list: " + ex.Message); }
        return set;
    }

    public static bool IsIgnored(HashSet<string> ignores, string? token) =>
        ignores != null && Norm(token).Length > 0 && ignores.Contains(Norm(token));

    /// <summary>
    /// True when a tool, by its process key or by the publisher and product text of its file, is
    /// one the technician allowed: its own name, its catalogue product, publishers or process
    /// names, or an allowed keyword found in its details.
    /// </summary>
    public static bool IsIgnoredTool(HashSet<string> ignores, string key, string? details)
    {
        if (ignores == null || ignores.Count == 0) return false;
        if (IsIgnored(ignores, key)) return true;
        var tool = ToolCatalog.Find(key);
        if (tool != null && ToolCatalog.IsAllowed(tool, ignores)) return true;
        if (string.IsNullOrEmpty(details)) return false;
        foreach (var t in ignores)
            if (!t.StartsWith("site:", StringComparison.Ordinal) && details!.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    public static void Allow(IEnumerable<string> tokens) => Change(tokens, true);

    public static void Disallow(IEnumerable<string> tokens) => Change(tokens, false);

    private static void Change(IEnumerable<string> tokens, bool allow)
    {
        var set = Load();
        foreach (var t in tokens)
            if (Norm(t).Length > 0) { if (allow) set.Add(Norm(t)); else set.Remove(Norm(t)); }
        Directory.CreateDirectory(Log.Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(set.OrderBy(t => t, StringComparer.Ordinal).ToList()));
        Log.Info((allow ? "Allowed: " : "No longer allowed: ") + string.Join(", ", tokens));
    }
}

/// <summary>
/// Rows the person chose to keep as they are ("device:" + title, FlagItem.KeepKey), in the
/// person's own folder so that they can change it without elevation.
/// </summary>
internal static class KeptStore
{
    private static string FilePath => Path.Combine(Log.UserDir, "kept.json");

    public static HashSet<string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new(), StringComparer.Ordinal);
        }
        catch (Exception ex) { Log.Warn("kept list: " + ex.Message); }
        return new HashSet<string>(StringComparer.Ordinal);
    }

    public static void Set(string key, bool keep)
    {
        try
        {
            var set = Load();
            if (keep) set.Add(key); else set.Remove(key);
            Directory.CreateDirectory(Log.UserDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(set.ToList()));
        }
        catch (Exception ex) { Log.Warn("kept list save: " + ex.Message); }
    }
}
