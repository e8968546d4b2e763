using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ScamCheckPro;

/// <summary>
/// Catches visits to blocked websites while they are open in a browser. When the foreground
/// browser shows a blocked host, and URL blocking and block notices are both on, the visit is
/// logged, added to the block history and reported to the caller.
/// </summary>
internal sealed class BlockedSiteWatch : System.IDisposable
{
    private AppConfig _cfg;
    private readonly System.Func<List<string>> _patterns;
    private readonly System.Action<string> _onBlocked;
    private readonly System.Threading.Timer _timer;
    private int _busy;
    private readonly Dictionary<nint, string> _titles = new();
    private readonly Dictionary<string, DateTime> _told = new(System.StringComparer.OrdinalIgnoreCase);
    private List<string> _cache = new();
    private DateTime _cacheAt = DateTime.MinValue;

    public BlockedSiteWatch(AppConfig cfg, System.Func<List<string>> patterns,
                            System.Action<string> onBlocked)
    {
        _cfg = cfg;
        _patterns = patterns;
        _onBlocked = onBlocked;
        // The first tick comes 4 seconds after start and then every second. Ticks run on pool
        // threads and can overlap, so every shared field below is either locked or swapped
        // atomically.
        _timer = new System.Threading.Timer(_ => Tick(), null, System.TimeSpan.FromSeconds(4), System.TimeSpan.FromMilliseconds(1000));
    }

    /// <summary>
    /// Setting _cacheAt to MinValue makes the next lookup re-read the pattern list, rather than
    /// waiting up to 10 seconds.
    /// </summary>
    public void ReloadConfig(AppConfig cfg) { _cfg = cfg; _cacheAt = DateTime.MinValue; }

    private void Tick()
    {
        try
        {
            if (!_cfg.EnableUrlBlocking || !_cfg.EnableBlockNotices)
                return;

            nint fg = Native.GetForegroundWindow();
            if (fg == System.IntPtr.Zero) return;

            string proc = Native.GetProcessName(fg).ToLowerInvariant();
            bool isBrowser = System.Array.Exists(EmailGuard.Browsers, b => b == proc);
            if (!isBrowser) return;

            string title = Native.GetWindowTitle(fg);
            lock (_titles)
            {
                // A lookup happens only when a window's title changes. An unchanged title is taken
                // to mean the same page, so no URL is read.
                if (_titles.TryGetValue(fg, out string? prev) && prev == title) return;
                // Once more than 60 windows are tracked, the whole map is cleared to bound memory.
                // The cost is one extra lookup per window.
                if (_titles.Count > 60) _titles.Clear();
                _titles[fg] = title;
            }

            // Only one URL read runs at a time. A tick that arrives mid-read forgets the title, so
            // a later tick reads it, and the finally below clears _busy.
            if (Interlocked.Exchange(ref _busy, 1) == 1) { lock (_titles) _titles.Remove(fg); return; }
            Task.Run(() =>
            {
                try
                {
                    var s = ClickThrough.Parse(ScreenCapture.ReadUrl(fg));
                    if (s == null) return;
                    string host = AllowedSites.Clean(s.Value.Item1);
                    // The pattern list is refreshed at most once every 10 seconds.
                    if (System.DateTime.UtcNow - _cacheAt > System.TimeSpan.FromSeconds(10))
                    {
                        _cache = _patterns();
                        _cacheAt = System.DateTime.UtcNow;
                    }
                    var ignore = IgnoreStore.Load();
                    if (AllowedSites.BlockedBy(host, _cache, ignore) == null) return;
                    lock (_told)
                    {
                        // Each host is reported at most once per 30 seconds, ignoring case, across
                        // all browser windows.
                        if (_told.TryGetValue(host, out var when) &&
                            (DateTime.UtcNow - when).TotalSeconds < 30) return;
                        _told[host] = DateTime.UtcNow;
                    }
                    Log.Warn("Blocked website visit (browser policy): " + host);
                    BlockHistory.Add("website", host, "a browser tried to open it");
                    _onBlocked(host);
                }
                catch (Exception ex) { Log.Error("blocked-site watch: " + ex.Message); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            });
        }
        catch (Exception ex) { Log.Error("blocked-site tick: " + ex.Message); }
    }

    public void Dispose() { try { _timer.Dispose(); } catch { } }
}
