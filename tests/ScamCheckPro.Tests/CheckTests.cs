/*
 * Runs CheckForm on a dedicated STA thread. Each test either types text into the paste window or
 * hands the form a snapshot, then pumps messages until a verdict card appears and reads its
 * headline, chip and reason labels from the control tree. The tests cover local verdicts, refusal
 * of blank input, a live-risk hook, merging a checker's HTTP answer, the unreadable-window path,
 * title cleaning, the clipboard guard and payment-page classification. CheckService.RiskNow,
 * CheckRecord and ClipboardGuard.TextCopied are static, so the tests that change them undo the
 * change in a finally block.
 */
using System.Net;
using System.Reflection;

namespace ScamCheckPro.Tests;

/// <summary>
/// "Is this safe?": the paste window as `--check paste` opens it (CheckForm with no snapshot,
/// startWithPaste), the screen window as the screen check opens it, and the copy-and-paste guard.
/// </summary>
public class CheckTests
{
    /// <summary>
    /// A sender domain that imitates a brand, an urgent subject and a gift-card demand. Tests using
    /// it expect a "Scam warning" chip with both a gift-card reason and a sender reason.
    /// </summary>
    const string ScamMail =
        "From: Amazon Support <support@amazon-account-verify.top>\n" +
        "To: you@example.com\n" +
        "Subject: URGENT: Action required on your account\n\n" +
        "Dear Customer,\n" +
        "Your account has been suspended. To restore it, buy two Google Play gift cards today and " +
        "send us the codes IMMEDIATELY, or your account will be closed.\n";

    /// <summary>
    /// Text with no scam signs, giving "Looks OK". The live-risk and checker tests start from this
    /// verdict and show it being raised.
    /// </summary>
    const string CalmNote = "Hi Mum, dinner is at six on Sunday. I'll bring the salad and the kids. Love, Anna";

    /// <summary>
    /// Kept to one sentence so it fits in the picture drawn from it. As typed text and as a picture
    /// it must give the same chip and reasons.
    /// </summary>
    const string ScamSentence = "Your account has been suspended. Verify your account today and pay the fee with Google Play gift cards.";

    /// <summary>
    /// The three parts of a verdict card that ReadCard pulls out for the assertions.
    /// </summary>
    sealed record Card(string Headline, string Chip, List<string> Reasons);

    /// <summary>
    /// Each call loads a fresh config, so a test can change the returned object without affecting
    /// other tests. A test that needs a checker sets CheckEndpointUrl on its own copy.
    /// </summary>
    static AppConfig Cfg()
    {
        var cfg = AppConfig.Load();
        // No lookups on the internet: the site facts are left out, and no checker is set.
        cfg.EnableSiteFacts = false;
        cfg.CheckEndpointUrl = "";
        return cfg;
    }

    /// <summary>Runs code on a thread of its own with a message pump, as the program's UI thread.</summary>
    static void OnUi(Action run)
    {
        // An exception on another thread would not reach the test runner. It is kept here and
        // rethrown on the test thread, wrapping the original as the inner exception.
        Exception? err = null;
        var t = new Thread(() => { try { run(); } catch (Exception ex) { err = ex; } });
        // Windows Forms controls and the clipboard need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // A window stuck on an unanswered dialog fails the test after 120 s instead of hanging the
        // run.
        Assert.True(t.Join(TimeSpan.FromSeconds(120)), "the window hung");
        if (err != null) throw new Exception("on the UI thread: " + err.Message, err);
    }

    /// <summary>
    /// Runs the message loop until done() returns true or ms milliseconds pass, and returns whether
    /// done() came true. The condition is checked before the deadline, so an already-true condition
    /// returns true at once. Passing () =&gt; false makes a fixed wait that still handles messages.
    /// </summary>
    static bool Pump(Func<bool> done, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            // Handles queued messages so the form's own work on this thread can finish and update
            // its controls.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// Lists every descendant control depth-first, each parent before its children, without c
    /// itself.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Finds the card through its reasons list, the first FlowLayoutPanel in the form; null means
    /// no card yet, and Pump polls on that. The list's parent is cast to CardPanel. The headline is
    /// the card's first direct Label, and the chip is the only StatusChip under the card (Single
    /// throws on zero or two). The reasons are the list's labels with leading bullets and spaces
    /// trimmed.
    /// </summary>
    static Card? ReadCard(Form f)
    {
        var list = All(f).OfType<FlowLayoutPanel>().FirstOrDefault();
        if (list == null) return null;
        var card = (CardPanel)list.Parent!;
        return new Card(card.Controls.OfType<Label>().First().Text, All(card).OfType<StatusChip>().Single().Text,
            list.Controls.OfType<Label>().Select(l => l.Text.TrimStart('•', ' ')).ToList());
    }

    /// <summary>The paste job: the text typed in, the picture added the way a pasted or chosen one
    /// is, "Check it now" pressed, and the verdict card read back.</summary>
    static Card PasteCheck(AppConfig cfg, string text, Bitmap? picture = null)
    {
        Card? result = null;
        OnUi(() =>
        {
            // A null snapshot together with startWithPaste opens the paste window.
            using var form = new CheckForm(cfg, null, startWithPaste: true);
            form.Show();
            // A 200 ms pump lets the shown form create and lay out its controls before the test
            // looks them up.
            Pump(() => false, 200);
            // SetShot is private and reached by reflection, so the picture takes the same path as
            // one that was pasted or chosen.
            if (picture != null)
                typeof(CheckForm).GetMethod("SetShot", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [picture]);
            // Single asserts that the paste window has exactly one text box.
            All(form).OfType<TextBox>().Single().Text = text;
            All(form).OfType<BrandButton>().Single(b => b.Text == "Check it now").PerformClick();
            // result is assigned inside the predicate, so the card that ended the wait is the one
            // returned. The check has up to 90 s.
            Assert.True(Pump(() => (result = ReadCard(form)) != null, 90_000), "no verdict card");
        });
        // If no card had been read, the assertion inside OnUi would already have thrown, so result
        // is set here.
        return result!;
    }

    [Fact]
    public void ScamTextGivesAScamWarningWithItsReasonsAndRecordsARiskSignal()
    {
        var card = PasteCheck(Cfg(), ScamMail);

        Assert.Equal("Scam warning", card.Chip);
        Assert.Contains("scam", card.Headline);
        Assert.Contains(card.Reasons, r => r.Contains("gift card", StringComparison.OrdinalIgnoreCase));
        // The sender reason may name the domain or the brand; either passes.
        Assert.Contains(card.Reasons, r => r.Contains("amazon-account-verify.top") || r.Contains("Amazon"));
        // The risk signal must be from the last minute. The ?? "" makes a missing signal fail
        // Contains instead of throwing on null.
        Assert.Contains("found a scam", RiskSignals.Latest(TimeSpan.FromMinutes(1))?.What ?? "");
    }

    [Fact]
    public void OrdinaryNoteLooksOk()
    {
        var card = PasteCheck(Cfg(), CalmNote);

        Assert.Equal("Looks OK", card.Chip);
        // "signs of a scam" is removed first, so a headline using that phrase passes while any
        // other mention of "scam" fails.
        Assert.DoesNotContain("scam", card.Headline.Replace("signs of a scam", ""));
    }

    [Fact]
    public void PictureOfAScamSentenceGivesTheVerdictOfItsTextAndIsSavedWhenSavingIsOn()
    {
        // Both checks share one config, so the only difference between them is text versus
        // picture.
        var cfg = Cfg();
        var asText = PasteCheck(cfg, ScamSentence);
        // Black text on white, drawn into a 1360×200 box with a 20-pixel margin, so the sentence
        // wraps inside the 1400×220 image.
        var shot = new Bitmap(1400, 220);
        using (var g = Graphics.FromImage(shot))
        using (var font = new Font("DejaVu Sans", 22))
        {
            g.Clear(Color.White);
            g.DrawString(ScamSentence, font, Brushes.Black, new RectangleF(20, 20, 1360, 200));
        }
        // Turns on saving of checked text for this test only; the finally block turns it off
        // again.
        CheckRecord.Set(true);
        try
        {
            // With empty text, the verdict can only come from what is read out of the picture.
            var fromPicture = PasteCheck(cfg, "", shot);

            Assert.Equal("Scam warning", asText.Chip);
            Assert.Equal(asText.Chip, fromPicture.Chip);
            // Equal on two lists compares them item by item, in order.
            Assert.Equal(asText.Reasons, fromPicture.Reasons);
            // Earlier runs may have left other saved files in the folder, so the newest "-pasted"
            // file by write time is the one from this check. It holding "gift cards" shows that
            // the text read from the picture is what was saved.
            var saved = new DirectoryInfo(CheckRecord.Folder).GetFiles("*-pasted.txt").OrderBy(f => f.LastWriteTimeUtc).Last();
            Assert.Contains("gift cards", File.ReadAllText(saved.FullName));
        }
        finally { CheckRecord.Set(false); }
    }

    [Fact]
    public void EmptyPasteIsRefusedWithoutChecking()
    {
        string? asked = null;
        OnUi(() =>
        {
            using var form = new CheckForm(Cfg(), null, startWithPaste: true);
            form.Show();
            Pump(() => false, 200);
            // Text that is only spaces counts as empty.
            All(form).OfType<TextBox>().Single().Text = "   ";
            var go = All(form).OfType<BrandButton>().Single(b => b.Text == "Check it now");
            // The refusal is a message box; it is read and closed from inside its own loop.
            using (new System.Threading.Timer(_ => form.BeginInvoke(new Action(() =>
                   {
                       // The timer fires every 300 ms on a pool thread, and BeginInvoke moves the
                       // search onto the UI thread. It runs inside the message box's own loop, so
                       // the box can be found and closed there, which lets PerformClick return.
                       // Any open form other than the check window that has this caption is taken
                       // as the box.
                       foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Text == "Is this safe?").ToList())
                       { asked = box.Text; box.Close(); }
                   })), null, 300, 300))
                go.PerformClick();
            // A short pump after the click lets the window settle before its state is read.
            Pump(() => false, 300);

            // An enabled button with its original text and no verdict card shows that no check was
            // started.
            Assert.True(go.Enabled);
            Assert.Equal("Check it now", go.Text);
            Assert.Null(ReadCard(form));
        });
        // asked is written on the UI thread and read after it ends. If it is null, no message box
        // appeared.
        Assert.Equal("Is this safe?", asked);
    }

    [Fact]
    public void LiveRiskRaisesTheLevelAndIsShownAsAReason()
    {
        // RiskNow is a hook that reports a live risk. It is reset to null in the finally block so
        // later tests see no risk.
        CheckService.RiskNow = () => "Someone is connected to this computer right now (AnyDesk)";
        try
        {
            var card = PasteCheck(Cfg(), CalmNote);

            // The calm note alone gives "Looks OK". The live risk raises it to "Be careful" and
            // comes first among the reasons.
            Assert.Equal("Be careful", card.Chip);
            Assert.StartsWith("Someone is connected to this computer right now (AnyDesk)", card.Reasons[0]);
        }
        finally { CheckService.RiskNow = null; }
    }

    [Fact]
    public void CheckerAnswerIsMergedAndTheLocalCheckRunsWhenTheCheckerIsUnreachable()
    {
        int port;
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Listening on port 0 gets a free port from the system. The probe listener is then stopped
        // so that HttpListener can bind that port.
        probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var cfg = Cfg();
        cfg.CheckEndpointUrl = "http://localhost:" + port + "/check";
        cfg.CheckEndpointToken = "shop-token";
        // Ask-first without preapproval would normally need consent. The "yes" written to
        // check-consent.txt in Log.UserDir is what this test relies on for the request to go out.
        cfg.CheckAskFirst = true;
        cfg.CheckConsentPreapproved = false;
        Directory.CreateDirectory(Log.UserDir);
        File.WriteAllText(Path.Combine(Log.UserDir, "check-consent.txt"), "yes");

        string? token = null, sent = null;
        using (var checker = new HttpListener())
        {
            // HttpListener prefixes must end with a slash.
            checker.Prefixes.Add("http://localhost:" + port + "/check/");
            checker.Start();
            // Serves exactly one request. GetContext blocks until the form's request arrives.
            var serve = Task.Run(() =>
            {
                var ctx = checker.GetContext();
                token = ctx.Request.Headers["X-ScamCheckPro-Token"];
                sent = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // A danger-level answer with the checker's own headline and reason.
                var answer = System.Text.Encoding.UTF8.GetBytes(
                    "{\"level\":\"danger\",\"headline\":\"The checker found a scam\",\"reasons\":[\"The checker's own reason\"]}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            });
            // The note is calm when checked locally, so a "Scam warning" here can only come from
            // the checker. Its headline replaces the local one, and its reason comes first.
            var merged = PasteCheck(cfg, CalmNote);
            // Waits up to 5 s for the server task so that token and sent are filled in before they
            // are read.
            serve.Wait(5000);

            Assert.Equal("shop-token", token);
            Assert.Contains("dinner is at six", sent);
            Assert.Equal("Scam warning", merged.Chip);
            Assert.Equal("The checker found a scam", merged.Headline);
            Assert.Equal("The checker's own reason", merged.Reasons[0]);
        }

        // The listener was disposed at the end of the using block, so this request to the same
        // address fails. The local check must still give the scam verdict and its gift-card
        // reason.
        var local = PasteCheck(cfg, ScamMail);

        Assert.Equal("Scam warning", local.Chip);
        Assert.Contains(local.Reasons, r => r.Contains("gift card", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void ScreenCheckOfAWindowThatCanNotBeReadSaysItCouldNotCheck()
    {
        Card? card = null;
        OnUi(() =>
        {
            // What the screen check takes on a machine where the window can't be captured or read.
            var snap = ScreenCapture.Take(IntPtr.Zero);
            // A zero handle names no window. With startWithPaste false the form opens straight on
            // the snapshot rather than on the paste box.
            using var form = new CheckForm(Cfg(), snap, startWithPaste: false);
            form.Show();
            Assert.True(Pump(() => (card = ReadCard(form)) != null, 30_000), "no card before the watchdog");
        });

        // An unreadable window gives "Not sure" with a headline that starts "We couldn't", not a
        // verdict.
        Assert.Equal("Not sure", card!.Chip);
        Assert.StartsWith("We couldn't", card.Headline);
    }

    /// <summary>
    /// A browser's " - name" suffix is removed, including extra page-count and profile parts and a
    /// zero-width space. A title that is only a browser name becomes empty. Another program's
    /// suffix is kept unchanged.
    /// </summary>
    [Theory]
    [InlineData("Your parcel is waiting - Google Chrome", "Your parcel is waiting")]
    [InlineData("Pay now and 2 more pages - Personal - Microsoft\u200b Edge", "Pay now")]
    [InlineData("Mozilla Firefox", "")]
    [InlineData("Budget - Excel", "Budget - Excel")]
    public void CleanTitleDropsTheAppOrBrowserSuffix(string title, string clean) =>
        Assert.Equal(clean, CheckService.CleanTitle(title));

    [Fact]
    public void ClipboardGuardStopsAHiddenCommandFromAnUnknownSiteAndLetsItPassFromASafeOne()
    {
        var cfg = Cfg();
        cfg.CommandSafeSites = ["helpdesk.example"];
        // A command line with a hidden window and an encoded argument, the shape the guard is
        // meant to stop.
        var command = "powershell -w hidden -enc SQBFAFgAIAAoAGkAdwByACAAaAB0AHQAcAA6AC8ALwB4ACkA";
        var copied = new List<string>();
        // TextCopied is static and raised for each copy the guard sees. The handler is removed in
        // the finally block.
        Action<string, nint> seen = (text, _) => copied.Add(text);
        ClipboardGuard.TextCopied += seen;
        try
        {
            OnUi(() =>
            {
                using var ui = new Form();
                // Reading Handle creates the window handle before the guard is built on this form.
                _ = ui.Handle;
                using var guard = new ClipboardGuard(cfg, ui);

                Copy(command, "https://www.helpdesk.example/fix");
                // First waits for the guard to see the copy, then 600 ms more so any change it
                // would make has time to happen. The command must still be on the clipboard.
                Pump(() => copied.Count == 1, 5000);
                Pump(() => false, 600);
                Assert.Equal(command, Clipboard.GetText());

                Copy(command, "https://verify-human.example/captcha");
                // From a host that is not listed, the guard must replace the clipboard text within
                // 5 s.
                Assert.True(Pump(() => Clipboard.GetText() != command, 5000), "the command was left on the clipboard");
                Assert.DoesNotContain("powershell", Clipboard.GetText());
                // There must be exactly one notice. It names the host alone, without scheme or
                // path.
                var notice = Application.OpenForms.Cast<Form>().Single(f => f.Text.EndsWith("Copy-and-paste trick"));
                Assert.Contains(All(notice).OfType<Label>(), l => l.Text == "verify-human.example");
                notice.Close();
            });
        }
        finally { ClipboardGuard.TextCopied -= seen; }
        // Both copies were reported, in order. Only the first two items are compared.
        Assert.Equal(new[] { command, command }, copied.Take(2));
    }

    [Fact]
    public void APaymentAppsAddressIsAMoneyTransferPageOnlyWhileAnAttackMayBeUnderWay()
    {
        // Assert.Same checks reference identity with the Transfer instance. The page title may be
        // empty. Without a risk context the same address gives null.
        Assert.Same(PaymentPages.Transfer, PaymentPages.Classify("https://venmo.com/u/someone", "Venmo", riskContext: true));
        Assert.Same(PaymentPages.Transfer, PaymentPages.Classify("https://cash.app/$someone", "", riskContext: true));
        Assert.Null(PaymentPages.Classify("https://venmo.com/u/someone", "Venmo", riskContext: false));
    }

    /// <summary>Copies text the way a browser does: with an HTML part that names the page.</summary>
    static void Copy(string text, string page)
    {
        // Text plus an HTML part whose header carries SourceURL. The guard reads the page's
        // address from that header.
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        data.SetData(DataFormats.Html, "Version:0.9\r\nSourceURL:" + page + "\r\n<html><body>" + text + "</body></html>");
        // true keeps the data on the clipboard after this process exits.
        Clipboard.SetDataObject(data, true);
    }
}
