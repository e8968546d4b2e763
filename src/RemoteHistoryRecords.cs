/*
 * Record types describe remote sessions, group them per tool with logs and run times, and bundle
 * those tool histories with machine-wide activity into one gathered result.
 */
using System;
using System.Collections.Generic;

namespace ScamCheckPro;

// ---------------------------------------------------------------------------
// Vocabulary
// ---------------------------------------------------------------------------

/// <summary>One remote session.</summary>
internal sealed record RemoteSession(
    string Tool,
    DateTime StartUtc,
    DateTime? EndUtc,
    string Who,
    string From,
    string Source,
    List<string> Notes,
    bool Refused = false)
{
    /// <summary>
    /// Null when the session has no end time or ends before it starts; a start of 10:00 with an end
    /// of 10:30 gives 30 minutes, while an end of 09:50 gives null.
    /// </summary>
    public TimeSpan? Length =>
        EndUtc is { } e && e >= StartUtc ? e - StartUtc : null;
}

/// <summary>Everything one tool's traces add up to.</summary>
internal sealed record ToolHistory(
    string Tool,
    string Product,
    List<RemoteSession> Sessions,
    List<string> Logs,
    List<System.DateTime> RunsUtc);

/// <summary>
/// Top-level result holding the gathering time, the Elevated flag, every tool history, and the
/// Machine entries together with the time they start from.
/// </summary>
internal sealed record RemoteHistoryFile(
    System.DateTime GatheredUtc,
    bool Elevated,
    List<ToolHistory> Tools,
    List<Activity> Machine,
    DateTime MachineSinceUtc);
