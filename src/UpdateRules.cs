using System;
namespace ScamCheckPro {
/// <summary>
/// For CheckDue, with the last check at 10:00, 10:04 is not due and 10:05 is. A now before the last
/// check is always due, so a clock set back cannot block checks.
/// </summary>
internal static class UpdateRules {
    /// <summary>
    /// How often the running app checks for an update on its own. A release can
    /// ship a real security fix, so waiting for the next sign-in was too slow.
    /// </summary>
    internal static readonly TimeSpan BackgroundEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// The least time between two manifest reads on the same running instance.
    /// </summary>
    internal static readonly TimeSpan OnOpenEvery = TimeSpan.FromMinutes(5);

    /// <summary>True when a check is forced or none has run for
    /// <see cref="OnOpenEvery"/>.</summary>
    internal static bool CheckDue(DateTime? lastUtc, DateTime nowUtc, bool force) =>
        force || lastUtc is null || nowUtc - lastUtc >= OnOpenEvery
        || nowUtc < lastUtc;  // the clock was set back: allow a fresh check
}
}
