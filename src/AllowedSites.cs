namespace ScamCheckPro;

/// <summary>
/// Allowed sites, kept as "site:" tokens inside the ignore list so one list holds both.
/// </summary>
internal static class AllowedSites
{
    private const string Prefix = "site:";

    public static string Token(string host) => Prefix + Clean(host);

    public static string Clean(string host)
    {
        var h = (host ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        if (h.StartsWith("www.", StringComparison.Ordinal)) h = h[4..];
        return h;
    }

    /// <summary>The allowed hosts held in the ignore list.</summary>
    public static List<string> Hosts(HashSet<string> ignores) =>
        ignores
            .Where(t => t.StartsWith(Prefix, StringComparison.Ordinal))
            .Select(t => t[Prefix.Length..])
            .Where(h => h.Length > 0 && h.Contains('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(h => h)
            .ToList();

    // The same host, or any subdomain of it (shop.example.com is under example.com). Never a looser kind of match.
    public static bool Covers(string pattern, string host)
    {
        var p = Clean(pattern);
        var h = Clean(host);
        // The leading dot keeps "badexample.com" from matching "example.com".
        return p.Length > 0 && h.Length > 0 && (h == p || h.EndsWith("." + p, StringComparison.Ordinal));
    }

    // An allowed site always wins over a blocked pattern.
    public static string? BlockedBy(string host, IEnumerable<string> blockedPatterns, HashSet<string> ignores)
    {
        var h = Clean(host);
        // If example.com is allowed and shop.example.com is blocked, shop.example.com returns
        // null.
        foreach (var pattern in Hosts(ignores))
            if (Covers(pattern, h)) return null;

        foreach (var pattern in blockedPatterns)
            if (Covers(pattern, h)) return pattern;

        return null;
    }
}
