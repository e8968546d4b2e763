/*
 * Keeps a set of program-name keyword rules in a JSON file, and reloads the parsed copy only when
 * the file's write time changes. Parse checks every keyword with Acceptable, reads at most 600
 * entries per section and clips text, so bad input is dropped rather than fatal. Fetch downloads
 * rules from the help server and replaces the file through a temp file. Current then picks up the
 * new file on its next call. ApplyTo merges keywords into config lists, and IsLegit, ReasonFor and
 * Label answer lookups against the cached rules.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

internal static class WinRules
{
    /// <summary>
    /// When set, replaces the default file location; FilePath reads it on each access.
    /// </summary>
    internal static string? PathOverride;

    private static string FilePath => PathOverride ?? Path.Combine(Log.Dir, "win-rules.json");

    /// <summary>
    /// With the leading character this allows 2 to 79 characters in total; Acceptable lowercases
    /// first, so uppercase input can still pass.
    /// </summary>
    private static readonly Regex Name = new("^[a-z0-9][a-z0-9 .,_+&()'\\-]{1,78}$", RegexOptions.Compiled);

    /// <summary>
    /// Generic words that would match many ordinary programs as substrings; Acceptable rejects them
    /// whatever their case.
    /// </summary>
    private static readonly HashSet<string> TooBroad = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft", "windows", "google", "chrome", "edge", "firefox", "mozilla", "intel", "nvidia", "amd",
        "apple", "adobe", "java", "oracle", "dell", "lenovo", "asus", "acer", "realtek", "office", "update",
        "setup", "service", "services", "system", "driver", "drivers", "client", "server", "helper", "manager",
        "software", "program", "install", "installer", "desktop", "security", "defender", "malwarebytes",
        "norton", "mcafee", "avast", "avg", "explorer", "runtime", "framework", "visual", "studio"
    };

    /// <summary>
    /// Guards _cur and _stamp together, so a reload is never seen half applied.
    /// </summary>
    private static readonly object Gate = new();
    private static Rules _cur = new();
    /// <summary>
    /// MinValue means nothing has been loaded, so the first real write time always forces a parse.
    /// </summary>
    private static DateTime _stamp = DateTime.MinValue;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions SaveOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    internal static bool Acceptable(string? word)
    {
        var w = (word ?? "").Trim().ToLowerInvariant();
        // Example: " Foo " becomes "foo", which is only 3 characters and is rejected; "toolbar"
        // passes.
        return w.Length >= 4 && Name.IsMatch(w) && !TooBroad.Contains(w);
    }

    internal static Rules? Parse(string? json)
    {
        try
        {
            // Null becomes an empty string, which fails to parse; the catch below turns that into
            // null.
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var rules = new Rules
            {
                V = root.TryGetProperty("v", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0
            };

            if (root.TryGetProperty("bad", out var bad) && bad.ValueKind == JsonValueKind.Object)
            {
                // Entries that fail the checks are skipped. Keys differing only in case collapse,
                // and the later one wins.
                foreach (var p in bad.EnumerateObject().Take(600))
                {
                    if (Acceptable(p.Name) && p.Value.ValueKind == JsonValueKind.String)
                    {
                        rules.Bad[p.Name.ToLowerInvariant()] = Clip(p.Value.GetString(), 300);
                    }
                }
            }

            if (root.TryGetProperty("legit", out var legit) && legit.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in legit.EnumerateArray().Take(600))
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var word = item.GetString();
                        if (Acceptable(word ?? ""))
                        {
                            // A list, so repeated words stay repeated.
                            rules.Legit.Add(word!.ToLowerInvariant());
                        }
                    }
                }
            }

            if (root.TryGetProperty("remote", out var remote) && remote.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in remote.EnumerateObject().Take(600))
                {
                    if (Acceptable(p.Name) && p.Value.ValueKind == JsonValueKind.String)
                    {
                        rules.Remote[p.Name.ToLowerInvariant()] = Clip(p.Value.GetString(), 60);
                    }
                }
            }

            return rules;
        }
        catch
        {
            return null;
        }
    }

    public static Rules Current()
    {
        lock (Gate)
        {
            try
            {
                // Resets the cache, so rules from a deleted file are not kept.
                if (!File.Exists(FilePath))
                {
                    _cur = new Rules();
                    _stamp = DateTime.MinValue;
                    return _cur;
                }

                var stamp = File.GetLastWriteTimeUtc(FilePath);
                // A file that fails to parse caches empty rules under its stamp and is not parsed
                // again until it changes.
                if (stamp != _stamp)
                {
                    _cur = Parse(File.ReadAllText(FilePath)) ?? new Rules();
                    _stamp = stamp;
                }
            }
            catch (Exception e) { Log.Warn("program rules read: " + e.Message); }

            // After a read error, the previously cached rules are returned unchanged.
            return _cur;
        }
    }

    public static void ApplyTo(AppConfig cfg)
    {
        try
        {
            var rules = Current();
            // Remote keywords are merged only when BlockRemote is on, while Bad keywords are
            // always merged. The merge only adds entries and skips case-insensitive duplicates.
            if (cfg.BlockRemote)
            {
                foreach (var key in rules.Remote.Keys)
                {
                    if (!cfg.BlockedPublisherKeywords.Contains(key, StringComparer.OrdinalIgnoreCase))
                    {
                        cfg.BlockedPublisherKeywords.Add(key);
                    }
                }
            }

            foreach (var key in rules.Bad.Keys)
            {
                if (!cfg.PupKeywords.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    cfg.PupKeywords.Add(key);
                }
            }
        }
        catch (Exception e) { Log.Warn("program rules apply: " + e.Message); }
    }

    public static bool IsLegit(string? hay)
    {
        var h = (hay ?? "").ToLowerInvariant();
        // Substring match, so "toolbar" matches "SuperToolbar Helper".
        return Current().Legit.Any(w => h.Contains(w));
    }

    public static string? ReasonFor(string? hay)
    {
        var h = (hay ?? "").ToLowerInvariant();
        // The first key found in dictionary order decides the reason returned.
        foreach (var kv in Current().Bad)
        {
            if (h.Contains(kv.Key))
            {
                return kv.Value;
            }
        }

        return null;
    }

    public static string? Label(string? keyword)
    {
        // Exact key lookup, not substring; an empty label counts as absent.
        if (!Current().Remote.TryGetValue((keyword ?? "").ToLowerInvariant(), out var label) || label.Length <= 0)
        {
            return null;
        }

        return label;
    }

    public static bool Fetch(AppConfig cfg)
    {
        try
        {
            if (!cfg.EnableRemoteRules || !ProCodes.Available(cfg))
            {
                return false;
            }

            var url = cfg.HelpServerUrl.Trim().TrimEnd('/') + "/api/rules?platform=windows";
            // Blocks synchronously for up to 15 seconds; network errors fall to the catch.
            var rules = Parse(Http.GetStringAsync(url).GetAwaiter().GetResult());
            if (rules == null)
            {
                return false;
            }

            // If the version is unchanged and a file exists, nothing is written, even when the
            // content differs.
            if (rules.V == Current().V && File.Exists(FilePath))
            {
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The file is written in full before it is moved over the target, so Current never
            // reads a half-written file.
            var tmp = FilePath + ".tmp";
            // Camel case produces keys v, bad, legit and remote, which are the names Parse reads.
            File.WriteAllText(tmp, JsonSerializer.Serialize(rules, SaveOptions));
            File.Move(tmp, FilePath, true);
            Log.Info("Program rules updated from the server (version " + rules.V + ").");
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("program rules fetch: " + e.Message);
            return false;
        }
    }

    internal static string Clip(string? s, int max)
    {
        // Null characters become spaces and whitespace runs collapse; for example "a\n\n b"
        // becomes "a b".
        var text = Regex.Replace((s ?? "").Replace('\0', ' '), "\\s+", " ").Trim();
        return text.Length <= max ? text : text.Substring(0, max);
    }

    internal sealed class Rules
    {
        public int V { get; set; }
        public Dictionary<string, string> Bad { get; set; } = new();
        public List<string> Legit { get; set; } = new();
        public Dictionary<string, string> Remote { get; set; } = new();
    }
}
