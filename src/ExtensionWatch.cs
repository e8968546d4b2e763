using System.IO;
using System.Text.Json;

namespace ScamCheckPro;

/// <summary>
/// Finds browser extensions added since the first check and switches them off when they are known
/// junk, did not come from a store, or their store listing is flagged. They go into the user's
/// switches, where the checks list can put them back.
/// </summary>
internal sealed class ExtensionWatch(AppConfig cfg, Action<string, string> onBlocked) : IDisposable
{
    private System.Threading.Timer _timer;
    /// <summary>
    /// Set to 1 while a tick runs, so a tick longer than the 60-second period makes the next one
    /// skip instead of overlap.
    /// </summary>
    private int _busy;
    private AppConfig _cfg = cfg;

    private static string SeenFile => Path.Combine(Log.Dir, "extension-seen.json");
    private static string AutoFile => Path.Combine(Log.Dir, "extension-auto.json");

    public void Start()
    {
        // When disabled here, no timer is made, and ReloadConfig won't start one later.
        if (!_cfg.EnableExtensionAutoBlock) return;
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60));
    }

    /// <summary>Picks up a setting change made in the settings window, without restarting the watch.</summary>
    public void ReloadConfig(AppConfig cfg) => _cfg = cfg;

    /// <summary>Why an extension should be switched off, or null to leave it alone. Untrusted sources block; store-listed ones only when the store finds a problem.</summary>
    internal static string Decide(BrowserHealth.Ext e, BrowserHealth.StoreInfo info, bool storeKnown)
    {
        // Junk and missing-store checks come first and need no store lookup.
        if (e.Junk) return e.JunkWhy.Length > 0 ? e.JunkWhy : "known junk software";
        if (e.Store.Length == 0)
            return "it did not come from the Chrome or Edge store";
        // With no store answer there is no verdict yet. Tick leaves it unseen to ask again.
        if (!storeKnown) return null;

        var (health, why) = BrowserHealth.Judge(info, e.Store);
        return health is Health.Attention or Health.Problem ? why : null;
    }

    private void Tick()
    {
        if (!_cfg.EnableExtensionAutoBlock) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var ignores = IgnoreStore.Load();
            var all = new List<BrowserHealth.Ext>();
            foreach (var p in BrowserHealth.ReadProfiles(_cfg)) all.AddRange(p.Extensions);
            // The same ID in several profiles or browsers is judged once, using its first copy.
            all = all.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

            // Decided before loading, because LoadSet also returns an empty set for a missing
            // file.
            bool firstRun = !File.Exists(SeenFile);
            var seen = LoadSet(SeenFile);
            var auto = LoadSet(AutoFile);

            // First run: whatever is already installed counts as seen.
            if (firstRun)
            {
                foreach (var e in all) seen.Add(e.Id);
                SaveSet(SeenFile, seen);
                // The first run only records a baseline and blocks nothing.
                return;
            }

            // Remote-control extensions are left to ExtensionBlock.Apply. Disabled ones stay
            // unseen until they are switched on.
            var fresh = all.Where(e => !seen.Contains(e.Id) && !auto.Contains(e.Id) && e.Remote == null && e.Enabled).ToList();
            if (fresh.Count == 0) return;

            // Store lookups are asked only for non-junk, store-listed extensions, and skipped when
            // there are none.
            var infos = fresh.Any(e => !e.Junk && e.Store.Length > 0)
                ? BrowserHealth.LookupAll(fresh.Where(e => !e.Junk && e.Store.Length > 0).ToList())
                : new Dictionary<string, BrowserHealth.StoreInfo>();

            foreach (var e in fresh)
            {
                infos.TryGetValue(e.Store + ":" + e.Id, out var info);
                bool storeKnown = info != null;
                var why = Decide(e, info, storeKnown);

                if (why == null)
                {
                    // A null verdict is final only when the store answered. Otherwise the ID stays
                    // unseen and is looked up again next tick.
                    if (storeKnown || e.Junk || e.Store.Length == 0) seen.Add(e.Id);
                    continue;
                }
                // Marked seen before the ignore and block checks, so an ignored or failed block is
                // not retried.
                seen.Add(e.Id);
                if (IgnoreStore.IsIgnored(ignores, e.Name)) continue;
                if (!ExtensionBlock.SetUserBlock(_cfg, e.Id, e.Name, true)) continue;
                auto.Add(e.Id);
                Log.Warn($"Browser extension blocked: {e.Name} ({e.Id}) - {why}");
                // A failing notification is logged and the loop goes on.
                try { onBlocked(e.Name, why); } catch (Exception ne) { Log.Error("extension notify: " + ne.Message); }
            }
            SaveSet(SeenFile, seen);
            SaveSet(AutoFile, auto);
        }
        catch (Exception e) { Log.Error("extension watch: " + e.Message); }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private static HashSet<string> LoadSet(string path)
    {
        try
        {
            if (File.Exists(path))
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [],
                                           StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveSet(string path, HashSet<string> set)
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(path, JsonSerializer.Serialize(set.OrderBy(x => x).ToList()));
        }
        catch (Exception e) { Log.Error("extension watch save: " + e.Message); }
    }

    public void Dispose()
    {
        try { _timer?.Dispose(); } catch { }
    }
}
