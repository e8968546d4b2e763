/*
 * Shows a modal two-page sign-in dialog and reports how the person chose to continue. Page one
 * takes an email, typed or picked from up to four addresses found on this computer, and its send
 * button asks AccountApi for a code on a background task. On success the same form switches to
 * page two by toggling visibility, and page two sends the six digits with the remembered address.
 * A returned key is stored in a shared result variable before the form closes with OK, the
 * activation-code button returns an Outcome with only UseTypedCode set, and closing the window
 * otherwise returns null.
 */
using System.Drawing;

namespace ScamCheckPro;

// Before activation, people type the email they signed up with (no keys).
internal static class AccountSignIn
{
    /// <summary>
    /// Code holds the key returned by a successful sign-in, with Email set to the address used;
    /// UseTypedCode is true only when the person chose to enter an activation code instead, and
    /// then Code and Email stay null.
    /// </summary>
    internal sealed record Outcome(string? Code, bool UseTypedCode, string? Email = null);

    // The one screen that asks for a sign-in code. Page 1 is the email and
    // an "email me a code" button (or a button for people who already have a
    // code). Page 2 is the 6-digit box and the Sign in button. Returns the
    // outcome, or null if they gave up.
    public static Outcome? Ask(AppConfig cfg, bool first)
    {
        // Disposed by the using below once ShowDialog returns; TopMost keeps the dialog above
        // other windows.
        var form = new Form
        {
            Text = first ? "Activate On Spot Scam Check Pro" : "Sign in to On Spot Scam Check Pro",
            TopMost = true,
            ShowInTaskbar = true,
        };
        using (form)
        {
            BrandUi.StyleForm(form, 520);
            // Every size goes through BrandUi.S; cw is the 520-unit width minus margin m on both
            // sides, and big is the height shared by the full-width action buttons.
            int m = BrandUi.S(20), left = m, cw = BrandUi.S(520) - m * 2, big = BrandUi.S(46), gap = BrandUi.S(10);
            // titleFont and bodyFont are used only to measure text height for the label bounds.
            using (var titleFont = BrandFonts.H2) using (var bodyFont = BrandFonts.Body)
            {
                string titleText = first ? "Activate On Spot Scam Check Pro" : "Sign in";
                // On first activation an extra sentence about protection is placed before the
                // shared instructions; otherwise the prefix is empty.
                string bodyText = (first
                    ? "Protection starts as soon as this computer is activated. "
                    : "") + "Type the email address you signed up with. We'll email you a 6-number code. There's no password or key to remember.";
                var title = new Label
                {
                    Text = titleText, Font = BrandFonts.H2, ForeColor = BrandColors.TextDark, AutoSize = false,
                    Bounds = new Rectangle(left, m, cw, BrandUi.TextHeight(titleText, titleFont, cw)),
                };
                var body = new Label
                {
                    Text = bodyText, Font = BrandFonts.Body, ForeColor = BrandColors.TextMuted, AutoSize = false,
                    Bounds = new Rectangle(left, title.Bottom + BrandUi.S(8), cw, BrandUi.TextHeight(bodyText, bodyFont, cw)),
                };

                // Email addresses already on this computer that a scan found.
                List<AccountEmails.Found> found;
                // The scan is best effort: any exception leaves an empty list, which hides the
                // pick section entirely, and at most four addresses are kept.
                try { found = AccountEmails.Find(null).Take(4).ToList(); }
                catch { found = new List<AccountEmails.Found>(); }

                var picks = new List<BrandButton>();
                // y is a running vertical cursor that each optional row advances, so later
                // controls stack without overlap; with two found addresses it moves past the
                // heading plus 4, then 50 per button, then 2 more.
                int y = body.Bottom + BrandUi.S(12);
                Label? pickHead = null;
                if (found.Count > 0)
                {
                    pickHead = new Label
                    {
                        Text = "Email accounts already on this computer (click one to use it):",
                        Font = BrandFonts.Small, ForeColor = BrandColors.TextMuted, AutoSize = false,
                        Bounds = new Rectangle(left, y, cw, BrandUi.S(24)),
                    };
                    y = pickHead.Bottom + BrandUi.S(4);
                    foreach (var f in found)
                    {
                        picks.Add(new BrandButton
                        {
                            Text = f.Address + "  (" + f.Source + ")",
                            Variant = BrandButton.Kind.Neutral,
                            Bounds = new Rectangle(left, y, cw, BrandUi.S(44)),
                        });
                        y += BrandUi.S(50);
                    }
                    y += BrandUi.S(2);
                }
                // The heading wording depends on whether any found addresses are listed above the
                // box.
                string boxHeadText = EmailBoxWords.BoxHead(found.Count > 0, true);
                using (var boxHeadFont = BrandFonts.BodyBold)
                {
                    var boxHead = new Label
                    {
                        Text = boxHeadText, Font = BrandFonts.BodyBold, ForeColor = BrandColors.TextDark, AutoSize = false,
                        Bounds = new Rectangle(left, y + BrandUi.S(2), cw, BrandUi.TextHeight(boxHeadText, boxHeadFont, cw)),
                    };
                    y = boxHead.Bottom + BrandUi.S(4);
                    var email = new TextBox
                    {
                        Font = new Font("Segoe UI", 15f),
                        MaxLength = 120,
                        PlaceholderText = "Click here and type an email address",
                        Bounds = new Rectangle(left, y, cw, BrandUi.S(44)),
                    };
                    // Indexes match because picks was built from found in the same order; addr is
                    // copied into a local so each handler fills in its own address instead of
                    // reading found[i] after the loop has moved i past the end.
                    for (int i = 0; i < picks.Count; i++)
                    {
                        string addr = found[i].Address;
                        picks[i].Click += (_, __) =>
                        {
                            email.Text = addr;
                            email.Focus();
                            email.SelectAll();
                        };
                    }
                    // Starts empty and sits under whichever box is visible; showCode moves it
                    // between the email and code boxes.
                    var status = new Label
                    {
                        Text = "", Font = BrandFonts.Body, ForeColor = BrandColors.Warn, AutoSize = false,
                        Bounds = new Rectangle(left, email.Bottom + BrandUi.S(6), cw, BrandUi.S(52)),
                    };
                    int after = status.Bottom + gap;
                    var send = new BrandButton
                    {
                        Text = "Email me a code", Variant = BrandButton.Kind.Primary,
                        Bounds = new Rectangle(left, after, cw, big),
                    };
                    var have = new BrandButton
                    {
                        Text = "I have an activation code", Variant = BrandButton.Kind.Neutral,
                        Bounds = new Rectangle(left, send.Bottom + gap, cw, big),
                    };
                    var trial = new BrandButton
                    {
                        Text = "I need to signup for a subscription", Variant = BrandButton.Kind.Neutral,
                        Bounds = new Rectangle(left, have.Bottom + gap, cw, big),
                    };
                    // Page two sits in the same space just under body and starts hidden; switching
                    // pages only swaps which controls are visible.
                    var code = new TextBox
                    {
                        Font = new Font("Consolas", 22f),
                        MaxLength = 6, Visible = false,
                        Bounds = new Rectangle(left, body.Bottom + BrandUi.S(14), cw, BrandUi.S(52)),
                    };
                    var signIn = new BrandButton
                    {
                        Text = "Sign in", Variant = BrandButton.Kind.Primary, Visible = false,
                        Bounds = new Rectangle(left, code.Bottom + BrandUi.S(64), cw, big),
                    };
                    var back = new BrandButton
                    {
                        Text = "Back", Variant = BrandButton.Kind.Neutral, Visible = false,
                        Bounds = new Rectangle(left, code.Bottom + BrandUi.S(64) + big + gap, cw, big),
                    };
                    // Stays null unless sign-in succeeds or the activation-code button is pressed,
                    // so any other close makes Ask return null.
                    var result = (Outcome?)null;
                    // Remembers the address the code was actually sent to; sign-in uses this saved
                    // value, not the current text of the email box.
                    string sentTo = "";

                    // Disables every button and both text boxes while a request runs, so a second
                    // send or sign-in cannot start; a null text leaves the status alone, and the
                    // status is muted while locked and warning-colored once unlocked.
                    Action<bool, string?> lock_ = (on, text) =>
                    {
                        foreach (var b in new[] { send, have, trial, signIn, back }.Concat(picks)) b.Enabled = !on;
                        email.Enabled = !on;
                        code.Enabled = !on;
                        if (text != null) { status.ForeColor = on ? BrandColors.TextMuted : BrandColors.Warn; status.Text = text; }
                    };
                    // Switches pages by visibility alone, so the typed email survives a Back; it
                    // also clears the status, moves it under the visible box and focuses that box.
                    Action<bool> showCode = on =>
                    {
                        email.Visible = !on;
                        boxHead.Visible = !on;
                        foreach (var b in picks) b.Visible = !on;
                        if (pickHead != null) pickHead.Visible = !on;
                        send.Visible = !on;
                        have.Visible = !on;
                        trial.Visible = !on;
                        code.Visible = on;
                        signIn.Visible = on;
                        back.Visible = on;
                        title.Text = on ? "Check your email" : titleText;
                        body.Text = on
                            ? "We sent a 6-number code to " + sentTo + ". It works for 10 minutes. Nothing there? Look in your spam folder."
                            : bodyText;
                        status.Text = "";
                        status.Top = on ? code.Bottom + BrandUi.S(6) : email.Bottom + BrandUi.S(6);
                        (on ? code : email).Focus();
                    };

                    // The request runs on a pool thread and the handler resumes on the UI thread;
                    // if the dialog was closed meanwhile it stops before touching disposed
                    // controls, and on failure the returned message is shown while page one stays.
                    send.Click += async (_, __) =>
                    {
                        string typed = email.Text.Trim();
                        lock_(true, "Sending…");
                        var (ok, msg) = await Task.Run(() => AccountApi.RequestCode(cfg, typed));
                        if (form.IsDisposed) return;
                        lock_(false, ok ? "" : msg);
                        if (ok) { sentTo = typed; showCode(true); }
                    };
                    signIn.Click += async (_, __) =>
                    {
                        // Non-digits such as spaces or dashes are dropped before counting, so "123
                        // 456" becomes "123456" and passes; anything but exactly six digits is
                        // rejected without a network call.
                        string digits = new string(code.Text.Where(char.IsDigit).ToArray());
                        if (digits.Length != 6) { status.ForeColor = BrandColors.Warn; status.Text = "Type the 6 numbers from the email."; return; }
                        lock_(true, "Signing in…");
                        var (key, msg) = await Task.Run(() => AccountApi.SignIn(cfg, sentTo, digits));
                        if (form.IsDisposed) return;
                        // A non-null key means success; otherwise msg is shown and the controls
                        // unlock for another try.
                        if (key != null) { result = new Outcome(key, false, sentTo); form.DialogResult = DialogResult.OK; form.Close(); return; }
                        lock_(false, msg);
                    };
                    back.Click += (_, __) => showCode(false);
                    have.Click += (_, __) => { result = new Outcome(null, true); form.DialogResult = DialogResult.OK; form.Close(); };
                    // Opens the signup page without closing the dialog, so the person can return
                    // and sign in.
                    trial.Click += (_, __) => ShellLaunch.Open(AccountApi.SignupUrl(cfg));

                    // Enter is handled per text box instead: in the email box it sends a code and
                    // in the code box it signs in, with SuppressKeyPress keeping the key from
                    // reaching the box.
                    form.AcceptButton = null;
                    email.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; send.PerformClick(); } };
                    code.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; signIn.PerformClick(); } };
                    form.Controls.AddRange(new Control[] { title, body, email, status, send, have, trial, code, signIn, back });
                    form.Controls.Add(boxHead);
                    if (pickHead != null) form.Controls.Add(pickHead);
                    foreach (var b in picks) form.Controls.Add(b);
                    // Height fits the taller of the two pages, since page one ends at trial and
                    // page two at back.
                    form.ClientSize = new Size(BrandUi.S(520), Math.Max(trial.Bottom, back.Bottom) + m);
                    // Focus is set on Shown, once the form is visible and can be activated.
                    form.Shown += (_, __) => { form.Activate(); email.Focus(); };
                    form.ShowDialog();
                    return result;
                }
            }
        }
    }
}
