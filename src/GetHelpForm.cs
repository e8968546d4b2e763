/*
 * Builds the help dialog and picks one of two layouts when it is constructed: for customers
 * ServiceArea.Local accepts, a card to book or call plus a card to get or open the remote-support
 * app; for everyone else, one card advising them to ask someone they trust. Each builder stacks
 * cards on the body panel and returns the bottom y it used, which sets the form height. The share
 * card's text and button are refreshed from whether the remote app is installed, and its click
 * handler either confirms and opens the app or downloads and runs its installer, guarded by _busy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>
/// Get help — try to make the customer feel safe. Branded to whatever business this build
/// is configured for. Local customers can book a technician or, with explicit consent, open the
/// business's remote-support app; everyone else is told to ask someone they trust.
/// </summary>
internal sealed class GetHelpForm : Form
{
    private readonly AppConfig _cfg;

    // The cards are laid out from the dialog's width.
    private const int FormW = 560;
    /// <summary>
    /// 560 - 32 = 528 wide card and 528 - 36 = 492 wide content, leaving a 16-pixel page margin and
    /// an 18-pixel card padding on each side.
    /// </summary>
    private const int CardW = FormW - 16 * 2;
    private const int InnerW = CardW - 18 * 2;

    private string Biz
    {
        get
        {
            // A blank or whitespace-only configured name falls back to the default below.
            if (!string.IsNullOrWhiteSpace(_cfg.BusinessName)) return _cfg.BusinessName;
            return "Brightway Computer Help";
        }
    }

    public GetHelpForm(AppConfig cfg)
    {
        _cfg = cfg;
        Text = $"Get help — {Biz}";

        var body = new Panel { Dock = DockStyle.Fill, BackColor = BrandColors.Page };
        // The local layout returns 564 and the other 202, so the height passed on is 676 or 314.
        int contentBottom = ServiceArea.Local(_cfg) ? BuildHelp(body) : BuildOutOfArea(body);

        BrandUi.StyleForm(this, FormW, 112 + contentBottom);
        Controls.Add(body);
        Controls.Add(new GradientHeader
        {
            TitleText = "Get help",
            SubtitleText = ServiceArea.Local(_cfg) ? $"From a real {Biz} technician" : "Before you click, pay, or install anything",
        });
    }

    private int BuildHelp(Panel body)
    {
        int y = 16;

        // --- Book a time, or call ----------------------------------------
        var sched = Card(y, 328);
        sched.Controls.Add(BrandUi.CardLabel("Schedule a time we can help", BrandFonts.H2, BrandColors.TextDark, 18, 18, InnerW, 30));
        sched.Controls.Add(BrandUi.CardLabel("Book a time online, or call us. We can come to you, you can drop off to the shop, or we can call and get remotely connected to your computer.", BrandFonts.Body, BrandColors.TextMuted, 18, 54, InnerW, 92));
        // SupportRateText is shown as configured; the label's 52-pixel height gives it room for
        // two lines.
        sched.Controls.Add(BrandUi.CardLabel("Cost: " + _cfg.SupportRateText, BrandFonts.BodyBold, BrandColors.Primary, 18, 150, InnerW, 52));
        var bookBtn = Button("Book online", BrandButton.Kind.Primary, 18, 206);
        bookBtn.Click += (_, _) => Open(_cfg.BookingUrl, isFile: false);
        var callBtn = Button($"Call {_cfg.BusinessPhone}", BrandButton.Kind.Secondary, 18, 266);
        // Only shows the number; nothing is dialed.
        callBtn.Click += (_, _) => MessageBox.Show(this,
            $"Call us at {_cfg.BusinessPhone}.\n\nWe'll never ask you to pay with gift cards or to keep anything secret from your family.",
            Biz, MessageBoxButtons.OK, MessageBoxIcon.Information);
        sched.Controls.Add(bookBtn);
        sched.Controls.Add(callBtn);

        body.Controls.Add(sched);

        // The schedule card's 328 height plus a 14-pixel gap.
        y += 342;

        // --- The quiet, reliable option: a guided call + remote app ---------
        var share = Card(y, 190);
        share.Controls.Add(BrandUi.CardLabel("Share your screen", BrandFonts.H2, BrandColors.TextDark, 18, 18, InnerW, 30));
        // Starts empty; RefreshShare fills in the label and button text.
        _shareText = BrandUi.CardLabel("", BrandFonts.Body, BrandColors.TextMuted, 18, 54, InnerW, 58);
        share.Controls.Add(_shareText);
        _share = Button("", BrandButton.Kind.Primary, 18, 122);
        _share.Click += (_, _) => OnShareClick();
        share.Controls.Add(_share);
        // Must come after _shareText and _share are assigned, since RefreshShare returns early
        // while either is null.
        RefreshShare();
        body.Controls.Add(share);
        // The share card's 190 height plus 16 below it.
        return y + 206;
    }

    // ---- Share your screen, without making them hunt for a download --------------
    private Label? _shareText;
    /// <summary>
    /// Stays null in the out-of-area layout, which turns RefreshShare into a no-op there.
    /// </summary>
    private BrandButton? _share;
    private bool _busy;

    private void RefreshShare()
    {
        if (_shareText == null || _share == null) return;
        bool installed = RemoteAppInstaller.IsInstalled(_cfg);
        _shareText.Text = installed
            ? "If you book a remote appointment, we'll call you during the scheduled window, and then click below."
            : "To help you remotely we use a small program of ours. Click below to get it, then we'll call you during your scheduled window.";
        _share.Text = installed ? "Open our Remote App" : "Download our Remote App";
        // Disabled for as long as a download or install is running.
        _share.Enabled = !_busy;
    }

    private async void OnShareClick()
    {
        // A second click while a download is running does nothing.
        if (_busy) return;
        if (RemoteAppInstaller.IsInstalled(_cfg)) { StartShare(); return; }

        _busy = true;
        try
        {
            _share!.Enabled = false;
            _share.Text = "Downloading…";
            var (path, err) = await RemoteAppInstaller.DownloadAsync(_cfg);
            // A null path means the download failed; err is shown with the business phone number,
            // and the finally block still re-enables the button.
            if (path == null)
            {
                MessageBox.Show(this, err + $"\n\nPlease call us at {_cfg.BusinessPhone} and we'll help you get set up.", Biz, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _share.Text = "Installing…";
            // The installed app is not opened here; RefreshShare in the finally block switches the
            // button to "Open our Remote App" if the install is detected.
            await RemoteAppInstaller.RunInstallerAsync(path);
        }
        catch (Exception e) { Log.Error("remote app: " + e.Message); }
        finally { _busy = false; if (!IsDisposed) RefreshShare(); }
    }

    // ---- Out of our area: tell them what to do instead of offering to dial in ---
    private int BuildOutOfArea(Panel body)
    {
        var card = Card(16, 170);
        card.Controls.Add(BrandUi.CardLabel("Ask someone you trust", BrandFonts.H2, BrandColors.TextDark, 18, 18, InnerW, 30));
        card.Controls.Add(BrandUi.CardLabel(
            "If something looks suspicious, don't act on it right away. Call a family member or a local computer technician you trust before clicking, paying, or installing anything.",
            BrandFonts.Body, BrandColors.TextMuted, 18, 56, InnerW, 96));
        body.Controls.Add(card);
        // 16 past the card's bottom edge.
        return 16 + 186;
    }

    private void StartShare()
    {
        var confirm = MessageBox.Show(this,
            $"This opens {_cfg.RemoteSupportName} so an {Biz} technician can see your screen.\n\n" +
            "Only do this if you booked an appointment or we're already on the phone with you. Continue?",
            Biz, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // isFile makes Open check that the launch path exists before starting it.
        if (confirm == DialogResult.Yes) Open(_cfg.RemoteSupportLaunchUrl, isFile: true);
    }

    // ---- Builders ----------------------------------------------------------------
    private static CardPanel Card(int y, int h) =>
        new() { Location = BrandUi.Pt(16, y), Size = BrandUi.Sz(CardW, h) };

    private static BrandButton Button(string text, BrandButton.Kind kind, int x, int y) =>
        new() { Text = text, Variant = kind, Location = BrandUi.Pt(x, y), Size = BrandUi.Sz(InnerW, 50) };

    /// <summary>
    /// A blank target does nothing. UseShellExecute lets a web address open in the default browser
    /// and a file path launch through its association; any start failure is logged and the user is
    /// told to call instead.
    /// </summary>
    private void Open(string target, bool isFile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(target)) return;
            if (isFile && !System.IO.File.Exists(target))
            {
                MessageBox.Show(this, $"{_cfg.RemoteSupportName} doesn't appear to be installed on this computer yet.\n\nPlease call us at {_cfg.BusinessPhone} and we'll help you get set up.",
                    Biz, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Error("GetHelp open: " + e.Message);
            MessageBox.Show(this, $"Couldn't open that automatically. Please call us at {_cfg.BusinessPhone}.", Biz, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
