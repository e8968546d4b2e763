using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>Offline-ish facts about a website the user is asking about: how old the
/// domain is, how popular it is in the world, whether anything else on the planet has
/// reported it as dangerous — so a relative can tell Amazon from "hadamazon-prize.top".
/// Everything here is best-effort: any source that fails simply returns null and the
/// site can still be checked from the URL itself.</summary>
internal sealed record SiteFacts(
    string Domain,
    DateTime? Registered,   // when the domain was registered (any registry, via RDAP)
    int? Rank,              // most recent Tranco popularity rank; null = not in the list
    bool? Https,            // the page was reachable over a secure connection
    bool? CertValid,        // its certificate checks out (chains to a trusted authority)
    string CertOrg,         // who the certificate was issued by — e.g. "Amazon Services LLC"
    string CertIssuer,      // the certificate authority itself — e.g. "Sectigo Limited"
    bool? Flagged)          // a phishing/malware filter has this domain on its blocklist
{
    /// <summary>Age in days, or null when the registration date wasn't available.</summary>
    public int? AgeDays => Registered is DateTime r
        ? Math.Max(0, (int)(DateTime.UtcNow - r).TotalDays)
        : null;

    /// <summary>True when the facts alone are a strong trust signal: old and either in the
    /// top 100,000 or carrying a certificate issued to an organisation — a real brand's
    /// signature — or one of the 10,000 most visited sites that isn't brand-new.</summary>
    public bool StrongTrust =>
        Flagged != true && CertValid != false &&
        ((AgeDays >= 5 * 365 && (Rank is <= 100_000 || !string.IsNullOrEmpty(CertOrg)))
            || (Rank is <= 10_000 && !(AgeDays < 365)));

    /// <summary>
    /// Unlike StrongTrust, an unknown certificate fails here; an unknown age also fails, since a
    /// comparison with a null age is false.
    /// </summary>
    public bool Established => Flagged != true && CertValid == true && AgeDays >= 3 * 365;

    /// <summary>One friendly sentence built only from what's known and good — empty when
    /// there's nothing good to say (never repeats the scam warnings).</summary>
    public string Describe()
    {
        var bits = new List<string>();
        if (Registered is DateTime d)
            bits.Add("has been online since " + d.Year);
        if (Rank is int rk)
            bits.Add(rk <= 10_000 ? "is one of the most visited sites on the internet"
                : rk <= 100_000 ? "is among the 100,000 most visited sites on the internet"
                : rk <= 1_000_000 ? "is among the million most visited sites"
                : "");
        // At most one certificate phrase; a known organisation takes precedence over the plain
        // valid-certificate wording.
        if (!string.IsNullOrEmpty(CertOrg))
            bits.Add("its security certificate is issued to " + CertOrg);
        else if (CertValid == true)
            bits.Add("it has a valid security certificate");
        // Drops the empty phrase a rank beyond the first million produces.
        bits.RemoveAll(p => p.Length == 0);
        if (bits.Count == 0) return "";
        // Three phrases give "A, B, and C"; two give "A, and B".
        var join = bits.Count == 1 ? bits[0]
            : string.Join(", ", bits.Take(bits.Count - 1)) + ", and " + bits[^1];
        return Domain + " " + join + ".";
    }

    /// <summary>The same facts in the plain sentence the AI checker is shown about the
    /// site — verifiable claims it can weigh against anything fishy in the page. The
    /// certificate is the strongest single signal: who it was issued to is printed into
    /// the certificate itself by its authority, while 'https' on its own tells you
    /// nothing about whether the site is who it claims to be.</summary>
    public string ForChecker() =>
        string.Join(". ", new List<string>
        {
            "Domain: " + Domain,
            "Registered: " + (Registered is DateTime rd
                ? $"{rd:yyyy-MM-dd} ({AgeDays / 365.0:0.#} years ago)"
                : "unknown"),
            "Popularity: " + (Rank is int rr
                ? "rank " + rr.ToString("N0") + " among the world's most visited websites (Tranco list)"
                : "not in the top 1 million (or unknown)"),
            "HTTPS: " + (Https == false ? "no (plain http)"
                : CertValid == true
                    ? "valid certificate"
                        + (CertOrg != null ? $" issued to the verified organization \"{CertOrg}\"" : "")
                        + (CertIssuer != null ? $" by {CertIssuer}" : "")
                    : CertValid == false ? "INVALID certificate" : "unknown"),
            "Security filter (Cloudflare malware/phishing list): "
                + (Flagged == true ? "LISTED AS DANGEROUS" : Flagged == false ? "not listed" : "unknown")
        }) + ".";
}

/// <summary>Gathers domain age, popularity, certificate and the reputation-filter
/// status. One request per source, all with short timeouts; registration date and
/// popularity are cached per registrable domain for a week.</summary>
internal static class SiteFactsService
{
    private static readonly HttpClient Http = MakeClient();
    private static readonly object Gate = new();
    private static readonly string[] SecondLevel =
        { "co", "com", "org", "net", "gov", "ac", "edu", "ltd", "plc" };

    private static HttpClient MakeClient()
    {
        // Four seconds per request keeps each lookup inside the 5-second overall wait in Gather.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ScamCheckPro/1.0 (+https://www.vendor.example)");
        return c;
    }

    /// <summary>Gathers the facts for a site. <paramref name="host"/> is the page's
    /// real hostname (it decides which domain's facts to look up); the TLS
    /// certificate is checked against the address actually being checked, since
    /// that's where the user is about to go.</summary>
    public static SiteFacts? Gather(AppConfig cfg, string host, string url)
    {
        if (!cfg.EnableSiteFacts || string.IsNullOrWhiteSpace(host) || Regex.IsMatch(host, @"^\d+(\.\d+){3}$"))
            return null;                      // nothing to ask about a raw IP address

        string reg = RegistrableOf(host);
        bool isHttps = !url.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase);

        Cached? cached = null;
        // Entries older than 7 days are ignored and fetched again. The lock covers the file read
        // here and the load-modify-save below.
        lock (Gate) if (LoadCache().TryGetValue(reg, out Cached? c) && DateTime.UtcNow - c.At < TimeSpan.FromDays(7))
                cached = c;

        // Start every lookup in parallel (one timer for the lot)
        var regTask = cached is not null ? Task.FromResult<DateTime?>(cached.Registered)
            : Task.Run(() => RegistrationDate(reg));
        var rankTask = cached is not null ? Task.FromResult<int?>(cached.Rank)
            : Task.Run(() => TrancoRank(reg));
        // Plain http skips the TLS probe entirely, leaving all certificate facts unknown.
        var certTask = isHttps ? Task.Run(() => Certificate(host))
            : Task.FromResult<(bool?, string, string)>((null, null, null));
        // The filter is asked about the full host, not the registrable domain, so a listed
        // subdomain is still caught.
        var dangerTask = Task.Run(() => ListedDangerous(host));

        // The wait gives up after 5 seconds and swallows any exception; each task is then read on
        // its own, so one slow or failed source never discards the others.
        try { Task.WaitAll([regTask, rankTask, certTask, dangerTask], TimeSpan.FromSeconds(5)); } catch { }

        // A lookup still running after the wait counts as unknown; its late result is dropped.
        DateTime? registered = regTask.IsCompletedSuccessfully ? regTask.Result : null;
        int? rank = rankTask.IsCompletedSuccessfully ? rankTask.Result : null;
        var cert = certTask.IsCompletedSuccessfully ? certTask.Result : (null, null, null);
        bool? danger = dangerTask.IsCompletedSuccessfully ? dangerTask.Result : null;

        // Cache what we actually have for next time: a known registration date, or a
        // popularity lookup that finished (even when the site isn't ranked).
        if (cached is null && (registered.HasValue || rankTask.IsCompletedSuccessfully))
            lock (Gate) { var all = LoadCache(); all[reg] = new Cached { Registered = registered, Rank = rank, At = DateTime.UtcNow }; SaveCache(all); }

        // The domain shown is the registrable one, so "shop.example.co.uk" is reported as
        // "example.co.uk".
        return new SiteFacts(
            reg,                                // shown per registrable domain
            registered,
            rank,
            isHttps,
            isHttps ? cert.Item1 : null,
            cert.Item2,                       // certificate organisation
            cert.Item3,                       // certificate issuer
            danger);
    }

    /// <summary>RDAP (the modern WHOIS) "events" list — find eventAction "registration".</summary>
    private static DateTime? RegistrationDate(string reg)
    {
        try
        {
            using var resp = Http.GetAsync("https://rdap.org/domain/" + reg).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            return ParseRdapRegistered(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
        catch { return null; }
    }

    internal static DateTime? ParseRdapRegistered(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("events", out var events)) return null;
            foreach (var ev in events.EnumerateArray())
            {
                // The first registration event wins; later ones are ignored.
                if (ev.TryGetProperty("eventAction", out var act) && act.GetString() == "registration"
                    && ev.TryGetProperty("eventDate", out var dt)
                    && DateTime.TryParse(dt.GetString(), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime when))
                    return when;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Tranco (the world's real popularity ranking) — most recent day's rank, or null.</summary>
    private static int? TrancoRank(string reg)
    {
        // A server error or a timeout throws, so the lookup counts as unfinished and is not cached.
        using var resp = Http.GetAsync("https://tranco-list.eu/api/ranks/domain/" + reg).GetAwaiter().GetResult();
        if ((int)resp.StatusCode >= 500) resp.EnsureSuccessStatusCode();
        if (!resp.IsSuccessStatusCode) return null;
        return ParseTrancoRank(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    internal static int? ParseTrancoRank(string? json)
    {
        // Null or empty input returns null before parsing is attempted.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("ranks", out var ranks) || ranks.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            string best = ""; int? rank = null;
            foreach (var e in ranks.EnumerateArray())
            {
                var date = e.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
                // Keeps the entry with the latest date. yyyy-MM-dd strings sort ordinally by date,
                // an undated entry only wins when nothing came before it, and an equal date keeps
                // the earlier entry.
                if (e.TryGetProperty("rank", out var rk) && rk.TryGetInt32(out int v)
                    && (rank is null || string.CompareOrdinal(date, best) > 0)) { best = date; rank = v; }
            }
            return rank;
        }
        catch { return null; }
    }

    /// <summary>Opens a real TLS connection and records whether the page's certificate
    /// checks out, then reads who the certificate was issued to — the organization name is
    /// verified by the certificate authority, so a scammer can't fake it. No
    /// certificate-library dependency.</summary>
    private static (bool? valid, string org, string issuer) Certificate(string host)
    {
        try
        {
            // One token bounds both the connect and the handshake to 4 seconds.
            using var to = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var client = new System.Net.Sockets.TcpClient();
            client.ConnectAsync(host, 443, to.Token).AsTask().GetAwaiter().GetResult();
            var errors = System.Net.Security.SslPolicyErrors.None; System.Security.Cryptography.X509Certificates.X509Certificate2? cert = null;
            // The callback accepts every certificate so the handshake always completes and the
            // organisation can still be read from a bad one; validity is judged only from the
            // policy errors it records.
            using var ssl = new System.Net.Security.SslStream(client.GetStream(), false, (_, c, _, e) => { errors = e; if (c != null) cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(c); return true; });
            ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = host }, to.Token).GetAwaiter().GetResult();
            // A null certificate is allowed here; using simply skips disposal when no certificate
            // was received.
            using (cert)
                return (errors == System.Net.Security.SslPolicyErrors.None,
                        cert == null ? null : SubjectPart(cert.Subject, "O"),
                        cert == null ? null : SubjectPart(cert.Issuer, "O"));
        }
        catch { return (null, null, null); }
    }

    internal static string? SubjectPart(string dn, string key)
    {
        // Matches the key only at the start or after a comma, so "O" never picks up "OU". A quoted
        // value may contain commas: CN=x, O="A, Inc", C=US gives A, Inc.
        var m = Regex.Match(dn ?? "", "(?:^|,\\s*)" + key + "=(\"(?:[^\"]|\"\")*\"|[^,]+)");
        if (!m.Success) return null;
        string v = m.Groups[1].Value.Trim();
        // Strips the surrounding quotes and turns doubled quotes back into single ones.
        if (v.StartsWith("\"") && v.EndsWith("\"")) v = v[1..^1].Replace("\"\"", "\"");
        return v.Length == 0 ? null : v;
    }

    /// <summary>Cloudflare's DNS-over-HTTPS answering for a host on its malware/phishing blocklist returns the address 0.0.0.0.</summary>
    private static bool? ListedDangerous(string host)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://security.cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(host) + "&type=A");
            req.Headers.TryAddWithoutValidation("Accept", "application/dns-json");
            using var resp = Http.Send(req);
            if (!resp.IsSuccessStatusCode) return null;
            return ParseDohBlocked(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
        catch { return null; }
    }

    /// <summary>null = the filter didn't answer (never 'safe by default').</summary>
    internal static bool? ParseDohBlocked(string? json)
    {
        try
        {
            // Null input becomes "", which fails to parse and lands in the catch as null.
            using var doc = System.Text.Json.JsonDocument.Parse(json ?? "");
            // A reply with no Answer array is a real answer with no records, so it means not
            // listed; only an unreadable reply gives null.
            if (!doc.RootElement.TryGetProperty("Answer", out var ans) || ans.ValueKind != System.Text.Json.JsonValueKind.Array) return false;
            foreach (var r in ans.EnumerateArray())
                if (r.TryGetProperty("data", out var d) && d.GetString() == "0.0.0.0") return true;
            return false;
        }
        catch { return null; }
    }

    /// <summary>Strips the "www." / subdomains — the domain is what the rankings and the
    /// certificate are about, and it's what people talk about.</summary>
    internal static string RegistrableOf(string host)
    {
        var p = (host ?? "").ToLowerInvariant().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length >= 3 && p[^1].Length == 2 && SecondLevel.Contains(p[^2])) return p[^3] + "." + p[^2] + "." + p[^1];
        // A single label or an empty host is returned as given, without lowercasing.
        return p.Length < 2 ? host ?? "" : p[^2] + "." + p[^1];
    }

    // --- disk cache (one file shared by all lookups) ---
    private sealed class Cached
    {
        public DateTime? Registered { get; set; }
        public int? Rank { get; set; }
        public DateTime At { get; set; }
    }

    private static string CachePath => Path.Combine(Log.UserDir, "site-facts.json");

    private static Dictionary<string, Cached> LoadCache()
    {
        // A missing, unreadable or malformed file yields an empty cache, and the next save
        // replaces it.
        try { if (File.Exists(CachePath)) return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Cached>>(File.ReadAllText(CachePath)) ?? new(); }
        catch { }
        return new();
    }

    private static void SaveCache(Dictionary<string, Cached> all)
    {
        try
        {
            // Keeps only the 300 most recently fetched entries, so the file cannot grow without
            // limit.
            var pruned = all.OrderByDescending(kv => kv.Value.At).Take(300).ToDictionary(kv => kv.Key, kv => kv.Value);
            Directory.CreateDirectory(Log.UserDir);
            File.WriteAllText(CachePath, System.Text.Json.JsonSerializer.Serialize(pruned));
        }
        catch { }
    }
}
