/*
 * Custom-painted WinForms controls for the app's branded look: two header strips, a rounded card,
 * a flat button, and a base class with four small controls (chip, toggle, glyph badge, busy bar).
 * Each turns on user painting and double buffering in its constructor and draws everything itself
 * in OnPaint, using BrandUi helpers for sizes, rounded paths, smoothing and color blending, plus
 * BrandColors and BrandFonts. Most controls first clear to the parent's surface color so the
 * corners outside a rounded shape blend into the background. HomeHeader computes its clickable
 * areas while painting, and its mouse handlers test against whatever the last paint laid out.
 */
using System.Drawing.Drawing2D;

namespace ScamCheckPro;

// ===========================================================================
// Page header: a gradient strip with a title and an optional subtitle; the
// strip turns red when Danger is set.
// ===========================================================================
internal sealed class GradientHeader : Panel
{
    /// <summary>Paints the header in the danger palette.</summary>
    public bool Danger { get; set; }

    /// <summary>
    /// Drawn on a single line from a fixed point with no width limit, so it does not wrap.
    /// </summary>
    public string TitleText { get; set; } = "";

    /// <summary>Second line under the title; empty hides it.</summary>
    public string SubtitleText { get; set; } = "";

    public GradientHeader()
    {
        // With these styles OnPaint alone draws the background, the buffer prevents flicker, and
        // ResizeRedraw repaints the whole gradient when the width changes.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = BrandUi.S(112);
        BackColor = BrandColors.Primary;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // LinearGradientBrush rejects an empty rectangle, so a collapsed header returns before
        // creating one.
        if (Width <= 0 || Height <= 0) return;
        // Danger replaces both ends of the gradient, the far end with a fixed hex color instead of
        // Accent.
        using (var brush = new LinearGradientBrush(ClientRectangle,
                   Danger ? BrandColors.Danger : BrandColors.Primary,
                   Danger ? ColorTranslator.FromHtml("#E0533F") : BrandColors.Accent, LinearGradientMode.Horizontal))
            g.FillRectangle(brush, ClientRectangle);

        // The using disposes whatever BrandFonts.Title returns, so each access needs to yield a
        // font that nothing else still holds.
        using var title = BrandFonts.Title;
        using var subtitle = BrandFonts.Subtitle;
        TextRenderer.DrawText(g, TitleText, title, BrandUi.Pt(20, 16), Color.White, TextFormatFlags.NoPadding);
        // The subtitle line is skipped entirely when empty; its fixed offset places it below the
        // title.
        if (SubtitleText.Length > 0)
            TextRenderer.DrawText(g, SubtitleText, subtitle, BrandUi.Pt(21, 62), Color.FromArgb(235, 244, 252),
                TextFormatFlags.NoPadding);
    }
}

// ===========================================================================
// Brand header: a blue gradient strip with the white wordmark on the left,
// an optional status badge and lock button after it, and.. on the Home page
// only.. a "Get help" button on the right.
// ===========================================================================
internal sealed class HomeHeader : Panel
{
    /// <summary>Text shown at the start of the bar (case preserved).</summary>
    public string TitleText { get; set; } = "On Spot Scam Check Pro";

    /// <summary>Text of the status badge; empty hides it.</summary>
    public string BadgeText { get; set; } = "";
    /// <summary>
    /// Chooses the badge fill: Success when true, a semi-transparent dark fill (alpha 112) when
    /// false.
    /// </summary>
    public bool BadgeOk { get; set; } = true;

    /// <summary>Shows the Get help button at the right edge.</summary>
    public bool ShowHelp { get; set; }
    /// <summary>
    /// Raised from OnMouseClick only while ShowHelp is set and the click lands inside the last
    /// painted help pill.
    /// </summary>
    public event Action? HelpClicked;

    /// <summary>Shows the administrative-lock button after the title.</summary>
    public bool ShowLock { get; set; }

    /// <summary>Draws the closed or open lock.</summary>
    public bool Locked { get; set; }

    /// <summary>Lock button clicked; reports the button's bottom-left corner.</summary>
    public event Action<Point>? LockClicked;

    /// <summary>Hover tip shown on the lock button (the administrative lock).</summary>
    public string LockTip { get; set; } = "";

    /// <summary>
    /// Hit rectangles rebuilt on every paint and reset to Empty when their button is hidden; the
    /// mouse handlers read them, so they match the last painted layout.
    /// </summary>
    private Rectangle _help;
    private Rectangle _lock;
    /// <summary>
    /// Remembers whether the pointer was over the lock, so the tip and the ring repaint only when
    /// that changes.
    /// </summary>
    private bool _lockHover;
    /// <summary>
    /// The delays set here apply to automatic tips; the explicit Show call below passes its own
    /// 12000 ms duration.
    /// </summary>
    private readonly ToolTip _tip = new() { InitialDelay = 300, AutoPopDelay = 15000 };

    public HomeHeader()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = BrandUi.S(68);
        BackColor = BrandColors.Primary;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Width <= 0 || Height <= 0) return;
        using (var brush = new LinearGradientBrush(ClientRectangle,
                   BrandColors.Primary, ColorTranslator.FromHtml("#1E9BE0"), LinearGradientMode.Horizontal))
            g.FillRectangle(brush, ClientRectangle);

        // Accent stripe along the bottom edge; the content below is centered in the area above it.
        using (var accent = new SolidBrush(BrandColors.Accent))
            g.FillRectangle(accent, 0, Height - BrandUi.S(4), Width, BrandUi.S(4));

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // Vertical center of the area above the stripe, e.g. a 68-pixel bar with a 4-pixel stripe
        // gives mid = 32.
        int mid = (Height - BrandUi.S(4)) / 2;
        using var title = BrandFonts.Anton(19f);
        // Measured with the same typographic format used to draw, so the width has no GDI+ padding
        // and the next item starts right after the visible text.
        var size = g.MeasureString(TitleText, title, int.MaxValue, StringFormat.GenericTypographic);
        float x = BrandUi.S(18);
        g.DrawString(TitleText, title, Brushes.White, x, mid - size.Height / 2f,
            StringFormat.GenericTypographic);
        // Running x cursor: the badge and the lock are placed one after another from here.
        float left = x + size.Width + BrandUi.S(12);

        if (BadgeText.Length > 0)
        {
            using var badgeFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            var badgeSize = TextRenderer.MeasureText(g, BadgeText, badgeFont, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding);
            // Pill sized to the text plus 20 wide and 8 tall, centered on mid; a radius of half
            // the height gives fully round ends.
            var badgeRect = new RectangleF(left, mid - (badgeSize.Height + BrandUi.S(8)) / 2f,
                badgeSize.Width + BrandUi.S(20), badgeSize.Height + BrandUi.S(8));
            using var badgePath = BrandUi.Round(badgeRect, badgeRect.Height / 2f);
            using var badgeBrush = new SolidBrush(BadgeOk ? BrandColors.Success : Color.FromArgb(112, 11, 27, 42));
            g.FillPath(badgeBrush, badgePath);
            TextRenderer.DrawText(g, BadgeText, badgeFont, Rectangle.Round(badgeRect), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Moves the cursor past the badge so the lock follows it.
            left = badgeRect.Right + BrandUi.S(10);
        }

        // Reset first so a hidden lock leaves no stale hit area for the mouse handlers.
        _lock = Rectangle.Empty;
        if (ShowLock)
        {
            // Administrative lock, a plain ringed button with a small padlock.
            int lockSize = BrandUi.S(36);
            // Square button at the cursor, centered on mid; the ring alpha rises from 56 to 96
            // while hovered.
            _lock = new Rectangle((int)left, mid - lockSize / 2, lockSize, lockSize);
            using (var ring = new SolidBrush(Color.FromArgb(_lockHover ? 96 : 56, 255, 255, 255)))
                g.FillEllipse(ring, _lock);
            DrawPadlock(g, _lock, Locked);
        }

        _help = Rectangle.Empty;
        if (ShowHelp)
        {
            using var helpFont = new Font("Segoe UI", 11f, FontStyle.Bold);
            var helpSize = TextRenderer.MeasureText(g, "Get help", helpFont, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding);
            int w = helpSize.Width + BrandUi.S(36), h = BrandUi.S(40);
            // Anchored to the right edge with a 16-unit margin, independent of the cursor used by
            // the items on the left.
            _help = new Rectangle(Width - w - BrandUi.S(16), mid - h / 2, w, h);
            using var pill = BrandUi.Round(_help, h / 2f);
            using (var fill = new SolidBrush(Color.White)) g.FillPath(fill, pill);
            TextRenderer.DrawText(g, "Get help", helpFont, _help, BrandColors.Primary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Draws a small padlock inside the given button rect.</summary>
    private static void DrawPadlock(Graphics g, Rectangle c, bool closed)
    {
        // Every coordinate below is on a 36-unit grid: a 36-pixel button gives u = 1, a 54-pixel
        // one u = 1.5.
        float u = c.Width / 36f;                       // vector units relative to a 36px button
        // Body is 16 by 12 grid units, its top at 16 units down; the keyhole at its center is 6.5
        // + 1.5 = 8 units in, half of 16.
        var body = new RectangleF(c.X + 10 * u, c.Y + 16 * u, 16 * u, 12 * u);
        using (var path = BrandUi.Round(body, 2.5f * u))
        using (var fill = new SolidBrush(Color.White))
            g.FillPath(fill, path);
        using var stroke = new Pen(Color.White, 2.6f * u);
        // The shackle rises when open; the gap to the body shows the lock is unlocked.
        float sw = body.X + 3 * u, sWidth = 10 * u, stopY = c.Y + 7 * u;
        // Opening lifts the whole shackle by 4 units.
        float shackRise = closed ? 0f : 4 * u;
        var shackle = new RectangleF(sw, stopY - shackRise, sWidth, 12 * u);
        // A 180-degree sweep starting at 180 draws the top half of the ellipse, the shackle's
        // curve.
        g.DrawArc(stroke, shackle, 180f, 180f);
        // Both legs start at the ellipse's vertical middle (7 + 6 = 13 units down when closed).
        // Closed, the right leg reaches the body top at 16; open, it stops 6 units above it,
        // leaving the visible gap.
        g.DrawLine(stroke, sw + sWidth, stopY - shackRise + 6 * u, sw + sWidth, closed ? body.Y : body.Y - 6 * u);
        // The left leg reaches the body when closed and stops 2 units short when open, so the open
        // shackle looks hinged on this side.
        g.DrawLine(stroke, sw, stopY - shackRise + 6 * u, sw, body.Y - (closed ? 0 : 2 * u));
        using var keyhole = new SolidBrush(BrandColors.Primary);
        g.FillEllipse(keyhole, body.X + 6.5f * u, body.Y + 3.5f * u, 3 * u, 3 * u);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Tests against the rectangles from the last paint; a hidden lock is excluded by ShowLock
        // even before it is reset.
        bool lockHit = ShowLock && _lock.Contains(e.Location);
        Cursor = (ShowHelp && _help.Contains(e.Location)) || lockHit ? Cursors.Hand : Cursors.Default;
        // Acts only on a change of hover state, so the tip is not re-shown on every mouse move.
        if (lockHit != _lockHover)
        {
            _lockHover = lockHit;
            // Shows the tip 4 units below the lock's bottom-left corner for 12 seconds.
            if (lockHit) _tip.Show(LockTip, this, _lock.Left, _lock.Bottom + BrandUi.S(4), 12000);
            else _tip.Hide(this);
            // Repaints only the lock area, enough for the ring's hover alpha to change.
            Invalidate(_lock);
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving the control while over the lock would otherwise keep the hover ring and the tip.
        if (_lockHover) { _lockHover = false; _tip.Hide(this); Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Help is tested first; a lock click hides the tip and reports the lock's bottom-left
        // corner in this header's client coordinates.
        if (ShowHelp && _help.Contains(e.Location)) HelpClicked?.Invoke();
        else if (ShowLock && _lock.Contains(e.Location)) { _tip.Hide(this); LockClicked?.Invoke(new Point(_lock.Left, _lock.Bottom)); }
        base.OnMouseClick(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip belongs to this header and goes with it.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}

// ===========================================================================
// Brand cards and controls. Everything here paints on its own
// double-buffered surface so nothing flickers.
// ===========================================================================

/// <summary>White card with a thin border and rounded corners.</summary>
internal class CardPanel : Panel
{
    /// <summary>
    /// Corner radius in the units passed through BrandUi.Sf when painting.
    /// </summary>
    public int Radius { get; set; } = 14;
    public Color CardColor { get; set; } = BrandColors.Card;
    public Color BorderColor { get; set; } = BrandColors.CardBorder;

    public CardPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = BrandColors.Card;
        Padding = new Padding(BrandUi.S(18));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's surface makes the pixels outside the rounded corners match what
        // lies behind the card.
        g.Clear(BrandUi.SurfaceOf(Parent));
        BrandUi.Smooth(g);
        // The half-pixel offset puts the 1-pixel border on pixel centers, and the extra 1.5 trim
        // keeps its right and bottom edges inside the control.
        var rc = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var path = BrandUi.Round(rc, BrandUi.Sf(Radius));
        using (var fill = new SolidBrush(CardColor)) g.FillPath(fill, path);
        using (var pen = new Pen(BorderColor, 1f)) g.DrawPath(pen, path);
    }
}

/// <summary>Flat rounded button in the brand kinds.</summary>
internal sealed class BrandButton : Button
{
    public enum Kind { Primary, Secondary, Danger, Neutral }

    public Kind Variant { get; set; }
    public int Radius { get; set; } = 10;

    /// <summary>Per-instance color overrides for plain actions: a base color, its text color and
    /// a border; the hover shades the custom fill rather than reusing the brand kind hues.</summary>
    public Color? CustomFill { get; set; }
    public Color? CustomText { get; set; }
    public Color? CustomBorder { get; set; }

    /// <summary>
    /// Set by mouse enter and leave; each change repaints the button.
    /// </summary>
    private bool _hover;

    public BrandButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = BrandFonts.Button;
        Cursor = Cursors.Hand;
        Height = BrandUi.S(50);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Repaint so the blended disabled colors below appear or disappear.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BrandUi.SurfaceOf(Parent));
        BrandUi.Smooth(g);

        // Primary and Danger keep border Empty and width 0, so they get no outline.
        Color fill, text, border = Color.Empty;
        float bw = 0f;
        switch (Variant)
        {
            case Kind.Primary:
                fill = _hover ? BrandUi.Shade(BrandColors.Primary, 0.9f) : BrandColors.Primary;
                text = Color.White;
                break;
            case Kind.Danger:
                fill = _hover ? BrandUi.Shade(BrandColors.Danger, 0.9f) : BrandColors.Danger;
                text = Color.White;
                break;
            case Kind.Secondary:
                fill = _hover ? ColorTranslator.FromHtml("#EAF2FB") : Color.White;
                text = BrandColors.Primary;
                border = BrandColors.Primary;
                // Border width never falls below 1.5.
                bw = Math.Max(1.5f, BrandUi.Sf(2f));
                break;
            // Covers Neutral: light gray fill, dark text, 1-pixel card-colored border.
            default:
                fill = _hover ? ColorTranslator.FromHtml("#E6ECF1") : ColorTranslator.FromHtml("#F0F3F6");
                text = BrandColors.TextDark;
                border = BrandColors.CardBorder;
                bw = 1f;
                break;
        }

        // Instance-specific colors override the variant.
        if (CustomFill is Color cf) fill = _hover ? BrandUi.Shade(cf, 0.92f) : cf;
        if (CustomText is Color ct) text = ct;
        if (CustomBorder is Color cb) { border = cb; bw = Math.Max(1.5f, BrandUi.Sf(2f)); }

        // A disabled button blends toward white via Mix, 0.35 for the fill and 0.2 for the text.
        if (!Enabled)
        {
            fill = BrandUi.Mix(fill, Color.White, 0.35f);
            text = BrandUi.Mix(text, Color.White, 0.2f);
        }

        // Insets by half the stroke plus 0.5 so the outline stays inside the bounds, e.g. bw = 2
        // gives inset 1.5 and a path width of Width - 3.5.
        float inset = bw > 0 ? bw / 2f + 0.5f : 0.5f;
        using var path = BrandUi.Round(
            new RectangleF(inset, inset, Width - inset * 2f - 0.5f, Height - inset * 2f - 0.5f),
            BrandUi.Sf(Radius));
        using (var b = new SolidBrush(fill)) g.FillPath(b, path);
        if (bw > 0) using (var pen = new Pen(border, bw)) g.DrawPath(pen, path);

        // Text box inset 10 units on each side; WordBreak allows wrapping, EndEllipsis cuts
        // overflow, and NoPrefix shows an ampersand literally.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(BrandUi.S(10), 0, Width - BrandUi.S(20), Height),
            text, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter |
                  TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>Base for the small brand controls.</summary>
internal abstract class BrandControl : Control
{
    protected BrandControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
    }

    /// <summary>
    /// Shared start of every subclass OnPaint: clears to the parent's surface, applies smoothing,
    /// and returns the Graphics to draw on.
    /// </summary>
    protected Graphics Begin(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BrandUi.SurfaceOf(Parent));
        BrandUi.Smooth(g);
        return g;
    }
}

/// <summary>Rounded pill label.</summary>
internal sealed class StatusChip : BrandControl
{
    public enum Tone { Success, Warn, Danger, Info, Neutral }

    private bool _link, _hover;

    public Tone ChipTone { get; set; }

    /// <summary>A link chip: clickable, fires <see cref="Control.Click"/>.</summary>
    public bool Link
    {
        get => _link;
        // The trailing arrow and the wider padding (30 instead of 28) change the width, so the
        // chip re-measures.
        set { _link = value; Cursor = value ? Cursors.Hand : Cursors.Default; Measure(); Invalidate(); }
    }

    public StatusChip()
    {
        Font = BrandFonts.Chip;
        Height = BrandUi.S(30);
    }

    /// <summary>What is painted; link chips carry a trailing arrow.</summary>
    private string Shown => _link ? Text + "  \u203A" : Text;

    /// <summary>
    /// Only Width follows the text; Height stays as set, and the width is recomputed only when Text
    /// or Link changes.
    /// </summary>
    private void Measure()
    {
        Width = TextRenderer.MeasureText(Shown, Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPadding).Width + BrandUi.S(_link ? 30 : 28);
    }

    protected override void OnTextChanged(EventArgs e) { Measure(); Invalidate(); base.OnTextChanged(e); }

    /// <summary>
    /// Only link chips shade on hover, so only they repaint.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _hover = true; if (_link) Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; if (_link) Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Begin(e);
        // Each tone maps to a fill and text color; Neutral or any other value falls back to light
        // gray with dark text.
        var (fill, ink) = ChipTone switch
        {
            Tone.Success => (BrandColors.Success, Color.White),
            Tone.Warn => (BrandColors.Warn, Color.White),
            Tone.Danger => (BrandColors.Danger, Color.White),
            Tone.Info => (BrandColors.Primary, Color.White),
            _ => (ColorTranslator.FromHtml("#E6ECF1"), BrandColors.TextDark),
        };
        if (_link && _hover) fill = BrandUi.Shade(fill, 0.86f);
        var rc = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var path = BrandUi.Round(rc, rc.Height / 2f))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            // Link chips also get a faint outline (black at alpha 70).
            if (_link) using (var pen = new Pen(Color.FromArgb(70, 0, 0, 0), 1f)) g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, Shown, Font, ClientRectangle, ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Sliding green/gray pill switch.</summary>
internal sealed class ToggleSwitch : BrandControl
{
    private bool _on, _hover;

    public bool On
    {
        get => _on;
        // Setting On only repaints and does not raise Toggled.
        set { _on = value; Invalidate(); }
    }

    /// <summary>Fires with the proposed new state after a click or keypress.</summary>
    public event Action<bool>? Toggled;

    public ToggleSwitch()
    {
        Size = BrandUi.Sz(92, 38);
        Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Raises the proposed opposite state without changing _on; the handler must set On to
        // commit the change, or the switch stays as it was.
        if (e.Button == MouseButtons.Left && Enabled) Toggled?.Invoke(!_on);
        base.OnMouseClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Fires on key release for Space or Enter, with the same proposed-state rule as a click.
        if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter)) Toggled?.Invoke(!_on);
        base.OnKeyUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Begin(e);
        // The accessible name is refreshed during paint to match the drawn state.
        AccessibleName = _on ? "On" : "Off";
        Color track = _on ? BrandColors.Success : ColorTranslator.FromHtml("#9AA8B4");
        if (_hover && Enabled) track = BrandUi.Shade(track, 0.9f);
        // A disabled track is blended 62 percent toward white, and the hover shade is skipped.
        if (!Enabled) track = BrandUi.Mix(track, Color.White, 0.62f);
        var rc = new RectangleF(1f, 1f, Width - 2.5f, Height - 2.5f);
        using (var path = BrandUi.Round(rc, rc.Height / 2f))
        {
            using (var b = new SolidBrush(track)) g.FillPath(b, path);
            // The focus ring is drawn on the same rounded outline as the track.
            if (Focused) using (var ring = new Pen(BrandColors.Primary, Math.Max(1.5f, BrandUi.Sf(2f)))) g.DrawPath(ring, path);
        }
        // Knob diameter is the track height minus the padding on both sides; it sits at the right
        // end when on and the left end when off.
        float pad = BrandUi.Sf(4f), d = rc.Height - pad * 2f;
        var knob = new RectangleF(_on ? rc.Right - pad - d : rc.X + pad, rc.Y + pad, d, d);
        using (var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
            g.FillEllipse(shadow, knob.X, knob.Y + 1.2f, knob.Width, knob.Height);
        using (var knobBrush = new SolidBrush(Color.White)) g.FillEllipse(knobBrush, knob);

        // Label the exposed half of the rail.
        var gap = _on ? new Rectangle((int)rc.X, 0, (int)(knob.X - rc.X), Height)
                      : new Rectangle((int)knob.Right, 0, (int)(rc.Right - knob.Right), Height);
        TextRenderer.DrawText(g, _on ? "On" : "Off", Font, gap, Color.White,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>Round glyph badge, a checkmark by default.</summary>
internal sealed class GlyphBadge : BrandControl
{
    public Color Ring { get; set; } = BrandColors.SuccessBg;
    public Color Glyph { get; set; } = BrandColors.Success;
    public string Symbol { get; set; } = "✓";

    public GlyphBadge() { Size = BrandUi.Sz(64, 64); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Begin(e);
        var rc = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var b = new SolidBrush(Ring)) g.FillEllipse(b, rc);
        // Symbol size stays at 20 pt whatever the badge size.
        using var font = new Font("Segoe UI", 20f, FontStyle.Bold);
        TextRenderer.DrawText(g, Symbol, font, ClientRectangle, Glyph,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>Indeterminate gray-blue sweeping bar.</summary>
internal sealed class BusyBar : BrandControl
{
    /// <summary>
    /// Animation phase, cycling from 0 up to 1.3.
    /// </summary>
    private float _pos;
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 30 };

    public BusyBar()
    {
        Height = BrandUi.S(8);
        // Each 30 ms tick advances 0.015, so one sweep takes about 87 ticks, roughly 2.6 seconds.
        _t.Tick += (_, _) => { _pos = (_pos + 0.015f) % 1.3f; Invalidate(); };
        _t.Start();
    }

    /// <summary>
    /// The timer runs only while the bar is visible.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e) { if (Visible) _t.Start(); else _t.Stop(); base.OnVisibleChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = Begin(e);
        float h = Height - 1f;
        var track = new RectangleF(0.5f, 0.5f, Width - 1.5f, h);
        using (var path = BrandUi.Round(track, h / 2f))
        using (var b = new SolidBrush(ColorTranslator.FromHtml("#DCE8F5")))
            g.FillPath(b, path);

        float segW = Width * 0.3f;
        // The segment is 30 percent of the width with its left edge at (_pos - 0.3) * Width, so at
        // 0 it sits fully left of the track and at 1.3 it has left on the right. For a 200-pixel
        // bar at 0.5 it spans x = 40 to 100, clipped to the track.
        var seg = RectangleF.Intersect(new RectangleF((_pos - 0.3f) * Width, 0.5f, segW, h), track);
        // Slivers of 2 pixels or less are skipped, which also covers the empty intersection when
        // the segment is off the track.
        if (seg.Width > 2f)
        {
            using var path = BrandUi.Round(seg, h / 2f);
            using var b = new SolidBrush(BrandColors.Primary);
            g.FillPath(b, path);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer belongs to this bar and goes with it.
        if (disposing) _t.Dispose();
        base.Dispose(disposing);
    }
}
