using System.Text.Json;
using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>
/// Site-level (best-effort) blocking for the major Chromium browsers, via
/// enterprise policy keys:  URLBlocklist / URLAllowlist  (the allow-list keeps
/// sites the person trusts reachable).  Covers Chrome, Edge and Brave, and is
/// gated by EnableUrlBlocking.
///
/// These keys live in HKLM\SOFTWARE\Policies, so whenever a list changes the
/// policy refresh is triggered afterwards.
/// </summary>
internal static class UrlBlock
{
    /// <summary>
    /// Each browser reads only its own policy key, so every list is written under all three roots.
    /// </summary>
    private static readonly string[] PolicyRoots =
    {
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\BraveSoftware\Brave"
    };

    private const string ListName = "URLBlocklist";
    private const string AllowName = "URLAllowlist";

    /// <summary>Upper bound on the number of blocked entries written.</summary>
    private const int MaxEntries = 900;

    private static readonly object Gate = new();

    /// <summary>
    /// These files record which values this class wrote, so only those are ever removed from the
    /// registry.
    /// </summary>
    private static string FilePath => Path.Combine(Log.Dir, "url-blocks.json");
    private static string AllowFilePath => Path.Combine(Log.Dir, "url-allows.json");

    /// <summary>The host list we would like to enforce.</summary>
    public static List<string> Wanted(AppConfig cfg, HashSet<string> ignores)
    {
        var all = ToolCatalog.BlockedDomains(cfg, ignores);
        var set = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase);

        // A blocked host already covered by a blocked parent adds nothing and
        // costs an entry, so drop it.
        var keep = new List<string>();
        foreach (var h in all)
        {
            bool covered = false;
            // Tries every suffix after a dot; the bound skips a trailing dot. For
            // "a.b.example.com" it checks "b.example.com", "example.com", then "com".
            for (int i = h.IndexOf('.'); i >= 0 && i < h.Length - 1; i = h.IndexOf('.', i + 1))
            {
                var parent = h.Substring(i + 1);
                // A bare label such as "com" never counts as cover, so one entry can never stand
                // in for a whole top-level domain.
                if (set.Contains(parent) && parent.Contains('.')) { covered = true; break; }
            }
            if (!covered) keep.Add(h);
        }

        // Keeps the first entries in catalogue order; the rest are not written at all.
        if (keep.Count > MaxEntries)
        {
            keep = keep.Take(MaxEntries).ToList();
        }
        return keep;
    }

    public static void Apply(AppConfig cfg, HashSet<string> ignores)
    {
        lock (Gate)
        {
            // With blocking off, the empty list makes Sync strip every value this class wrote.
            var want = cfg.EnableUrlBlocking ? Wanted(cfg, ignores) : new List<string>();
            // Any host the person already says is fine must win.
            var allow = cfg.EnableUrlBlocking && want.Count > 0 ? AllowedSites.Hosts(ignores) : new List<string>();
            int blocked = Sync(ListName, want, FilePath, out bool bChanged);
            Sync(AllowName, allow, AllowFilePath, out bool aChanged);
            // Both lists are synced before the single refresh, so the browsers reload once.
            if (bChanged || aChanged) PolicyRefresh.Trigger();
            Log.Info($"Browser site blocks: {blocked} addresses in Chrome / Edge / Brave ({allow.Count} allowed by the person).");
        }
    }

    /// <summary>Writes <paramref name="wantList"/> into the named policy
    /// list, leaving values configured by anyone else untouched (only the
    /// addresses recorded in <paramref name="trackFile"/> are ever removed).
    /// Returns how many we own; sets <paramref name="changed"/> when our set
    /// changed and the browsers need a policy refresh.</summary>
    private static int Sync(string listName, List<string> wantList, string trackFile, out bool changed)
    {
        changed = false;
        try
        {
            var want = new HashSet<string>(wantList, StringComparer.OrdinalIgnoreCase);
            var ours = LoadOurs(trackFile);

            var ourKeep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in PolicyRoots)
            {
                // Any registry failure here, such as missing rights on HKLM, skips SaveOurs, so
                // the tracking file keeps its previous set.
                using var k = Registry.LocalMachine.CreateSubKey(root + @"\" + listName, true);

                // Drop ours that are no longer wanted; never touch anyone else's.
                foreach (var (name, val) in k.GetValueNames().Select(n => (n, ((k.GetValue(n) as string) ?? "").Trim())).ToList())
                    if (ours.Contains(val) && !want.Contains(val)) k.DeleteValue(name, false);

                // Read after the deletions, and it includes other writers' values, so a host
                // someone else already lists is neither duplicated nor claimed as ours.
                var have = new HashSet<string>(k.GetValueNames().Select(n => ((k.GetValue(n) as string) ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
                int i = 1;
                foreach (var host in want)
                {
                    if (have.Contains(host)) { if (ours.Contains(host)) ourKeep.Add(host); continue; }
                    while (k.GetValue(i.ToString()) is not null) i++;
                    k.SetValue(i.ToString(), host, RegistryValueKind.String);
                    ourKeep.Add(host);
                }

                // Remove the key altogether once it holds no values.
                bool empty = k.ValueCount == 0;
                // Closes the handle before the key is deleted; the later using-dispose is a no-op.
                k.Dispose();
                if (empty) { try { Registry.LocalMachine.DeleteSubKey(root + @"\" + listName, false); } catch { } }
            }

            SaveOurs(ourKeep, trackFile);
            // Compares tracked sets, not registry contents, and ourKeep is the union over all
            // roots.
            changed = !ours.SetEquals(ourKeep);
            // Counts distinct hosts, not values per browser.
            return ourKeep.Count;
        }
        catch (Exception ex) { Log.Error("url block: " + ex.Message); return 0; }
    }

    /// <summary>Uninstall / disable path — strips only our own entries.</summary>
    public static void RemoveAll()
    {
        lock (Gate)
        {
            Sync(ListName, new List<string>(), FilePath, out bool bChanged);
            Sync(AllowName, new List<string>(), AllowFilePath, out bool aChanged);
            if (bChanged || aChanged) PolicyRefresh.Trigger();
            Log.Info("Removed BelleZa Scam Check Pro's browser site blocks.");
        }
    }

    private static HashSet<string> LoadOurs(string trackFile)
    {
        try
        {
            if (File.Exists(trackFile))
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(trackFile)) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        // A missing or unreadable file yields an empty set, so no existing value is treated as
        // ours.
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveOurs(HashSet<string> items, string trackFile)
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            // Sorted so the same set always produces the same file.
            File.WriteAllText(trackFile, JsonSerializer.Serialize(items.OrderBy(x => x).ToList()));
        }
        catch (Exception ex) { Log.Error("url block save: " + ex.Message); }
    }
}
