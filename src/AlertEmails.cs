using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// The protected person's alert email addresses, up to three, each with the status the console
/// reports for it.
/// </summary>
internal static class AlertEmails
{
    /// <summary>
    /// Caps both the stored list and the alert recipients. Extra entries in the file are dropped on
    /// load rather than rejected.
    /// </summary>
    public const int Max = 3;

    /// <summary>Statuses the console reports for an address. On means the address receives alerts.</summary>
    public const string On = "on";
    public const string Stopped = "stopped";
    public const string Asked = "asked";
    public const string Bad = "bad";

    /// <summary>"on" | "stopped" | "asked" | "bad".</summary>
    ///
    /// <param name="Status">Written back by sync.</param>
    public sealed record Entry(string Address, string Status);

    // Common misspellings of mail providers, offered only as suggestions.
    private static readonly Dictionary<string, string> DomainFixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmial.com"] = "gmail.com", ["gmai.com"] = "gmail.com", ["gamil.com"] = "gmail.com",
        ["gmal.com"] = "gmail.com", ["gnail.com"] = "gmail.com", ["gmaill.com"] = "gmail.com",
        ["ggmail.com"] = "gmail.com", ["gmail.co"] = "gmail.com", ["gmail.con"] = "gmail.com",
        ["gmail.cm"] = "gmail.com", ["gmail.om"] = "gmail.com", ["gmail.comm"] = "gmail.com",
        ["yaho.com"] = "yahoo.com", ["yahho.com"] = "yahoo.com", ["yahooo.com"] = "yahoo.com",
        ["yahoo.con"] = "yahoo.com", ["yahoo.co"] = "yahoo.com", ["yhoo.com"] = "yahoo.com",
        ["hotmal.com"] = "hotmail.com", ["hotmial.com"] = "hotmail.com", ["hotmai.com"] = "hotmail.com",
        ["hotmail.con"] = "hotmail.com", ["hotmail.co"] = "hotmail.com",
        ["outlok.com"] = "outlook.com", ["outlool.com"] = "outlook.com", ["outloook.com"] = "outlook.com",
        ["outlook.con"] = "outlook.com", ["aol.con"] = "aol.com", ["aoll.com"] = "aol.com",
        ["comcast.nte"] = "comcast.net", ["comcast.ent"] = "comcast.net", ["comcast.con"] = "comcast.net",
        ["icloud.con"] = "icloud.com", ["iclould.com"] = "icloud.com", ["icoud.com"] = "icloud.com",
        ["sbcglobal.nte"] = "sbcglobal.net", ["att.nte"] = "att.net", ["bellsouth.nte"] = "bellsouth.net",
    };

    private static readonly Regex Rx = new(
        @"^[^@\s,;<>()\[\]""]+@[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)*\.[A-Za-z]{2,}$",
        RegexOptions.Compiled);

    /// <summary>
    /// A non-null ListPathOverride also stops AddLocal from touching the protection settings.
    /// </summary>
    internal static string? ListPathOverride;
    internal static string? StatusPathOverride;
    internal static string? WhoPathOverride;

    private static string ListPath => ListPathOverride ?? Path.Combine(Log.Dir, "alert-emails.json");
    /// <summary>
    /// The address list sits under Log.Dir while statuses sit under Log.UserDir, so the two files
    /// can live in different folders.
    /// </summary>
    private static string StatusPath => StatusPathOverride ?? Path.Combine(Log.UserDir, "alert-email-status.json");

    /// <summary>A single plain address of at most 200 characters.</summary>
    public static bool IsValid(string? address)
    {
        // Length is checked before trimming, so surrounding spaces count toward 200. The match
        // runs on trimmed text, so callers that store the address trim it themselves.
        if (string.IsNullOrWhiteSpace(address) || address.Length > 200) return false;
        // One address only, no display names or lists.
        return Rx.IsMatch(address.Trim());
    }

    /// <summary>
    /// A quiet spelling suggestion for common provider domains, or null when there is no safe suggestion.
    /// It never changes anything until the person accepts it.
    /// </summary>
    public static string? Suggest(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return null;
        var text = typed.Trim();
        var at = text.LastIndexOf('@');
        // No suggestion when '@' is missing, first or last.
        if (at <= 0 || at == text.Length - 1) return null;
        var local = text[..at];
        var domain = text[(at + 1)..];

        // Table hits win before the TLD rules below.
        if (DomainFixes.TryGetValue(domain, out var exact)) return local + "@" + exact;

        // Common TLD typos. A ".com" suggestion is only made when the rest has no dot.
        var m = System.Text.RegularExpressions.Regex.Match(domain, @"^(.+)\.(con|cmo|ocm|cm)$",
            RegexOptions.IgnoreCase);
        // "mybank.con" gives "mybank.com", but "mail.co.con" gives nothing, so multi-part domains
        // are never guessed at for ".com".
        if (m.Success && !m.Groups[1].Value.Contains('.')) return local + "@" + m.Groups[1].Value + ".com";
        m = System.Text.RegularExpressions.Regex.Match(domain, @"^(.+)\.(nte|ent)$", RegexOptions.IgnoreCase);
        // The ".net" rule has no dot check: "shop.example.nte" gives "shop.example.net".
        if (m.Success) return local + "@" + m.Groups[1].Value + ".net";
        return null;
    }

    /// <summary>Who the alerts are about, and the computer it happened on. Local only, optional.</summary>
    public sealed class WhoInfo
    {
        public string Name { get; set; } = "";
        public string Computer { get; set; } = "";
    }

    private static string WhoPath => WhoPathOverride ?? Path.Combine(Log.Dir, "alert-who.json");

    /// <summary>
    /// Keeps a label on one plain line: control characters, quotes and angle brackets become spaces,
    /// runs of whitespace collapse, and the result is cut to 60 characters.
    /// </summary>
    public static string CleanLabel(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var c in text)
            if (char.IsControl(c) || c == '"' || c == '<' || c == '>') sb.Append(' ');
            else sb.Append(c);
        // This also collapses the spaces put in for removed characters, so "Ann\t\"B\"" becomes
        // "Ann B".
        var t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        // Trimmed again so a space at position 60 isn't left at the end.
        if (t.Length > 60) t = t[..60].Trim();
        return t;
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or holds JSON null. Labels are cleaned
    /// again on load, so a hand-edited file can't bring quotes or line breaks into subject lines.
    /// </summary>
    public static WhoInfo? LoadWho()
    {
        lock (Gate)
            try
            {
                if (File.Exists(WhoPath))
                {
                    var w = JsonSerializer.Deserialize<WhoInfo>(File.ReadAllText(WhoPath));
                    if (w != null)
                        return new WhoInfo { Name = CleanLabel(w.Name), Computer = CleanLabel(w.Computer) };
                }
            }
            catch (Exception e) { Log.Error("alert who load: " + e.Message); }
        return null;
    }

    public static bool HasWho()
    {
        var w = LoadWho();
        return w != null && w.Name.Length > 0 && w.Computer.Length > 0;
    }

    /// <summary>Local only. No network call, and nothing about it leaves the computer.</summary>
    public static bool SaveWhoLocal(string name, string computer)
    {
        var n = CleanLabel(name);
        var c = CleanLabel(computer);
        // A label made only of quotes, brackets or control characters cleans to empty and is
        // refused.
        if (n.Length == 0 || c.Length == 0) return false;
        lock (Gate)
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(WhoPath)!);
                File.WriteAllText(WhoPath, JsonSerializer.Serialize(new WhoInfo { Name = n, Computer = c }));
                return true;
            }
            catch (Exception e) { Log.Error("alert who save: " + e.Message); return false; }
    }

    /// <summary>
    /// The person the alert is about. The local name wins; otherwise the configured name is used.
    /// </summary>
    public static string PersonName(AppConfig cfg) => LoadWho()?.Name is { Length: > 0 } n ? n : CleanLabel(cfg.ProtectedPersonName);

    /// <summary>The computer's label: the local one, otherwise the machine name.</summary>
    public static string ComputerLabel(AppConfig cfg) => LoadWho()?.Computer is { Length: > 0 } c ? c : System.Environment.MachineName;

    /// <summary>
    /// What goes at the end of an alert subject line, so one person can tell which of several computers
    /// it came from. The computer alone when no name is set.
    /// </summary>
    public static string Tag(AppConfig cfg)
    {
        var name = PersonName(cfg);
        var c = ComputerLabel(cfg);
        // Name "Ann" and computer "DEN-PC" give "Ann, DEN-PC". With no name, the result is just
        // "DEN-PC".
        return name.Length > 0 ? name + ", " + c : c;
    }

    // A name ending in s gets only an apostrophe; any other name gets "'s".
    public static string Possessive(string? name, string fallback)
    {
        var n = CleanLabel(name);
        if (n.Length == 0) n = fallback;
        // The comparison ignores case, so "JAMES" gives "JAMES'". The fallback is used as given,
        // without cleaning.
        return n.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? n + "'" : n + "'s";
    }

    /// <summary>
    /// Guards the list and who files. AddLocal and RemoveLocal call Addresses while already holding
    /// it, which works because Monitor locks are re-entrant.
    /// </summary>
    private static readonly object Gate = new();

    public static List<string> Addresses()
    {
        lock (Gate)
            try
            {
                if (File.Exists(ListPath))
                {
                    var raw = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ListPath)) ?? new();
                    // A hand-edited file with bad or extra addresses is trimmed on every read. The
                    // file itself changes only on the next add or remove.
                    return raw.Where(IsValid).Take(Max).ToList();
                }
            }
            catch (Exception e) { Log.Error("alert emails load: " + e.Message); }
        return new();
    }

    /// <summary>The console's status for each address, matched case-insensitively. Written back by sync.</summary>
    private static Dictionary<string, string> Statuses()
    {
        // Any read or parse failure yields an empty map, so every address then reads as On.
        try
        {
            if (File.Exists(StatusPath))
                return new(JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(StatusPath)) ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    public static List<Entry> Load()
    {
        var st = Statuses();
        // An address with no recorded status counts as On, so a new address gets alerts before the
        // console has answered.
        return Addresses().Select(a => new Entry(a, st.TryGetValue(a, out var s) ? s : On)).ToList();
    }

    public static Entry? Find(string address) =>
        Load().FirstOrDefault(e => e.Address.Equals(address.Trim(), StringComparison.OrdinalIgnoreCase));

    public enum AddResult { Added, AlreadyThere, Full, Invalid, Failed }

    public static AddResult AddLocal(string address)
    {
        address = (address ?? "").Trim();
        if (!IsValid(address)) return AddResult.Invalid;
        lock (Gate)
        {
            var list = Addresses();
            // Duplicates are checked before the cap, so re-adding a listed address on a full list
            // reports AlreadyThere, not Full.
            if (list.Any(a => a.Equals(address, StringComparison.OrdinalIgnoreCase)))
                return AddResult.AlreadyThere;
            if (list.Count >= Max) return AddResult.Full;
            list.Add(address);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ListPath)!);
                File.WriteAllText(ListPath, JsonSerializer.Serialize(list));
            }
            catch (Exception e) { Log.Error("alert emails save: " + e.Message); return AddResult.Failed; }
        }
        // Outside tests, a new address marks the family step in the protection settings.
        if (ListPathOverride == null) ProtectionSettings.Save("family", true);
        return AddResult.Added;
    }

    public static bool RemoveLocal(string address)
    {
        lock (Gate)
            try
            {
                var list = Addresses();
                // Every case-insensitive match is removed.
                if (list.RemoveAll(a => a.Equals((address ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
                    return false;
                // The address's status entry stays in the status file, so re-adding it brings back
                // its last status.
                File.WriteAllText(ListPath, JsonSerializer.Serialize(list));
                return true;
            }
            catch (Exception e) { Log.Error("alert emails remove: " + e.Message); return false; }
    }

    /// <summary>
    /// Who gets a real alert: every address whose status is On, plus the older single guardian address
    /// when it is valid and not already listed. Capped at three here too.
    /// </summary>
    public static List<string> OnAddresses(AppConfig cfg)
    {
        var all = Load();
        // Stopped, asked and bad addresses get no alert.
        var on = all.Where(e => e.Status == On).Select(e => e.Address).ToList();
        // The older single guardian address counts too.
        var legacy = (cfg.GuardianEmail ?? "").Trim();
        // The legacy address is skipped when it matches any listed entry, whatever its status, so
        // a stopped address can't return through the config.
        if (IsValid(legacy) && all.All(e => !e.Address.Equals(legacy, StringComparison.OrdinalIgnoreCase)))
            on.Add(legacy);
        // Listed addresses come first, so when three are on, the legacy address is the one cut.
        return on.Take(Max).ToList();
    }

    /// <summary>
    /// Fold the console's answer into local status. Later lists win, so an address listed as stopped
    /// or asked overrides "sent". Best-effort: a failure is only logged.
    /// </summary>
    public static void ApplyResponse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Starts from the stored map, so addresses absent from the answer keep their old
            // status.
            var st = Statuses();
            void Each(string name, string status)
            {
                if (doc.RootElement.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var a in arr.EnumerateArray())
                    {
                        var e = a.GetString();
                        // The map ignores case, so an address repeated in another case updates the
                        // same entry.
                        if (!string.IsNullOrEmpty(e)) st[e] = status;
                    }
            }
            // The console's "sent" list maps to On. The other two lists use their status names as
            // keys.
            Each("sent", On);
            Each(Stopped, Stopped);
            Each(Asked, Asked);
            Directory.CreateDirectory(Path.GetDirectoryName(StatusPath)!);
            File.WriteAllText(StatusPath, JsonSerializer.Serialize(st));
        }
        catch (Exception e) { Log.Warn("alert email status: " + e.Message); }
    }
}
