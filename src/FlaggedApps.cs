/*
 * Collects every row the flagged-programs tab shows by running five scans in a fixed order, each
 * appending FlagItem rows to one shared list. Each scan runs through the local Add wrapper, so an
 * exception is logged and drops only that scan's rows. The ignore and kept stores are loaded once
 * and used by the scans to mark rows as allowed. The programs scan must run before the
 * junk-browser scan, because it fills the installed set that the later scan uses to skip names
 * already listed.
 */
using System.Text.RegularExpressions;

namespace ScamCheckPro;

internal static class FlaggedApps
{
    /// <summary>
    /// Matches, ignoring case, any listed name or the whole word "browser", unless that word is
    /// followed by " assistant": "X Browser" matches on that word, while "X Browser Assistant" does
    /// not.
    /// </summary>
    static readonly Regex JunkBrowserRx = new Regex(
        "onelaunch|wavesor|wave browser|chromstera|artura|carbonate"
        + "|chedot|palikan|olcinium|webnavigator|web navigator|browserair"
        + "|tortuga|qword|kingpin|blazer"
        + "|\\bbrowser\\b(?! assistant)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Null is treated as an empty string, which matches nothing, so null returns false.
    /// </summary>
    internal static bool IsJunkBrowser(string text) => JunkBrowserRx.IsMatch(text ?? "");

    /// <summary>
    /// Everything the Flagged programs tab lists, from every scan: remote-control tools and junk
    /// programs (one row per program), what starts with Windows, browser extensions and settings,
    /// junk web browsers and setup files left in Downloads. A scan that fails is logged and the
    /// others still give their rows.
    /// </summary>
    public static List<FlagItem> Collect(AppConfig cfg)
    {
        var list = new List<FlagItem>();
        var ignores = IgnoreStore.Load();
        var kept = KeptStore.Load();
        // Runs one scan and turns any exception into a log line that names the scan.
        void Add(string what, Action scan)
        {
            try { scan(); } catch (Exception ex) { Log.Error("flagged " + what + ": " + ex.Message); }
        }

        // Case-insensitive, so a junk browser already listed as an installed program is not listed
        // twice.
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Add("programs", () =>
        {
            // Findings are grouped by Group, ignoring case, giving one row per program.
            foreach (var g in RemoteToolScanner.Scan(cfg).GroupBy(f => f.Group, StringComparer.OrdinalIgnoreCase))
            {
                var tokens = g.Select(f => f.Keyword).Where(k => k.Length > 0).Distinct().ToArray();
                var first = g.First();
                // Falls back on the finding's own category text when the catalog has no category
                // for the keyword: "Remote-access tool" becomes Remote, and anything else becomes
                // Pup.
                var cat = ToolCatalog.CategoryOf(first.Keyword) ?? (first.Category == "Remote-access tool" ? ToolCatalog.Remote : ToolCatalog.Pup);
                // A group is allowed only if it has at least one non-empty keyword and every
                // keyword is ignored, so a group with no keywords is never allowed.
                bool allowed = tokens.Length > 0 && tokens.All(t => IgnoreStore.IsIgnoredTool(ignores, t, null));
                // Any category other than Pup or Browser is blocked, which gives the row Problem
                // health instead of Attention.
                bool blocked = cat is not (ToolCatalog.Pup or ToolCatalog.Browser);
                bool isInstalled = g.Any(f => f.Kind == "Installed program");
                // Blocked, installed and not allowed gives the installed text; other blocked rows
                // get the flagged text; unblocked rows use the first finding's reason, or the
                // generic junk text when that reason is empty.
                string why = blocked
                    ? (isInstalled && !allowed ? ToolCatalog.InstalledText(cat) : ToolCatalog.FlaggedText(cat, allowed))
                    : first.Reason.Length > 0 ? first.Reason
                    : "Junk software — it can show ads, change your browser, or slow things down. Remove it unless you know you need it.";
                // Records installed names for the junk-browser scan.
                foreach (var f in g) if (f.Kind == "Installed program") installed.Add(f.Name);
                // The detail column joins each distinct "Kind: Name (Detail)" entry, leaving out
                // the parentheses when Detail is empty.
                list.Add(new FlagItem(g.Key, cat == ToolCatalog.Pup ? "Unwanted program" : ToolCatalog.CategoryLabel(cat), why,
                    blocked ? Health.Problem : Health.Attention, allowed,
                    string.Join(", ", g.Select(f => f.Kind + ": " + f.Name + (f.Detail.Length > 0 ? " (" + f.Detail + ")" : "")).Distinct()),
                    Tokens: tokens, IsRemote: cat == ToolCatalog.Remote, Programs: ProgramRemoval.ProgramsIn(g)));
            }
        });

        Add("junk browsers", () =>
        {
            // Names are passed through Ascii before matching, and duplicates are dropped ignoring
            // case; the row's token is the lowercased name.
            foreach (var name in RemoteToolScanner.InstalledPrograms().Select(p => RemoteToolScanner.Ascii(p.name))
                         .Where(n => IsJunkBrowser(n) && !installed.Contains(n)).Distinct(StringComparer.OrdinalIgnoreCase))
                list.Add(new FlagItem(name, ToolCatalog.CategoryLabel(ToolCatalog.Browser),
                    "A web browser that usually comes bundled with other downloads. It shows ads, changes your searches and is hard to get rid of. Use Chrome, Edge or Firefox instead.",
                    Health.Attention, IgnoreStore.IsIgnored(ignores, name), "Installed program: " + name, Tokens: [name.ToLowerInvariant()]));
        });

        Add("start-up", () =>
        {
            foreach (var item in StartupScan.Scan(cfg))
            {
                // Turned-off entries are always shown as allowed with an undo, and continue skips
                // the normal row.
                if (item.TurnedOff)
                {
                    list.Add(new FlagItem(item.Name, "Turned off", item.Why, item.Severity, true, item.Where,
                        UndoLabel: "Turn back on", Undo: () => StartupControl.TurnOnFromUi(cfg, item.Id)));
                    continue;
                }
                // An empty vendor becomes null, so the token falls back to the lowercased name.
                var vendor = string.IsNullOrEmpty(item.Vendor) ? null : item.Vendor;
                // The row counts as remote when the vendor has the Remote category or has no
                // catalog category at all.
                list.Add(new FlagItem(item.Name, "Starts with Windows", item.Why, item.Severity, item.Allowed, item.Where,
                    "Turn off", () => StartupControl.TurnOffFromUi(new StartEntry(item.Name, item.Command, item.Source, item.Id)),
                    Tokens: [vendor ?? item.Name.ToLowerInvariant()],
                    IsRemote: vendor != null && (ToolCatalog.CategoryOf(vendor) ?? ToolCatalog.Remote) == ToolCatalog.Remote));
            }
        });

        Add("browsers", () =>
        {
            foreach (var f in BrowserCheck.Scan(cfg))
            {
                bool ext = f.Name.Contains(" extension: ");
                string keep = "browser:" + f.Name + "|" + f.Where;
                // Rows with a token are checked against the ignore store. Rows without one use the
                // "browser:name|where" kept key, which is also passed on as the row's keep key.
                bool allowed = f.Token != null ? IgnoreStore.IsIgnored(ignores, f.Token) : kept.Contains(keep);
                list.Add(new FlagItem(f.Name, ext ? "Browser extension" : "Web browser", f.Why, f.Severity, allowed, f.Where,
                    f.FixLabel, f.Fix, f.Token != null ? [f.Token] : null, f.Token != null ? null : keep, f.IsRemote,
                    SecondLabel: f.SecondLabel, Second: f.Second));
            }
            // Extensions switched off from this tab, so they can be switched back on.
            foreach (var kv in ExtensionBlock.UserBlocked())
            {
                // Each user-blocked extension is shown as allowed with Unknown health and an undo.
                var (id, name) = (kv.Key, kv.Value);
                list.Add(new FlagItem(name, "Disabled browser extension",
                    "Turned off by Scam Check Pro — the browser keeps it switched off.", Health.Unknown, true, "Extension " + id,
                    UndoLabel: "Turn back on", Undo: () => ExtensionBlock.SetFromUi(cfg, id, name, block: false)));
            }
        });

        Add("downloads", () =>
        {
            var dir = KnownFolders.Downloads();
            // A missing Downloads folder yields no rows.
            if (!Directory.Exists(dir)) return;
            var remote = cfg.BlockedPublisherKeywords.Select(k => k.ToLowerInvariant()).ToList();
            // A null PupKeywords list is treated as empty.
            var puas = (cfg.PupKeywords ?? new()).Select(k => k.ToLowerInvariant()).ToList();
            foreach (var path in Directory.EnumerateFiles(dir))
            {
                var file = Path.GetFileName(path);
                if (!SetupFile.IsMatch(file)) continue;
                var hay = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                // Remote keywords are tried first, then the vendor lookup; the unwanted-program
                // keywords are tried only when neither finds a match.
                var kw = RemoteToolScanner.AnyOf(hay, remote) ?? RemoteTools.VendorOf(hay);
                var pkw = kw == null ? RemoteToolScanner.AnyOf(hay, puas) : null;
                // For example, "setup.exe" matching no keyword and no browser name is skipped.
                if (kw == null && pkw == null && !IsJunkBrowser(hay)) continue;
                var what = kw != null ? RemoteToolScanner.GroupOf(kw, "", hay) : pkw != null ? RemoteToolScanner.GroupOf(pkw, "", hay) : "a junk web browser";
                var keep = "file:" + path.ToLowerInvariant();
                // A junk-browser file has no keyword, so only its kept key can mark it allowed.
                bool allowed = kept.Contains(keep) || (kw ?? pkw) is string t && IgnoreStore.IsIgnoredTool(ignores, t, null);
                list.Add(new FlagItem(file, "Left in your downloads folder",
                    "The setup file for " + what + ". If someone asked you to download it, don't open it — delete it.",
                    kw != null ? Health.Problem : Health.Attention, allowed, path,
                    "Delete it", () =>
                    {
                        // Deletion returns a message for the user; on failure it logs the error
                        // and tells the user to delete the file themselves.
                        try { File.Delete(path); Log.Info("Deleted setup file: " + path); return "“" + file + "” was deleted."; }
                        catch (Exception ex) { Log.Error("delete setup file: " + ex.Message); return "“" + file + "” couldn't be deleted. Delete it from your Downloads folder yourself."; }
                    }, KeepKey: keep));
            }
        });
        // Rows come out in scan order.
        return list;
    }

    /// <summary>Files that install a program.</summary>
    static readonly Regex SetupFile = new(@"\.(exe|msi|msix|msixbundle|appx|appxbundle)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
