using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Automation;
using System.Security.Cryptography;
using System.Text;

namespace ScamCheckPro;

/// <summary>
/// Mail / Browser Protection: while you are in a mail client or (if enabled) a web page, it reads the
/// foreground window via Windows UI Automation (with an OCR fallback) and, if it looks like a scam
/// (policy rules + heuristics), pops the red protection banner and logs a Risk-Signal.
/// </summary>
sealed class EmailGuard : IDisposable
{
    /// <summary>
    /// Entries are lower case because Tick lowers the process name before matching.
    /// </summary>
    internal static readonly string[] Browsers = { "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi", "iexplore" };
    internal static readonly string[] MailApps = { "outlook", "olk", "hxoutlook", "hxmail", "windowsmail", "thunderbird", "betterbird", "em_exec", "emclient", "mailbird" };
    // Browser window titles that indicate a web mail client.
    static readonly string[] MailTitleHints = { "gmail", "outlook", "yahoo mail", "yahoo! mail", "webmail", "roundcube", "spectrum", "aol mail",
        "icloud mail", "proton mail", "protonmail", "xfinity connect", "zoho mail", "at&t mail", "att.net mail", "gmx", "mail.com",
        "roadrunner", "inbox", "- mail", "mail -", "compose", "sign in to your account" };

    AppConfig _cfg; volatile ScamRuleEngine _engine; readonly Form _ui; readonly System.Windows.Forms.Timer _timer;
    volatile bool _busy; WarningBanner? _banner; readonly ClickThroughWatch? _click; volatile bool _lastViewLong;
    string _lastSig = "";
    readonly HashSet<string> _dismissed = new();
    DateTime _suppressUntilUtc = DateTime.MinValue;
    volatile string _lastView = ""; DateTime _lastViewRead = DateTime.MinValue, _lastViewFirst = DateTime.MinValue;
    volatile string _notedView = ""; // the view id last handed to click-through

    public EmailGuard(AppConfig cfg, ScamRuleEngine engine, Form uiHost)
    {
        // Connected account addresses count as the user's own, unless a source was already set.
        MailRead.OwnSource ??= () => AccountEmails.Find().Select(x => x.Address);
        _cfg = cfg; _engine = engine; _ui = uiHost;
        // The scan interval is never below 700 ms, whatever the config says.
        _timer = new System.Windows.Forms.Timer { Interval = Math.Max(700, _cfg.EmailScanThrottleMs) };
        _timer.Tick += (_, _) => Tick();
        // The guard runs without click-through if the watcher fails to start.
        try { _click = new ClickThroughWatch(cfg, uiHost); } catch (Exception ex) { Log.Error("click-through start: " + ex.Message); }
    }

    public void Start() => _timer.Start();

    /// <summary>An updated config / rule engine was saved — adopt them without restarting.</summary>
    public void ReloadConfig(AppConfig cfg, ScamRuleEngine engine)
    {
        _cfg = cfg; _engine = engine;
        // The click-through watcher keeps its own config snapshot, so the reload is relayed to it explicitly.
        try { _click?.ReloadConfig(cfg); } catch { }
        try { _timer.Interval = Math.Max(700, cfg.EmailScanThrottleMs); } catch { }
        _lastSig = ""; // a different rule set must get a fresh chance to flag content the old one passed
        Log.Info("EmailGuard reloaded from updated config/rules.");
    }

    void Tick()
    {
        // Tick runs on the UI timer while the scan runs on a worker task; ticks are skipped until
        // the scan's finally clears _busy, so scans never overlap.
        if (_busy) return;
        IntPtr fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero) return;
        string proc = Native.GetProcessName(fg).ToLowerInvariant();
        string title = Native.GetWindowTitle(fg);
        bool mail = IsMailContext(proc, title);
        // A browser showing web mail is treated as mail, never as a web page.
        bool web = !mail && _cfg.WarnOnWebPages && Browsers.Contains(proc);
        if (!mail && !web) return;
        if (mail) _click?.MailFocused();
        bool browser = Browsers.Contains(proc);
        // In a browser, a view is only read again when BrowserReads allows it; a mail view that is still
        // showing keeps the click-through watch fresh instead.
        string view = fg.ToInt64() + "|" + title;
        if (browser)
        {
            if (!BrowserReads.Allowed(fg)) return;
            bool sameView = view == _lastView;
            if (!BrowserReads.ReadAgain(mail, sameView, DateTime.UtcNow - _lastViewRead, DateTime.UtcNow - _lastViewFirst, _lastViewLong))
            {
                // StillShowing goes only to the view that was last noted as an email.
                if (mail && sameView && view == _notedView) _click?.StillShowing();
                return;
            }
        }
        _busy = true;
        Task.Run(() =>
        {
            try
            {
                var (text, verdict) = ExtractAndScore(fg, browser, mail);
                // An empty read leaves the view timestamps untouched, so the next tick may read
                // this view again.
                if (text.Length == 0) return;
                // _lastViewFirst keeps the first read time for as long as the view id stays the
                // same.
                if (view != _lastView) _lastViewFirst = DateTime.UtcNow;
                _lastView = view; _lastViewRead = DateTime.UtcNow;
                _lastViewLong = !mail && text.Length > _cfg.WebPageMaxTextChars; // a long page: not rescanned as often
                if (Native.GetWindowTitle(fg) != title) return; // user moved on while we read; don't act on a stale view
                if (mail && MailPageKind.IsSettingsPage(text)) return;
                string sig = Signature(text);
                // The click-through note is taken before the duplicate-signature check, so an
                // unchanged message still refreshes it; a mail view that is not an email clears
                // _notedView so StillShowing stops being sent for it.
                if (mail && _cfg.EnableClickThrough && ClickThrough.EmailShowing(title, text)) { _click?.NoteEmail(sig, text, title); _notedView = view; }
                else if (mail) _notedView = "";
                if (sig == _lastSig) return;        // already evaluated this exact content
                _lastSig = sig;
                // Email client: structured sender+URL analysis plus the rule engine, so a keyword alone never warns.
                // Web page: the page score, for pages that are not longer than the configured maximum.
                bool show;
                if (mail)
                {
                    // With smart analysis off, mail never warns, and _lastSig is already set, so
                    // the same content is not looked at again until it changes or the config
                    // reloads.
                    if (!_cfg.EnableSmartAnalysis) return;
                    var h = HeuristicAnalyzer.Analyze(text, title);
                    // Once a sender or header was found, only subject and body are scored, so
                    // surrounding window text does not add to the rule score.
                    string evaluated = h.Mail.Sender != null || h.Mail.HeaderFound ? h.Mail.Subject + "\n" + h.Mail.Body : text;
                    verdict = _engine.Evaluate(evaluated);
                    // Site facts are gathered only when the first pass already suspects something;
                    // the analysis is then rerun with facts for the sender and any forwarded
                    // sender.
                    if ((h.Strong || h.SenderFlag || verdict.IsScam(_cfg.ScamScoreThreshold)) && _cfg.EnableSiteFacts)
                        h = HeuristicAnalyzer.Analyze(text, title, SenderFacts(h.Mail.Sender), SenderFacts(h.Mail.Forwarded));
                    if (h.TrustedSender) return;       // a trusted sender — never warn
                    bool flag = verdict.IsScam(_cfg.ScamScoreThreshold) && h.SenderFlag;
                    if (!h.Strong && !flag) return;   // need real impersonation/link signals, not a word match alone
                    // Heuristic reasons come first, rule-engine reasons are added only when the
                    // rule flag holds, and the combined list is de-duplicated and cut to six.
                    verdict.Reasons = h.Reasons.Concat(flag ? verdict.Reasons : new List<string>()).Distinct().Take(6).ToList();
                    // Only warn and keep a record for an open message, not a settings/ad page that tripped a keyword.
                    show = MailPageKind.IsOpenMessage(title, text);
                    // The record is saved before the dismissal and suppression checks, so a
                    // message whose warning was dismissed is still recorded when it is evaluated
                    // again.
                    if (show) CheckRecord.Save("auto-warning", $"Automatic email warning\nTitle: {title}\nSender read: {(h.Mail.Sender != null ? $"\"{h.Mail.Sender.Name}\" <{h.Mail.Sender.Address}>" : "(none)")}\nSubject read: {h.Mail.Subject}\nReasons:\n  - {string.Join("\n  - ", verdict.Reasons)}", text);
                }
                else show = verdict.PageScore >= _cfg.WebPageThreshold && text.Length <= _cfg.WebPageMaxTextChars;
                if (show)
                {
                    if (_dismissed.Contains(sig)) return;                       // user told us already
                    if (DateTime.UtcNow < _suppressUntilUtc) return;            // re-armed after a dismissal, not before
                    Log.Warn($"Scam detected (impersonation/page, web={web}) in '{proc}'. Reasons: {string.Join("; ", verdict.Reasons)}");
                    ShowBanner(sig, verdict, web);
                }
            }
            catch (Exception ex) { Log.Error("EmailGuard scan: " + ex.Message); }
            finally { _busy = false; }
        });

        SiteFacts? SenderFacts(MailSender? who)
        {
            // Without a registrable domain there is nothing to look up.
            if (who == null || who.Registrable.Length == 0) return null;
            try { return SiteFactsService.Gather(_cfg, who.Registrable, "https://" + who.Registrable); }
            catch (Exception ex) { Log.Error("sender facts: " + ex.Message); return null; }
        }
    }

    internal static bool IsMailContext(string proc, string title)
    {
        if (MailApps.Contains(proc)) return true;
        if (Browsers.Contains(proc))
        {
            string t = title.ToLowerInvariant();
            // Substring match, so any browser title containing a hint such as "inbox" or "compose"
            // counts as mail.
            return MailTitleHints.Any(h => t.Contains(h));
        }
        return false;
    }

    /// <summary>Email client: pull its mail pane word for word. Web page: pull the page and score it.
    /// When the read is poor, the screen area is OCR'd and merged in if that scores higher.</summary>
    (string text, ScamVerdict verdict) ExtractAndScore(IntPtr hwnd, bool browser, bool mail = true)
    {
        string text = ""; Rectangle pageRect = Rectangle.Empty;
        try
        {
            Rectangle region = Rectangle.Empty;
            text = BrowserReads.Time(browser ? mail ? "email check (web mail page)" : "web page check" : "email check (mail program)",
                hwnd, () => !browser
                    ? ExtractMailViaUia(hwnd, out region)
                    : ExtractPageViaUia(hwnd, out region, mail ? 40000 : _cfg.WebPageMaxTextChars + 1), "");
            pageRect = region;
        }
        catch (Exception ex) { Log.Error("UIA: " + ex.Message); }
        if (browser && text.Length < 40 && BrowserReads.Allowed(hwnd))
            text = BrowserReads.Time("email/web page check (whole window)", hwnd, () => ExtractViaUia(hwnd), text);
        ScamVerdict verdict = _engine.Evaluate(text);
        // OCR is tried for a browser only when the read is not already a scam and is under 1500
        // characters, and for a mail program only when MailRead judges the pane read poor.
        bool tryOcr = browser ? !verdict.IsScam(_cfg.ScamScoreThreshold) && text.Length < 1500 : !MailRead.ReadWell(text);
        if (tryOcr)
        {
            try
            {
                string shot = browser ? OcrScreenArea(PageArea(hwnd, pageRect))
                    : pageRect.Width > 100 && pageRect.Height > 100 ? OcrScreenArea(pageRect) : ExtractViaOcr(hwnd);
                if (!string.IsNullOrWhiteSpace(shot))
                {
                    string merged = text + "\n" + shot;
                    var v2 = _engine.Evaluate(merged);
                    // Merged text replaces the UIA read when it scores higher, or always when the
                    // UIA read was under 40 characters.
                    if (v2.Score > verdict.Score || text.Length < 40) { text = merged; verdict = v2; }
                }
            }
            catch (Exception ex) { Log.Error("OCR: " + ex.Message); }
        }
        return (text, verdict);
    }

    /// <summary>The page's own body, inset past the browser chrome (tabs / address bar / bookmarks are never part of the page).</summary>
    static Rectangle PageArea(IntPtr hwnd, Rectangle page)
    {
        if (!page.IsEmpty && page.Width > 100 && page.Height > 100) return page;
        if (!Native.GetWindowRect(hwnd, out Native.RECT w)) return Rectangle.Empty;
        // The inset is a quarter of the window height, capped at BrandUi.S(120); a 400 pixel tall
        // window loses at most 100 pixels from the top.
        int chrome = Math.Min(w.Height / 4, BrandUi.S(120));
        return Rectangle.FromLTRB(w.Left, w.Top + chrome, w.Right, w.Bottom);
    }

    /// <summary>OCR of a screen area, clipped to the virtual screen.</summary>
    static string OcrScreenArea(Rectangle area)
    {
        // Clipping keeps CopyFromScreen inside the virtual screen; what is left below 50 pixels in
        // either direction is not worth OCR.
        area = Rectangle.Intersect(area, SystemInformation.VirtualScreen);
        if (area.Width < 50 || area.Height < 50) return "";
        using var bmp = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(area.Left, area.Top, 0, 0, area.Size);
        return OcrBitmap(bmp);
    }

    /// <summary>Text of the page in the foreground (walks the UI Automation tree).</summary>
    internal static string ExtractPageViaUia(IntPtr hwnd, out Rectangle pageRect, int maxChars = 40000)
    {
        pageRect = Rectangle.Empty;
        var el = AutomationElement.FromHandle(hwnd);
        if (el == null) return "";
        // Start from the page document, not the browser chrome (address bar etc.).
        var doc = BrowserReads.FindOutsidePages(el, BrowserReads.IsDocument, 600);
        if (doc == null) return "";
        try
        {
            var r = doc.Current.BoundingRectangle;
            // An element without a finite on-screen rectangle leaves pageRect empty, so PageArea
            // falls back to the window rectangle.
            if (!r.IsEmpty && !double.IsInfinity(r.Width) && !double.IsInfinity(r.Height))
                pageRect = new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        }
        catch { }
        return Walk(doc, 4000, maxChars);
    }
    /// <summary>The email pane of a mail program, word for word - and its screen place.</summary>
    internal static string ExtractMailViaUia(IntPtr hwnd, out Rectangle pane)
    {
        pane = Rectangle.Empty;
        var el = AutomationElement.FromHandle(hwnd);
        if (el == null) return "";
        string text = MailRead.PaneText(CollectItems(el, 5000), out var box);
        if (box.HasValue) pane = Rectangle.FromLTRB(box.Value.Item1, box.Value.Item2, box.Value.Item3, box.Value.Item4);
        return text;
    }

    static List<MailRead.ScreenItem> CollectItems(AutomationElement root, int budget)
    {
        var items = new List<MailRead.ScreenItem>(); var walker = TreeWalker.RawViewWalker; var st = new Stack<AutomationElement>();
        st.Push(root); int chars = 0;
        // The budget is spent both on popped nodes and on enumerated children, and collection also
        // stops once 60000 characters are gathered.
        while (st.Count > 0 && budget-- > 0 && chars < 60000)
        {
            AutomationElement n; try { n = st.Pop(); } catch { continue; }
            try
            {
                var parts = new List<string>();
                // Names of a single character are skipped.
                string name = n.Current.Name; if (!string.IsNullOrWhiteSpace(name) && name.Length > 1) parts.Add(name);
                if (n.TryGetCurrentPattern(ValuePattern.Pattern, out object p) && p is ValuePattern vp && !string.IsNullOrWhiteSpace(vp.Current.Value)) parts.Add(vp.Current.Value);
                if (parts.Count > 0)
                {
                    int l = 0, t = 0, r = 0, b = 0;
                    try
                    {
                        var rect = n.Current.BoundingRectangle;
                        if (!rect.IsEmpty && !double.IsInfinity(rect.Width) && !double.IsInfinity(rect.Height) && rect.Width > 0 && rect.Height > 0)
                        { l = (int)rect.Left; t = (int)rect.Top; r = (int)rect.Right; b = (int)rect.Bottom; }
                    }
                    catch { }
                    string text = string.Join("\n", parts);
                    chars += text.Length;
                    items.Add(new MailRead.ScreenItem(text, l, t, r, b));
                }
            }
            catch { }
            try
            {
                var kids = new List<AutomationElement>(); var c = walker.GetFirstChild(n);
                while (c != null && budget-- > 0) { kids.Add(c); c = walker.GetNextSibling(c); }
                // Children are pushed in reverse so they pop in tree order, keeping the text in
                // reading order.
                for (int i = kids.Count - 1; i >= 0; i--) st.Push(kids[i]);
            }
            catch { }
        }
        return items;
    }

    /// <summary>Pull the text out of a window's UI Automation tree.</summary>
    internal static string ExtractViaUia(IntPtr hwnd)
    {
        var el = AutomationElement.FromHandle(hwnd);
        return el == null ? "" : Walk(el, 4000);
    }

    static string Walk(AutomationElement root, int budget, int maxChars = 40000)
    {
        var sb = new StringBuilder();
        var walker = TreeWalker.RawViewWalker;
        var stack = new Stack<AutomationElement>();
        stack.Push(root);
        while (stack.Count > 0 && budget-- > 0 && sb.Length < maxChars)
        {
            AutomationElement node;
            try { node = stack.Pop(); } catch { continue; }
            try
            {
                string name = node.Current.Name;
                if (!string.IsNullOrWhiteSpace(name) && name.Length > 1)
                    sb.Append(name).Append('\n');
                if (node.TryGetCurrentPattern(ValuePattern.Pattern, out object pat) && pat is ValuePattern vp
                    && !string.IsNullOrWhiteSpace(vp.Current.Value))
                    sb.Append(vp.Current.Value).Append('\n');
            }
            catch { }
            try
            {
                var childList = new List<AutomationElement>();
                var child = walker.GetFirstChild(node);
                while (child != null && budget-- > 0) { childList.Add(child); child = walker.GetNextSibling(child); }
                for (int i = childList.Count - 1; i >= 0; i--) stack.Push(childList[i]);
            }
            catch { }
        }
        return sb.ToString();
    }

    /// <summary>Fallback: copy the window to a bitmap and let Windows OCR read it.
    /// Used when the UIA read is not good enough. Works anywhere a screenshot works (no admin needed).</summary>
    internal static string ExtractViaOcr(IntPtr hwnd)
    {
        if (!Native.GetWindowRect(hwnd, out var r)) return "";
        int w = r.Width, h = r.Height;
        if (w < 50 || h < 50) return "";
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Left, r.Top, 0, 0, new Size(w, h));
        return OcrBitmap(bmp);
    }

    /// <summary>Feed a bitmap through the Windows OCR engine, blocking until it is done. Empty string rather
    /// than an exception whenever no OCR language is installed or the bitmap won't decode.</summary>
    internal static string OcrBitmap(Bitmap bmp)
    {
        try
        {
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            // No OCR language installed gives a null engine and an empty result.
            if (engine == null) return "";
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Bmp);
            var bytes = ms.ToArray();
            var ras = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var writer = new Windows.Storage.Streams.DataWriter(ras);
            writer.WriteBytes(bytes);
            // Blocking waits are acceptable here because scans run on a worker task, not the UI
            // thread.
            writer.StoreAsync().AsTask().GetAwaiter().GetResult();
            writer.FlushAsync().AsTask().GetAwaiter().GetResult();
            writer.DetachStream();
            // The write leaves the stream at its end; it must be rewound before the decoder reads
            // it.
            ras.Seek(0);
            var decoder = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ras).AsTask().GetAwaiter().GetResult();
            var soft = decoder.GetSoftwareBitmapAsync().AsTask().GetAwaiter().GetResult();
            var res = engine.RecognizeAsync(soft).AsTask().GetAwaiter().GetResult();
            return res?.Text ?? "";
        }
        catch (Exception ex) { Log.Error("OcrBitmap: " + ex.Message); return ""; }
    }

    static string Signature(string text)
    {
        // fingerprint of the letters and digits only, case-insensitive
        var sb = new StringBuilder(text.Length);
        // Only letters and digits, lower-cased, go into the hash, so a re-read that differs just
        // in spacing, line breaks, punctuation or case, like "Pay NOW!" versus "pay now", gives
        // the same signature and is not evaluated again.
        foreach (char ch in text) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    void ShowBanner(string sig, ScamVerdict v, bool web)
    {
        // Without a window handle nothing is shown and no risk signal is recorded. The banner is
        // created once on the UI thread and reused.
        if (!_ui.IsHandleCreated) return;
        RiskSignals.Record(web ? "Deceptive web page warning" : "Scam email warning", serious: true);
        _ui.BeginInvoke(new Action(() =>
        {
            _banner ??= new WarningBanner(_cfg, OnBannerDismissed);
            _banner.ShowScam(sig, v.Reasons, web);
        }));
    }

    void OnBannerDismissed(string sig)
    {
        if (!string.IsNullOrEmpty(sig)) _dismissed.Add(sig);
        // Any dismissal silences all warnings for 15 seconds, on top of never showing the
        // dismissed signature again.
        _suppressUntilUtc = DateTime.UtcNow.AddSeconds(15);
    }

    /// <summary>
    /// Each disposal is separate so one failure does not skip the rest.
    /// </summary>
    public void Dispose() { try { _timer.Dispose(); } catch { } try { _banner?.Dispose(); } catch { } try { _click?.Dispose(); } catch { } }
}
