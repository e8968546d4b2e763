using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScamCheckPro;

// Watches for a link in an email being followed, either by a click while the mail is in front
// or by copying it, and checks the page that opens against what the email said it was. When
// the check says to warn, a notice is shown.
internal sealed class ClickThroughWatch : IDisposable
{
    private AppConfig _cfg;
    private readonly object _gate = new();
    private readonly System.Windows.Forms.Form _ui;
    private readonly System.Threading.Timer _timer;
    private int _busy;
    private ClickThrough.Context? _ctx;
    private string _ctxSig = "";
    private DateTime _mailSeenUtc = DateTime.MinValue, _ctxSeenUtc = DateTime.MinValue;
    private readonly FollowTracker _follow = new FollowTracker();
    private readonly System.Threading.Timer _mouse;
    private volatile bool _mailInFront;
    private bool _wasDown;
    private (nint hwnd, DateTime at, Rectangle rect) _pageRect;
    private readonly Dictionary<nint, string> _titles = new();
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _seenOrder = new();
    private readonly Dictionary<string, DateTime> _told = new(StringComparer.OrdinalIgnoreCase); // registrable domain -> when
    private System.Windows.Forms.Form? _open;

    private const int SM_SWAPBUTTON = 23;

    public ClickThroughWatch(AppConfig cfg, System.Windows.Forms.Form ui)
    {
        _cfg = cfg; _ui = ui;
        // Start after 3 seconds and tick every 1.2 seconds.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(1200));
        // The mouse is polled often so that a single click is not missed.
        _mouse = new System.Threading.Timer(_ => PollMouse(), null, TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(50));
        ClipboardGuard.TextCopied += OnCopied;
    }

    public void ReloadConfig(AppConfig cfg) => _cfg = cfg;

    // Called from the email text check, which already ran on this content. It gives the click
    // something to be compared against without asking the screen again.
    public void NoteEmail(string sig, string text, string? title = null)
    {
        lock (_gate)
        {
            // The email counts as seen on every call, even when its content is unchanged.
            _mailSeenUtc = DateTime.UtcNow;
            _ctxSeenUtc = DateTime.UtcNow;
            // Both times were stamped before this return, so content that has not changed still
            // stays current without being parsed again.
            if (sig == _ctxSig) return;
            _ctxSig = sig;
            // If this throws, _ctxSig is already set, so the same content is not parsed again
            // until the signature changes.
            try { _ctx = ClickThrough.ReadEmail(text, title); }
            catch (Exception ex) { _ctx = null; Log.Error("click-through email: " + ex.Message); }
            if (_ctx is not null)
                Log.Info($"Click-through: email on screen (sender {(_ctx.SenderDomain.Length > 0 ? SiteFactsService.RegistrableOf(_ctx.SenderDomain) : "unknown")}, {_ctx.Sites?.Count ?? 0} linked site(s), {_ctx.Claims.Count} company claim(s))");
        }
    }

    // The email is still on screen although this read gave nothing new; keep what is known
    // about it current.
    public void StillShowing()
    {
        lock (_gate)
        {
            if (_ctx is not null)
            {
                _ctxSeenUtc = DateTime.UtcNow;
            }
            _mailSeenUtc = DateTime.UtcNow;
        }
    }

    // The mail client is in front.
    public void MailFocused()
    {
        lock (_gate) _mailSeenUtc = DateTime.UtcNow;
        _mailInFront = true;
    }

    private ClickThrough.Context? Current()
    {
        lock (_gate)
        {
            // A context not refreshed for 20 seconds counts as gone, so an old email is not
            // matched against a new page.
            return DateTime.UtcNow - _ctxSeenUtc <= TimeSpan.FromSeconds(20) ? _ctx : null;
        }
    }

    private void PollMouse()
    {
        try
        {
            // Clearing _wasDown here stops a press from before this pause from hiding the next
            // one.
            if (!_mailInFront || !_cfg.EnableClickThrough) { _wasDown = false; return; }
            // With the buttons swapped in system settings, the primary button is the physical
            // right one, so 0x02 is read instead of 0x01. The high bit 0x8000 means the button is
            // down at this moment.
            bool primary = (GetAsyncKeyState(GetSystemMetrics(SM_SWAPBUTTON) != 0 ? 0x02 : 0x01) & 0x8000) != 0;
            // 0x04 is the middle button. A press of it counts the same as a primary press.
            bool middle = (GetAsyncKeyState(0x04) & 0x8000) != 0;
            // Only the change from up to down counts, so a button held across several 50 ms polls
            // is one click.
            bool down = primary || middle, fresh = down && !_wasDown;
            _wasDown = down;
            if (!fresh) return;

            nint fg = Native.GetForegroundWindow();
            if (fg == IntPtr.Zero) return;
            string proc = Native.GetProcessName(fg).ToLowerInvariant();
            if (!EmailGuard.IsMailContext(proc, Native.GetWindowTitle(fg))) return;
            var at = DateTime.UtcNow;
            ClickThrough.Context? ctx = Current();

            lock (_gate) _follow.Clicked(at, ctx);

            // Saying what was clicked needs the page's rectangle, and reading that out of the
            // accessibility tree is by far the slowest thing here. It runs behind the click, not
            // inside the mouse poll, so selecting a mail does not stall the poll.
            if (ctx is not null && EmailGuard.Browsers.Contains(proc))
            {
                // The cursor is read now, at the click, not when the task runs, because the mouse
                // may have moved by then.
                GetCursorPos(out var mouse);
                _ = Task.Run(() =>
                {
                    try
                    {
                        var page = PageRect(fg);
                        // An empty rectangle means the page could not be found, so no conclusion
                        // is drawn from it.
                        if (!page.IsEmpty && !page.Contains(mouse.X, mouse.Y))
                            lock (_gate) _follow.ClickedElsewhere(at);
                    }
                    catch { }
                });
            }
        }
        catch { }
    }

    private Rectangle PageRect(nint hwnd)
    {
        lock (_gate)
        {
            // Each window's rectangle is reused for 5 seconds, so several clicks in a row cost one
            // tree read.
            if (_pageRect.hwnd == hwnd && DateTime.UtcNow - _pageRect.at < TimeSpan.FromSeconds(5))
                return _pageRect.rect;
        }
        var rect = Rectangle.Empty;
        if (!BrowserReads.Allowed(hwnd)) return rect;
        var doc = BrowserReads.Time("click-through (where the page is)", hwnd, () =>
        {
            var root = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
            return root == null ? null : BrowserReads.FindOutsidePages(root, BrowserReads.IsDocument, 600);
        }, null);
        if (doc is not null)
        {
            var r = doc.Current.BoundingRectangle;
            // An element with no place on screen reports an empty or infinite rectangle, and that
            // stays Rectangle.Empty.
            if (!r.IsEmpty && !double.IsInfinity(r.Width) && !double.IsInfinity(r.Height))
                rect = new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        }
        // An empty result is cached as well, so a failed read is not repeated on the same window
        // for 5 seconds.
        lock (_gate) _pageRect = (hwnd, DateTime.UtcNow, rect);
        return rect;
    }

    private void OnCopied(string text, nint owner)
    {
        try
        {
            if (!_cfg.EnableClickThrough) return;
            // Counts when the mail client is in front, or when the copy came from a mail window
            // other than the one in front.
            nint fg = owner != IntPtr.Zero ? owner : Native.GetForegroundWindow();
            nint now = Native.GetForegroundWindow();
            // For example, a copy from a mail window behind the browser counts. A copy from the
            // browser while the browser is in front does not.
            if (!IsMail(now) && !(fg != now && IsMail(fg))) return;
            lock (_gate) _follow.Copied(DateTime.UtcNow, text, _ctx);
        }
        catch (Exception ex) { Log.Error("click-through copy: " + ex.Message); }
    }

    private static bool IsMail(nint w)
    {
        if (w == IntPtr.Zero) return false;
        string proc = Native.GetProcessName(w).ToLowerInvariant();
        return EmailGuard.IsMailContext(proc, Native.GetWindowTitle(w));
    }

    // Host and path of a URL, or empty when it does not parse.
    private static string Key(string url)
    {
        var p = ClickThrough.Parse(url);
        return p is null ? "" : p.Value.Host + p.Value.Path;
    }

    // True when this URL is not among the last 400 seen this run.
    private bool Remember(string url)
    {
        string key = Key(url);
        if (key.Length == 0) return false;
        lock (_gate)
        {
            if (!_seen.Add(key)) return false;
            // Once past 400 entries the oldest key is dropped, so a very old address can count as
            // new again.
            _seenOrder.Enqueue(key);
            while (_seenOrder.Count > 400) _seen.Remove(_seenOrder.Dequeue());
            return true;
        }
    }

    private void Tick()
    {
        try
        {
            if (!_cfg.EnableClickThrough) return;
            nint fg = Native.GetForegroundWindow();
            if (fg == IntPtr.Zero) return;
            string proc = Native.GetProcessName(fg).ToLowerInvariant();
            string title = Native.GetWindowTitle(fg);

            bool mailPage = EmailGuard.IsMailContext(proc, title);
            _mailInFront = mailPage;
            // Outside the browser there is no page to check. Switching to anything but the mail
            // or this app ends what is being followed.
            if (!EmailGuard.Browsers.Contains(proc))
            {
                if (!mailPage && proc != OwnProc) { lock (_gate) _follow.Left(); }
                return;
            }

            lock (_gate)
            {
                // The URL is read only when a window's title changes. A title change seen while a
                // read is already running has been recorded here and is not read again.
                if (_titles.TryGetValue(fg, out var prev) && prev == title) return; // only on a change
                // Past 60 windows the whole map is cleared, so each window's next tick reads its
                // URL once more.
                if (_titles.Count > 60) _titles.Clear();
                _titles[fg] = title;
            }
            // At most one URL read runs at a time. Ticks that come meanwhile are dropped.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;

            _ = Task.Run(() =>
            {
                try
                {
                    string url = ScreenCapture.ReadUrl(fg);
                    if (url.Length == 0) return;
                    // Addresses are remembered even on the mail page, so reaching them later does
                    // not count as new.
                    bool isNew = Remember(url);
                    if (mailPage) return; // on the mail client itself a new address is searching, not a landing
                    (ClickThrough.Context? Ctx, FollowTracker.How How)? r;
                    lock (_gate) r = _follow.Page(DateTime.UtcNow, url, isNew, _ctx, _mailSeenUtc);
                    if (r is null) return;
                    Analyze(fg, url, r.Value.Ctx, r.Value.How);
                }
                catch (Exception ex) { Log.Error("click-through: " + ex.Message); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            });
        }
        catch (Exception ex) { Log.Error("click-through tick: " + ex.Message); }
    }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);

    // The app's own process name, read once, so that its own windows coming to the front do not
    // count as leaving the page.
    private static readonly string OwnProc = SafeOwnProc();
    private static string SafeOwnProc()
    {
        try { return System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToLowerInvariant(); }
        catch { return "scamcheckpro"; }
    }

    private void Analyze(nint fg, string url, ClickThrough.Context? ctx, FollowTracker.How how)
    {
        // While the page is a link-checking service, wait for it to move on to the address it
        // checks, and follow that address instead.
        for (int i = 0; i < 6; i++)
        {
            var p = ClickThrough.Parse(url);
            if (p is null || !ClickThrough.IsLinkService(p.Value.Host, p.Value.Path)) break;
            Thread.Sleep(1500);
            string next = ScreenCapture.ReadUrl(fg);
            // An empty read means the address is no longer readable, so the check is abandoned.
            if (next.Length == 0) return;
            if (Key(next) != Key(url)) { Remember(next); url = next; }
        }

        // One last short wait catches a redirect after the landing before the final address is
        // taken.
        Thread.Sleep(1200);
        string eventual = ScreenCapture.ReadUrl(fg);
        if (eventual.Length > 0 && Key(eventual) != Key(url)) { Remember(eventual); url = eventual; }

        var parsed = ClickThrough.Parse(url);
        if (parsed is null) return;
        string host = parsed.Value.Host, reg = SiteFactsService.RegistrableOf(host);

        lock (_gate)
        {
            // There is at most one notice per registrable domain every 30 minutes. Only a warning
            // sets this, so a calm verdict does not hold back a later check.
            if (_told.TryGetValue(reg, out var t) && DateTime.UtcNow - t < TimeSpan.FromMinutes(30)) return;
        }

        SiteFacts? facts = null;
        try { facts = SiteFactsService.Gather(_cfg, host, url); }
        catch (Exception ex) { Log.Warn("click-through facts: " + ex.Message); }

        // Reading the page text off screen is only worth it when the email made a company claim.
        // It is the slow step.
        string body = "";
        if (ctx.Claims.Count > 0) { try { body = EmailGuard.ExtractViaUia(fg); } catch { } }

        var verdict = ClickThrough.Decide(ctx, url, facts, body, settled: true);
        Log.Info($"Click-through from an email ({how}): {host} -> {verdict.Level}" +
                 (verdict.Reasons.Count > 0 ? " (" + string.Join(" | ", verdict.Reasons) + ")" : ""));
        if (verdict.Level != ClickThrough.Level.Warn) return;

        // The time is stamped before the notice is shown, so a second check of the same domain
        // that is already running returns early.
        lock (_gate) _told[reg] = DateTime.UtcNow;
        RiskSignals.Record("A link in an email opened a website that is not what the email claimed to be", serious: true, alertFamily: true);
        // Analyze runs on a pool thread, and the form has to be made on the UI thread.
        try { _ui.BeginInvoke(new Action(() => Show(verdict))); }
        catch (Exception ex) { Log.Error("click-through show: " + ex.Message); }
    }

    private void Show(ClickThrough.Verdict v)
    {
        try
        {
            // Only one notice is open at a time; a new one replaces the old.
            if (_open is not null && !_open.IsDisposed) _open.Close();
            string business = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Harborview Support" : _cfg.BusinessName;
            var f = new System.Windows.Forms.Form
            {
                Text = business + " — Check this page",
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true, TopMost = true
            };
            var spec = new NoticeSpec
            {
                HeaderTitle = "Be careful with this page",
                HeaderSub = "Harborview Scam Check Pro  ·  " + business,
                DangerHeader = true,
                BadgeRing = BrandColors.DangerBg, BadgeGlyph = BrandColors.Danger, BadgeSymbol = "!",
                Headline = "This page may not be what the email said",
                Bullets = v.Reasons.Take(4).ToList(),
                Body = "Don't type your password, card number, or any code on this page. Close the tab, then open the real website by typing its name yourself.\n\nIf you already typed something here, change that password right away.",
                Phone = ServiceArea.CallLine(_cfg, "Not sure? Call"),
            };
            spec.Buttons.Add(("OK, I won't enter anything", BrandButton.Kind.Primary, () => f.Close()));
            Notice.Build(f, spec);
            _open = f;
            f.Show();
        }
        catch (Exception ex) { Log.Error("click-through notice: " + ex.Message); }
    }

    public void Dispose()
    {
        // Unsubscribing first means no copy event comes in while the timers are being disposed.
        // Disposing a timer does not wait for a callback that is already running.
        try { ClipboardGuard.TextCopied -= OnCopied; } catch { }
        try { _mouse.Dispose(); } catch { }
        try { _timer.Dispose(); } catch { }
        try { _open?.Dispose(); } catch { }
    }

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X; public int Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
}
