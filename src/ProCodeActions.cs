/*
 * Collects a Pro activation code and applies it. Run tries an account sign-in when AccountApi
 * reports one is available, falls back to AskCode's dialog for a typed code, then passes the code
 * to Apply. Apply checks the code's format and saves it in-process when already running as
 * administrator, or by relaunching this executable elevated with --set-key, then turns the numeric
 * result into a message. On success Run stores the formatted key in cfg and saves or clears the
 * account email before showing that message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScamCheckPro;

internal static class ProCodeActions
{
    /// <summary>Ask for a Pro code in a brand window. Null if the person cancels.</summary>
    public static string? AskCode(bool first = false)
    {
        using var form = new Form
        {
            Text = first ? "Activate On Spot Scam Check Pro" : "On Spot Scam Check Pro: activation code",
            TopMost = true,
            ShowInTaskbar = true,
        };
        BrandUi.StyleForm(form, 520);
        // Sizes go through BrandUi.S; the content width is the 520-unit form width minus padding
        // on both sides.
        int pad = BrandUi.S(20), w = BrandUi.S(520) - pad * 2;

        string cheading = first ? "Activate On Spot Scam Check Pro" : "Enter your activation code";
        string ctext = (first ? "Protection starts as soon as this computer is activated. " : "")
            + "Type your activation code. It has 12 letters and numbers, like ABCD-EFGH-JKMN. "
            + "We gave it to you when you signed up. Capital letters and dashes don't matter.";
        int cheadH, ctextH;
        // These font instances serve only to measure wrapped text heights and are disposed once
        // measured; the labels below read their own fonts from the same properties.
        using (var f1 = BrandFonts.H2) using (var f2 = BrandFonts.Body)
        {
            cheadH = BrandUi.TextHeight(cheading, f1, w);
            ctextH = BrandUi.TextHeight(ctext, f2, w);
        }
        var heading = new Label { Text = cheading, Font = BrandFonts.H2, ForeColor = BrandColors.TextDark, AutoSize = false, Bounds = new Rectangle(pad, pad, w, cheadH) };
        // Each control is placed below the previous one's Bottom, so the heights measured above
        // drive the whole stacked layout.
        var text = new Label { Text = ctext, Font = BrandFonts.Body, ForeColor = BrandColors.TextMuted, AutoSize = false, Bounds = new Rectangle(pad, heading.Bottom + BrandUi.S(8), w, ctextH) };

        // MaxLength allows more than the 12 code characters so dashes or spaces can be typed;
        // whether the text is a code is decided later by ProCodes.Normalize in Apply.
        var box = new TextBox
        {
            Font = new Font("Consolas", 18f),
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 20,
            Bounds = new Rectangle(pad, text.Bottom + BrandUi.S(14), w, BrandUi.S(46)),
        };
        int y = box.Bottom + BrandUi.S(18);
        // Two equal buttons share the row with a 12-unit gap; with S returning its input, w is 480
        // and bw is (480 - 12) / 2 = 234.
        int bw = (w - BrandUi.S(12)) / 2;
        var activate = new BrandButton { Text = "Activate", Variant = BrandButton.Kind.Primary, Bounds = new Rectangle(pad, y, bw, BrandUi.S(46)) };
        var cancel = new BrandButton { Text = first ? "Not now" : "Cancel", Variant = BrandButton.Kind.Neutral, Bounds = new Rectangle(pad + bw + BrandUi.S(12), y, bw, BrandUi.S(46)) };
        activate.Click += (_, _) => { form.DialogResult = DialogResult.OK; form.Close(); };
        cancel.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
        // Enter triggers Activate and Esc triggers Cancel.
        form.AcceptButton = activate;
        form.CancelButton = cancel;
        form.Controls.AddRange(new Control[] { heading, text, box, activate, cancel });
        // The client height follows the button row, so the dialog grows with the measured text.
        form.ClientSize = new Size(BrandUi.S(520), activate.Bottom + pad);

        // Activating on Shown brings the dialog forward and puts the caret straight into the code
        // box.
        form.Shown += (_, _) => { form.Activate(); box.Focus(); };
        // OK returns the trimmed text, which can be empty; cancelling or closing the window
        // returns null.
        return form.ShowDialog() == DialogResult.OK ? box.Text.Trim() : null;
    }

    /// <summary>
    /// Enter-code flow: an account sign-in where one is available, otherwise a typed
    /// code. Returns whether the app is now protected.
    /// </summary>
    public static bool Run(AppConfig cfg, bool first)
    {
        string? typed = null;
        string? account = null;
        // With account sign-in: a null outcome means the person gave up, a returned code skips
        // typing, and no code without UseTypedCode also ends the flow.
        if (AccountApi.Available(cfg))
        {
            var outcome = AccountSignIn.Ask(cfg, first);
            if (outcome == null) return false;
            typed = outcome.Code;
            account = outcome.Email;
            if (typed == null && !outcome.UseTypedCode) return false;
        }
        // The typed-code dialog appears only when sign-in supplied no code.
        typed ??= AskCode(first);
        if (typed == null) return false;
        var (ok, message) = Apply(cfg, typed);
        if (ok)
        {
            // Apply does not return its normalised code, so it is recomputed here; the stored key
            // is the formatted form rather than the raw input.
            var normalised = ProCodes.Normalize(typed);
            if (normalised != null) cfg.LicenseKey = ProCodes.Format(normalised);
        }
        if (ok)
        {
            // The email changes only on success; activating with a typed code and no account
            // clears any saved email.
            if (!string.IsNullOrWhiteSpace(account)) AccountEmail.Save(account); else AccountEmail.Clear();
        }
        // The message is shown whether or not activation worked, with the icon marking which.
        BrandUi.TopMessage(message, "On Spot Scam Check Pro",
            MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return ok;
    }

    public static (bool ok, string message) Apply(AppConfig cfg, string typed)
    {
        // Badly formed input is rejected here, before any permission prompt appears.
        string? normalised = ProCodes.Normalize(typed);
        if (normalised == null)
            return (false, "That doesn't look like a code. It has 12 letters and numbers (no O, I, L, U, 0 or 1).");

        string exe = Environment.ProcessPath ?? Application.ExecutablePath;
        int rc;
        try
        {
            // As administrator the key is set directly; otherwise this program is relaunched with
            // elevation and its exit code is awaited. Any exception is logged and becomes code 1,
            // which gives the generic failure message.
            rc = SelfProcess.IsAdministrator()
                ? Program.SetKeyAndValidate(normalised, keepIfBad: true)
                : SelfProcess.RunAndWaitCode(exe, "--set-key \"" + normalised + "\" --keep-if-bad", runAs: true);
        }
        catch (Exception ex) { Log.Error("enter code: " + ex.Message); rc = 1; }

        // Exit codes 2 to 6 map to ProCodes results; -1 is read as a declined permission prompt,
        // and every other code, including 1, gives the generic message.
        return rc switch
        {
            0 => (true, ProCodes.Say(ProCodes.Result.Good)),
            2 => (false, ProCodes.Say(ProCodes.Result.Ended)),
            3 => (false, ProCodes.Say(ProCodes.Result.Unreachable)),
            4 => (false, ProCodes.Say(ProCodes.Result.WrongDevice)),
            5 => (false, ProCodes.Say(ProCodes.Result.Full)),
            6 => (false, ProCodes.Say(ProCodes.Result.Unknown)),
            -1 => (false, "Windows' permission prompt was declined, so nothing changed."),
            _ => (false, "That couldn't be saved. Please try again."),
        };
    }
}
