using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// What the browsers' own profile files say: the extensions in each profile (with what the store
/// says about them), the sites allowed to pop up notifications and the search engine in use.
/// Read by the checks list (BrowserCheck), the Device settings tab, the extension watch and the
/// extension block.
/// </summary>
internal static class BrowserHealth
{
    /// <summary>
    /// One extension in one profile. JunkWhy is "" when it isn't junk, and exactly "known junk
    /// software" when its name carries a junk-software keyword. Store is "chrome" or "edge" when
    /// it came from that store, "" otherwise. Remote is the remote-control product it is, or null.
    /// </summary>
    internal sealed record Ext(string Id, string Name, bool Enabled, bool Junk, string JunkWhy, string? Remote, string Store);

    /// <summary>
    /// One browser profile: its extensions, the notification permissions that aren't for a
    /// well-known site (the raw pattern and its host) and the search engine it uses.
    /// </summary>
    internal sealed record Prof(BrowserCheck.Browser Browser, string Dir, string Name, List<Ext> Extensions,
                                List<(string Pattern, string Host)> Notify, string SearchName, string SearchUrl)
    {
        public string Where => Browser.Name + " (" + Name + ")";
    }

    /// <summary>What a store says about an extension. Listed is false when the store no longer offers it.</summary>
    internal sealed class StoreInfo
    {
        public bool Listed { get; set; } = true;
        public double? Rating { get; set; }
        public long? Ratings { get; set; }
        public long? Users { get; set; }
    }

    // ---------------------------------------------------------------- profiles

    /// <summary>Every Chrome, Edge and Brave profile of this user. A profile that can't be read is logged and left out.</summary>
    public static List<Prof> ReadProfiles(AppConfig cfg)
    {
        var keywords = (cfg.PupKeywords ?? new()).Select(k => k.ToLowerInvariant()).Where(k => k.Length > 0).ToList();
        var list = new List<Prof>();
        foreach (var b in BrowserCheck.Browsers())
        {
            if (!Directory.Exists(b.UserData)) continue;
            foreach (var dir in BrowserCheck.Profiles(b.UserData))
            {
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "Preferences"))) is not JsonObject prefs) continue;
                    JsonObject? secure = null;
                    try
                    {
                        string sp = Path.Combine(dir, "Secure Preferences");
                        if (File.Exists(sp)) secure = JsonNode.Parse(File.ReadAllText(sp)) as JsonObject;
                    }
                    catch { }

                    // Same places and the same precedence as BrowserCheck's own profile read.
                    var search = (prefs["default_search_provider_data"]?["template_url_data"]
                                  ?? secure?["default_search_provider_data"]?["template_url_data"]) as JsonObject;
                    var notify = new List<(string, string)>();
                    if (prefs["profile"]?["content_settings"]?["exceptions"]?["notifications"] is JsonObject notif)
                        foreach (var kv in notif)
                        {
                            int setting = 0;
                            try { setting = kv.Value?["setting"]?.GetValue<int>() ?? 0; } catch { }
                            if (setting != 1) continue;
                            string host = PaymentPages.HostOf(kv.Key.Split(',')[0]);
                            if (host.Length == 0 || BrowserCheck.Friendly.Any(f => host == f || host.EndsWith("." + f))) continue;
                            notify.Add((kv.Key, host));
                        }

                    list.Add(new Prof(b, dir, BrowserCheck.Str(prefs["profile"]?["name"]) is { Length: > 0 } n ? n : Path.GetFileName(dir),
                        ReadExtensions(dir, prefs, secure, keywords).ToList(), notify,
                        BrowserCheck.Str(search?["short_name"]), BrowserCheck.Str(search?["url"])));
                }
                catch (Exception e) { Log.Error("browser profile " + b.Name + ": " + e.Message); }
            }
        }
        return list;
    }

    // ---------------------------------------------------------------- extensions

    /// <summary>
    /// The extensions a profile lists under extensions.settings (Secure Preferences first, where
    /// current browsers keep them), leaving out the browser's own built-in ones. The name comes
    /// from the manifest, through the extension's own translations when it names a message.
    /// </summary>
    public static IEnumerable<Ext> ReadExtensions(string dir, JsonObject prefs, JsonObject? securePrefs, List<string> keywords)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in new[] { securePrefs, prefs })
        {
            if (source?["extensions"]?["settings"] is not JsonObject settings) continue;
            foreach (var kv in settings)
            {
                if (kv.Value is not JsonObject s || !seen.Add(kv.Key)) continue;
                int location = Int(s["location"]) ?? 1;
                // 5 and 10 are the browser's own component extensions.
                if (location is 5 or 10) continue;

                string path = BrowserCheck.Str(s["path"]);
                string folder = path.Length == 0 ? "" : Path.IsPathRooted(path) ? path : Path.Combine(dir, "Extensions", path);
                var manifest = s["manifest"] as JsonObject ?? ReadJson(Path.Combine(folder, "manifest.json"));
                string name = Localize(BrowserCheck.Str(manifest?["name"]), folder, BrowserCheck.Str(manifest?["default_locale"]));
                if (name.Length == 0) name = kv.Key;

                // Older profiles say "state": 1 for on; newer ones list why it is off, if it is.
                bool enabled = Int(s["state"]) is int state ? state == 1
                    : s["disable_reasons"] switch { JsonArray a => a.Count == 0, JsonValue v => (Int(v) ?? 0) == 0, _ => true };

                string update = BrowserCheck.Str(manifest?["update_url"]).ToLowerInvariant();
                string store = update.Contains("edge.microsoft.com") ? "edge"
                    : s["from_webstore"]?.GetValueKind() == JsonValueKind.True || update.Contains("clients2.google.com") ? "chrome" : "";

                string lname = name.ToLowerInvariant();
                string why = keywords.Any(lname.Contains) ? "known junk software"
                    : BrowserCheck.HijackName.IsMatch(name) && !BrowserCheck.TrustedMaker.IsMatch(name) ? "it takes over your searches or new-tab page"
                    : "";
                yield return new Ext(kv.Key, name, enabled, why.Length > 0, why, RemoteTools.RemoteExtension(kv.Key, name), store);
            }
        }
    }

    private static int? Int(JsonNode? n) { try { return n?.GetValue<int>(); } catch { return null; } }

    private static JsonObject? ReadJson(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; }
        catch { return null; }
    }

    // "__MSG_appName__" names a message in _locales/<locale>/messages.json; keys ignore case.
    private static string Localize(string text, string folder, string locale)
    {
        var m = Regex.Match(text, "^__MSG_(.+)__$");
        if (!m.Success) return text.Trim();
        foreach (var loc in new[] { locale, "en", "en_US" }.Where(l => l.Length > 0).Distinct())
            if (ReadJson(Path.Combine(folder, "_locales", loc, "messages.json")) is JsonObject msgs)
                foreach (var kv in msgs)
                    if (kv.Key.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) && BrowserCheck.Str(kv.Value?["message"]) is { Length: > 0 } s)
                        return s.Trim();
        return "";
    }

    // ---------------------------------------------------------------- the stores

    /// <summary>
    /// Asks each extension's store about it, keyed "store:id". A lookup that fails leaves its key
    /// out; once the network itself fails, the rest aren't asked.
    /// </summary>
    public static Dictionary<string, StoreInfo> LookupAll(List<Ext> exts)
    {
        var found = new Dictionary<string, StoreInfo>(StringComparer.OrdinalIgnoreCase);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        foreach (var e in exts.Where(x => x.Store.Length > 0).GroupBy(x => x.Store + ":" + x.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            try
            {
                var info = e.Store == "edge" ? Edge(http, e.Id) : Chrome(http, e.Id);
                if (info != null) found[e.Store + ":" + e.Id] = info;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                Log.Warn("extension store: " + ex.Message);
                break;
            }
            catch (Exception ex) { Log.Warn("extension store " + e.Id + ": " + ex.Message); }
        }
        return found;
    }

    private static StoreInfo? Edge(HttpClient http, string id)
    {
        using var res = http.GetAsync("https://microsoftedge.microsoft.com/addons/getproductdetailsbycrxid/" + id).GetAwaiter().GetResult();
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return new StoreInfo { Listed = false };
        if (!res.IsSuccessStatusCode) return null;
        var body = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (string.IsNullOrWhiteSpace(body)) return new StoreInfo { Listed = false };
        if (JsonNode.Parse(body) is not JsonObject o) return null;
        return new StoreInfo
        {
            Rating = Num(o["averageRating"]),
            Ratings = (long?)Num(o["ratingCount"]),
            Users = (long?)Num(o["activeInstallCount"]),
        };
    }

    private static StoreInfo? Chrome(HttpClient http, string id)
    {
        using var res = http.GetAsync("https://chromewebstore.google.com/detail/" + id).GetAwaiter().GetResult();
        // A taken-down extension has no page: the store answers 404 or sends the visitor to its front page.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound
            || res.IsSuccessStatusCode && res.RequestMessage?.RequestUri?.AbsolutePath.Contains(id) == false)
            return new StoreInfo { Listed = false };
        if (!res.IsSuccessStatusCode) return null;
        var html = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        var users = Regex.Match(html, @"([\d,]+)\+?\s+users", RegexOptions.IgnoreCase);
        var rating = Regex.Match(html, @"(\d(?:\.\d+)?)\s+out of 5", RegexOptions.IgnoreCase);
        var ratings = Regex.Match(html, @"([\d,.]+[KM]?)\s+ratings", RegexOptions.IgnoreCase);
        return new StoreInfo
        {
            Users = users.Success && long.TryParse(users.Groups[1].Value.Replace(",", ""), out var u) ? u : null,
            Rating = rating.Success && double.TryParse(rating.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : null,
            Ratings = ratings.Success && long.TryParse(ratings.Groups[1].Value.Replace(",", ""), out var n) ? n : null,
        };
    }

    private static double? Num(JsonNode? n) { try { return n?.GetValue<double>(); } catch { return null; } }

    /// <summary>
    /// How worrying a store's answer is, and why in a few words. No answer (null) says nothing:
    /// Unknown, with no reason.
    /// </summary>
    public static (Health, string) Judge(StoreInfo? info, string store)
    {
        if (info == null) return (Health.Unknown, "");
        string where = store == "edge" ? "the Edge Add-ons store" : "the Chrome Web Store";
        if (!info.Listed)
            return (Health.Problem, "it is no longer in " + where + ", which usually means it was taken down for breaking the rules");
        if (info.Rating is double r && r > 0 && r < 2.5 && (info.Ratings ?? 0) >= 10)
            return (Health.Attention, "people rate it poorly in " + where + " (" + r.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " out of 5)");
        if (info.Users is long u && u < 100)
            return (Health.Attention, "hardly anyone uses it (" + u + " users in " + where + ")");
        return (Health.Good, "");
    }

    // ---------------------------------------------------------------- the device rows

    /// <summary>Websites allowed to pop up notifications, in every profile.</summary>
    public static DeviceCheck Notifications(AppConfig cfg, List<Prof> profiles)
    {
        const string title = "Browser notifications";
        var with = profiles.Where(p => p.Notify.Count > 0).ToList();
        if (with.Count == 0)
            return new DeviceCheck(title, Health.Good, "No unknown websites can pop up notifications in your web browsers.");

        var hosts = with.SelectMany(p => p.Notify.Select(n => n.Host)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        bool spammy = hosts.Any(h => BrowserCheck.SpammyHost.IsMatch(h));
        var first = with[0];
        return new DeviceCheck(title, spammy ? Health.Problem : Health.Attention,
            hosts.Count + " website(s) can pop up notifications on your screen (" + string.Join(", ", with.Select(p => p.Where)) + "): " +
            string.Join(", ", hosts.Take(4)) + (hosts.Count > 4 ? "…" : "") + ". Fake virus warnings often arrive this way.",
            "Turn these off", () =>
            {
                // Each profile's own list is switched off; only what didn't work is told.
                var notes = with.Select(p => BrowserCheck.BlockNotifications(p.Browser, Path.Combine(p.Dir, "Preferences"), p.Notify.Select(n => n.Pattern).ToList()))
                                .Where(m => !m.StartsWith("Done")).ToList();
                return notes.Count == 0 ? null : string.Join("\n\n", notes);
            },
            openButton: "Open notification settings", onOpen: () =>
                ShellLaunch.OpenBrowserPage(first.Browser.Process, first.Dir, BrowserCheck.Scheme(first.Browser.Process) + "://settings/content/notifications")
                    ? null : "To change this: open " + first.Browser.Name + " → ⋮ / … menu → Settings → Privacy → Notifications.");
    }

    /// <summary>The search engine every profile uses.</summary>
    public static DeviceCheck SearchEngine(AppConfig cfg, List<Prof> profiles)
    {
        const string title = "Browser search engine";
        var bad = profiles.Where(p => !BrowserCheck.IsSafeSearch(p.SearchUrl)).ToList();
        if (bad.Count == 0)
            return new DeviceCheck(title, Health.Good, "Your web browsers search with a well-known search engine.");

        var first = bad[0];
        string Engine(Prof p)
        {
            string host = PaymentPages.HostOf(p.SearchUrl.Replace("{searchTerms}", "x"));
            return p.SearchName.Length > 0 ? p.SearchName + (host.Length > 0 ? " (" + host + ")" : "") : host;
        }
        return new DeviceCheck(title, Health.Attention,
            string.Join("; ", bad.Select(p => p.Where + " searches with " + Engine(p))) +
            " instead of a well-known search engine like Google or Bing. Junk software often swaps this in to show you ads and track your searches.",
            openButton: "Open search settings", onOpen: () =>
                ShellLaunch.OpenBrowserPage(first.Browser.Process, first.Dir, BrowserCheck.Scheme(first.Browser.Process) + "://settings/search")
                    ? null : "To change this: open " + first.Browser.Name + " → ⋮ / … menu → Settings → Search engine, then choose Google or DuckDuckGo.");
    }
}
