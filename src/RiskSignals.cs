namespace ScamCheckPro;

/// <summary>
/// Remembers recent serious warnings so the quieter alerts — like "they read up" — can say
/// WHY a page is being watched ("an 'urgent refund' page was spotted minutes ago") rather than
/// only "something happened", which a customer pays no attention to.
/// </summary>
internal static class RiskSignals
{
    /// <summary>
    /// Gate guards Recent, because Record and Latest can be called from different threads.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<Signal> Recent = new();

    /// <param name="serious">
    /// Escalates. A serious signal, or several related ones together, can step the alert
    /// ladder up — which is what earns a phone call to the family.
    /// </param>
    /// <param name="alertFamily">
    /// Whether this signal alone justifies telling the family. Default false: a single
    /// common signal, such as a suspicious text message, would otherwise call the family
    /// dozens of times a day for nothing — that tells people to ignore us. Such signals are
    /// still recorded so a run of them can step the ladder.
    /// </param>
    public static void Record(string what, bool serious = true, bool alertFamily = false, bool routine = false)
    {
        var sig = new Signal(DateTime.UtcNow, what, serious, alertFamily, routine);
        lock (Gate)
        {
            // Pruning happens only here, on each new signal. Latest therefore filters by its own
            // window as well.
            Recent.Add(sig);
            // Keep three hours. The point is ongoing activity; one older than that is
            // stale, and mentioning it can mislead now that nothing stands behind it.
            Recent.RemoveAll(x => (DateTime.UtcNow - x.At).TotalHours > 3);
        }
        // Logging, history and the event run outside the lock, so a slow handler does not hold
        // other threads out.
        Log.Info("Risk signal: " + what);
        AlertHistory.Add(what, serious);
        // A throwing handler is logged and does not fail the caller. Handlers after it in the
        // invocation list are skipped for that signal.
        try { Raised?.Invoke(sig); }
        catch (Exception e) { Log.Error("risk signal handler: " + e.Message); }
    }

    /// <summary>
    /// Fires on EVERY recorded signal, serious or not — unlike <see cref="Latest"/>, which
    /// deliberately filters to serious-only. The alert engine needs all of them: a signal it
    /// doesn't care about (<see cref="Signal.Routine"/>) must not merely be invisible to it
    /// but must also never RESET the calm clock — a trickle of normal activity is still
    /// not danger.
    /// </summary>
    public static event Action<Signal>? Raised;

    /// <summary>
    /// This returns the newest serious signal inside the window, or null. Any window longer than
    /// three hours still sees at most three hours of signals, since older ones are pruned.
    /// </summary>
    public static Signal? Latest(TimeSpan window)
    {
        lock (Gate)
            return Recent.LastOrDefault(x => x.Serious && DateTime.UtcNow - x.At <= window);
    }

    /// <param name="Routine">
    /// True when this is ordinary, expected activity rather than danger: a routine restart,
    /// a handled login prompt, a normal text message. Tracked precisely BECAUSE such a
    /// signal must not be mistaken for a live scareware page sitting behind us.
    /// </param>
    public sealed record Signal(DateTime At, string What, bool Serious, bool AlertFamily, bool Routine = false);
}
