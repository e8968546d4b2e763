/*
 * Dialogs and actions for choosing who gets alert emails and for saving the owner's name and
 * computer label. AskAddress loops over the Prompt form until an address passes the format check,
 * the typo suggestion and a final confirmation. AddAndWelcome and Remove change the saved list
 * through Write, which works directly when already admin and otherwise relaunches this executable
 * with --alert-email arguments and waits. Because that relaunch path reports success once the
 * helper returns, callers re-read the AlertEmails store to confirm the change. AddAndWelcome and
 * SendTest then post through Reporter.Post, and Parse splits the JSON reply into sent, stopped and
 * asked addresses.
 */
using System.Text.Json;

namespace ScamCheckPro;

// Add and remove alert addresses from the in app screens. The change runs
// elevated when this is not already running as admin.
internal static class AlertEmailActions
{
    /// <summary>
    /// Asks for one email address, checking what was typed along the way:
    /// it has to look like an address, and if it looks like a near miss of a big
    /// provider (gmail.con, hotmial.com) we offer the corrected one. Returns null
    /// if they backed out.
    /// </summary>
    public static string? AskAddress(string prefill = "")
    {
        // Each pass hands the last typed value back to Prompt, so a rejected or declined address
        // comes back for editing instead of a blank box.
        var email = prefill;
        for (; ; )
        {
            // Prompt gives null on Cancel and trimmed text on Next, so Cancel, an empty box and a
            // box of only spaces all end here with null.
            email = Prompt(email) ?? "";
            if (email.Length == 0) return null;

            // Leaving email as typed means the next Prompt shows the bad text so it can be
            // corrected rather than retyped.
            if (!AlertEmails.IsValid(email))
            {
                BrandUi.TopMessage("That doesn't look like an email address. It should look like" +
                    " name@example.com.", "On Spot Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                continue;
            }

            // Suggest runs only on addresses that already passed IsValid, and null means no near
            // miss was found.
            var suggestion = AlertEmails.Suggest(email);
            if (suggestion != null)
            {
                var r = BrandUi.TopMessage("Did you mean " + suggestion + "?\n\nYou typed " + email + ".\n\n" +
                    "Yes: use " + suggestion + "\n" +
                    "No: change it\n" +
                    "Cancel: keep what I typed",
                    "On Spot Scam Check Pro", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Yes swaps in the suggestion and falls through to the confirmation below without
                // running IsValid on it again.
                if (r == DialogResult.Yes) email = suggestion;
                else if (r == DialogResult.No) continue;   // back to typing
                // Cancel keeps what they typed, even if it's the odd one.
            }

            // Only Yes on this box leaves the loop, so every returned address has been confirmed
            // by the user.
            if (BrandUi.TopMessage("Send alerts to this address?\n\n" + email + "\n\n" +
                "Check the spelling, letter by letter. A typo would send alerts to a stranger.",
                "On Spot Scam Check Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                break;
            // No: go back to typing it rather than leaving the screen.
        }

        // Prompt already trims, and this Trim also covers a suggestion taken from Suggest.
        return email.Trim();
    }

    /// <summary>
    /// One box, one job.
    /// </summary>
    static string? Prompt(string prefill)
    {
        // The form is disposed when Prompt returns, which is why box.Text is read in the return
        // expression before that happens.
        using var f = new Form { Text = "On Spot Scam Check Pro: email alerts", TopMost = true, ShowInTaskbar = true };
        BrandUi.StyleForm(f, 520);
        // pad is the margin on each side and w is the width left between them, so every label,
        // chip and box lines up on the same column.
        int pad = BrandUi.S(20), w = BrandUi.S(520) - pad * 2;
        // These two fonts are used only to measure text and are disposed on return, while the
        // labels read their own fonts from BrandFonts.
        using var titleF = BrandFonts.H2;
        using var bodyF = BrandFonts.Body;

        // With AutoSize off, the label heights come from measuring at width w, so the measured
        // strings must stay identical to the label texts or wrapped lines get clipped.
        int titleH = BrandUi.TextHeight("Who should we email?", titleF, w);
        int introH = BrandUi.TextHeight("Add the email address of a family member or friend you trust (or" +
            " your own). They get a short note only if something that often goes with a scam is" +
            " noticed on this computer.", bodyF, w);
        var title = new Label { Text = "Who should we email?", Font = BrandFonts.H2,
            ForeColor = BrandColors.TextDark, AutoSize = false, Bounds = new Rectangle(pad, pad, w, titleH) };
        var intro = new Label { Text = "Add the email address of a family member or friend you trust (or" +
            " your own). They get a short note only if something that often goes with a scam is" +
            " noticed on this computer.", Font = BrandFonts.Body, ForeColor = BrandColors.TextMuted,
            AutoSize = false, Bounds = new Rectangle(pad, title.Bottom + BrandUi.S(8), w, introH) };

        int yy = intro.Bottom + BrandUi.S(14);
        // Offer addresses already on this computer at the top, like the field
        // above the X in an email program. Everyone else is the second block.
        var mine = new System.Collections.Generic.List<BrandButton>();
        System.Collections.Generic.List<AccountEmails.Found> sources;
        // Any failure while looking for accounts leaves the list empty, so the dialog still opens
        // with just the typing box.
        try { sources = AccountEmails.Find(AlertEmails.Load().Select(e => e.Address)); }
        catch { sources = new(); }
        Label? head = null;
        if (sources.Count > 0)
        {
            head = new Label { Text = "Email accounts already on this computer (click one to use it):",
                Font = BrandFonts.Small, ForeColor = BrandColors.TextMuted, AutoSize = false,
                Bounds = new Rectangle(pad, yy, w, BrandUi.S(24)) };
            yy = head.Bottom + BrandUi.S(4);
            foreach (var src in sources)
            {
                // Long, so one per line. Picking one fills the box; you still press Next.
                var chip = new BrandButton { Text = src.Address + "  (" + src.Source + ")",
                    Variant = BrandButton.Kind.Neutral, Bounds = new Rectangle(pad, yy, w, BrandUi.S(44)) };
                mine.Add(chip);
                // Each chip is S(44) tall and the step is S(50), leaving an S(6) gap between
                // chips.
                yy += BrandUi.S(50);
            }
            yy += BrandUi.S(6);
        }

        // The heading over the box changes wording depending on whether account chips are shown
        // above it.
        var boxHead = EmailBoxWords.BoxHead(sources.Count > 0, false);
        using var boxHeadF = BrandFonts.BodyBold;
        var known = new Label { Text = boxHead, Font = BrandFonts.BodyBold, ForeColor = BrandColors.TextDark,
            AutoSize = false, Bounds = new Rectangle(pad, yy, w,
                BrandUi.TextHeight(boxHead, boxHeadF, w)) };
        yy = known.Bottom + BrandUi.S(4);

        var box = new TextBox { Font = new Font("Segoe UI", 15F), Text = prefill, MaxLength = 200,
            PlaceholderText = "Click here and type an email address",
            Bounds = new Rectangle(pad, yy, w, BrandUi.S(44)) };

        // Clicking one fills the box and parks the cursor in it. Nothing is
        // kept until Next, so a stray click can't lock in the wrong address.
        for (int i = 0; i < mine.Count; i++)
        {
            // mine[i] matches sources[i] because exactly one chip was added per source in the same
            // order, and copying the address into a local gives each handler its own value.
            var addr = sources[i].Address;
            mine[i].Click += (_, _) =>
            {
                box.Text = addr;
                box.Focus();
                box.SelectAll();
            };
        }

        int by = box.Bottom + BrandUi.S(18);
        // Two buttons share the row with an S(12) gap; at a scale where S(20) is 20, w is 480 and
        // bw is (480 - 12) / 2 = 234.
        int bw = (w - BrandUi.S(12)) / 2;
        var save = new BrandButton { Text = "Next", Variant = BrandButton.Kind.Primary,
            Bounds = new Rectangle(pad, by, bw, BrandUi.S(46)) };
        var cancel = new BrandButton { Text = "Cancel", Variant = BrandButton.Kind.Neutral,
            Bounds = new Rectangle(pad + bw + BrandUi.S(12), by, bw, BrandUi.S(46)) };
        // Because AcceptButton and CancelButton are set, Enter acts like Next and Esc like Cancel,
        // and both go through these handlers.
        save.Click += (_, _) => { f.DialogResult = DialogResult.OK; f.Close(); };
        cancel.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        f.AcceptButton = save;
        f.CancelButton = cancel;

        f.Controls.AddRange(new Control[] { title, intro, known, box, save, cancel });
        // The heading and chips exist only when accounts were found, so they are added separately
        // from the fixed controls.
        if (head != null) f.Controls.Add(head);
        foreach (var c in mine) f.Controls.Add(c);
        // The form's height is set from the Next button's bottom edge, so it grows with the number
        // of chips.
        f.ClientSize = new Size(BrandUi.S(520), save.Bottom + pad);
        f.Shown += (_, _) => { f.Activate(); box.Focus(); box.SelectAll(); };
        return f.ShowDialog() == DialogResult.OK ? box.Text.Trim() : null;
    }

    // --- Add / remove (state change: runs elevated) ---

    /// <summary>
    /// Adds an address, then sends it the welcome note: the owner's name, the
    /// PC's label, and plain words about what it is. An address that had stopped
    /// before is sent along as a restart.
    /// </summary>
    public static string AddAndWelcome(AppConfig cfg, string address, (string name, string computer)? who = null)
    {
        // The address is trimmed before Find, so an address padded with spaces matches its saved
        // entry.
        address = address.Trim();
        var existing = AlertEmails.Find(address);
        // An address they asked not to hear from counts as accepting again.
        bool restart = existing is not null && existing.Status != "on";
        // An address that is already on only gets its name and computer details refreshed, and no
        // welcome email is sent.
        if (existing is not null && !restart)
        {
            if (who is not null) SaveWho(who.Value.name, who.Value.computer);
            return address + " is already on the list.";
        }
        // A restarted address stays in the list as it is: only the details are saved, and the
        // welcome below goes out with restart set.
        if (existing is not null && who is not null) SaveWho(who.Value.name, who.Value.computer);
        if (existing is null)
        {
            // The Max limit is checked only for new addresses, so restarting one never hits it.
            if (AlertEmails.Load().Count >= AlertEmails.Max)
                return "You can add up to " + AlertEmails.Max + " addresses." +
                       " Remove one first.";
            // Success needs both a true result from Write and the address now being found, because
            // the relaunch path returns true as soon as the helper exits.
            if (!Write("add", address, who) || AlertEmails.Find(address) is null)
                return "That couldn't be saved. " +
                    "(Windows' permission prompt may have been declined.) Please try again.";
        }

        // At this point the address is already saved, and the phone sentence is added only when
        // ServiceArea.Local says so.
        if (string.IsNullOrWhiteSpace(cfg.ReportUrl))
            return "Saved. Sending isn't set up on this computer yet, so no emails will go out. " +
                (ServiceArea.Local(cfg) ? "Please call " + cfg.BusinessPhone + "." : "");

        var person = AlertEmails.PersonName(cfg);
        if (person.Length == 0) person = "The owner of this computer";
        var body = "Hello,\n\n" + person + " added your email address to On Spot Scam Check Pro" +
            " on their computer (" + AlertEmails.ComputerLabel(cfg) + "), so you will hear from it if" +
            " something happens that often goes with a scam: a stranger getting remote access, a" +
            " fake virus warning, someone asking them to pay with gift cards, and so on.\n\n" +
            "Nothing is wrong right now. You will only get a short note when something looks off," +
            " and no more than a few a day.\n\n" +
            "If you don't want these emails, use the link at the bottom of this message.";
        string? resp = null;
        // "restart" marks an address that had stopped before.
        var r = Reporter.Post(cfg, cfg.ReportUrl!, cfg.BusinessName, AlertEmails.Tag(cfg), address,
            "Family welcome", "Alerts turned on", body, Array.Empty<byte>(), null,
            new System.Collections.Generic.Dictionary<string, string> { ["restart"] = restart ? "1" : "0" },
            b => { resp = b; AlertEmails.ApplyResponse(b); });
        // r.Reached separates a reply that came back failed from no connection at all, and only
        // the second case adds the offline hint.
        if (!r.Ok)
            return "Saved, but the welcome email couldn't be sent just now" +
                (r.Reached ? "" : " (you may be offline)") + ". Press “Send a test email” later to" +
                " check that it reaches them.";

        // A null or unreadable reply gives empty lists, which falls through to the plain success
        // message; asked is checked before stopped, both ignoring case.
        var parts = Parse(resp);
        if (parts.asked.Contains(address, StringComparer.OrdinalIgnoreCase))
            return "We emailed " + address + " to ask. Alerts start again" +
                   " once they tap the link in that email.";
        if (parts.stopped.Contains(address, StringComparer.OrdinalIgnoreCase))
            return address + " asked not to get these emails, so none will be sent.";
        return "✓ Added. A welcome email is on its way to " + address + ".";
    }

    public static string Remove(AppConfig cfg, string address)
    {
        // Success is checked by re-reading the store: the address must be gone, whatever Write
        // returned.
        if (!Write("remove", address) || AlertEmails.Find(address) is not null)
            return "That couldn't be changed. (Windows' permission prompt may have been declined.)";
        return address + " won't get alerts anymore. Alerts still show on this computer.";
    }

    /// <summary>Sends one clearly-labelled test note to the on addresses.</summary>
    public static string SendTest(AppConfig cfg)
    {
        // If no address is on, nothing is posted.
        var sends = AlertEmails.OnAddresses(cfg);
        if (sends.Count == 0) return "No email address is turned on.";
        if (string.IsNullOrWhiteSpace(cfg.ReportUrl))
            return "Sending isn't set up on this computer yet.";

        var who = AlertEmails.PersonName(cfg);
        // When no owner name is saved, the body reads "on this computer".
        var whose = who.Length == 0 ? "this" : AlertEmails.Possessive(who, "this");
        var body = "Hello,\n\nThis is a test of On Spot Scam Check Pro email alerts on " + whose +
            " computer (" + AlertEmails.ComputerLabel(cfg) + ").\n\nIf you can read this, alerts" +
            " will reach you. Nothing is wrong.";
        string? resp = null;
        // Every address that is turned on: the first as the recipient, the rest as copies.
        var r = Reporter.Post(cfg, cfg.ReportUrl!, cfg.BusinessName, AlertEmails.Tag(cfg), sends[0],
            "Family test", "Test email", body, Array.Empty<byte>(),
            sends.Count > 1 ? string.Join(",", sends.Skip(1)) : null, null,
            b => { resp = b; AlertEmails.ApplyResponse(b); });
        if (!r.Ok) return r.Reached ? "The test email couldn't be sent right now. Try again later."
            : "Couldn't send it. Check the internet connection and try again.";
        var parts = Parse(resp);
        // No sent addresses with some stopped means everyone declined; with both lists empty,
        // which includes an empty or unreadable reply, the generic retry message is shown.
        if (parts.sent.Count == 0)
            return parts.stopped.Count > 0
                ? "Everyone on the list has asked not to get these emails."
                : "The test email couldn't be sent right now. Try again later.";

        return "✓ Test email sent to " + string.Join(", ", parts.sent) + ". Check the" +
               " inbox, and the spam folder too." +
               (parts.stopped.Count > 0
                   ? "\n\nNot sent to " + string.Join(", ", parts.stopped) +
                     ": they asked to stop these emails."
                   : "");
    }

    /// <summary>The JSON a report post comes back with, read once for both kinds.</summary>
    static (List<string> sent, List<string> stopped, List<string> asked) Parse(string? json)
    {
        // a, b and c hold sent, stopped and asked, in that order.
        var a = new List<string>(); var b = new List<string>(); var c = new List<string>();
        try
        {
            // An empty reply returns three empty lists, so callers never get null.
            if (string.IsNullOrWhiteSpace(json)) return (a, b, c);
            using var doc = JsonDocument.Parse(json);
            void Each(string n, List<string> into)
            {
                // Missing or non-array properties are skipped, and so are empty strings inside an
                // array.
                if (doc.RootElement.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Array)
                    foreach (var v in e.EnumerateArray())
                        if (v.GetString() is { Length: > 0 } s) into.Add(s);
            }
            // A non-string element makes GetString throw; the catch below then returns whatever
            // was gathered up to that point.
            Each("sent", a); Each("stopped", b); Each("asked", c);
        }
        catch { }
        return (a, b, c);
    }

    /// <summary>Runs the add or remove, elevating only when this is not already admin.</summary>
    static bool Write(string verb, string address, (string name, string computer)? who = null)
    {
        try
        {
            // An admin process writes the store in-process, and a failed or duplicate add comes
            // back as false.
            if (SelfProcess.IsAdministrator())
            {
                if (verb == "add")
                {
                    if (who is not null) AlertEmails.SaveWhoLocal(who.Value.name, who.Value.computer);
                    return AlertEmails.AddLocal(address) == AlertEmails.AddResult.Added;
                }
                return AlertEmails.RemoveLocal(address);
            }
            // The name and PC name go along with an add: the helper writes the
            // shared who-info file too, since a normal account can't.
            var selfArgs = "--alert-email " + verb + " " + Quote(address);
            // The name and computer label go along only with an add, cleaned the same way SaveWho
            // cleans them.
            if (verb == "add" && who is not null)
                selfArgs += " " + Quote(AlertEmails.CleanLabel(who.Value.name)) +
                    " " + Quote(AlertEmails.CleanLabel(who.Value.computer));
            // This blocks until the helper exits and never reads its result, so returning true
            // only means the call did not throw.
            SelfProcess.RunAndWait(Environment.ProcessPath ?? Application.ExecutablePath, selfArgs, true);
            return true;
        }
        catch (Exception ex) { Log.Error("alert email " + verb + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// Wraps one argument in quotes, dropping quote marks and trailing
    /// backslashes so it can't spill into the next argument.
    /// </summary>
    static string Quote(string value) => "\"" + value.Replace("\"", "").TrimEnd('\\') + "\"";

    /// <summary>
    /// Saves the owner's name and PC name, which the welcome and the alert emails
    /// are written with.
    /// </summary>
    public static bool SaveWho(string name, string computer)
    {
        // Both values are cleaned first, and if either comes out empty nothing is written and
        // false is returned.
        var n = AlertEmails.CleanLabel(name);
        var p = AlertEmails.CleanLabel(computer);
        if (n.Length == 0 || p.Length == 0) return false;
        try
        {
            if (SelfProcess.IsAdministrator()) return AlertEmails.SaveWhoLocal(n, p);
            SelfProcess.RunAndWait(Environment.ProcessPath ?? Application.ExecutablePath,
                "--alert-email who " + Quote(n) + " " + Quote(p), true);
            // On the relaunch path, success is confirmed by reading the saved details back and
            // comparing them to the cleaned values.
            var back = AlertEmails.LoadWho();
            return back is not null && back.Name == n && back.Computer == p;
        }
        catch (Exception ex) { Log.Error("alert who: " + ex.Message); return false; }
    }

    /// <summary>
    /// Asks for the owner's name and a label for this computer. Returns null if
    /// they backed out.
    /// </summary>
    public static (string name, string computer)? AskWho(
        string name = "", string computer = "", bool update = false)
    {
        using var f = new Form { Text = "On Spot Scam Check Pro: email alerts", TopMost = true, ShowInTaskbar = true };
        BrandUi.StyleForm(f, 520);
        int pad = BrandUi.S(20), w = BrandUi.S(520) - pad * 2;
        using var titleF = BrandFonts.H2;
        using var bodyF = BrandFonts.Body;
        // update only changes the heading and the button text; the fields and checks are the same.
        var heading = update ? "Update my info" : "Tell your family who this is";
        int titleH = BrandUi.TextHeight(heading, titleF, w);
        int introH = BrandUi.TextHeight("The alert emails will say whose computer they come" +
            " from, so your family knows right away. We never put your" +
            " activation code in an email.", bodyF, w);
        var title = new Label { Text = heading,
            Font = BrandFonts.H2, ForeColor = BrandColors.TextDark, AutoSize = false,
            Bounds = new Rectangle(pad, pad, w, titleH) };
        var intro = new Label { Text = "The alert emails will say whose computer they come" +
            " from, so your family knows right away. We never put your" +
            " activation code in an email.",
            Font = BrandFonts.Body, ForeColor = BrandColors.TextMuted, AutoSize = false,
            Bounds = new Rectangle(pad, title.Bottom + BrandUi.S(8), w, introH) };

        int y = intro.Bottom + BrandUi.S(14);
        // Each call places a label at the current y and moves y below it, so the order of Lab
        // calls sets the top-to-bottom layout; UseMnemonic off shows an & as a literal character.
        Label Lab(string text)
        {
            var l = new Label { Text = text, Font = BrandFonts.BodyBold, ForeColor = BrandColors.TextDark,
                AutoSize = false, UseMnemonic = false, Bounds = new Rectangle(pad, y, w, BrandUi.S(26)) };
            y = l.Bottom + BrandUi.S(2);
            return l;
        }
        var nameLab = Lab("Your name");
        // Both boxes allow up to 60 characters, and the text is cleaned again before use.
        var nameBox = new TextBox { Font = new Font("Segoe UI", 15F), Text = name, MaxLength = 60,
            Bounds = new Rectangle(pad, y, w, BrandUi.S(44)) };
        y = nameBox.Bottom + BrandUi.S(12);
        var compLab = Lab("Name or label for this computer");
        var compBox = new TextBox { Font = new Font("Segoe UI", 15F), Text = computer, MaxLength = 60,
            Bounds = new Rectangle(pad, y, w, BrandUi.S(44)) };
        y = compBox.Bottom + BrandUi.S(4);
        var hint = new Label { Text = "For example: Kitchen laptop, Dad's desktop, Mary's PC.",
            Font = BrandFonts.Small, ForeColor = BrandColors.TextMuted, AutoSize = false,
            UseMnemonic = false, Bounds = new Rectangle(pad, y, w, BrandUi.S(24)) };

        int by = hint.Bottom + BrandUi.S(16);
        int bw = (w - BrandUi.S(12)) / 2;
        var save = new BrandButton { Text = update ? "Save" : "Next", Variant = BrandButton.Kind.Primary,
            Bounds = new Rectangle(pad, by, bw, BrandUi.S(46)) };
        var cancel = new BrandButton { Text = "Cancel", Variant = BrandButton.Kind.Neutral,
            Bounds = new Rectangle(pad + bw + BrandUi.S(12), by, bw, BrandUi.S(46)) };
        // When a check fails, the handler returns without setting DialogResult, so the form stays
        // open with the empty field focused.
        save.Click += (_, _) =>
        {
            if (AlertEmails.CleanLabel(nameBox.Text).Length == 0)
            {
                nameBox.Focus();
                BrandUi.TopMessage("Please type your name.", "On Spot Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (AlertEmails.CleanLabel(compBox.Text).Length == 0)
            {
                compBox.Focus();
                BrandUi.TopMessage("Please type a name for this computer, like Kitchen laptop.",
                    "On Spot Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            f.DialogResult = DialogResult.OK;
            f.Close();
        };
        cancel.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        f.AcceptButton = save;
        f.CancelButton = cancel;
        f.Controls.AddRange(new Control[] { title, intro, nameLab, nameBox, compLab, compBox, hint, save, cancel });
        f.ClientSize = new Size(BrandUi.S(520), save.Bottom + pad);
        f.Shown += (_, _) =>
        {
            f.Activate();
            (nameBox.Text.Length == 0 ? nameBox : compBox).Focus();
        };
        if (f.ShowDialog() != DialogResult.OK) return null;
        // The returned values are cleaned by the same CleanLabel the save button checked, so both
        // are non-empty.
        return (AlertEmails.CleanLabel(nameBox.Text), AlertEmails.CleanLabel(compBox.Text));
    }
}
