using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScamCheckPro;

// The PIN lock's reset paths (see PinText.cs for the rules).
//
//  • A PC with a real activation code can be reset by signing in to the plan's
//    email (the server emails a 6-number code and the app posts it back with the
//    email). Matching plan → remove the PIN, note the event for the next alert.
//    DIFFERENT plan → refused.
//  • PCs that can't be checked that way (no server, or no real activation code)
//    can't be reset by email: the message says to call or text the business, or
//    to ask whoever set up the computer.
static class PinActions
{
    /// <summary>
    /// Request drops anything not in this list, and Run has a case for each entry, so a new verb
    /// needs adding in both places.
    /// </summary>
    internal static readonly string[] Verbs = { "set", "change", "remove", "forgot" };
    private const string Caption = "BelleZa Scam Check Pro";

    // ---- the "this was just reset" flag ---------------------------------------------
    // Written by the reset window (the elevated "--pin forgot" run), read and
    // consumed by TakeEvent.
    private static string EventFile => Path.Combine(Log.Dir, "pin-event.txt");

    internal static void NoteEvent(string how)
    {
        // The note is "how|UTC round-trip time". TakeEvent expects exactly two parts after
        // splitting on '|', so a "how" that contains '|' is read back as no event.
        try { Directory.CreateDirectory(Log.Dir); File.WriteAllText(EventFile, how + "|" + DateTime.UtcNow.ToString("o")); }
        catch (Exception ex) { Log.Warn("pin event note: " + ex.Message); }
    }

    /// <summary>
    /// The recorded event, or null if none is pending or it's stale (over 10
    /// minutes). Consumed (deleted) on read.
    /// </summary>
    internal static string? TakeEvent()
    {
        try
        {
            if (!File.Exists(EventFile)) return null;
            var parts = File.ReadAllText(EventFile).Trim().Split('|');
            // The note is deleted before its age is checked, so a stale or malformed note is
            // consumed too and can only be read once.
            File.Delete(EventFile);
            // The window is strictly under 10 minutes. A note written at 12:00:00Z and read at
            // 12:09:59Z returns its "how". Read at 12:10:00Z, it returns null.
            if (parts.Length == 2 &&
                DateTime.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out var at) &&
                DateTime.UtcNow - at.ToUniversalTime() < TimeSpan.FromMinutes(10))
                return parts[0];
        }
        catch (Exception ex) { Log.Warn("pin event read: " + ex.Message); }
        return null;
    }

    /// <summary>The parent-side face, for <c>--pin</c> (from an attended exe that isn't elevated yet).</summary>
    public static void Request(AppConfig cfg, string verb)
    {
        // An unknown verb returns before any elevation prompt appears.
        if (!Verbs.Contains(verb)) return;
        try
        {
            // When already elevated, Run happens in this process. Otherwise this program is
            // started again with "--pin <verb>", and Run happens in that run.
            if (SelfProcess.IsAdministrator()) Run(cfg, verb);
            else SelfProcess.RunAndWait("", "--pin " + verb, true);
        }
        catch (Exception ex) { Log.Error("pin " + verb + ": " + ex.Message); }
    }

    /// <summary>The elevated child's own side.</summary>
    public static void Run(AppConfig cfg, string verb)
    {
        switch (verb)
        {
            case "set":
            case "change":   TechPin.SetInteractive(cfg); break;
            case "remove":   TechPin.ClearInteractive(cfg); break;
            case "forgot":   Forgot(cfg); break;
        }
    }

    // ---------------------------------------------------------------- forgot the PIN

    public static void Forgot(AppConfig cfg)
    {
        if (!TechPin.IsSet)
        {
            BrandUi.TopMessage("There's no PIN set on this computer.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        cfg = AppConfig.Load();   // reload for the latest settings

        bool hasServer = AccountApi.Available(cfg);
        // This is checked before any window opens, so a PC without a server or a real code never
        // reaches the email step.
        if (!PinText.CanResetByEmail(hasServer, cfg.LicenseKey))
        {
            BrandUi.TopMessage(PinText.NoResetText(
                ServiceArea.Local(cfg), ServiceArea.Biz(cfg), cfg.BusinessPhone),
                Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // ResetWindow returns false on Cancel, on close, or when removal failed. Only an actual
        // removal leads to the offer of a new PIN.
        if (!ResetWindow(cfg)) return;

        if (BrandUi.TopMessage(PinText.DoneText, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            TechPin.SetInteractive(cfg);
    }

    // ----------------------------------------------------------- the plan's email + code
    //
    // Returns true only when the PIN was actually removed.

    private static bool ResetWindow(AppConfig cfg)
    {
        using var f = new Form { Text = "Forgot your PIN?", TopMost = true, ShowInTaskbar = true };
        BrandUi.StyleForm(f, 500, 0);

        int pad = BrandUi.S(20);
        int w = BrandUi.S(500) - pad * 2;
        var h = BrandUi.S(46);
        int gap = BrandUi.S(10);

        using var titleFont = BrandFonts.H2;
        using var bodyFont = BrandFonts.Body;

        var title = new Label
        {
            Text = "Forgot your PIN?", Font = BrandFonts.H2, ForeColor = BrandColors.TextDark,
            AutoSize = false, Bounds = new Rectangle(pad, pad, w, BrandUi.TextHeight("Forgot your PIN?", titleFont, w))
        };

        var body = new Label
        {
            Text = "Type the email address this computer's plan uses. We'll email you a 6-number code. " +
                   "Once you type it here, the PIN is removed, and anyone who gets this computer's alert emails is told.",
            Font = BrandFonts.Body, ForeColor = BrandColors.TextMuted,
            AutoSize = false, Bounds = new Rectangle(pad, title.Bottom + BrandUi.S(8), w, Math.Max(
                BrandUi.TextHeight("Type the email address this computer's plan uses. We'll email you a 6-number code. " +
                                   "Once you type it here, the PIN is removed, and anyone who gets this computer's alert emails is told.",
                                   bodyFont, w), BrandUi.S(72)))
        };

        // sentTo is set only after the server accepts a send. The check button becomes visible at
        // that same point, so sentTo is non-null whenever check can be clicked.
        string? sentTo = null;

        var email = new TextBox { Font = new Font("Segoe UI", 15), MaxLength = 120, Text = AccountEmail.Load() ?? "", Bounds = new Rectangle(pad, body.Bottom + BrandUi.S(12), w, BrandUi.S(44)) };
        var code = new TextBox { Font = new Font("Consolas", 22), MaxLength = 6, Visible = false, Bounds = new Rectangle(pad, body.Bottom + BrandUi.S(12), w, BrandUi.S(52)) };
        var status = new Label { Text = "", Font = BrandFonts.Body, ForeColor = BrandColors.Warn, AutoSize = false, Bounds = new Rectangle(pad, code.Bottom + BrandUi.S(6), w, BrandUi.S(72)) };

        var send = new BrandButton { Text = "Email me a code", Variant = BrandButton.Kind.Primary, Bounds = new Rectangle(pad, status.Bottom + gap, w, h) };
        var check = new BrandButton { Text = "Remove the PIN", Variant = BrandButton.Kind.Primary, Visible = false, Bounds = send.Bounds };
        var back = new BrandButton { Text = "Cancel", Variant = BrandButton.Kind.Neutral, Bounds = new Rectangle(pad, send.Bottom + gap, w, h) };
        bool removed = false;

        void Busy(bool on, string? text = null)
        {
            email.Enabled = code.Enabled = send.Enabled = check.Enabled = back.Enabled = !on;
            if (text != null) { status.ForeColor = on ? BrandColors.TextMuted : BrandColors.Warn; status.Text = text; }
        }

        send.Click += async (_, _) =>
        {
            string typed = email.Text.Trim();
            Busy(true, "Sending…");
            var (sent, msg) = await Task.Run(() => AccountApi.RequestCode(cfg, typed));
            // The window may have been closed while the request ran, and its controls are disposed
            // by then.
            if (f.IsDisposed) return;
            Busy(false, sent ? "" : msg);
            if (!sent) return;

            // The sign-in uses the address the code was sent to. The email box is hidden from here
            // on, so it can't be edited to another address.
            sentTo = typed;
            email.Visible = false; send.Visible = false;
            code.Visible = true; check.Visible = true;
            title.Text = "Check your email";
            body.Text = "We sent a 6-number code to " + sentTo + ". It works for 10 minutes. Nothing there? Look in your spam folder.";
            code.Focus();
        };

        check.Click += async (_, _) =>
        {
            // Only digits are kept, so a pasted "123 456" becomes "123456". Anything other than
            // exactly six digits is refused before the server is asked.
            string digits = new string(code.Text.Where(char.IsDigit).ToArray());
            if (digits.Length != 6)
            {
                status.ForeColor = BrandColors.Warn; status.Text = "Type the 6 numbers from the email.";
                return;
            }
            Busy(true, "Checking…");
            var (planCode, err) = await Task.Run(() => AccountApi.SignIn(cfg, sentTo!, digits));
            if (f.IsDisposed) return;
            // A null plan code means sign-in failed. The server's message is shown and both fields
            // stay usable for another try.
            if (planCode == null) { Busy(false, err); return; }

            // Only Match removes the PIN. OtherPlan and NoPlan both end in the other-plan message.
            if (PinText.Check(planCode, cfg.LicenseKey) == PinText.ResetCheck.Match)
            {
                // Flag first, then remove: a crash in between leaves a flag with the PIN
                // still set, never a removal without a flag.
                PinActions.NoteEvent("reset");
                removed = TechPin.Clear();
                Log.Info("PIN reset by email sign-in (" + (removed ? "removed" : "couldn't remove the file") + ").");
                if (!removed)
                {
                    // The note is withdrawn so the next alert doesn't report a reset that never
                    // took effect.
                    NoteEventCancel();
                    Busy(false, "The PIN couldn't be removed. Please try again.");
                    return;
                }
                // removed is true here, and ResetWindow returns it after ShowDialog ends.
                f.DialogResult = DialogResult.OK;
                f.Close();
                return;
            }

            Log.Warn("PIN reset refused: that email's plan isn't this computer's plan.");
            Busy(false, PinText.OtherPlanText);
        };

        back.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        // Esc acts like Cancel.
        f.CancelButton = back;
        email.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; send.PerformClick(); } };
        code.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; check.PerformClick(); } };
        // Control keys such as Backspace and Ctrl+V get through. Pasted text skips this filter,
        // which is why the check handler filters digits again.
        code.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };

        f.Controls.AddRange(new Control[] { title, body, email, code, status, send, check, back });
        f.ClientSize = new Size(BrandUi.S(500), back.Bottom + pad);
        // Focus is set once the form is shown and active. The caret goes to the end of the
        // prefilled address.
        f.Shown += (_, _) => { f.Activate(); email.Focus(); email.SelectionStart = email.Text.Length; };
        f.ShowDialog();
        return removed;
    }

    // Drops the reset note again when the PIN couldn't be removed after all.
    private static void NoteEventCancel()
    {
        try { if (File.Exists(EventFile)) File.Delete(EventFile); } catch { }
    }
}
