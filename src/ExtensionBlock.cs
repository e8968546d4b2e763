using Microsoft.Win32;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// Blocks remote-control browser extensions in Chrome, Edge and Brave through each browser's own
/// enterprise policy, ExtensionInstallBlocklist, written as machine policy (HKLM). Also carries the
/// extensions the user switched off by hand in the checks list. The browser turns a blocked
/// extension off and won't let it be installed again while the entry is there.
/// </summary>
internal static class ExtensionBlock
{
    /// <summary>
    /// Each value under this key holds one extension ID, under the value names "1", "2", "3" and so
    /// on.
    /// </summary>
    private const string ListName = "ExtensionInstallBlocklist";

    // One entry per browser. The IDs this app added are recorded in extension-blocks.json, so
    // someone else's blocklist entries are never deleted.
    private static readonly string[] PolicyRoots =
    [
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\BraveSoftware\Brave",
    ];

    /// <summary>
    /// Serialises the read-modify-write of the registry lists and both JSON files across callers
    /// and timer threads.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// IDs this app itself wrote into the registry lists. This is the only set Apply and RemoveAll
    /// may delete.
    /// </summary>
    private static string FilePath => Path.Combine(Log.Dir, "extension-blocks.json");
    /// <summary>
    /// The user's own switches, kept apart so they survive even when BlockRemote is off.
    /// </summary>
    private static string UserFile => Path.Combine(Log.Dir, "extension-user-blocks.json");

    /// <summary>Switches given by hand in the checks list, as id to display name.</summary>
    public static Dictionary<string, string> UserBlocked()
    {
        // A missing or unreadable file gives an empty set, and the case-insensitive comparer is
        // applied again after deserializing.
        try
        {
            if (File.Exists(UserFile))
                return new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(UserFile)) ?? new Dictionary<string, string>(),
                                             StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            Log.Error("extension user blocks: " + e.Message);
        }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blocks or un-blocks one extension by its store ID, from the checks list, and then brings
    /// the browsers' policy up to date.
    /// </summary>
    public static bool SetUserBlock(AppConfig cfg, string id, string name, bool block)
    {
        lock (Gate)
            try
            {
                // Only 32 lowercase letters pass. Anything else is refused before the file is
                // touched, which also keeps the ID fit for a command line.
                if (!Regex.IsMatch(id ?? "", @"^[a-z]{32}$")) return false;
                var d = UserBlocked();
                if (block) d[id] = string.IsNullOrWhiteSpace(name) ? id : name;
                else d.Remove(id);
                Directory.CreateDirectory(Log.Dir);
                File.WriteAllText(UserFile, JsonSerializer.Serialize(d));
            }
            catch (Exception e) { Log.Error("extension user block: " + e.Message); return false; }

        // Runs after the lock is released, because Apply takes Gate itself. Apply logs its own
        // errors, so true means only that the switch file was written.
        Apply(cfg, IgnoreStore.Load());
        return true;
    }

    /// <summary>
    /// Switches an extension on or off from the checks tab and says what the browser will do
    /// about it. The policy the browser reads is machine-wide, so without administrator rights
    /// the change goes through a Windows permission prompt.
    /// </summary>
    public static string SetFromUi(AppConfig cfg, string id, string name, bool block)
    {
        bool ok;
        if (SelfProcess.IsAdministrator())
            ok = SetUserBlock(cfg, id, name, block);
        else if (!Regex.IsMatch(id ?? "", @"^[a-z]{32}$"))
            ok = false;
        else
        {
            // A trailing backslash would escape the closing quote when Windows splits the command
            // line, so it is trimmed along with any quotes in the name.
            SelfProcess.RunAndWait(Environment.ProcessPath ?? Application.ExecutablePath,
                "--block-extension " + id + " " + (block ? "on" : "off") + " \"" + name.Replace("\"", "").TrimEnd('\\') + "\"", true);
            // Success is judged by reading the switch file back: the ID's presence must match the
            // requested state, so a declined prompt shows as a failure.
            ok = UserBlocked().ContainsKey(id) == block;
        }
        if (!ok) return "That couldn't be changed (Windows' permission prompt may have been declined).";

        return block
            ? name + " is disabled. The browser turns it off within a minute (or the next time it starts) and won't let it back on."
            : name + " can be turned on again. Switch it on in the browser's Extensions page.";
    }

    /// <summary>
    /// Makes the blocklists match the current switches, in every browser we know about. The
    /// values that are ours are the list minus the ignored ones, and any entry this app put there
    /// last time that is no longer wanted is dropped first, so flipping a switch off actually
    /// takes it off. Entries that aren't ours are kept.
    /// </summary>
    public static void Apply(AppConfig cfg, HashSet<string> ignores)
    {
        lock (Gate)
            try
            {
                var wanted = Wanted(cfg, ignores);
                var ours = LoadOurs();
                var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var root in PolicyRoots)
                {
                    // Creates the key when missing. It is deleted again below if it ends up empty.
                    var key = Registry.LocalMachine.CreateSubKey(root + @"\" + ListName, true);
                    try
                    {
                        // Takes a snapshot first, because values are deleted while iterating. Only
                        // our IDs that are no longer wanted go.
                        foreach (var (name, id) in key.GetValueNames().Select(n => (n, (key.GetValue(n) as string ?? "").Trim())).ToList())
                            if (ours.Contains(id) && !wanted.Contains(id)) key.DeleteValue(name, throwOnMissingValue: false);

                        // Read again after the deletions, so a freed name can be reused below.
                        var present = new HashSet<string>(key.GetValueNames().Select(n => (key.GetValue(n) as string ?? "").Trim()),
                                                          StringComparer.OrdinalIgnoreCase);
                        // The counter is not reset between IDs. With names 1, 2 and 4 taken, the
                        // next IDs get 3, then 5.
                        int i = 1;
                        foreach (var id in wanted)
                        {
                            // An ID already listed by someone else is not claimed as ours, so a
                            // later removal leaves it there.
                            if (present.Contains(id)) { if (ours.Contains(id)) kept.Add(id); continue; }
                            while (key.GetValue(i.ToString()) != null) i++;   // never stamp over a foreign entry
                            key.SetValue(i.ToString(), id, RegistryValueKind.String);
                            kept.Add(id);
                        }

                        bool empty = key.ValueCount == 0;   // count before disposing
                        key.Dispose();
                        // Deleting an empty list leaves no leftover policy key behind. A failure
                        // here is ignored.
                        if (empty) { try { Registry.LocalMachine.DeleteSubKey(root + @"\" + ListName, false); } catch { } }
                    }
                    finally { key?.Dispose(); }
                }

                // If anything above threw, this is skipped and the old record stays, so the next
                // Apply can still remove stale entries.
                SaveOurs(kept);
                if (kept.Count > 0)
                    Log.Info("Remote-control browser extensions blocked: " + string.Join(", ", kept));
            }
            catch (Exception e) { Log.Error("extension block: " + e.Message); }
    }

    /// <summary>Takes off everything this app has added. Only our own entries are removed.</summary>
    public static void RemoveAll()
    {
        lock (Gate)
            try
            {
                var ours = LoadOurs();
                // With nothing recorded, the registry is not touched at all.
                if (ours.Count == 0) return;
                foreach (var root in PolicyRoots)
                {
                    using var key = Registry.LocalMachine.OpenSubKey(root + @"\" + ListName, true);
                    if (key == null) continue;
                    foreach (var name in key.GetValueNames())
                        if (ours.Contains((key.GetValue(name) as string ?? "").Trim()))
                            key.DeleteValue(name, throwOnMissingValue: false);
                    bool empty = key.ValueCount == 0;
                    key.Dispose();
                    if (empty) { try { Registry.LocalMachine.DeleteSubKey(root + @"\" + ListName, false); } catch { } }
                }
                SaveOurs([]);
                Log.Info("Removed BelleZa Scam Check Pro's browser extension blocks.");
            }
            catch (Exception e) { Log.Error("extension unblock: " + e.Message); }
    }

    /// <summary>
    /// The user's switches, plus (only when BlockRemote is on) known remote-control IDs and remote
    /// extensions found in profiles, minus those ignored by name.
    /// </summary>
    private static HashSet<string> Wanted(AppConfig cfg, HashSet<string> ignores)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (cfg.BlockRemote)
        {
            foreach (var kv in RemoteTools.RemoteExtensionIds)
                if (!IgnoreStore.IsIgnored(ignores, kv.Value)) set.Add(kv.Key);
            // Also anything in a browser's own extension folders that turns out to be remote control.
            try
            {
                foreach (var p in BrowserHealth.ReadProfiles(cfg))
                    foreach (var e in p.Extensions)
                        if (e.Remote != null && !IgnoreStore.IsIgnored(ignores, e.Remote)) set.Add(e.Id);
            }
            catch (Exception e) { Log.Error("extension block scan: " + e.Message); }
        }
        // Added even when BlockRemote is off or the name is ignored.
        foreach (var id in UserBlocked().Keys) set.Add(id);
        return set;
    }

    /// <summary>
    /// A missing or corrupt file reads as empty, and then no stale entry is removed.
    /// </summary>
    private static HashSet<string> LoadOurs()
    {
        try
        {
            if (File.Exists(FilePath))
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [],
                                           StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveOurs(HashSet<string> ids)
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            // Sorted so the file content doesn't depend on set order.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(ids.OrderBy(x => x).ToList()));
        }
        catch (Exception e) { Log.Error("extension block save: " + e.Message); }
    }
}
