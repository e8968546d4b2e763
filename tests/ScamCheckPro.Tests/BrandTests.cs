/*
 * Builds the program's brand windows under a real WinForms message loop and checks their visible
 * labels, button texts and what clicks do. Small helpers walk the control tree, read the text of
 * visible controls in tree order, and click a button found by its text. Calls that open modal
 * dialogs are wrapped in Answer, whose timer feeds steps to the topmost visible form while the
 * dialog's own loop runs. The saved PIN is cleared before and after the one test that sets it.
 */
using System.Reflection;
using System.Windows.Forms;

namespace ScamCheckPro.Tests;

/// <summary>
/// The brand windows, built the way the program builds them and shown under Xvfb: what a person
/// sees on them and what their buttons do. Modal dialogs are answered by a UI timer.
/// </summary>
public class BrandTests
{
    /// <summary>
    /// local picks the inside service-area mode, which the tests expect to bring up the business's
    /// own help choices.
    /// </summary>
    private static AppConfig Cfg(bool local) => new()
    {
        ServiceAreaMode = local ? "inside" : "outside", BusinessName = "Test Techs", BusinessPhone = "(555) 010-0123",
    };

    /// <summary>
    /// Depth first: each control is followed by its own descendants, and the root is left out.
    /// Assert.Equal on button lists depends on this order.
    /// </summary>
    private static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Hidden controls are skipped, so each check sees only the layout that is showing.
    /// </summary>
    private static List<string> Seen<T>(Control f) where T : Control =>
        All(f).OfType<T>().Where(c => c.Visible).Select(c => c.Text).ToList();

    /// <summary>
    /// Single fails the test when no visible button, or more than one, carries the text.
    /// </summary>
    private static void Click(Control f, string text) =>
        All(f).OfType<Button>().Single(b => b.Visible && b.Text == text).PerformClick();

    /// <summary>Shows the form and lets it lay out and paint.</summary>
    private static T Shown<T>(T f) where T : Form
    {
        if (!f.Visible) f.Show();
        // Processes pending layout and paint messages so the controls are in their shown state
        // before the asserts.
        Application.DoEvents();
        return f;
    }

    /// <summary>
    /// Answers the dialogs that the next call opens: each step gets the newest open form and
    /// returns true once it has dealt with it. Dispose it when the call returns.
    /// </summary>
    private static System.Windows.Forms.Timer Answer(params Func<Form, bool>[] steps)
    {
        var queue = new Queue<Func<Form, bool>>(steps);
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // The timer ticks only while a message loop runs, and the modal dialog's own loop provides
        // one during the wrapped call.
        t.Tick += (_, _) =>
        {
            // Relies on newer forms coming later in OpenForms, so the last visible one is the
            // dialog on top.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            // A dialog that never turns up as expected is closed, so the test fails instead of hanging.
            if (DateTime.UtcNow > deadline) { top?.Close(); return; }
            // A step that returns false, for example because its heading hasn't appeared yet,
            // stays queued and is tried again 150 ms later.
            if (queue.Count > 0 && top != null && queue.Peek()(top)) queue.Dequeue();
            if (queue.Count == 0) t.Stop();
        };
        t.Start();
        return t;
    }

    private static Func<Form, bool> TypePin(string heading, string pin) => f =>
    {
        // Finds the right dialog by its heading. Single assumes the PIN dialog holds exactly one
        // text box.
        if (!Seen<Label>(f).Contains(heading)) return false;
        All(f).OfType<TextBox>().Single().Text = pin;
        Click(f, "OK");
        return true;
    };

    [Fact]
    public void ScamNowGuideShowsTheStepsAndCheckMyProgramsClosesIt()
    {
        // ShowNow doesn't return the form, so the test looks it up among the open forms.
        ScamNowForm.ShowNow(Cfg(local: false), null, null);
        var f = Shown(Application.OpenForms.OfType<ScamNowForm>().Single());
        Assert.Equal("Think you're being scammed?", All(f).OfType<GradientHeader>().Single().TitleText);
        Assert.Contains("It's OK to hang up on anyone.", Seen<Label>(f));
        Assert.Contains("Don't pay, and don't read out codes", Seen<Label>(f));
        Assert.Equal(new[] { "Open Wi-Fi settings (turn Wi-Fi off)", "Check my programs", "Open ReportFraud.ftc.gov" },
            Seen<BrandButton>(f));
        Click(f, "Check my programs");
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void BlockNoticeOffersOpenAnywayOnlyForAnOrdinarySite()
    {
        var asked = new List<string>();
        using var site = Shown(new BlockNotice("site", "scam-example.test", Cfg(local: false), h => { asked.Add(h); return false; }));
        Assert.Contains("You're safe — we stopped it", Seen<Label>(site));
        Assert.Contains("scam-example.test", Seen<Label>(site));
        Assert.Equal(new[] { "I know this site: open it anyway", "OK, close this" }, Seen<BrandButton>(site));
        // A refused "open anyway" leaves the notice up.
        Click(site, "I know this site: open it anyway");
        // The callback got the host name exactly once.
        Assert.Equal(new[] { "scam-example.test" }, asked);
        Assert.True(site.Visible);
        Click(site, "OK, close this");
        Assert.True(site.IsDisposed);

        // With the inside mode, a notice for this host offers sending it to the business in place
        // of opening it anyway.
        using var remote = Shown(new BlockNotice("site", "download.anydesk.com", Cfg(local: true), _ => true));
        Assert.Equal(new[] { "Send to Test Techs for help", "OK, close this" }, Seen<BrandButton>(remote));
    }

    [Fact]
    public void PinIsChosenTwiceThenAskedForBeforeAProtectedAction()
    {
        var cfg = Cfg(local: false);
        // Clearing first makes "set" start by choosing a PIN instead of asking for an existing
        // one.
        TechPin.Clear();
        try
        {
            // The third step closes the form that follows the two PIN entries, picked out by its
            // window title.
            using (Answer(TypePin("Choose a PIN", "2468"), TypePin("Type the PIN again", "2468"),
                       f => { if (f.Text != "Lumivale Scam Check Pro") return false; f.Close(); return true; }))
                PinActions.Run(cfg, "set");
            Assert.True(TechPin.IsSet);

            // The typed PIN matches the one chosen, so Ask returns true.
            using (Answer(TypePin("Enter the PIN", "2468")))
                Assert.True(TechPin.Ask(cfg, "open a blocked website"));
        }
        // Any other test that meets a set PIN would wait on its dialog.
        finally { TechPin.Clear(); }
    }

    [Fact]
    public void AccountSignInLetsThePersonTypeACodeInstead()
    {
        List<string>? buttons = null;
        AccountSignIn.Outcome? outcome;
        using (Answer(f =>
               {
                   // The buttons are read inside the step because the dialog is gone once Ask
                   // returns.
                   if (!Seen<Label>(f).Contains("Activate On Spot Scam Check Pro")) return false;
                   buttons = Seen<BrandButton>(f);
                   Click(f, "I have an activation code");
                   return true;
               }))
            outcome = AccountSignIn.Ask(Cfg(local: false), first: true);
        Assert.Equal(new[] { "Email me a code", "I have an activation code", "I need to signup for a subscription" }, buttons);
        Assert.Equal(new AccountSignIn.Outcome(null, true), outcome);
    }

    [Fact]
    public void GetHelpOffersBookingCallingAndTheRemoteAppInTheServiceArea()
    {
        using var local = Shown(new GetHelpForm(Cfg(local: true)));
        Assert.Contains("Schedule a time we can help", Seen<Label>(local));
        Assert.Equal(new[] { "Book online", "Call (555) 010-0123", "Download our Remote App" }, Seen<BrandButton>(local));

        using var away = Shown(new GetHelpForm(Cfg(local: false)));
        Assert.Contains("Ask someone you trust", Seen<Label>(away));
        // Outside the area, the form shows advice text only and no buttons.
        Assert.Empty(Seen<BrandButton>(away));
    }

    [Fact]
    public void WarningBannerListsTheReasonsAndHandsTheSignatureBackWhenDismissed()
    {
        string? dismissed = null;
        using var banner = new WarningBanner(Cfg(local: false), s => dismissed = s);
        banner.ShowScam("sig-1", new List<string> { "Asks you to call a number", "Says your account is locked" }, web: false);
        Shown(banner);
        Assert.Equal("This email looks like a scam", All(banner).OfType<GradientHeader>().Single().TitleText);
        Assert.Contains("Don't reply, click, or call", Seen<Label>(banner));
        Assert.Contains("Says your account is locked", Seen<Label>(banner));
        // A second warning reuses the window with the new words.
        banner.ShowScam("sig-2", new List<string>(), web: true);
        Assert.Equal("This page may be a scam", All(banner).OfType<GradientHeader>().Single().TitleText);
        Assert.Single(All(banner).OfType<GradientHeader>());
        Click(banner, "I understand — close");
        // The callback receives the signature of the warning on screen when it closed, not the
        // first one.
        Assert.Equal("sig-2", dismissed);
        Assert.False(banner.Visible);
        // Alt+F4 (the system's close command) counts as understood, and the window stays for the next warning.
        banner.ShowScam("sig-3", new List<string>(), web: false);
        // WndProc is protected, so reflection delivers the close command straight to the form, as
        // the system menu would.
        typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(banner, new object[] { Message.Create(banner.Handle, 0x0112, (IntPtr)0xF060, IntPtr.Zero) });
        Application.DoEvents();
        Assert.Equal("sig-3", dismissed);
        Assert.False(banner.IsDisposed);
    }

    [Fact]
    public void SessionBannerWarnsOfALiveSessionAndOnlyNotesSupport()
    {
        using var host = new Form();
        using var watch = new RemoteSessionWatch(Cfg(local: true), host);
        using var banner = new SessionBanner(watch, Cfg(local: true));
        banner.ShowState(new RemoteSessionWatch.State(RemoteSessionWatch.Kind.Live, "AnyDesk", "anydesk", new[] { 4242 }));
        Shown(banner);
        Assert.Contains("Someone can see and control your computer", Seen<Label>(banner));
        Assert.Equal(new[] { "Disconnect now", "I know this person" }, Seen<BrandButton>(banner));

        banner.ShowState(new RemoteSessionWatch.State(RemoteSessionWatch.Kind.Support, "Instant Housecall", null, new[] { 4243 }));
        // The banner is already visible, so only the pending messages need processing.
        Application.DoEvents();
        Assert.Contains("Test Techs is connected", Seen<Label>(banner));
        Assert.Empty(Seen<BrandButton>(banner));
    }

    [Fact]
    public void EscapeOverlaySaysYoureSafeAndClosesOnOk()
    {
        using var f = Shown(new EscapeOverlay(Cfg(local: false), 0, auto: true));
        Assert.Equal("Fake virus warning closed", All(f).OfType<GradientHeader>().Single().TitleText);
        Assert.Contains("You're safe — we closed it", Seen<Label>(f));
        Assert.Contains("Don't call any phone number it showed.", Seen<Label>(f));
        Assert.Equal(new[] { "I'm OK now" }, Seen<BrandButton>(f));
        Click(f, "I'm OK now");
        Assert.Equal(DialogResult.OK, f.DialogResult);
    }

    [Fact]
    public void HintBannerSitsAtTheTopOfTheScreenUntilHidden()
    {
        using var hint = new HintBanner(Cfg(local: false));
        hint.ShowNear();
        Application.DoEvents();
        var wa = Screen.PrimaryScreen!.WorkingArea;
        Assert.True(hint.Visible);
        // The banner's top must be within 20 pixels of the work area's top, and its centre within
        // 2 pixels of the work area's horizontal centre.
        Assert.InRange(hint.Top, wa.Top, wa.Top + 20);
        Assert.InRange(hint.Left + hint.Width / 2, wa.Left + wa.Width / 2 - 2, wa.Left + wa.Width / 2 + 2);
        hint.HideBanner();
        Assert.False(hint.Visible);
    }

    [Fact]
    public void LicenseNoticeSaysTheSubscriptionIsPastDue()
    {
        using var f = Shown(new LicenseNotice(Cfg(local: true)));
        Assert.Contains("Your subscription is past due", Seen<Label>(f));
        Assert.Contains("To renew, call Test Techs: (555) 010-0123", Seen<Label>(f));
        Click(f, "OK");
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void TabStripRaisesChangedOnlyOnAClick()
    {
        using var host = new Form { ClientSize = new Size(640, 100) };
        var tabs = new TabStrip { Items = new[] { "Protection\nOn", "Flagged programs\n2", "Device settings\nOK", "Manual checks" }, Size = new Size(640, 70) };
        host.Controls.Add(tabs);
        Shown(host);
        var seen = new List<(int Arg, int Selected)>();
        tabs.Changed += i => seen.Add((i, tabs.Selected));

        // Set from code: the highlight moves, but Changed stays silent.
        tabs.Selected = 3;
        Assert.Empty(seen);

        var click = typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // OnMouseClick is protected, so it is called through reflection. At unit scale, x 240
        // falls in tab 1 (170 to 315) and y 40 in its band (10 to 65). Tab 1 differs from the
        // selected tab 3, so the click counts.
        click.Invoke(tabs, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 640 * 3 / 8, 40, 0) });
        // The pair (1, 1) shows that Selected already held the new tab when the handler ran.
        Assert.Equal(new[] { (1, 1) }, seen);
    }

    [Fact]
    public void OpenAnywayIsRefusedForRemoteCryptoAndSpyBlocks()
    {
        foreach (var refused in new[] { ToolCatalog.Remote, ToolCatalog.Crypto, ToolCatalog.Spy })
            Assert.False(BlockWording.AllowsOpenAnyway(refused), refused);
        // A block with no category (null) also allows opening anyway.
        foreach (var allowed in new[] { ToolCatalog.Ssh, ToolCatalog.Browser, ToolCatalog.Pup, null })
            Assert.True(BlockWording.AllowsOpenAnyway(allowed), allowed);

        Assert.False(BlockWording.For("site", "anydesk.com").CanOpenAnyway);
        Assert.True(BlockWording.For("site", "scam-example.test").CanOpenAnyway);
        // An app block refuses opening anyway, even for a host that is allowed as a site.
        Assert.False(BlockWording.For("app", "scam-example.test").CanOpenAnyway);
    }
}
