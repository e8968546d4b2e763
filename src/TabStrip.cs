/*
 * Draws a row of equally wide rounded tabs and turns left clicks into tab changes. TabRect is
 * shared by hit testing and painting, so a click lands on the tab that is drawn there. A hover
 * index repaints only when it changes. Painting picks one name font for every tab, then centres
 * each name, with its state line below it.
 */
namespace ScamCheckPro;

/// <summary>
/// The home window's row of tabs. Each label has two lines: the tab's name, then its state
/// ("Protection\nOn"). Only a click raises Changed; setting Selected from code just moves the
/// highlight.
/// </summary>
internal sealed class TabStrip : BrandControl
{
    /// <summary>
    /// Never null, because the setter swaps null for an empty array; painting and hit testing rely
    /// on that.
    /// </summary>
    private string[] _items = Array.Empty<string>();
    /// <summary>
    /// Not clamped to Items: an index outside it just leaves every tab unhighlighted.
    /// </summary>
    private int _selected;
    private int _hover = -1;

    public string[] Items
    {
        get => _items;
        set { _items = value ?? Array.Empty<string>(); Invalidate(); }
    }

    public int Selected
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    /// <summary>Raised after a click has moved Selected to another tab.</summary>
    public event Action<int>? Changed;

    public TabStrip()
    {
        Cursor = Cursors.Hand;
        BackColor = BrandColors.Page;
    }

    private Rectangle TabRect(int i)
    {
        int pad = BrandUi.S(16), gap = BrandUi.S(8), n = Math.Max(1, _items.Length);
        // At unit scale, a 640-wide strip with four items gives (640 - 32 - 24) / 4 = 146 per tab,
        // so tab 1 spans x 170 to 315. Integer division can leave a few pixels unused at the
        // right.
        int w = (Width - pad * 2 - gap * (n - 1)) / n;
        return new Rectangle(pad + i * (w + gap), BrandUi.S(10), w, Height - BrandUi.S(14));
    }

    private int HitTest(Point p)
    {
        for (int i = 0; i < _items.Length; i++)
            if (TabRect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = HitTest(e.Location);
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (_hover != -1) { _hover = -1; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int i = HitTest(e.Location);
        // Right clicks, clicks in gaps or padding, and clicks on the current tab are ignored, so
        // Changed fires only for a real change.
        if (e.Button == MouseButtons.Left && i >= 0 && i != _selected)
        {
            // Selected is set and drawn first, so the handler reads the new tab.
            Selected = i;
            // Paints synchronously, so the new highlight is on screen before the handler starts
            // its work.
            Update();
            Changed?.Invoke(i);
        }
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Begin(e);
        using var stateFont = BrandFonts.Small;
        // Names that don't all fit in the body font are drawn in the smaller chip font.
        var nameFont = BrandFonts.BodyBold;
        // Room matches the 4-unit inset on each side of the name rectangle drawn below. With no
        // items it stays 0, and Any is false.
        int room = _items.Length == 0 ? 0 : TabRect(0).Width - BrandUi.S(8);
        if (_items.Any(t => TextRenderer.MeasureText(t.Split('\n')[0], nameFont).Width > room))
        {
            // The body font is disposed here because the using below covers only the font finally
            // chosen.
            nameFont.Dispose();
            nameFont = BrandFonts.Chip;
        }
        using var _ = nameFont;
        for (int i = 0; i < _items.Length; i++)
        {
            var rc = TabRect(i);
            if (rc.Width <= 0 || rc.Height <= 0) continue;
            bool on = i == _selected;
            var fill = on ? BrandColors.Primary : i == _hover ? ColorTranslator.FromHtml("#EAF2FB") : BrandColors.Card;
            using (var path = BrandUi.Round(new RectangleF(rc.X + 0.5f, rc.Y + 0.5f, rc.Width - 1f, rc.Height - 1f), BrandUi.Sf(10)))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                if (!on) using (var pen = new Pen(BrandColors.CardBorder, 1f)) g.DrawPath(pen, path);
            }

            var lines = _items[i].Split('\n');
            var name = lines[0];
            var state = lines.Length > 1 ? lines[1] : "";
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            int nameH = TextRenderer.MeasureText(name, nameFont).Height;
            int stateH = state.Length > 0 ? TextRenderer.MeasureText(state, stateFont).Height : 0;
            // Name and state are centred together as one block. With no state line, stateH is 0
            // and the name alone is centred.
            int top = rc.Y + (rc.Height - nameH - stateH) / 2;
            TextRenderer.DrawText(g, name, nameFont, new Rectangle(rc.X + BrandUi.S(4), top, rc.Width - BrandUi.S(8), nameH),
                on ? Color.White : BrandColors.TextDark, flags);
            if (state.Length > 0)
                TextRenderer.DrawText(g, state, stateFont, new Rectangle(rc.X + BrandUi.S(4), top + nameH, rc.Width - BrandUi.S(8), stateH),
                    on ? Color.FromArgb(225, 238, 250) : BrandColors.TextMuted, flags);
        }
    }
}
