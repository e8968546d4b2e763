/*
 * Scans three Chromium-based browsers for adware signs and returns a list of findings, each of
 * which can carry deferred fix actions. Scan first checks each browser's policy keys in the
 * registry, then parses each profile's Preferences JSON (and Secure Preferences, if present) for
 * the search engine, start-up pages, notification permissions and extensions. The fix delegates
 * are closures that run later, when the user picks them; they capture the browser, the profile
 * folder and the extension id. BlockNotifications edits Preferences only after BrowserRestart
 * reports the browser closed, and it copies the file to a backup first. Errors in one browser or
 * profile are logged and skipped, so the rest of the scan still runs.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>
/// Adware and the scam side of the browser. Antivirus won't touch most of this –
/// none of it is a virus – but it is exactly what the customers complaining about
/// "a scam in my browser" are seeing.
/// </summary>
internal static class BrowserCheck
{
    /// <summary>
    /// Fix and Second are actions that run later and return a message to show; FixLabel and
    /// SecondLabel are their captions. Token and IsRemote are set only for remote-control
    /// extensions, and the policy findings leave both actions null.
    /// </summary>
    public sealed record Finding(string Name, string Why, Health Severity, string Where,
        string? FixLabel, Func<string>? Fix, string? Token = null, bool IsRemote = false,
        string? SecondLabel = null, Func<string>? Second = null);

    /// <summary>
    /// Process is the executable name, used both to close and reopen the browser and to pick the
    /// URL scheme. PolicyKey is a subkey path that is opened under both registry hives.
    /// </summary>
    internal sealed record Browser(string Name, string Process, string UserData, string PolicyKey);

    internal static IEnumerable<Browser> Browsers()
    {
        // Paths are built from the current user's local application data folder each time the
        // sequence is enumerated.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return new Browser("Google Chrome", "chrome",
            Path.Combine(local, @"Google\Chrome\User Data"),
            @"SOFTWARE\Policies\Google\Chrome");
        yield return new Browser("Microsoft Edge", "msedge",
            Path.Combine(local, @"Microsoft\Edge\User Data"),
            @"SOFTWARE\Policies\Microsoft\Edge");
        yield return new Browser("Brave", "brave",
            Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"),
            @"SOFTWARE\Policies\BraveSoftware\Brave");
    }

    /// <summary>
    /// Policies runs before the user-data check because policies live in the registry and can be
    /// set even when no profile folder exists.
    /// </summary>
    public static List<Finding> Scan(AppConfig cfg)
    {
        var list = new List<Finding>();
        foreach (var b in Browsers())
        {
            try { Policies(b, list); } catch (Exception e) { Log.Error("browser policies: " + e.Message); }
            if (!Directory.Exists(b.UserData)) continue;

            // Each profile has its own try, so a corrupt or unreadable Preferences file loses only
            // that profile's findings.
            foreach (var dir in Profiles(b.UserData))
                try { Profile(cfg, b, dir, list); }
                catch (Exception e) { Log.Error("browser profile " + b.Name + ": " + e.Message); }
        }
        return list;
    }

    /// <summary>
    /// Only folders named "Default" or starting with "Profile " that hold a Preferences file are
    /// returned. "Guest Profile" and "System Profile" fail the name test.
    /// </summary>
    internal static IEnumerable<string> Profiles(string userData)
    {
        foreach (var dir in Directory.EnumerateDirectories(userData))
        {
            string n = Path.GetFileName(dir);
            if (n == "Default" || n.StartsWith("Profile "))
                if (File.Exists(Path.Combine(dir, "Preferences")))
                    yield return dir;
        }
    }

    // ---------------------------------------------------------------- policies

    private static void Policies(Browser b, List<Finding> list)
    {
        // Both hives are checked in turn, so a policy set in both produces two findings with
        // different locations.
        foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            using RegistryKey? key = hive.OpenSubKey(b.PolicyKey);
            if (key is null) continue;

            // Only the number of values is reported; the extension ids in them are not read.
            using (RegistryKey? forced = key.OpenSubKey("ExtensionInstallForcelist"))
            if (forced is not null && forced.ValueCount > 0)
            {
                // A forced extension is the commonest way junk software gets in:
                // it appears, can't be removed from the browser, and the user is
                // blamed for it.
                list.Add(new Finding(b.Name + ": forced extensions",
                    $"{forced.ValueCount} extension(s) are forced into {b.Name} by a policy and can't be removed. " +
                    "On a home computer that's almost always junk software or malware taking over the browser.",
                    Health.Problem, "Policy: " + hive.Name + @"\" + b.PolicyKey + @"\ExtensionInstallForcelist", null, null));
            }

            // Each of the two value names is tested on its own, and the wording depends on the
            // "New" prefix: NewTabPageLocation gives "new-tab page", HomepageLocation gives "home
            // page".
            foreach (string url in new[] { "HomepageLocation", "NewTabPageLocation" })
            if (key.GetValue(url) is string forcedUrl && !string.IsNullOrWhiteSpace(forcedUrl))
            {
                list.Add(new Finding(b.Name + ": home page locked",
                    $"{b.Name}'s {(url.StartsWith("New") ? "new-tab page" : "home page")} is locked to {PaymentPages.HostOf(forcedUrl)} by a policy. " +
                    "On a home computer that's usually junk software taking over the browser.",
                    Health.Problem, "Policy: " + url, null, null));
            }

            using (RegistryKey? startUrls = key.OpenSubKey("RestoreOnStartupURLs"))
            if (startUrls is not null && startUrls.ValueCount > 0)
            {
                list.Add(new Finding(b.Name + ": start-up pages locked",
                    b.Name + " is forced by a policy to open these pages when it starts: " +
                    string.Join(", ", startUrls.GetValueNames().Select(n => PaymentPages.HostOf(startUrls.GetValue(n) as string ?? "")).Take(3)) +
                    ". On a home computer that's usually junk software.",
                    Health.Problem, "Policy: RestoreOnStartupURLs", null, null));
            }

            // This regex runs on the whole URL string, not just the host, so any URL that contains
            // google.com, bing.com, duckduckgo.com or yahoo.com anywhere is left alone.
            if (key.GetValue("DefaultSearchProviderSearchURL") is string search &&
                !string.IsNullOrWhiteSpace(search) && !Regex.IsMatch(search, "(google|bing|duckduckgo|yahoo)\\.com", RegexOptions.IgnoreCase))
            {
                list.Add(new Finding(b.Name + ": search engine hijacked",
                    b.Name + "'s search engine is locked to " + PaymentPages.HostOf(search) +
                    " by a policy. Junk software does this to show you ads.",
                    Health.Problem, "Policy: DefaultSearchProviderSearchURL", null, null));
            }
        }
    }

    // ---------------------------------------------------------------- a profile

    private static void Profile(AppConfig cfg, Browser b, string dir, List<Finding> list)
    {
        string prefsPath = Path.Combine(dir, "Preferences");
        // A parse error propagates to Scan's catch. A root that is valid JSON but not an object
        // ends the profile quietly.
        var prefs = JsonNode.Parse(File.ReadAllText(prefsPath)) as JsonObject;
        if (prefs is null) return;

        // Falls back to the folder name, such as "Profile 2", when the profile has no display
        // name.
        string who = prefs["profile"]?["name"]?.GetValue<string>() ?? Path.GetFileName(dir);
        string where = b.Name + " (" + who + ")";

        // The search engine actually in use lives partly in Secure Preferences
        // (it's covered by the browser's tamper-protection hashes).
        JsonObject? secure = null;
        // A missing or unreadable Secure Preferences file is ignored and secure stays null, so the
        // checks below read only Preferences.
        try
        {
            string sp = Path.Combine(dir, "Secure Preferences");
            if (File.Exists(sp)) secure = JsonNode.Parse(File.ReadAllText(sp)) as JsonObject;
        }
        catch { }

        // Preferences wins; Secure Preferences is read only when Preferences has no
        // template_url_data.
        JsonNode? search = prefs["default_search_provider_data"]?["template_url_data"]
                        ?? secure?["default_search_provider_data"]?["template_url_data"];
        if (search is JsonObject so)
        {
            string url = Str(so["url"]);
            string name = Str(so["short_name"]);
            if (!IsSafeSearch(url))
            {
                // The placeholder is replaced so that HostOf parses a concrete URL.
                string host = PaymentPages.HostOf(url.Replace("{searchTerms}", "x"));
                list.Add(new Finding(b.Name + ": search engine",
                    b.Name + " searches with " + (name.Length > 0 ? name : host) +
                    (host.Length > 0 && name.Length > 0 ? " (" + host + ")" : "") +
                    " instead of a well-known search engine like Google or Bing. " +
                    "Junk software often swaps this in to show you ads and track your searches.",
                    SpammyHost.IsMatch(host) || host.Length == 0 ? Health.Problem : Health.Attention,
                    where, "Open search settings", () => OpenSettings(b, "search")));
            }
        }

        // Pages the browser opens at start-up
        try
        {
            var startup = new List<string>();
            int? mode = prefs["session"]?["restore_on_startup"]?.GetValue<int>();
            // startup_urls are read only when restore_on_startup equals 4. A non-integer value
            // makes GetValue throw, and the catch below swallows it.
            if (mode == 4 && prefs["session"]?["startup_urls"] is JsonArray arr)
                startup.AddRange(arr.Select(u => Str(u)));
            // The homepage is added only when homepage_is_newtabpage is explicitly false; a
            // missing key defaults to true.
            if (!(prefs["homepage_is_newtabpage"]?.GetValue<bool>() ?? true))
                startup.Add(Str(prefs["homepage"]));

            var spammyPages = startup.Select(PaymentPages.HostOf)
                .Where(h => h.Length > 0 && (SpammyHost.IsMatch(h) || (h.Contains("search") && !SafeSearchHost.IsMatch(h)))).Distinct().ToList();
            if (spammyPages.Count > 0)
            {
                list.Add(new Finding(b.Name + ": start-up page",
                    b.Name + " opens " + string.Join(", ", spammyPages.Take(3)) + " when it starts. " +
                    "Pages like this are usually put there by junk software to show ads.",
                    Health.Attention, where, "Open start-up settings", () => OpenSettings(b, "onStartup")));
            }
        }
        catch { }

        // Sites that have been given permission to pop up notifications on the screen
        if (prefs["profile"]?["content_settings"]?["exceptions"]?["notifications"] is JsonObject notif)
        {
            var notifySites = new List<(string pattern, string host)>();
            // Each key is a content-setting pattern; only the part before the first comma is used
            // to get the host.
            foreach (var kv in notif)
            {
                int setting = 0;
                // A missing setting, or one that isn't an integer, counts as 0 and is skipped.
                try { setting = kv.Value?["setting"]?.GetValue<int>() ?? 0; } catch { }
                if (setting != 1) continue;       // allowed only; setting 2 = blocked

                string host = PaymentPages.HostOf(kv.Key.Split(',')[0]);
                if (host.Length == 0) continue;
                // Skips exact matches and subdomains. Example: "mail.google.com" ends with
                // ".google.com", so it is skipped.
                if (Friendly.Any(f => host == f || host.EndsWith("." + f))) continue;
                notifySites.Add((kv.Key, host));
            }

            if (notifySites.Count > 0)
            {
                // A single spammy host raises the whole finding to Problem.
                bool spammy = notifySites.Any(a => SpammyHost.IsMatch(a.host));
                // The raw pattern keys are kept so that BlockNotifications can find the exact
                // entries again.
                var patterns = notifySites.Select(a => a.pattern).ToList();
                list.Add(new Finding(b.Name + ": pop-up notifications",
                    notifySites.Count + " website(s) can pop up notifications on your screen: " +
                    string.Join(", ", notifySites.Take(4).Select(a => a.host)) + (notifySites.Count > 4 ? "…" : "") +
                    ". Fake virus warnings often arrive this way.",
                    spammy ? Health.Problem : Health.Attention, where, "Turn these off", () =>
                        BlockNotifications(b, prefsPath, patterns)));
            }
        }

        // ---------------------------------------------------------------- extensions
        var keywords = (cfg.PupKeywords ?? new()).Select(k => k.ToLowerInvariant()).Where(k => k.Length > 0).ToList();
        // The profile folder name is passed to the launcher so that the extensions page opens in
        // this profile.
        string profileDir = Path.GetFileName(dir);
        var blocked = ExtensionBlock.UserBlocked();
        var unratedCandidates = new List<BrowserHealth.Ext>();
        foreach (var e in BrowserHealth.ReadExtensions(dir, prefs, secure, keywords))
        {
            // Extensions the user has already blocked through this program, and disabled
            // extensions, produce no finding.
            if (blocked.ContainsKey(e.Id) || !e.Enabled) continue;
            // F builds an extension finding with two actions: disable the extension, or open its
            // page. The second label drops the "Google " and "Microsoft " prefixes, giving "See it
            // in Chrome" or "See it in Edge".
            Finding F(string why, Health sev, string? token = null, bool remote = false) => new(
                b.Name + " extension: " + e.Name, why, sev, where,
                "Disable extension", () =>
                {
                    string r = ExtensionBlock.SetFromUi(cfg, e.Id, e.Name, block: true);
                    // A message starting "That couldn't" is returned as is; any other result gets
                    // the offer to restart the browser appended.
                    return r.StartsWith("That couldn't") ? r : r + BrowserRestart.Offer(b.Name, b.Process);
                }, token, remote, "See it in " + b.Name.Replace("Google ", "").Replace("Microsoft ", ""),
                () => OpenExtensions(b, profileDir, e.Id));
            // The checks are tried in order and each extension gets at most one finding. The
            // remote-control check applies only when BlockRemote is on; otherwise such an
            // extension falls through to the junk, store and rating checks. Extensions from a
            // store that trip no check are held for the rating lookup.
            if (e.Remote is not null && cfg.BlockRemote)
                list.Add(F("A remote-control tool inside the browser — it lets someone see and control this computer from anywhere, " +
                           "and scammers use it to get in. BelleZa Scam Check Pro blocks it; disable it if you don't use it.",
                           Health.Problem, e.Remote, remote: true));
            else if (e.Junk && e.JunkWhy == "known junk software")
                list.Add(F("Known junk software — it can change your searches, show ads, or watch what you do online.", Health.Problem));
            else if (e.Junk)
                list.Add(F("Extensions that take over your searches or new-tab page often show ads or track what you search for. " +
                           "Keep it only if you know what it is.", Health.Attention));
            else if (e.Store.Length == 0)
                list.Add(F("This extension wasn't installed from the browser's official store. Keep it only if you know what it is.", Health.Attention));
            else
                unratedCandidates.Add(e);
        }

        // ---------------------------------------------------------------- store reputation
        if (cfg.EnableExtensionRatings && unratedCandidates.Count > 0)
        {
            try
            {
                // One lookup covers all candidates, and the results are keyed as "store:id".
                var ratings = BrowserHealth.LookupAll(unratedCandidates);
                foreach (var e in unratedCandidates)
                {
                    // A missing entry leaves info at its default value, and Judge decides what
                    // that means.
                    ratings.TryGetValue(e.Store + ":" + e.Id, out var info);
                    var (sev, why) = BrowserHealth.Judge(info, e.Store);
                    // Only Attention and Problem are reported; other severities are dropped
                    // without a finding.
                    if (sev is Health.Attention or Health.Problem)
                        list.Add(new Finding(b.Name + " extension: " + e.Name, "Worth a look: " + why + ". " +
                            "Extensions can see the websites you visit, so keep only ones you know and use.", sev, where,
                            "Disable extension", () =>
                            {
                                string r = ExtensionBlock.SetFromUi(cfg, e.Id, e.Name, block: true);
                                return r.StartsWith("That couldn't") ? r : r + BrowserRestart.Offer(b.Name, b.Process);
                            }, null, false, "See it in " + b.Name.Replace("Google ", "").Replace("Microsoft ", ""),
                                () => OpenExtensions(b, profileDir, e.Id)));
                }
            }
            catch (Exception ex) { Log.Error("extension store lookup: " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns "" for a null node and for any value that isn't a string, such as a number or an
    /// object.
    /// </summary>
    internal static string Str(JsonNode? n) { try { return n?.GetValue<string>() ?? ""; } catch { return ""; } }

    // Google, Bing, DuckDuckGo and friends use one of these addresses
    internal static bool IsSafeSearch(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return true;             // a search URL we don't model – don't guess
        // URLs that begin with a "{google:" or "{bing:" placeholder are accepted without parsing.
        if (url.StartsWith("{google:", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("{bing:", StringComparison.OrdinalIgnoreCase)) return true;
        string host = PaymentPages.HostOf(url.Replace("{searchTerms}", "x"));
        // An empty host is treated as unsafe.
        return host.Length > 0 && SafeSearchHost.IsMatch(host);
    }

    internal static readonly Regex SafeSearchHost = new(
        @"(^|\.)(google\.[a-z.]+|bing\.com|duckduckgo\.com|yahoo\.com|ecosia\.org|search\.brave\.com|startpage\.com|qwant\.com|aol\.com|perplexity\.ai|chatgpt\.com|kagi\.com)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // adware tail on a site's registrable name
    internal static readonly Regex SpammyHost = new(
        @"(push|notif|allow|click|captcha|robot|verify|human|prize|winner|reward|antivirus|virus|security-?alert|cleaner|booster|updat|video-?play|stream|news\d|\d{3,})" +
        @"|\.(xyz|top|club|online|site|icu|live|buzz|click|work|fun|space|monster|cyou|rest|bar|cfd|sbs|quest|loan|win|bid|stream|download|racing|review|country|kim|men|date|party|gq|ml|cf|tk|ga)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matched in the notification check either exactly or as a parent domain of the host.
    /// </summary>
    internal static readonly string[] Friendly =
    {
        "google.com", "gmail.com", "youtube.com", "facebook.com", "messenger.com", "instagram.com",
        "whatsapp.com", "outlook.com", "live.com", "office.com", "microsoft.com", "teams.microsoft.com",
        "linkedin.com", "x.com", "twitter.com", "amazon.com", "zoom.us", "slack.com", "discord.com",
        "yahoo.com", "aol.com", "icloud.com", "apple.com", "chatgpt.com", "claude.ai", "brimetec.com",
        "spectrum.net", "nextdoor.com", "pinterest.com"
    };

    // Names that say "search" or "new tab" hint at a takeover, unless a trusted maker is named.
    internal static readonly Regex HijackName = new(
        @"\b(search|new ?tab|start ?page|home ?page)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches whole words only, case-insensitively.
    /// </summary>
    internal static readonly Regex TrustedMaker = new(
        @"\b(google|microsoft|bing|duckduckgo|ecosia)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ---------------------------------------------------------------- safe changes

    // Open the browser itself on the right settings page.
    private static string OpenSettings(Browser b, string page)
    {
        // This menu path is shown only when the settings page can't be opened.
        string path = b.Name + " → ⋮ / … menu → Settings → " +
            (page == "search" ? "Search engine" : "On start-up") +
            (page == "search" ? ", then choose Google or DuckDuckGo." : ", then choose “Open the New Tab page”.");

        return ShellLaunch.OpenBrowserPage(b.Process, "", Scheme(b.Process) + "://settings/" + page)
            ? (page == "search"
                ? "Search engine settings are open — choose Google or DuckDuckGo. Or ask your technician to fix it for you."
                : "Start-up settings are open — choose “Open the New Tab page”. Or ask your technician to fix it for you.")
            : "To fix this: open " + path + " Or ask your technician to fix it for you.";
    }

    /// <summary>
    /// "msedge" maps to "edge" and "brave" to "brave"; any other process name falls back to
    /// "chrome".
    /// </summary>
    internal static string Scheme(string process) => process switch { "msedge" => "edge", "brave" => "brave", _ => "chrome" };

    /// <summary>
    /// On success it returns an empty string, so there is no message to show.
    /// </summary>
    private static string OpenExtensions(Browser b, string profileDir, string id) =>
        ShellLaunch.OpenBrowserPage(b.Process, profileDir, Scheme(b.Process) + "://extensions/?id=" + id)
            ? ""
            : "Open " + b.Name + " → ⋮ / … menu → Extensions, and turn it off.";

    // ---------------------------------------------------------------- pop-ups

    internal static string BlockNotifications(Browser b, string prefsPath, List<string> patterns)
    {
        // The browser has to be closed before Preferences is rewritten. If EnsureClosed refuses,
        // its message is returned and nothing is changed.
        string? refusal = BrowserRestart.EnsureClosed(b.Name, b.Process, out bool wasOpen);
        if (refusal is not null) return refusal;

        try
        {
            // Reads the file again instead of reusing the copy from the scan, so changes made
            // since the scan are kept.
            var prefs = JsonNode.Parse(File.ReadAllText(prefsPath)) as JsonObject;
            var notif = prefs?["profile"]?["content_settings"]?["exceptions"]?["notifications"] as JsonObject;
            if (prefs is null || notif is null)
                return "Nothing to change.";

            int n = 0;
            foreach (string p in patterns)
                if (notif[p] is JsonObject o) { o["setting"] = 2; n++; }

            // The backup is made, overwriting any earlier one, before the new content is written.
            File.Copy(prefsPath, prefsPath + ".scamcheckpro-backup", true);
            // ToJsonString writes compact JSON, so the file's original formatting is lost.
            File.WriteAllText(prefsPath, prefs.ToJsonString());
            Log.Info($"Blocked notifications from {n} site(s) in {b.Name}.");
            // The browser is reopened only if EnsureClosed found it running.
            if (wasOpen) BrowserRestart.ReopenAfter(b.Process);
            return $"Done — {n} website(s) can no longer pop up notifications in {b.Name}.";
        }
        catch (Exception e)
        {
            Log.Error("block notifications: " + e.Message);
            // The browser is reopened on failure too, so the user isn't left with it closed.
            if (wasOpen) BrowserRestart.ReopenAfter(b.Process);
            return "That couldn't be changed automatically. Your technician can turn these off in the browser's settings.";
        }
    }
}
