namespace ScamCheckPro;

/// <summary>What a notice card says: the header strip, the badge, the words and the buttons.</summary>
internal sealed class NoticeSpec
{
    public string HeaderTitle { get; set; } = "";
    public string HeaderSub { get; set; } = "";

    /// <summary>Paints the header in the danger palette.</summary>
    public bool DangerHeader { get; set; }

    public Color BadgeRing { get; set; } = BrandColors.SuccessBg;
    public Color BadgeGlyph { get; set; } = BrandColors.Success;
    public string BadgeSymbol { get; set; } = "✓";

    public string Headline { get; set; } = "";

    /// <summary>The program, website or page the notice is about; empty leaves it out.</summary>
    public string? Subject { get; set; }

    public string Body { get; set; } = "";

    /// <summary>A bold line under the body; empty leaves it out.</summary>
    public string? BoldBody { get; set; }

    /// <summary>The call line at the bottom; null leaves it out.</summary>
    public string? Phone { get; set; }

    public List<string> Bullets { get; set; } = new();

    /// <summary>Buttons, left to right (or top to bottom), in the order they were added.</summary>
    public List<(string Text, BrandButton.Kind Kind, Action Click)> Buttons { get; } = new();

    /// <summary>One full-width button per row instead of a single row.</summary>
    public bool StackButtons { get; set; }
}

/// <summary>
/// Lays a notice card out on a form: the gradient header, then a card with the badge and
/// headline, the subject, the body, the bullets, the call line and the buttons. The form is
/// sized to fit; building again on the same form replaces what was there.
/// </summary>
internal static class Notice
{
    private const int Width = 560;

    public static void Build(Form f, NoticeSpec spec)
    {
        f.SuspendLayout();
        foreach (var old in f.Controls.Cast<Control>().ToList()) old.Dispose();
        f.AutoScaleMode = AutoScaleMode.None;
        f.BackColor = BrandColors.Page;
        if (BrandUi.LoadIcon() is Icon icon) f.Icon = icon;

        var header = new GradientHeader { TitleText = spec.HeaderTitle, SubtitleText = spec.HeaderSub, Danger = spec.DangerHeader };
        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BrandColors.Page };
        int cardW = BrandUi.S(Width - 32), pad = BrandUi.S(18), inner = cardW - pad * 2;
        var card = new CardPanel { Location = BrandUi.Pt(16, 16), Width = cardW };

        int y = pad;
        int badge = BrandUi.S(56);
        card.Controls.Add(new GlyphBadge
        {
            Ring = spec.BadgeRing, Glyph = spec.BadgeGlyph, Symbol = spec.BadgeSymbol,
            Bounds = new Rectangle(pad, y, badge, badge),
        });
        int textX = pad + badge + BrandUi.S(16), textW = cardW - textX - pad;
        var beside = new List<Label> { Lbl(spec.Headline, BrandFonts.H1, BrandColors.TextDark, textX, y, textW) };
        if (!string.IsNullOrWhiteSpace(spec.Subject))
            beside.Add(Lbl(spec.Subject!, BrandFonts.BodyBold, BrandColors.Primary, textX, beside[0].Bottom + BrandUi.S(2), textW));
        // A short headline (and subject) sits level with the middle of the badge.
        int headBottom = beside[beside.Count - 1].Bottom, shift = Math.Max(0, (y + badge - headBottom) / 2);
        foreach (var l in beside) { l.Top += shift; card.Controls.Add(l); }
        y = Math.Max(y + badge, headBottom + shift) + BrandUi.S(14);

        void Para(string? text, Font font, Color color)
        {
            if (string.IsNullOrWhiteSpace(text)) { font.Dispose(); return; }
            var l = Lbl(text!, font, color, pad, y, inner);
            card.Controls.Add(l);
            y = l.Bottom + BrandUi.S(10);
        }

        Para(spec.Body, BrandFonts.Body, BrandColors.TextDark);
        Para(spec.BoldBody, BrandFonts.BodyBold, BrandColors.TextDark);
        foreach (var bullet in spec.Bullets.Where(b => !string.IsNullOrWhiteSpace(b)))
        {
            card.Controls.Add(Lbl("•", BrandFonts.BodyBold, BrandColors.TextDark, pad, y, BrandUi.S(18)));
            var l = Lbl(bullet, BrandFonts.Body, BrandColors.TextDark, pad + BrandUi.S(18), y, inner - BrandUi.S(18));
            card.Controls.Add(l);
            y = l.Bottom + BrandUi.S(4);
        }
        if (spec.Bullets.Count > 0) y += BrandUi.S(6);
        Para(spec.Phone, BrandFonts.BodyBold, BrandColors.Primary);

        y += BrandUi.S(6);
        int btnH = BrandUi.S(50), gap = BrandUi.S(10), n = spec.Buttons.Count;
        bool stack = spec.StackButtons;
        int rowW = n == 0 ? inner : (inner - gap * (n - 1)) / n;
        // A row whose labels would need more than two lines each is stacked instead.
        using (var bf = BrandFonts.Button)
            if (!stack && spec.Buttons.Any(b => TextRenderer.MeasureText(b.Text, bf, new Size(rowW - BrandUi.S(20), int.MaxValue),
                    TextFormatFlags.WordBreak).Height > btnH - BrandUi.S(8)))
                stack = true;
        for (int i = 0; i < n; i++)
        {
            var (text, kind, click) = spec.Buttons[i];
            var b = new BrandButton
            {
                Text = text, Variant = kind,
                Bounds = stack ? new Rectangle(pad, y + i * (btnH + gap), inner, btnH)
                               : new Rectangle(pad + i * (rowW + gap), y, rowW, btnH),
            };
            b.Click += (_, _) =>
            {
                try { click(); }
                catch (Exception ex) { Log.Error("notice button: " + ex.Message); }
            };
            card.Controls.Add(b);
        }
        if (n > 0) y += stack ? n * (btnH + gap) - gap : btnH;
        card.Height = y + pad;

        body.Controls.Add(card);
        // Added after the Fill body, so the header docks first and the body gets the rest.
        f.Controls.Add(body);
        f.Controls.Add(header);
        body.Controls.Add(new Panel { Bounds = new Rectangle(0, card.Bottom, 1, BrandUi.S(16)), BackColor = BrandColors.Page });

        int want = header.Height + card.Bottom + BrandUi.S(16);
        int max = Screen.PrimaryScreen!.WorkingArea.Height - BrandUi.S(60);
        f.ClientSize = new Size(BrandUi.S(Width), Math.Min(want, Math.Max(BrandUi.S(300), max)));
        f.ResumeLayout();
    }

    /// <summary>A wrapping label as tall as its text needs.</summary>
    private static Label Lbl(string text, Font font, Color color, int x, int y, int w) => new()
    {
        Text = text, Font = font, ForeColor = color, BackColor = BrandColors.Card, AutoSize = false,
        Bounds = new Rectangle(x, y, w, BrandUi.TextHeight(text, font, w)),
    };
}
