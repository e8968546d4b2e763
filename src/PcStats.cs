using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// Device-health statistics, sent to the help server.
/// Nothing is sent unless stats are enabled and a PRO code is available.
///
/// Three kinds of finding, batched into one message per run:
///   programs — risky software on the device, named;
///   flagged  — anything else risky, by category only;
///   settings — checks that currently show a warning.
/// </summary>
internal static class PcStats
{
    /// <summary>
    /// There is one shared client. The send below is synchronous and made inside the lock, so a
    /// slow server holds up other runs for up to 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Gate = new();

    internal sealed class State
    {
        // What has been reported, so the same finding is never sent twice.
        public List<string> Sent { get; set; } = new();
        public string PingDay { get; set; } = "";
    }

    /// Stop events counted in memory until the next successful send.
    private static int _stopCount;
    /// <summary>
    /// Interlocked, so stops noted on any thread are all counted; Run takes the whole count at
    /// once.
    /// </summary>
    public static void NoteStop() => Interlocked.Increment(ref _stopCount);

    /// <summary>Tests redirect this rather than touch the real machine file.</summary>
    internal static string? StatePathOverride;

    static string StatePath => StatePathOverride ?? Path.Combine(Log.Dir, "pcstats.json");

    /// <summary>The protections reported when switched off, phrased for the aggregator.</summary>
    static readonly Dictionary<string, string> ProtectionNames = new() {
        ["install"]   = "new-app checks",
        ["session"]   = "scam warnings",
        ["tamper"]    = "settings checks",
        ["family"]    = "email alerts",
        ["button"]    = "check button",
        ["remote"]    = "remote-access blocking",
        ["popups"]    = "fake-alert rescue",
        ["email"]     = "email scam warnings",
        ["payment"]   = "payment guard",
        ["dns"]       = "scam-site blocking",
        ["clickfix"]  = "copy-paste guard",
    };

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty state, so earlier findings may be
    /// reported again.
    /// </summary>
    static State Load()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
        }
        catch { }
        return new State();
    }

    static void Save(State s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(s));
        }
        catch (Exception ex) { Log.Warn("pc stats save: " + ex.Message); }
    }

    /// <summary>Runs are serialised: every run reads and rewrites one state file.
    ///
    /// `Sent` is pruned against what is still present, so a finding that has since gone away can be
    /// reported again if it ever comes back.</summary>
    public static void Run(AppConfig cfg, bool pro)
    {
        // This check comes before the lock, and the stop counter is left untouched here.
        if (!cfg.EnableStats || !ProCodes.Available(cfg)) return;   // free software sends nothing
        lock (Gate)
        {
            try
            {
                var state = Load();
                var sent  = state.Sent.ToHashSet();
                var flags = FlaggedApps.Collect(cfg);
                var checks = DeviceHealth.Run(cfg, false);

                var warn = checks.Where(c => c.Status is Health.Attention or Health.Problem)
                                 .Select(c => "s:" + c.Title).ToHashSet();
                // A settings key is dropped once that check stops warning.
                sent.RemoveWhere(k => k.StartsWith("s:") && !warn.Contains(k));

                var live = flags.Where(f => !f.Allowed).Select(f => f.Name.ToLowerInvariant()).ToList();

                // A key is "p:" or "q:", the lowered name, ":" and the level. So "p:foo:High risk"
                // is kept while "foo" is still flagged and not allowed.
                sent.RemoveWhere(k =>
                    (k.StartsWith("p:") || k.StartsWith("q:"))
                    && !live.Any(l => k[2..].StartsWith(l + ":")));

                var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                // Exchange takes the count and zeroes it in one step, so stops noted during the
                // send stay for the next run.
                var total = Interlocked.Exchange(ref _stopCount, 0);
                var body = Build(cfg, flags, checks, pro, sent, total, today, state.PingDay,
                                 UpdateService.CurrentVersion.ToString(), Environment.OSVersion.Version.Build);
                if (body is null)
                {
                    // Build returns null only when the count taken was zero, so no stops are lost
                    // here. The pruned set is still saved.
                    state.Sent = sent.ToList(); Save(state); return;
                }

                var dedupeKeys = body.Value.Keys;
                using var msg = new HttpRequestMessage(HttpMethod.Post, cfg.HelpServerUrl.Trim().TrimEnd('/') + "/api/stats")
                {
                    Content = new StringContent(body.Value.Json, Encoding.UTF8, "application/json"),
                };
                using var resp = Http.Send(msg);
                if (!resp.IsSuccessStatusCode)
                {
                    // The count goes back on a refused send, added to any stops noted in the
                    // meantime.
                    Interlocked.Add(ref _stopCount, total);
                    Log.Warn("pc stats: server said " + (int)resp.StatusCode);
                    return;
                }
                // Keys and the ping day are stored only after a successful reply, so a failed send
                // is retried in full next run.
                foreach (var k in dedupeKeys) sent.Add(k);
                state.Sent = sent.ToList();
                if (body.Value.IsPing) state.PingDay = today;
                Save(state);
            }
            catch (Exception ex) { Log.Warn("pc stats: " + ex.Message); }
        }
    }

    /// <summary>Built separately from Run so the shape of the data can be tested without a network.</summary>
    internal static (string Json, List<string> Keys, bool IsPing)? Build(
        AppConfig cfg, IEnumerable<FlagItem> flags, IEnumerable<DeviceCheck> checks,
        bool pro, ISet<string> sent, int stop, string today, string pingDay,
        string appVersion, int build)
    {
        var programs = new JsonArray();
        var flagged  = new JsonArray();
        var keys     = new List<string>();
        static string Level(FlagItem f) => f.Severity == Health.Problem ? "High risk" : "Worth a look";
        foreach (var f in flags.Where(f => !f.Allowed))
        {
            // Switched-off protections and removed or disabled extensions are not reported here.
            if (f.Kind is "Turned off" or "Removed browser extension" or "Disabled browser extension") continue;
            // An item with programs is keyed by name and always named; anything else is named only when
            // its name is safe to report.
            var isProgram = f.Programs is { Length: > 0 };
            var reportable = isProgram ? ReportName(f.Name) ?? f.Name : ReportName(f.Name);
            // The level is part of the key, so an item that moves from "Worth a look" to "High
            // risk" is reported again.
            var key = (isProgram ? "p:" : "q:") + f.Name.ToLowerInvariant() + ":" + Level(f);
            if (sent.Contains(key)) continue;
            keys.Add(key);
            if (reportable is not null)
                programs.Add(new JsonObject { ["n"] = reportable, ["lv"] = Level(f), ["c"] = f.Kind });
            else
                flagged.Add(new JsonObject { ["lv"] = Level(f), ["c"] = f.Kind });
        }

        var settings = new JsonArray();
        // Duplicate titles collapse to one entry and one key.
        foreach (var title in checks.Where(c => c.Status is Health.Attention or Health.Problem)
                                    .Select(c => c.Title).ToHashSet())
        {
            if (sent.Contains("s:" + title)) continue;
            settings.Add(title); keys.Add("s:" + title);
        }

        // A fresh state has no ping day, so the first run always sends the daily part.
        var isPing = pingDay != today;
        var ping = new JsonObject { ["platform"] = "windows" };
        if (programs.Count > 0) ping["programs"] = programs;
        if (flagged.Count > 0)  ping["flagged"]  = flagged;
        if (settings.Count > 0) ping["settings"] = settings;
        // The count is capped: 12 stops are sent as 5, and the rest is not kept after a successful
        // send.
        if (stop > 0)           ping["stopCount"] = Math.Min(5, stop);
        if (isPing)
        {
            // Once a day: the version and which protections are switched off.
            var off = new JsonArray();
            foreach (var p in ProtectionNames)
                if (!ProtectionSettings.IsOn(cfg, p.Key)) off.Add(p.Value);
            ping["ping"] = new JsonObject {
                ["pro"] = pro, ["v"] = appVersion, ["build"] = build,
                ["off"] = off, ["email"] = AlertEmails.OnAddresses(cfg).Count > 0,
            };
        }

        // Null when nothing is new, no stops are pending and today's ping has already been sent.
        if (programs.Count == 0 && flagged.Count == 0 && settings.Count == 0 && stop == 0 && !isPing) return null;
        return (ping.ToJsonString(), keys, isPing);
    }

    /// <summary>The name to report for a flagged item, or null when the name is not safe to report.</summary>
    internal static string? ReportName(string name)
    {
        var n = (name ?? "").Replace("™", "").Replace("®", "").Replace("©", "").Trim();
        // In "<noun> extension: <name>" only the part after the marker is kept.
        var cut = n.IndexOf(" extension: ", StringComparison.OrdinalIgnoreCase);
        // 12 is the length of " extension: ", so "Chrome extension: Foo" becomes "Foo". The marker
        // must come within the first 40 characters and not at the very start.
        if (cut > 0 && cut < 40) n = n[(cut + 12)..].Trim();

        n = Regex.Replace(n, @"\s+", " ");
        // Length is measured after runs of whitespace collapse to single spaces.
        if (n.Length < 2 || n.Length > 80) return null;
        // Addresses and paths are never reported.
        if (n.Contains('@') || n.Contains('/') || n.Contains('\\')) return null;
        // For example, "Tool 2024" passes and "Wallet 123456" does not.
        if (Regex.IsMatch(n, @"\d{5,}")) return null;                // account ids, phone numbers, crypto addresses
        // The name must start with a letter or digit and use only these characters. Anything else,
        // such as "!" or an emoji, drops the name.
        return Regex.IsMatch(n, @"^[\p{L}\p{N}][\p{L}\p{N} .,_+&()'\-]*$") ? n : null;
    }
}
