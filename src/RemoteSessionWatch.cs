using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ScamCheckPro;

/// <summary>
/// Watches this computer for remote-control and screen-sharing sessions and shows a
/// warning banner while one is present.
/// </summary>
internal sealed class RemoteSessionWatch : IDisposable
{
    /// <summary>
    /// What the machine is doing right now, lowest priority first.
    /// </summary>
    public enum Kind
    {
        None,
        /// <summary>
        /// The sanctioned support tool is showing its session bar on this computer.
        /// A note, never a warning.
        /// </summary>
        Support,
        /// <summary>A remote-control tool shows its live-session indicator.</summary>
        Live,
        /// <summary>
        /// A program of a remote-control vendor is running with a visible window.
        /// </summary>
        Open,
        /// <summary>The screen is being shared, e.g. the browser shows its "is sharing your screen" bar.</summary>
        Sharing,
    }

    public sealed record State(Kind Kind, string Tool, string? Vendor, IReadOnlyList<int> Pids,
        Rectangle? Anchor = null)
    {
        public static readonly State Nothing = new(Kind.None, "", null, Array.Empty<int>());
        /// <summary>
        /// The support key leaves out the pids, so a dismissed support note stays hidden when the
        /// tool restarts under new pids. Other keys list the pids sorted, so a different process
        /// set makes a new key and a fresh banner. For example, pids 40 and 12 give "Live|X|12,40".
        /// </summary>
        public string Key => Kind == Kind.Support
            ? $"{Kind}|{Tool}"
            : Kind + "|" + Tool + "|" + string.Join(',', Pids.OrderBy(p => p));
    }

    public event Action<State>? WarningRaised;

    /// <summary>Whether a session other than the sanctioned support tool was seen on the last check.</summary>
    public bool RiskySessionActive => _risky != null;

    /// <summary>The tool of the current risky session, "" when none.</summary>
    public string RiskyTool => _risky?.Tool ?? "";

    private AppConfig _cfg;
    private readonly Form _ui;
    private readonly System.Threading.Timer _timer;
    private readonly int _mySession;
    private int _busy;
    private SessionBanner? _banner;
    /// <summary>
    /// Written on the timer thread, read from the UI thread.
    /// </summary>
    private volatile State? _risky;
    private string _shownKey = "";

    /// <summary>
    /// Keys of the sessions the user dismissed. A key stays until it is no longer detected;
    /// a support key is kept for two minutes after the support tool was last seen.
    /// </summary>
    private readonly HashSet<string> _dismissed = new();

    /// <summary>
    /// The sanctioned support tool's own windows last seen, logged only when that
    /// set changes. Diagnostic only; the signature ignores the PIDs and keeps
    /// titles, bounds and whether a window is topmost.
    /// </summary>
    private string _supportWindowsSig = "";
    /// <summary>
    /// MinValue lets support keys expire right away if the tool was never seen.
    /// </summary>
    private DateTime _supportLastSeen = DateTime.MinValue;

    /// <summary>(Name, Path, Description, Trusted) per pid. Re-queried only when the process name changes,
    /// so a PID reused by a *different* binary still gets a fresh lookup.</summary>
    private readonly Dictionary<int, (string, string, string, bool)> _cache = new();

    /// <summary>
    /// The user's ignore list, re-read from disk at most every 30 seconds.
    /// </summary>
    private HashSet<string> _ignores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue forces a load on the first check.
    /// </summary>
    private DateTime _ignoresLoaded = DateTime.MinValue;

    /// <summary>One sighting per covert viewer, not one per tick — see the "is a viewer" branch in Detect.</summary>
    private readonly HashSet<int> _viewersNoted = new();

    /// <summary>
    /// Lines like "Chrome is sharing your screen." — the browser is showing its
    /// screen-sharing bar.
    /// </summary>
    private static readonly Regex BrowserShareRx = new(
        @"\bis sharing (your|a|this|the|an) (entire )?(screen|window|tab|application)|\bsharing indicator\b|\bis being shared\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public RemoteSessionWatch(AppConfig cfg, Form ui)
    {
        _cfg = cfg;
        _ui = ui;
        _mySession = Process.GetCurrentProcess().SessionId;
        // First check after 4 s, then one every 2.5 s.
        _timer = new System.Threading.Timer(_ => Tick(), null,
            TimeSpan.FromSeconds(4), TimeSpan.FromMilliseconds(2500));
    }

    /// <summary>
    /// Trusted depends on the configuration, so every cached verdict is dropped.
    /// </summary>
    public void ReloadConfig(AppConfig cfg)
    {
        _cfg = cfg;
        lock (_cache) _cache.Clear();
    }

    // ---- detection ------------------------------------------------------

    private void Tick()
    {
        // Timer callbacks run on the thread pool and can overlap if a check takes longer than 2.5
        // s. A tick that finds one already running returns at once.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (!_cfg.EnableRemoteSessionWarning)
            {
                // A disabled check records no session and hides any banner.
                RemoteHistoryGather.NoteSession(null, "");
                Post(State.Nothing);
                return;
            }
            var s = Detect();
            var risky = _risky;
            // Only Live and Open sessions record a tool name; Sharing records just its kind.
            RemoteHistoryGather.NoteSession(risky is { Kind: Kind.Live or Kind.Open } x ? x.Tool : null,
                                             risky?.Kind.ToString() ?? "");
            Post(s);
        }
        catch (Exception ex) { Log.Error("RemoteSessionWatch: " + ex.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private void Post(State s)
    {
        try
        {
            // States are dropped until the form has a handle; the next tick posts again. Failures
            // such as a disposed form are ignored.
            if (_ui.IsHandleCreated) _ui.BeginInvoke(new Action(() => Apply(s)));
        }
        catch { }
    }

    private State Detect()
    {
        // The dismissals file is tiny and rarely changes; a 30 s re-check is
        // plenty, and an "Ignore" action shows up within half a minute.
        if ((DateTime.UtcNow - _ignoresLoaded).TotalSeconds > 30)
        {
            _ignores = IgnoreStore.Load();
            _ignoresLoaded = DateTime.UtcNow;
        }
        var wins = ProcInfo.VisibleWindows();
        var visible = wins.Select(w => w.Pid).ToHashSet();
        var blockedKw = _cfg.BlockedPublisherKeywords.Select(k => k.ToLowerInvariant()).ToList();

        var live = new List<(string Tool, string? Vendor, int Pid, bool Share)>();
        var open = new List<(string Tool, string Vendor, int Pid)>();
        var support = new List<int>();
        var seen = new HashSet<int>();

        foreach (var p in Process.GetProcesses())
        {
            try
            {
                var pid = p.Id;
                // Only processes in this user's session are watched, and this program is never
                // watched.
                if (pid == Environment.ProcessId || p.SessionId != _mySession) continue; // staying off other sessions is deliberate
                seen.Add(pid);
                var name = ProcInfo.NormalizeName(p.ProcessName);

                var hasBar = visible.Contains(pid);
                var indicator = RemoteTools.LiveIndicator(name, _cfg.RemoteSessionIndicators);
                var isSupport = SanctionedSupport.NameMatches(_cfg, name);
                // Only processes with an indicator, a visible window or a support name get the
                // path and description lookup below.
                if (indicator == null && !hasBar && !isSupport) continue;

                // The trusted check comes before the indicator check, so a trusted process with a
                // live indicator is only a support note.
                var info = Facts(pid, name);
                // The sanctioned support tool is a note and nothing else.
                if (info.Trusted) { support.Add(pid); continue; }
                // A tool the technician allowed raises no warning, by name or by its file's details.
                if (IgnoreStore.IsIgnoredTool(_ignores, name, info.Describe)) continue;

                if (indicator is not null)
                {
                    live.Add((indicator.Tool, RemoteTools.VendorOf(name), pid, indicator.ScreenShareOnly));
                    continue;
                }

                // A program that only views other computers is noted once and raises no warning.
                if (hasBar && RemoteTools.IsViewerOnly(name, info.Describe))
                {
                    if (_viewersNoted.Add(pid))
                        Log.Info($"Remote session check: {name}.exe is a viewer that connects to OTHER computers ({info.Describe}); no warning.");
                    continue;
                }

                if (!hasBar)
                    continue;
                // With no known vendor name, a blocked remote keyword found in the file
                // description stands in as the vendor.
                var vendor = RemoteTools.VendorOf(name) ?? blockedKw.FirstOrDefault(k => RemoteTools.IsRemoteKeyword(k) && info.Describe.Contains(k));
                if (vendor != null) open.Add((RemoteTools.Pretty(vendor), vendor, pid));
            }
            catch { /* access denied etc */ }
            finally { p.Dispose(); }
        }
        // Entries for exited pids are pruned, so the cache never outgrows the running process
        // list. A reused pid is also logged again as a viewer.
        lock (_cache) foreach (var k in _cache.Keys.Where(k => !seen.Contains(k)).ToList()) _cache.Remove(k);
        _viewersNoted.RemoveWhere(k => !seen.Contains(k));

        // The browser-share layer needs the window's title, which the
        // process list above does not carry — look those up separately.
        foreach (var w in wins)
        {
            if (string.IsNullOrEmpty(w.Title) || !BrowserShareRx.IsMatch(w.Title)) continue;
            try
            {
                using var p = Process.GetProcessById(w.Pid);
                var browser = p.ProcessName.ToLowerInvariant() switch
                {
                    "chrome" => "Chrome", "msedge" => "Microsoft Edge", "brave" => "Brave",
                    "firefox" => "Firefox", "opera" => "Opera", "vivaldi" => "Vivaldi",
                    _ => null,
                };
                // A sharing bar counts only for a known browser in this user's session.
                if (browser != null && p.SessionId == _mySession)
                    live.Add((browser, null, w.Pid, true));
            }
            catch { }
        }

        Rectangle? bar = null;
        if (support.Count > 0)
        {
            var mine = wins.Where(w => support.Contains(w.Pid)).ToList();
            foreach (var w in mine) if (IsSessionBar(w)) { bar = w.Bounds; break; }
            LogSupportWindows(mine, bar);
        }

        // Candidates are added Live, Open, Sharing, then Support. This order decides what _risky
        // and the banner pick first.
        var candidates = new List<State>();
        // Several processes of one tool merge into one state.
        foreach (var g in live.Where(l => !l.Share).GroupBy(l => l.Tool))
            candidates.Add(new State(Kind.Live, g.Key, g.First().Vendor, g.Select(x => x.Pid).ToList()));
        foreach (var g in open.GroupBy(o => o.Vendor))
            candidates.Add(new State(Kind.Open, g.First().Tool, g.Key, g.Select(x => x.Pid).ToList()));
        foreach (var g in live.Where(l => l.Share).GroupBy(l => l.Tool))
            candidates.Add(new State(Kind.Sharing, g.Key, g.First().Vendor, g.Select(x => x.Pid).ToList()));
        if (bar is Rectangle r)
            candidates.Add(new State(Kind.Support, _cfg.RemoteSupportName, null, support, r));

        // This is set before dismissals are filtered. A session the user dismissed still counts
        // for RiskySessionActive and DisconnectCurrent.
        _risky = candidates.FirstOrDefault(c => c.Kind != Kind.Support);
        lock (_dismissed)
        {
            var keys = new HashSet<string>(candidates.Select(c => c.Key));
            if (candidates.Any(c => c.Kind == Kind.Support)) _supportLastSeen = DateTime.UtcNow;
            // A key is dropped once its session is no longer detected. A support key also survives
            // gaps in detection. If the bar vanishes for 90 s and returns, the note stays hidden;
            // after 2 minutes it shows again.
            _dismissed.RemoveWhere(k => !keys.Contains(k) &&
                (!k.StartsWith("Support|") || DateTime.UtcNow - _supportLastSeen >= TimeSpan.FromMinutes(2)));
            // The first candidate not dismissed wins. Dismissing one session lets the next
            // candidate appear on the following tick.
            return candidates.FirstOrDefault(c => !_dismissed.Contains(c.Key)) ?? State.Nothing;
        }
    }

    /// <summary>Dismissed: hidden until a fresh pop-up (new or different process set) appears.</summary>
    internal void Dismiss(State s)
    {
        lock (_dismissed) _dismissed.Add(s.Key);
        Log.Info(s.Kind == Kind.Support ? "Support session note hidden." : $"Session warning dismissed by user: {s.Kind} {s.Tool}.");
        _banner?.Hide();
        // Clearing the shown key makes the next state shown count as a new session.
        _shownKey = "";
    }

    /// <summary>
    /// Whether the support tool's window is its small session bar: a configured
    /// session-bar title, or a short, wide window at the top of its screen.
    /// </summary>
    private bool IsSessionBar(ProcInfo.WinInfo w)
    {
        if ((_cfg.RemoteSupportSessionWindowTitles ?? new()).Any(t =>
                !string.IsNullOrWhiteSpace(t) && w.Title.Contains(t, StringComparison.OrdinalIgnoreCase)))
            return true;
        var screen = Screen.FromRectangle(w.Bounds).Bounds;
        // The top must be within 80 px of the screen's top and the bottom below it. On a
        // 1920-px-wide screen, a window that is not topmost must be at least 480 px wide; a
        // topmost one needs only 100 px.
        bool atTop = w.Bounds.Top - screen.Top <= 80 && w.Bounds.Bottom > screen.Top;
        bool short_ = w.Bounds.Height <= 220;
        bool wide  = w.TopMost ? w.Bounds.Width >= 100 : w.Bounds.Width >= screen.Width / 4;
        return atTop && short_ && wide;
    }

    /// <summary>
    /// Logs the support tool's windows whenever their titles, bounds,
    /// topmost state or the session-bar verdict change.
    /// </summary>
    private void LogSupportWindows(List<ProcInfo.WinInfo> wins, Rectangle? bar)
    {
        // The session-bar verdict is part of the signature, so a change in verdict alone is logged
        // even when the windows are unchanged.
        var sig = string.Join(";", wins.Select(w => $"{w.Title}|{w.Bounds}|{w.TopMost}")) + "|" + bar.HasValue;
        if (sig == _supportWindowsSig) return;
        _supportWindowsSig = sig;
        Log.Info(_cfg.RemoteSupportName + " windows: " + (wins.Count == 0
            ? "(none visible)"
            : string.Join("  ||  ", wins.Select(w => $"'{w.Title}' at {w.Bounds.X},{w.Bounds.Y} {w.Bounds.Width}x{w.Bounds.Height}" + (w.TopMost ? " topmost" : "")))) +
            (bar.HasValue ? "  → session is live" : "  → not in a session yet"));
    }

    private (string Name, string Path, string Describe, bool Trusted) Facts(int pid, string name)
    {
        // A cached entry is used only when the process name still matches. A pid reused by another
        // program is looked up again.
        lock (_cache) if (_cache.TryGetValue(pid, out var c) && c.Item1 == name) return c;
        var path = ProcInfo.ImagePath(pid);
        var desc = ProcInfo.Describe(path);
        var trusted = SanctionedSupport.IsTrustedProcess(_cfg, pid, name, path, -1);
        var r = (name, path, desc, trusted);
        lock (_cache)
        {
            _cache[pid] = r;
        }
        return r;
    }

    /// <summary>
    /// Why a banner happened, in a form the log can still answer after the user
    /// has dismissed it: the programs it was built from (path + description) and
    /// which of their windows were on screen then.
    /// </summary>
    private string WhatTriggered(State s)
    {
        try
        {
            var cand = new List<string>();
            // At most four programs and four windows keep the log line short.
            foreach (var pid in s.Pids.Take(4))
            {
                (string Name, string Path, string Describe, bool Trusted) f;
                var known = false;
                // Only cached facts are used here, with no fresh process lookups.
                lock (_cache) known = _cache.TryGetValue(pid, out f);
                cand.Add(known ? $"{f.Name}.exe [{f.Describe}] {f.Path}" : "pid " + pid);
            }
            var wins = ProcInfo.VisibleWindows().Where(w => s.Pids.Contains(w.Pid)).Take(4)
                .Select(w => $"'{w.Title}' {w.Bounds.Width}x{w.Bounds.Height}");
            return "Programs: " + string.Join("; ", cand) + ". Windows: " + string.Join("; ", wins.DefaultIfEmpty("(none)")) + ".";
        }
        catch { return ""; }
    }

    private void Apply(State s)
    {
        try
        {
            if (s.Kind == Kind.None) { _banner?.Hide(); _shownKey = ""; return; }
            if (s.Key == _shownKey && _banner?.Visible == true) return;
            // Only a key change counts as new. Re-showing the same key does not log again or raise
            // WarningRaised.
            var newSession = s.Key != _shownKey;
            _shownKey = s.Key;

            // Apply runs on the UI thread through BeginInvoke, so the banner is created there, on
            // first use.
            _banner ??= new SessionBanner(this, _cfg);
            _banner.ShowState(s);
            if (newSession && s.Kind != Kind.Support)
            {
                Log.Warn($"Remote session warning: {s.Kind} {s.Tool} (pids {string.Join(',', s.Pids)}). {WhatTriggered(s)}");
                try { WarningRaised?.Invoke(s); } catch (Exception ex) { Log.Error("WarningRaised: " + ex.Message); }
            }
            else if (newSession)
                // A sanctioned support session is only logged.
                Log.Info(_cfg.RemoteSupportName + " session open (pids " + string.Join(',', s.Pids) + ").");
        }
        catch (Exception ex) { Log.Error("session banner: " + ex.Message); }
    }

    // ---- actions --------------------------------------------------------

    /// <summary>
    /// Closes the programs of the current risky session, if there is one.
    /// </summary>
    public void DisconnectCurrent()
    {
        if (_risky is { } s) Disconnect(s);
    }

    internal void Disconnect(State s)
    {
        _banner?.Hide();
        _shownKey = "";
        // Killing process trees and listing processes run off the UI thread.
        Task.Run(() =>
        {
            int n = 0;
            foreach (var pid in s.Pids) n += Kill(pid) ? 1 : 0;
            // Only a session on a known vendor goes beyond the pids we saw: a sanctioned-support note never does.
            if (s.Vendor is not null && s.Kind != Kind.Support)
                foreach (var p in Process.GetProcesses())
                {
                    try { if (string.Equals(RemoteTools.VendorOf(p.ProcessName), s.Vendor, StringComparison.OrdinalIgnoreCase)) n += Kill(p.Id) ? 1 : 0; }
                    catch { } finally { p.Dispose(); }
                }
            Log.Warn($"Disconnect pressed for {s.Kind} {s.Tool}: closed {n} process(es).");
        });
    }

    private static bool Kill(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Tree kill: a remote-control tool is rarely a single process.
            p.Kill(true);
            return true;
        }
        catch { return false; }
    }

    public void Dispose()
    {
        // The timer stops first so no further check starts.
        try { _timer.Dispose(); } catch { }
        try { _banner?.Dispose(); } catch { }
    }
}
