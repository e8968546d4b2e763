/*
 * Builds a help window that guides someone through what to do if they may be being scammed, as a
 * column of cards inside a scrolling panel. ShowNow keeps at most one such window open through a
 * static field, while RunStandalone runs a new window as the main form of its own message loop.
 * The constructor stores the config and the two optional callbacks, fits the form to the screen,
 * then calls Build. Build lays out cards from top to bottom, moving the shared _y cursor forward
 * through NewCard and Step. Each card's height is worked out in advance from measured text, so its
 * labels keep fixed bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScamCheckPro
{
    /// <summary>
    /// "What to do (step by step)": shown when someone may be being scammed.
    /// One scrolling column: a stop-and-breathe note, the steps, then quiet help.
    /// </summary>
    internal sealed class ScamNowForm : Form
    {
        /// <summary>
        /// The window opened through ShowNow, or null. While it is undisposed, a second ShowNow
        /// call brings it to the front instead of opening another. RunStandalone never sets it.
        /// </summary>
        private static ScamNowForm? _open;

        private readonly AppConfig _cfg;
        /// <summary>
        /// _checkPrograms and _getHelp may be null. The standalone window passes null for both,
        /// which drops the local help button from step 5 and makes "Check my programs" only close
        /// the window.
        /// </summary>
        private readonly Action?    _checkPrograms;
        private readonly Action?    _getHelp;
        private readonly Panel      _body;
        /// <summary>
        /// Vertical layout cursor in _body coordinates: the top of the next card or label. Build
        /// resets it and NewCard advances it, so cards must be created in top-to-bottom order.
        /// </summary>
        private int                 _y;

        /// <summary>Open the help window, or bring the one already open to front.</summary>
        public static void ShowNow(AppConfig cfg, Action? checkPrograms, Action? getHelp)
        {
            // A disposed form cannot be shown again, so only a live instance is reused.
            if (_open != null && !_open.IsDisposed)
            {
                _open.Activate();
                return;
            }
            var f = new ScamNowForm(cfg, checkPrograms, getHelp);
            _open = f;
            // The handler clears _open only if it still points at this form, so closing an older
            // window can never erase the reference to a newer one.
            f.FormClosed += (_, _) => { if (_open == f) _open = null; };
            f.Show();
            f.Activate();
        }

        /// <summary>Run the window in its own WinForms message loop.</summary>
        public static void RunStandalone(AppConfig cfg)
        {
            // Application.Run makes this form the loop's main window, so closing it ends the loop
            // and returns, including through the "Check my programs" button. Both callbacks are
            // null here.
            Application.Run(new ScamNowForm(cfg, null, null));
        }

        private ScamNowForm(AppConfig cfg, Action? checkPrograms, Action? getHelp)
        {
            _cfg           = cfg;
            _checkPrograms = checkPrograms;
            _getHelp       = getHelp;

            // The height limit is the primary screen's working area minus a scaled 48, but never
            // less than a scaled 480. The check below only shrinks the client height and leaves
            // the width alone.
            int maxH = Math.Max(BrandUi.S(480), Screen.PrimaryScreen!.WorkingArea.Height - BrandUi.S(48));
            BrandUi.StyleForm(this, 620, 760);
            if (ClientSize.Height > maxH) ClientSize = new Size(ClientSize.Width, maxH);
            Text = "What to do — " + ServiceArea.Biz(cfg);

            // _body holds every card and scrolls when the content is taller than the window.
            // AutoScroll takes its range from the children's bounds, which is why Build ends with
            // a spacer panel.
            _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BrandColors.Page };
            Controls.Add(_body);
            Controls.Add(new GradientHeader
            {
                TitleText    = "Think you're being scammed?",
                SubtitleText = "Take a breath. Here's what to do, step by step.",
            });

            // Build runs last because it reads _cfg and both callbacks and measures against
            // _body's width, so the fields and the panel must already exist.
            Build();
        }

        // ---------------------------------------------------------------- layout

        private int W => _body.ClientSize.Width - BrandUi.S(32) - SystemInformation.VerticalScrollBarWidth;

        /// <summary>
        /// Returns the height the text needs when word-wrapped at the given width with no height
        /// limit, plus a scaled 2 pixels of slack. Widths under 10 are raised to 10, so a tiny or
        /// negative W still measures.
        /// </summary>
        private static int Measure(string text, Font f, int width)
            => TextRenderer.MeasureText(text, f, new Size(Math.Max(10, width), int.MaxValue),
                                        TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height
               + BrandUi.S(2);

        /// <summary>
        /// AutoSize is off, so each label keeps exactly the height measured for it, painted on the
        /// card's background colour.
        /// </summary>
        private static Label Lbl(string text, Font font, Color color, Rectangle bounds) => new()
        {
            Text = text, Font = font, ForeColor = color, BackColor = BrandColors.Card,
            AutoSize = false, Bounds = bounds,
        };

        /// <summary>
        /// Adds a full-width card at the cursor and moves the cursor below it plus a scaled
        /// 12-pixel gap. The card's height must be known before the call, because the next card's
        /// position depends on it.
        /// </summary>
        private CardPanel NewCard(int height)
        {
            var card = new CardPanel
            {
                Location = new Point(BrandUi.S(16), _y),
                Size     = new Size(W, height),
            };
            _body.Controls.Add(card);
            _y += height + BrandUi.S(12);
            return card;
        }

        private void Build()
        {
            // Layout starts below a scaled 14-pixel top margin.
            _y = BrandUi.S(14);

            // --- breathe first
            int tw   = W - BrandUi.S(36);
            string head = "It's OK to hang up on anyone.";
            string sub  = "Your real bank, the police, Social Security, Medicare, Microsoft and Apple "
                        + "won't mind if you hang up and call them back. Scammers will. Take your time: "
                        + "real problems can wait a few minutes.";
            // These fonts are only for measuring and are disposed at the end of the block. The
            // labels get their own BrandFonts.H2 and Body instances, so they never hold a disposed
            // font.
            using (var fHead = BrandFonts.H2)
            using (var fSub  = BrandFonts.Body)
            {
                int headH = Measure(head, fHead, tw);
                int subH  = Measure(sub, fSub, tw);

                // The card height is 16 top padding, the heading, an 8 gap, the note and 16 bottom
                // padding. The note label's top is 24 + headH, which equals 16 + headH + 8, so the
                // labels follow that same sum (all values scaled).
                var breathe = NewCard(BrandUi.S(16) + headH + BrandUi.S(8) + subH + BrandUi.S(16));
                breathe.BorderColor = BrandColors.Warn;
                breathe.Controls.Add(Lbl(head, BrandFonts.H2, BrandColors.Warn,
                    new Rectangle(BrandUi.S(18), BrandUi.S(16), tw, headH)));
                breathe.Controls.Add(Lbl(sub, BrandFonts.Body, BrandColors.TextDark,
                    new Rectangle(BrandUi.S(18), BrandUi.S(24) + headH, tw, subH)));
            }

            // --- the steps
            Step(1, "Hang up, or stop replying",
                "Don't call back a number on a pop-up or in an email, and don't click links in their "
              + "messages. If a scary message fills your screen and won't go away, press "
              + _cfg.PanicHotkey + " to get out of it. No real company shows a phone number in a warning like that.");

            Step(2, "Don't pay, and don't read out codes",
                "Never pay with gift cards, a wire transfer, cryptocurrency or a Bitcoin machine, and never hand "
              + "cash or gold to someone who comes to your door. Don't read anyone a code sent to your phone or "
              + "email, and don't type a password for them.");

            // Only step 3 has two buttons. "Check my programs" closes this window before it calls
            // the callback.
            Step(3, "Cut off anyone who can see your screen",
                "If you let someone see or control your computer, disconnect it from the internet now: turn off Wi-Fi, "
              + "or unplug the network cable from the back of the computer or the router. That cuts them off. "
              + "Then check for any program they had you install.",
                ("Open Wi-Fi settings (turn Wi-Fi off)", () => ShellLaunch.Open("ms-settings:network-wifi")),
                ("Check my programs", () => { Close(); _checkPrograms?.Invoke(); }));

            Step(4, "If you paid or gave out bank details",
                "Call your bank or card company now, using the number on the back of your card or on your statement. "
              + "Ask them to stop the payment and protect your account. If you gave out a password, change it.");

            // --- help, kept low-key at the bottom
            var help = new List<(string, Action)>();
            // The local help button is added only when ServiceArea.Local is true and a callback
            // was supplied. The FTC link is always added, so step 5 always has at least one
            // button.
            if (ServiceArea.Local(_cfg) && _getHelp != null)
                help.Add(("Get help from " + ServiceArea.Biz(_cfg), () => { Close(); _getHelp(); }));
            help.Add(("Open ReportFraud.ftc.gov", () => ShellLaunch.Open("https://reportfraud.ftc.gov/")));
            // The opening sentence depends on the same ServiceArea.Local test and names the
            // business only in that case.
            Step(5, "Tell someone you trust",
                (ServiceArea.Local(_cfg) ? "Call a family member or friend you trust, or " + ServiceArea.Biz(_cfg) + ". " : "Call a family member or friend you trust and tell them what happened. ")
                + "Scammers often say to keep it secret. That's a warning sign.\n\n"
                + "To report it: ReportFraud.ftc.gov. For free advice: the AARP Fraud Watch Network Helpline, "
                + "877-908-3360 (weekdays 8 a.m. to 8 p.m. Eastern).",
                help.ToArray());

            // --- closing line
            string outro = "Feeling embarrassed is normal. Scammers fool careful, smart people every day. "
                         + "Getting help quickly is what matters.";
            // As above, fOut is only for measuring, and the label gets its own BrandFonts.Small.
            using var fOut = BrandFonts.Small;
            int outH = Measure(outro, fOut, W);
            _body.Controls.Add(new Label
            {
                Text = outro, Font = BrandFonts.Small, ForeColor = BrandColors.TextMuted,
                BackColor = BrandColors.Page, AutoSize = false,
                Bounds = new Rectangle(BrandUi.S(20), _y, W - BrandUi.S(8), outH),
            });
            _y += outH + BrandUi.S(20);
            // A 1x1 panel in the page colour at the final cursor widens the AutoScroll area, so
            // the 20-pixel margin below the closing line can be scrolled into view.
            _body.Controls.Add(new Panel { Location = new Point(0, _y), Size = new Size(1, 1), BackColor = BrandColors.Page });
        }

        /// <summary>One numbered step, optionally with buttons to act on it.</summary>
        private void Step(int n, string title, string text, params (string Label, Action Act)[] buttons)
        {
            int textX = BrandUi.S(70);                             // left edge of the text, after the badge and the gap
            // Text column width: W minus the 70 left offset and a 16 right margin, all scaled.
            int tw = W - textX - BrandUi.S(16);
            using var fTitle = BrandFonts.BodyBold;
            using var fBody  = BrandFonts.Small;
            int titleH = Measure(title, fTitle, tw);
            int textH  = Measure(text,  fBody,  tw);
            int btnH   = BrandUi.S(46);
            int btnGap = BrandUi.S(10);
            // Each button reserves its 46 height plus a 10 gap. Two buttons take 2 × 56 = 112
            // scaled pixels, and no buttons take zero.
            int btnsH  = buttons.Length == 0 ? 0 : buttons.Length * (btnH + btnGap);

            // Card height adds top padding 14, the title, a 4 gap, the body text, a 10 gap, the
            // button block and 6 bottom padding. The body label's top, 18 + titleH, is the 14 +
            // titleH + 4 of this sum.
            var card = NewCard(BrandUi.S(14) + titleH + BrandUi.S(4) + textH + BrandUi.S(10) + btnsH + BrandUi.S(6));

            // number badge
            card.Controls.Add(new GlyphBadge
            {
                Ring     = ColorTranslator.FromHtml("#E3F2FA"),
                Glyph    = BrandColors.Primary,
                Symbol   = n.ToString(),
                Location = new Point(BrandUi.S(14), BrandUi.S(14)),
                Size     = BrandUi.Sz(42, 42),
            });

            card.Controls.Add(Lbl(title, BrandFonts.BodyBold, BrandColors.TextDark,
                new Rectangle(textX, BrandUi.S(14), tw, titleH)));
            card.Controls.Add(Lbl(text, BrandFonts.Small, BrandColors.TextDark,
                new Rectangle(textX, BrandUi.S(18) + titleH, tw, textH)));

            // Buttons stack down from below the body text, each as wide as the text column.
            int by = BrandUi.S(24) + titleH + textH;
            foreach (var (label, act) in buttons)
            {
                var b = new BrandButton { Text = label, Variant = BrandButton.Kind.Secondary,
                                       Bounds = new Rectangle(textX, by, tw, btnH) };
                // An exception from the action is logged with its message instead of escaping the
                // Click handler, so a failed launch leaves the window open and usable.
                b.Click += (_, _) => { try { act(); } catch (Exception ex) { Log.Error("scam-now action: " + ex.Message); } };
                card.Controls.Add(b);
                by += btnH + btnGap;
            }
        }
    }
}
