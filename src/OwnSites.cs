namespace ScamCheckPro;

/// <summary>
/// The vendor's own web domains, matched by host or any subdomain.
/// </summary>
public static class OwnSites
{
    public static readonly string[] Domains =
    {
        "vendor-scancheck.example",
        "vendor-support.example",
    };

    public static bool Is(string host)
    {
        string h = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (h.StartsWith("www.")) h = h.Substring(4);
        // The leading dot stops lookalikes such as "xvendor-support.example" from matching; null
        // or blank hosts never match.
        return h.Length > 0 && System.Linq.Enumerable.Any(Domains, d => h == d || h.EndsWith("." + d));
    }
}
