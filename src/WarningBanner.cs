using System.Drawing;

namespace ScamCheckPro;

/// <summary>
/// Dismissal-gated scam/fake warning shown when a suspicious email or
/// deceptive web page is detected.
///
/// It is a normal, topmost window (not minimisable, no control box) that
/// appears without taking focus and stays on screen until the person
/// acknowledges it — then the signature is handed to the dismiss callback.
/// </summary>
internal sealed class WarningBanner : Form
{
    private readonly AppConfig _cfg;
    private readonly Action<string>? _onDismiss;
    private readonly System.Windows.Forms.Timer _keepTop;

    private string _sig = "";
    private string _subjectTitle = "";
    private string _kind = "Scam email";
    private List<string> _reasonList = new();

    public WarningBanner(AppConfig cfg, Action<string>? onDismiss)
    {
        _cfg = cfg;
        _onDismiss = onDismiss;
        Text = Biz + " — Scam Warning";

        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        // No close button, so Acknowledge is the only way to hide the window.
        ControlBox = false;
        // Kept in the taskbar so the warning can be found again if other windows cover it.
        ShowInTaskbar = true;
        TopMost = true;

        // Keeps the window above others while it is visible.
        _keepTop = new System.Windows.Forms.Timer { Interval = 700 };
        // Handle is touched only while visible, so a hidden banner is never pushed back to the
        // top.
        _keepTop.Tick += (_, _) => { if (Visible) Native.KeepOnTop(Handle); };
    }

    private string Biz => string.IsNullOrWhiteSpace(_cfg.BusinessName)
        ? "BelleZa Techs" : _cfg.BusinessName;

    private string Phone => string.IsNullOrWhiteSpace(_cfg.BusinessPhone) ? "(555) 010-0100" : _cfg.BusinessPhone;

    /// <summary>Shows (or updates) the warning for a detected scam. MUST be called on the UI thread.</summary>
    public void ShowScam(string sig, List<string> reasons, bool web)
    {
        _sig = sig;
        // Captured before the banner shows, so it holds the title of whatever window was in front
        // at detection.
        _subjectTitle = CurrentTitle();
        _reasonList = reasons ?? new List<string>();
        _kind = web ? "Deceptive web page" : "Scam email";

        var spec = new NoticeSpec
        {
            HeaderTitle = web ? "This page may be a scam" : "This email looks like a scam",
            HeaderSub   = "BelleZa Scam Check Pro  ·  " + Biz,
            DangerHeader = true,
            BadgeRing   = BrandColors.DangerBg,
            BadgeGlyph  = BrandColors.Danger,
            BadgeSymbol = "!",
            Headline    = web ? "Don't click anything on this page" : "Don't reply, click, or call",
            Bullets     = _reasonList.Take(4).ToList(),
            Body = web
                ? "This web page is using tricks to get you to download or install software. Its buttons (“Continue”, “Download”, “Allow”) can put harmful programs on your computer.\n\nClose the tab. If you need to print or open a file, " + (ServiceArea.Local(_cfg) ? "we can show you the safe way." : "ask someone you trust to show you the safe way.")
                : "Don't call any phone number in the email, don't click its links, and never pay with gift cards, a wire transfer, or cryptocurrency.\n\nIf you're unsure, contact the company using a number you already trust — not one from this message.",
            Phone = ServiceArea.CallLine(_cfg, "Questions? Call"),
        };
        if (_cfg.EnableReporting && ServiceArea.Local(_cfg))
            spec.Buttons.Add(("Send to " + Biz + " for help", BrandButton.Kind.Secondary,
                () => Reporter.SendInteractive(this, _cfg, _kind, _subjectTitle, _reasonList)));
        spec.Buttons.Add(("I understand — close", BrandButton.Kind.Primary, Acknowledge));
        Notice.Build(this, spec);
        // Set again after Notice.Build so the window has no control box whatever the build step
        // does.
        ControlBox = false;

        var wa = Screen.PrimaryScreen!.WorkingArea;
        // Centred horizontally and one sixth down, at least 12 px from the top: a 1040 px work
        // area and a 400 px form give 106 px.
        Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + Math.Max(12, (wa.Height - Height) / 6));

        // A repeated call refreshes the content of the same window instead of opening another.
        if (!Visible) Show();
        TopMost = true;
        Native.KeepOnTop(Handle);
        if (!_keepTop.Enabled) _keepTop.Start();
    }

    /// <summary>Person pressed "I understand" — report the dismissal and get out of the way.</summary>
    private void Acknowledge()
    {
        // A failing callback is only logged; the banner still hides.
        try { _onDismiss?.Invoke(_sig); }
        catch (Exception ex) { Log.Error("onDismiss: " + ex.Message); }
        _keepTop.Stop();
        Hide();   // hidden, not destroyed, so the next warning reuses this form
    }

    private static string CurrentTitle()
    {
        try { return Native.GetWindowTitle(Native.GetForegroundWindow()); } catch { return ""; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { try { _keepTop.Dispose(); } catch { } }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Appears without taking focus, so typing keeps going to the window the person was using.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>A system close request (such as Alt+F4) counts as acknowledging the warning.</summary>
    protected override void WndProc(ref Message m)
    {
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CLOSE = 0xF060;
        if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == SC_CLOSE)
        {
            Acknowledge();
            return;
        }
        base.WndProc(ref m);
    }
}
