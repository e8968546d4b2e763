/*
 * Watches the foreground browser window on a 1.5-second UI timer and, when its page is classified
 * as a payment page, shows one topmost stop card. Tick runs the cheap checks on the UI thread,
 * then reads the address bar and classifies it on a worker task, with _busy keeping to one read at
 * a time. A hit is posted back through BeginInvoke to Consider, which applies the snooze and
 * builds the card. The card's two buttons raise Answered; the "yes" path can also end the live
 * session and opens a second window of help steps.
 */
namespace ScamCheckPro;

/// <summary>
/// Gift cards, Bitcoin and wires are where these scams end. When the browser is
/// in the foreground and the current page is one of those sites, show one large
/// card: stop, call a trusted person, no money has left yet.
/// </summary>
internal sealed class PaymentGuard : IDisposable
{
    private AppConfig _cfg;
    private readonly Form _ui;
    /// <summary>
    /// Returns whether someone is connected now and the tool's name. It is only called through
    /// SafeSession, so a delegate that throws counts as no session.
    /// </summary>
    private readonly Func<(bool Active, string Tool)> _session;
    private readonly Action _disconnect;          // end the live session; null where there is none
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Set on the UI thread and cleared in the worker's finally block. It is volatile so the next
    /// Tick sees the clear.
    /// </summary>
    private volatile bool _busy;
    /// <summary>
    /// The most recent stop card. A card that is closed or disposed no longer blocks a new one.
    /// </summary>
    private Form? _open;

    /// <summary>Raised when the owner answers the stop card.</summary>
    public event Action<PayCategory, bool>? Answered;

    public PaymentGuard(AppConfig cfg, Form ui, Func<(bool, string)> session, Action disconnect)
    {
        _cfg = cfg; _ui = ui; _session = session; _disconnect = disconnect;
        // A Windows Forms timer fires Tick on the UI thread, so Tick and Consider never run at the
        // same time against _open, _snooze or _lastTitle. Nothing fires until Start is called.
        _timer = new System.Windows.Forms.Timer { Interval = 1500 };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start() => _timer.Start();
    public void ReloadConfig(AppConfig cfg) => _cfg = cfg;

    private string _lastTitle = "";

    private DateTime _lastRead = DateTime.MinValue;  // the page is read at most once every few seconds while the title stays the same
    /// <summary>
    /// Maps a card key to the UTC time until which that card stays hidden. Only the dismiss button
    /// writes here, and expired entries are never removed, just ignored.
    /// </summary>
    private readonly Dictionary<string, DateTime> _snooze = new();

    private void Tick()
    {
        if (_busy || !_cfg.EnablePaymentCircuitBreaker) return;
        if (_open is { IsDisposed: false, Visible: true }) return;   // don't stack cards

        var fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero) return;
        var process = Native.GetProcessName(fg).ToLowerInvariant();
        if (!EmailGuard.Browsers.Contains(process)) return;
        var fgTitle = Native.GetWindowTitle(fg);
        if (EmailGuard.IsMailContext(process, fgTitle)) return;

        // Reading the address bar is costly: read it at once when the title changes,
        // otherwise no more than once every few seconds.
        if (fgTitle == _lastTitle) { if ((DateTime.UtcNow - _lastRead).TotalSeconds < 6) return; }   // keep to once a few seconds
        // For example, with the same title and the last read 4 s ago, Tick returns; at 7 s it
        // reads again. The title and time are stored before the read runs, so a read that fails
        // still counts toward the wait.
        _lastTitle = fgTitle; _lastRead = DateTime.UtcNow;

        // Risk is decided here, before the task starts: either a session is live or a risk signal
        // was recorded in the last 45 minutes.
        var (sessionActive, tool) = SafeSession();
        var recent = RiskSignals.Latest(TimeSpan.FromMinutes(45));
        var risk = sessionActive || recent != null;

        _busy = true;
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Runs on a worker thread, using the window handle captured on the UI thread.
                var url = ScreenCapture.ReadUrl(fg);
                var cat = PaymentPages.Classify(url, fgTitle, risk);
                // Not a payment page: nothing is shown, and the finally block still clears _busy.
                if (cat == null) return;
                // Posted back to the UI thread, since the card is a form and must be created
                // there.
                _ui.BeginInvoke(new Action(() => Consider(cat, url, risk, sessionActive, tool, recent)));
            }
            catch (Exception ex) { Log.Error("PaymentGuard: " + ex.Message); }
            finally { _busy = false; }
        });
    }

    private (bool Active, string Tool) SafeSession()
    {
        try { return _session(); } catch { return (false, ""); }
    }

    private void Consider(PayCategory cat, string url, bool risk, bool sessionActive, string tool, RiskSignals.Signal? recent)
    {
        // Checked again because a card may have opened between the post and this call.
        if (_open is { IsDisposed: false, Visible: true }) return;
        // A category with key K snoozes as "K" without risk and "K|risk" with it. Dismissing the
        // card with no risk therefore does not hide it once a session or a recent warning appears.
        var key = cat.Key + (risk ? "|risk" : "");
        if (_snooze.TryGetValue(key, out var until) && DateTime.UtcNow < until) return;

        Log.Warn($"Payment stop card: {cat.Key} (risk={risk}, session={sessionActive}) at {PaymentPages.HostOf(url)}.");
        // On opening the card, a serious signal is recorded only while a session is live. A recent
        // warning alone records nothing here.
        if (sessionActive) RiskSignals.Record($"Opened a payment page ({cat.Noun}) while someone was connected ({tool})", serious: true, alertFamily: true);
        _open = BuildStopCard(cat, risk, sessionActive, tool, recent, key);
        _open.Show();
        _open.Activate();
    }

    private Form BuildStopCard(PayCategory cat, bool risk, bool sessionActive, string tool, RiskSignals.Signal? recent, string key)
    {
        var biz = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Acme Support" : _cfg.BusinessName;
        var frm = new Form
        {
            Text = biz + " — Before you pay",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            TopMost = true,
        };
        var spec = new NoticeSpec
        {
            HeaderTitle = cat == PaymentPages.Bank ? "Careful — your bank is open" : "Wait — before you pay",
            HeaderSub = "Acme Scam Check Pro  ·  " + biz,
            DangerHeader = true,
            BadgeRing = BrandColors.DangerBg, BadgeGlyph = BrandColors.Danger, BadgeSymbol = "!",
            Headline = cat.Headline,
            Phone = ServiceArea.CallLine(_cfg, "Not sure? Call"),
        };

        // Tells the owner why the card is more urgent, naming the tool when one is known.
        if (sessionActive)
            spec.Bullets.Add("Someone is connected to your computer right now" +
                              (tool.Length > 0 ? " (" + tool + ")" : "") + ".");
        else if (recent != null)
            spec.Bullets.Add("Acme Scam Check Pro warned you about a possible scam a few minutes ago.");

        spec.Body = cat == PaymentPages.Bank
            ? "Scammers connect to your computer, then open your bank and say they sent you a “refund” by mistake. They ask you to send the extra back — with gift cards, a wire, or Bitcoin. It's always a trick.\n\nNever let someone you don't know see or control your bank account."
            : "Scammers ask for " + cat.Noun + " because once it's sent, the money is gone for good.\n\nNo real company, bank, government office, or family member in trouble will ever ask you to pay this way, keep it secret, or stay on the phone while you do it.";

        // "Disconnect them now" appears only for the bank page during a live session. In every
        // other case the same action has the general label.
        spec.Buttons.Add((
            cat == PaymentPages.Bank && sessionActive ? "Disconnect them now" : "Yes, someone asked me to — help me",
            BrandButton.Kind.Danger,
            () =>
            {
                // The card closes first, so a failing disconnect or Answered handler is logged and
                // the help window still opens.
                frm.Close();
                if (sessionActive)
                {
                    try { _disconnect?.Invoke(); }
                    catch (Exception ex) { Log.Error("disconnect: " + ex.Message); }
                }
                RiskSignals.Record("Said someone asked them to pay with " + cat.Noun, serious: true, alertFamily: true);
                try { Answered?.Invoke(cat, true); } catch (Exception ex) { Log.Error("payment answered: " + ex.Message); }
                ShowHelpSteps(cat, sessionActive);
            }));
        spec.Buttons.Add((
            "No — I'm doing this myself",
            BrandButton.Kind.Neutral,
            () =>
            {
                // Snooze on dismissal, shorter when risk context was shown.
                _snooze[key] = DateTime.UtcNow + (risk ? TimeSpan.FromMinutes(30) : TimeSpan.FromHours(24));
                Log.Info("Payment stop card dismissed (" + cat.Key + ").");
                // Handler errors are swallowed so the card still closes.
                try { Answered?.Invoke(cat, false); } catch { }
                frm.Close();
            }));
        // Shows the two buttons one above the other.
        spec.StackButtons = true;

        Notice.Build(frm, spec);
        return frm;
    }

    private void ShowHelpSteps(PayCategory cat, bool sessionActive)
    {
        // Uses the same fallback name as the stop card, for when none is configured.
        var biz = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Acme Support" : _cfg.BusinessName;
        var frm = new Form
        {
            Text = biz + " — What to do now",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            TopMost = true,
        };
        // Steps 3 and 4 and the phone line depend on whether a session was live and whether
        // ServiceArea.Local holds. The business phone is shown only in the local case.
        Notice.Build(frm, new NoticeSpec
        {
            HeaderTitle = "You did the right thing",
            HeaderSub = "Acme Scam Check Pro  ·  " + biz,
            BadgeRing = BrandColors.SuccessBg, BadgeGlyph = BrandColors.Success, BadgeSymbol = "✓",
            Headline = "Here's what to do now",
            Body = "1.  Hang up the phone, even if they say it's urgent or that you'll be in trouble.\n\n"
                 + "2.  Don't buy, send, or read out any card numbers or codes.\n\n"
                 + (sessionActive ? "3.  We've disconnected the person who was on your computer.\n\n" : "3.  Don't let anyone connect to your computer.\n\n")
                 + (ServiceArea.Local(_cfg) ? "4.  Call " + biz + " or a family member you trust.\n\n" : "4.  Call a family member or someone you trust.\n\n")
                 + "Already paid? Call the company that issued the gift card, or your bank, right away — sometimes the money can still be stopped.",
            Phone = ServiceArea.Local(_cfg) ? "Call " + biz + ": " + _cfg.BusinessPhone : null,
            Buttons = { ("Close", BrandButton.Kind.Primary, frm.Close) },
        });
        frm.Show();
        frm.Activate();
    }

    public void Dispose()
    {
        // Stops the polling and disposes the stop card if one is open. The help window is not
        // tracked here.
        try { _timer.Dispose(); } catch { }
        try { _open?.Dispose(); } catch { }
    }
}
