namespace ScamCheckPro;

/// <summary>
/// Whether an installed blocked package should be removed again now: a package is
/// tried at most once every six hours.
/// </summary>
internal static class StoreRetry
{
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);

    /// <summary>
    /// A full name never tried is due, and exactly six hours after the last try also counts as due.
    /// </summary>
    public static bool Due(
        IReadOnlyDictionary<string, DateTime> lastTry, string fullName, DateTime nowUtc)
        => !lastTry.TryGetValue(fullName, out var at) || nowUtc - at >= Every;
}
