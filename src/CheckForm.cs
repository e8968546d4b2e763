namespace ScamCheckPro;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>The one scam-checking window (the “Is this safe?” button).
/// Screen mode: shows a small screenshot preview and the analysed window,
/// then the verdict card. Paste mode: a text box with a working right-click
/// Paste, and an optional screenshot the visitor can paste or pick from a file.</summary>
internal sealed class CheckForm : Form
{
    private readonly AppConfig _cfg;
    private readonly ScreenSnapshot _snap;
    private readonly Panel _body;
    private TextBox _box;
    private Bitmap _shot;
    private bool _checkedShot;

    // The screen analysis can finish before the form is disposed, or the other
    // way round — who disposes the snapshot depends on which.
    private bool _taskStarted, _taskDone, _formGone, _resultShown;
    private System.Windows.Forms.Timer _watchdog;
    private readonly object _lock = new();

    private const int FormW = 600, FormH = 680, CardW = 568,
                      InnerW = 532;

    private string _pasted = "";
    private string _draft = "";

    public CheckForm(AppConfig cfg, ScreenSnapshot snap, bool startWithPaste = false)
    {
        // First thing that needs the mailbox: register where its own addresses
        // come from now, not at launch.
        if (MailRead.OwnSource == null)
            MailRead.OwnSource = () => AccountEmails.Find(null).Select(x => x.Address);
        _cfg = cfg;
        _snap = snap;
        BrandUi.StyleForm(this, FormW, FormH);
        Text = "Is this safe? — " + Biz;

        _body = new Panel { Dock = DockStyle.Fill, BackColor = BrandColors.Page };
        Controls.Add(_body);
        Controls.Add(new GradientHeader
        {
            TitleText = "Is this safe?",
            SubtitleText = snap == null && startWithPaste
                ? "We check a message, web address or screenshot for you"
                : "We check the email or website on your screen",
        });

        if (_snap != null) ShowChecking();                 // screen mode: check what's open
        else if (startWithPaste) ShowPaste();              // button shown with a link/code on the clipboard
        else ShowNothing();
    }

    /// <summary>
    /// A blank business name falls back to a fixed name everywhere Biz is shown.
    /// </summary>
    private string Biz => string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Northwind Helpdesk" : _cfg.BusinessName;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Analysis starts here, not in the constructor, because CloudAllowed may show a consent
        // prompt owned by this form, which must already be on screen.
        if (_snap != null) StartScreenAnalysis();
    }

    // ---------- screen mode ----------

    private void ShowChecking()
    {
        ClearBody();
        var c = Card(16, 536);
        c.Controls.Add(BrandUi.CardLabel("Checking what's on your screen…", BrandFonts.H2, BrandColors.TextDark,
            18, 18, InnerW, 32));
        var what = BrandUi.CardLabel(WhatLine(), BrandFonts.Body, BrandColors.TextMuted, 18, 54, InnerW, 28);
        what.AutoEllipsis = true;
        c.Controls.Add(what);
        if (_snap?.Image != null)
            c.Controls.Add(Thumb(_snap.Image, 18, 90, InnerW, 330));
        c.Controls.Add(new BusyBar { Location = BrandUi.Pt(18, 438), Size = BrandUi.Sz(InnerW, 8) });
        // The sentence about sending a picture appears only when an endpoint is configured.
        var note = string.IsNullOrWhiteSpace(_cfg.CheckEndpointUrl) ? "" :
            " A picture of your screen goes to " + Biz + "'s secure checker, which doesn't keep a copy.";
        c.Controls.Add(BrandUi.CardLabel("This takes a few seconds. Nothing on your computer is changed." + note,
            BrandFonts.Small, BrandColors.TextMuted, 18, 458, InnerW, 64));
        _body.Controls.Add(c);
    }

    private void ShowNothing()
    {
        ClearBody();
        var c = Card(16, 334);
        c.Controls.Add(new GlyphBadge { Ring = System.Drawing.ColorTranslator.FromHtml("#E6F0FA"), Glyph = BrandColors.Primary, Symbol = "?",
            Location = BrandUi.Pt(18, 18), Size = BrandUi.Sz(64, 64) });
        c.Controls.Add(BrandUi.CardLabel("Open what you want checked", BrandFonts.H1, BrandColors.TextDark,
            96, 30, 454, 40));
        c.Controls.Add(BrandUi.CardLabel("Open the email or website you're worried about so it's showing on your screen. Then press the blue “Is this safe?” button in the bottom-right corner.",
            BrandFonts.Body, BrandColors.TextMuted, 18, 100, InnerW, 96));
        var paste = Btn("Paste a link or message instead", BrandButton.Kind.Secondary, 18, 208, InnerW);
        // Build the text box after the click has been handled, never during it.
        paste.Click += (_, _) => BeginInvoke(ShowPaste);
        var close = Btn("Close", BrandButton.Kind.Neutral, 18, 268, InnerW);
        close.Click += (_, _) => Close();
        c.Controls.Add(paste); c.Controls.Add(close);
        _body.Controls.Add(c);
    }

    // ---------- paste mode ----------

    private void ShowPaste()
    {
        // Entering paste mode: a late screen result must not repaint over it.
        _watchdog?.Stop();
        _resultShown = true;
        // The typed text survives every rebuild of this screen, for example adding or removing a
        // screenshot.
        if (_box != null && !_box.IsDisposed) _draft = _box.Text;
        ClearBody();
        var c = Card(16, 536);
        c.Controls.Add(BrandUi.CardLabel("Paste the message or web address, or add a screenshot.",
            BrandFonts.H2, BrandColors.TextDark, 18, 18, InnerW, 58));
        _box = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.Vertical, Font = BrandFonts.Body,
            BorderStyle = BorderStyle.FixedSingle,
            Location = BrandUi.Pt(18, 82), Size = BrandUi.Sz(InnerW, 170),
            Text = _draft, AccessibleName = "The message or web address to check",
        };
        _box.KeyDown += (_, e) =>
        {
            // An image copied to the clipboard: let it become a screenshot, and
            // stop the text box pasting text in its place.
            if ((e.Control && e.KeyCode == Keys.V || e.Shift && e.KeyCode == Keys.Insert) && ClipboardHasPicture())
            {
                e.SuppressKeyPress = true; e.Handled = true;
                // Never synchronously: this is inside the text box's own input
                // pass, and rebuilding the screen in the middle of it would
                // dispose the box that is handling the key.
                BeginInvoke(() => SetShot(ClipboardPicture()));
            }
        };
        c.Controls.Add(_box);
        if (_shot == null)
        {
            var shotBtn = Btn("Add a screenshot", BrandButton.Kind.Secondary, 18, 266, InnerW);
            // Deferred out of the button's own input pass: the file dialog is
            // modal and picking a file rebuilds this screen.
            shotBtn.Click += (_, _) => BeginInvoke(PickShot);
            c.Controls.Add(shotBtn);
        }
        else
        {
            var preview = Thumb(_shot, 18, 262, 150, 96);
            preview.AccessibleName = "The screenshot to check";
            c.Controls.Add(preview);
            c.Controls.Add(BrandUi.CardLabel("Screenshot added", BrandFonts.BodyBold, BrandColors.TextDark,
                182, 266, 368, 28));
            var remove = Btn("Remove the screenshot", BrandButton.Kind.Neutral, 182, 300, 368);
            remove.Click += (_, _) => BeginInvoke(() => SetShot(null));
            c.Controls.Add(remove);
        }
        var go = Btn("Check it now", BrandButton.Kind.Primary, 18, 372, InnerW);
        go.Click += (_, _) => RunPaste(go);
        c.Controls.Add(go);
        c.Controls.Add(BrandUi.CardLabel(
            "Tip: right-click a link and choose “Copy link,” then paste it above. " +
            "For a screenshot, press the Windows key + Shift + S, then Ctrl+V in the box above, "
            + "or click “Add a screenshot” to pick a picture.",
            BrandFonts.Small, BrandColors.TextMuted, 18, 432, InnerW, 92));
        _body.Controls.Add(c);
        // Focus only once the current message has been handled: focus set on a
        // form that isn't shown yet is lost.
        if (IsHandleCreated)
            BeginInvoke(() =>
            {
                // The box may already have been replaced or disposed by the time this queued focus
                // runs.
                try { _box?.Focus(); _box?.Select(_box.TextLength, 0); } catch { }
            });
        else Shown += (_, _) => { try { _box?.Focus(); } catch { } };
    }

    private static bool ClipboardHasPicture()
    {
        // The clipboard can be held by another process and throw. That is treated as no picture.
        try { return Clipboard.ContainsImage(); } catch { return false; }
    }

    private static Bitmap ClipboardPicture()
    {
        try
        {
            // The clipboard image is released once Fit has made its own copy.
            using var img = Clipboard.GetImage();
            return img == null ? null : Fit(img);
        }
        catch (Exception ex) { Log.Error("paste picture: " + ex.Message); return null; }
    }

    /// Private copy, resized so neither side is bigger than 4000 pixels (plenty to
    /// read a screenshot of a page, and small enough to send and to OCR fast).
    private static Bitmap Fit(Image img)
    {
        // Only shrinks, never enlarges. Example: 8000×6000 gives scale 0.5, which makes 4000×3000.
        // 1200×900 gives 4000/1200 > 1, so the scale clamps to 1.0 and the size is kept.
        var scale = Math.Min(1.0, 4000d / Math.Max(img.Width, img.Height));
        // Max(1, …) keeps extreme shapes drawable. Example: 10000×2 scales by 0.4 to 4000×0.8,
        // which becomes 4000×1 instead of a zero height.
        int w = Math.Max(1, (int)(img.Width * scale)), h = Math.Max(1, (int)(img.Height * scale));
        var b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(b);
        // The 24bpp target has no alpha, so transparent areas of a PNG come out white rather than
        // black.
        g.Clear(Color.White);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, 0, 0, w, h);
        return b;
    }

    private void PickShot()
    {
        try
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Pick the screenshot to check",
                Filter = "Pictures (*.png; *.jpg; *.jpeg; *.bmp; *.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                InitialDirectory = ScreenshotsFolder(),
                RestoreDirectory = true,
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The size is checked on disk before any decode, so an oversized file is refused
            // without being read.
            if (new FileInfo(dlg.FileName).Length > 30_000_000L) { BrandUi.TopMessage("That picture is too big. Pick a screenshot instead.", "Is this safe?", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Decode into a copy and release the file, so OCR and sending don't
            // need to be told to wait until its handle is let go.
            Bitmap shot;
            // The decode and the copy happen inside the using block. An image read from a stream
            // needs that stream open, so the copy made by Fit is what outlives it.
            using (var stream = File.OpenRead(dlg.FileName))
            using (var src = Image.FromStream(stream))
                shot = Fit(src);
            SetShot(shot);
        }
        catch (Exception ex)
        {
            Log.Error("pick screenshot: " + ex.Message);
            BrandUi.TopMessage("That picture couldn't be opened. Try a screenshot instead (a .png or .jpg file).",
                "Is this safe?", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private static string ScreenshotsFolder()
    {
        try
        {
            var pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var shots = Path.Combine(pics, "Screenshots");
            // This falls back to Pictures when there is no Screenshots folder. An empty string
            // leaves the dialog at its default folder.
            return Directory.Exists(shots) ? shots : pics;
        }
        catch { return ""; }
    }

    private void SetShot(Bitmap bmp)
    {
        // Removing a screenshot when there is none would only rebuild the same screen.
        if (bmp == null && _shot == null) return; // re-render with nothing to do is a no-op
        var old = _shot;
        _shot = bmp;
        ShowPaste();
        // The old bitmap is disposed only after ShowPaste has replaced the preview that was
        // painting it. Disposing it first would leave a live PictureBox holding a disposed image.
        try { old?.Dispose(); } catch { }
    }

    private void StartScreenAnalysis()
    {
        var snap = _snap;
        var allowCloud = CloudAllowed();
        // This is set under the lock before the task is queued, so a Dispose arriving at any point
        // afterwards leaves the snapshot to the task.
        lock (_lock) _taskStarted = true;
        // Text recognition normally takes a couple of seconds, but a picture of
        // a scam page can be slow to decode and read. Never leave the visitor
        // staring at the spinner.
        _watchdog = new System.Windows.Forms.Timer { Interval = 40_000 };
        _watchdog.Tick += (_, _) =>
        {
            // Stopping first makes the timeout show only once, even if the timer ticks again.
            _watchdog?.Stop();
            ShowScreenResult(Problem("It took too long to check this."));
        };
        _watchdog.Start();
        Task.Run(() =>
        {
            CheckService.Verdict v;
            try
            {
                ScreenCapture.Enrich(snap);
                v = CheckService.AnalyzeScreen(_cfg, snap, allowCloud);
                // A record is saved only when analysis completes. The failure path logs instead.
                CheckRecord.Save("is-this-safe", "Is this safe? (screen)\r\nWindow: " + snap.Title
                    + " (" + snap.Process + ")\r\n" + v.Diag, snap.Text);
            }
            catch (Exception ex) { Log.Error("screen analysis: " + ex); v = Problem("Something went wrong while checking."); }
            finally
            {
                // Whichever side of the dispose race this lands on, the
                // snapshot must be released.
                lock (_lock)
                {
                    _taskDone = true;
                    // This is the other half of the race in Dispose. The form closed while
                    // analysis ran, so the task owns the snapshot now.
                    if (_formGone) snap.Dispose();
                }
            }
            // The result is posted after the finally block, so it is shown after ownership of the
            // snapshot is settled.
            Post(() => ShowScreenResult(v));
        });
    }

    private void ShowScreenResult(CheckService.Verdict v)
    {
        // _resultShown is also set by ShowPaste, so a late result cannot replace paste mode or a
        // result the watchdog already drew.
        if (IsDisposed || _resultShown) return; // the watchdog may already have shown one
        _resultShown = true;
        _watchdog?.Stop();
        ShowResultSafe(v, true);
    }

    private void RunPaste(BrandButton go)
    {
        var text = _box?.Text.Trim() ?? "";
        if (text.Length == 0 && _shot == null)
        {
            BrandUi.TopMessage("Paste a message or web address first, or add a screenshot.",
                "Is this safe?", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _box?.Focus();
            // An empty box with no screenshot never starts a check.
            return;
        }
        _pasted = text;
        _draft = text;
        _checkedShot = _shot != null;
        // The vision pass can read its own private copy on a background thread;
        // it's a copy, so closing this screen (or replacing the shot) during the
        // check can't leave a Graphics drawing into a disposed image.
        var copy = _shot == null ? null : new Bitmap(_shot);
        var allowCloud = CloudAllowed();
        // The button is never re-enabled. The finished check replaces this whole screen, and until
        // then a second click cannot start another run.
        go.Enabled = false; go.Text = "Checking…";
        Task.Run(() =>
        {
            CheckService.Verdict v;
            try
            {
                var input = text;
                System.Func<string> sendShot = null;
                ScreenSnapshot holder = null;
                if (copy != null)
                {
                    // The words in the shot join the same scan as what was
                    // pasted, so a scam page saved as an image is still caught.
                    var words = EmailGuard.OcrBitmap(copy);
                    // Trim drops the leading blank lines when nothing was pasted, so a screenshot
                    // alone scans as just its words.
                    input = (text + "\n\n" + words).Trim();
                    // The private copy is what gets sent, never the file it
                    // came from.
                    holder = new ScreenSnapshot { AnalysisImage = copy };
                    // The JPEG is only built if the check calls sendShot. It is never set when
                    // sending screenshots is turned off.
                    if (_cfg.CheckSendScreenshot) sendShot = () => holder.JpegBase64(1568, 75L);
                }
                try { v = CheckService.AnalyzeText(_cfg, input, allowCloud, sendShot); }
                finally { holder?.Dispose(); }
                CheckRecord.Save("pasted", "Is this safe? (" + (copy != null ? "screenshot" + (text.Length > 0 ? " + pasted text" : "") : "pasted text") + ")\r\n" + v.Diag, input);
            }
            catch (Exception ex) { Log.Error("paste analysis: " + ex); v = Problem("Something went wrong while checking."); }
            Post(() => ShowResultSafe(v, false));
        });
    }

    /// <summary>
    /// Error is set, so ShowResult draws the neutral "Not sure" look and records no risk signal.
    /// </summary>
    private CheckService.Verdict Problem(string what) => new()
    {
        Error = true, Level = CheckService.Level.Caution,
        Headline = "We couldn't finish this check.",
        Reasons = { what, "If you're worried about it, don't click anything or pay anything — " + ServiceArea.CallUs(_cfg) + "." },
    };

    /// <summary>
    /// If the full verdict view fails to build, a plain card still shows the headline and reasons,
    /// so the visitor never sees an empty window.
    /// </summary>
    private void ShowResultSafe(CheckService.Verdict v, bool fromScreen)
    {
        try { ShowResult(v, fromScreen); }
        catch (Exception ex)
        {
            Log.Error("check result view: " + ex);
            try
            {
                ClearBody(); var crd = Card(16, 400);
                crd.Controls.Add(BrandUi.CardLabel(v.Headline, BrandFonts.H1, BrandColors.TextDark, 18, 18, InnerW, 40));
                crd.Controls.Add(BrandUi.CardLabel(string.Join("\n\n", v.Reasons), BrandFonts.Body, BrandColors.TextDark, 18, 70, InnerW, 310));
                _body.Controls.Add(crd);
            }
            catch { }
        }
    }

    private void ShowResult(CheckService.Verdict v, bool fromScreen)
    {
        // A check that really found a scam adds a weak clue to the later
        // Scam Check, when the same visitor gets help right after.
        if (!v.Error && v.Level == CheckService.Level.Danger)
            RiskSignals.Record("“Is this safe?” found a scam" + (string.IsNullOrEmpty(v.Host) ? "" : " (" + v.Host + ")"), true, false, false);
        Color accent, ring; string glyph; StatusChip.Tone tone; string chipLabel;
        if (v.Error) { accent = BrandColors.TextDark; ring = System.Drawing.ColorTranslator.FromHtml("#E6ECF1"); glyph = "?"; tone = StatusChip.Tone.Neutral; chipLabel = "Not sure"; }
        else switch (v.Level)
        {
            case CheckService.Level.Danger: (accent, ring, glyph, tone, chipLabel) = (BrandColors.Danger, BrandColors.DangerBg, "✕", StatusChip.Tone.Danger, "Scam warning"); break;
            case CheckService.Level.Caution: (accent, ring, glyph, tone, chipLabel) = (BrandColors.Warn, BrandColors.WarnBg, "!", StatusChip.Tone.Warn, "Be careful"); break;
            // A reassured verdict names what was confirmed: "Real sender" for mail, "Real website"
            // otherwise.
            default: (accent, ring, glyph, tone, chipLabel) = (BrandColors.Success, BrandColors.SuccessBg, "✓", StatusChip.Tone.Success, v.Reassured ? (v.IsMail ? "Real sender" : "Real website") : "Looks OK"); break;
        }

        // Layout is held off while the body is emptied and refilled, then applied once at the end.
        _body.SuspendLayout();
        ClearBody();
        var card = Card(16, 452);
        card.Controls.Add(new GlyphBadge { Ring = ring, Glyph = accent, Symbol = glyph, Location = BrandUi.Pt(18, 18), Size = BrandUi.Sz(64, 64) });
        card.Controls.Add(BrandUi.CardLabel(v.Headline, BrandFonts.H1, accent, 96, 16, 454, 40));
        var chip = new StatusChip { ChipTone = tone, Text = chipLabel, Location = BrandUi.Pt(98, 58) };
        card.Controls.Add(chip);

        int y = 100;
        if (fromScreen && _snap != null)
        {
            if (_snap.Image != null)
                card.Controls.Add(Thumb(_snap.Image, 18, y, 132, 80));
            // The text sits beside the 132-wide thumbnail: 18 + 132 + 12 = 162, leaving 532 − 144
            // = 388 for the text. Without a picture, it takes the full width.
            int tx = _snap.Image != null ? 162 : 18, tw = InnerW - (tx - 18);
            var l1 = BrandUi.CardLabel(CheckedTitle(v), BrandFonts.BodyBold, BrandColors.TextDark, tx, y + 4, tw, 28);
            var l2 = BrandUi.CardLabel(CheckedDetail(), BrandFonts.Small, BrandColors.TextMuted, tx, y + 34, tw, 44);
            l1.AutoEllipsis = true; l2.AutoEllipsis = true;
            card.Controls.Add(l1); card.Controls.Add(l2);
            y += 96;
        }
        else if (!fromScreen)
        {
            card.Controls.Add(BrandUi.CardLabel(_checkedShot ? "What you checked" : "What you pasted", BrandFonts.BodyBold, BrandColors.TextDark, 18, y, InnerW, 28));
            var p = BrandUi.CardLabel(_checkedShot ? (_pasted.Length > 0 ? "A screenshot and: " + OneLine(_pasted, 100) : "A screenshot") : OneLine(_pasted, 120),
                BrandFonts.Small, BrandColors.TextMuted, 18, y + 30, InnerW, 40);
            p.AutoEllipsis = true;
            card.Controls.Add(p);
            y += 80;
        }

        // The reasons list fills the remaining space and scrolls — a long list
        // must never push a visitor's way-out buttons below the visible area.
        var listHost = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            BackColor = BrandColors.Card, Location = BrandUi.Pt(18, y),
            Size = new Size(BrandUi.S(InnerW), BrandUi.S(438) - BrandUi.S(y)),
        };
        // Labels are 24 narrower than the list, so the vertical scrollbar has room beside them.
        int lw = BrandUi.S(InnerW) - BrandUi.S(24);
        foreach (var reason in v.Reasons)
        {
            var lab = new Label
            {
                Text = "•  " + reason, Font = BrandFonts.Body, ForeColor = BrandColors.TextDark,
                BackColor = BrandColors.Card, AutoSize = false, Margin = new Padding(0, 0, 0, BrandUi.S(8)),
            };
            // Each label is as tall as its word-wrapped text at that width, plus 6, so no reason
            // is cut off.
            lab.Size = new Size(lw, TextRenderer.MeasureText(lab.Text, lab.Font,
                new Size(lw, int.MaxValue), TextFormatFlags.WordBreak).Height + BrandUi.S(6));
            listHost.Controls.Add(lab);
        }
        card.Controls.Add(listHost);
        _body.Controls.Add(card);

        // Way-out buttons stay inside the visible form.
        int btnY = 480;
        var close = new BrandButton { Text = "Done", Variant = BrandButton.Kind.Secondary };
        close.Click += (_, _) => Close();
        if (ServiceArea.Local(_cfg))
        {
            // Two 278-wide buttons with a 12 gap span 568, the card width.
            close.Location = BrandUi.Pt(16, btnY); close.Size = BrandUi.Sz(278, 50);
            var help = new BrandButton { Text = "Get help", Variant = BrandButton.Kind.Primary, Location = BrandUi.Pt(306, btnY), Size = BrandUi.Sz(278, 50) };
            help.Click += (_, _) => { try { using var f = new GetHelpForm(_cfg); f.ShowDialog(this); } catch (Exception ex) { Log.Error("get help: " + ex.Message); } };
            _body.Controls.Add(help);
        }
        else { close.Location = BrandUi.Pt(16, btnY); close.Size = BrandUi.Sz(CardW, 50); }
        _body.Controls.Add(close);

        var again = new LinkLabel
        {
            Text = fromScreen ? "Check a link or message instead" : "Check something else",
            Font = BrandFonts.Small, LinkColor = BrandColors.Primary,
            ActiveLinkColor = BrandColors.PrimaryDark, BackColor = BrandColors.Page, AutoSize = true,
            Location = BrandUi.Pt(16, btnY + 58),
        };
        again.LinkClicked += (_, _) => BeginInvoke(ShowPaste);
        _body.Controls.Add(again);
        _body.ResumeLayout();
    }

    // ---------- helpers ----------

    private string WhatLine()
    {
        if (_snap == null) return "";
        var t = CheckService.CleanTitle(_snap.Title);
        if (_snap.IsMail) return "An email in " + _snap.AppLabel + (t.Length > 0 ? ": " + t : "");
        return _snap.AppLabel + (t.Length > 0 ? ": " + t : "");
    }

    private string CheckedTitle(CheckService.Verdict v)
    {
        if (_snap == null) return "";
        if (_snap.IsMail) return "An email in " + _snap.AppLabel;
        if (!string.IsNullOrEmpty(v.Host)) return "Website: " + v.Host;
        return _snap.AppLabel;
    }

    private string CheckedDetail()
    {
        if (_snap == null) return "";
        if (string.IsNullOrWhiteSpace(_snap.PageTitle)) return CheckService.CleanTitle(_snap.Title);
        return _snap.PageTitle;
    }

    private static string OneLine(string s, int max)
    {
        // Runs of whitespace, including line breaks, collapse to one space. Example: "Pay\n\n
        // now" becomes "Pay now". Longer text is cut at max characters and gets "…".
        s = string.Join(' ', (s ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return s.Length <= max ? s : s[..max] + "…";
    }

    private static CardPanel Card(int y, int h) => new() { Location = BrandUi.Pt(16, y), Size = BrandUi.Sz(CardW, h) };

    private static BrandButton Btn(string text, BrandButton.Kind kind, int x, int y, int w) =>
        new() { Text = text, Variant = kind, Location = BrandUi.Pt(x, y), Size = BrandUi.Sz(w, 50) };

    private static PictureBox Thumb(Image img, int x, int y, int w, int h) => new()
    {
        Image = img, SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.ColorTranslator.FromHtml("#F3F6F9"),
        Location = BrandUi.Pt(x, y), Size = BrandUi.Sz(w, h),
    };

    // BeginInvoke, but never to a form whose window is already gone — the
    // analysis in flight can outlive this form.
    private void Post(System.Action a)
    { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { } }

    private void ClearBody()
    {
        var old = _body.Controls.Cast<Control>().ToList();   // copy: Dispose mutates the collection
        _body.Controls.Clear();
        foreach (var ctl in old) { try { ctl.Dispose(); } catch { } }
    }

    /// <summary>
    /// With no endpoint, this is always false and the visitor is never asked. With asking turned
    /// off or pre-approved, it is true without asking.
    /// </summary>
    private bool CloudAllowed()
    {
        if (string.IsNullOrWhiteSpace(_cfg.CheckEndpointUrl)) return false;
        if (!_cfg.CheckAskFirst || _cfg.CheckConsentPreapproved) return true;
        var per = Path.Combine(Log.UserDir, "check-consent.txt");
        // The per-user answer is read before the shared one. The first file that exists decides,
        // and any content other than "yes" counts as no.
        foreach (var consent in new[] { per, Path.Combine(Log.Dir, "check-consent.txt") })
        {
            try
            {
                // A file that can't be read is skipped, and the next one, or the prompt, decides.
                if (File.Exists(consent)) return File.ReadAllText(consent).Trim().Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
        }
        var yes = MessageBox.Show(this,
            "To check what's on your screen, Northwind Scam Check Pro sends a picture of it to " + Biz
            + "'s secure checker, which reads it for scam warning signs. " + Biz + " doesn't keep a copy.\n\nIs that OK?"
            + "\n\n(If you choose No, we'll check it on this computer only.)",
            Biz, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        // Only the per-user file is written. If writing fails, the visitor is asked again next
        // time.
        try { Directory.CreateDirectory(Log.UserDir); File.WriteAllText(per, yes ? "yes" : "no"); } catch { }
        return yes;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try { _watchdog?.Dispose(); } catch { }
            bool done;
            // Both flags change only under the lock, so exactly one side disposes the snapshot. If
            // the task never started, or has already finished, this form disposes it. Otherwise
            // the task sees _formGone when it finishes and disposes it there.
            lock (_lock) { _formGone = true; done = !_taskStarted || _taskDone; }
            // If the analysis is still running, the task disposes the snapshot
            // instead.
            base.Dispose(disposing);
            // This runs after base.Dispose so that the child picture boxes showing _snap.Image are
            // gone before that image is released.
            if (done) _snap?.Dispose();
        }
        else base.Dispose(disposing);
    }
}
