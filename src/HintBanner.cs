/*
 * Draws a borderless, topmost strip holding a gradient, a shield mark and the panic-hotkey tip,
 * sized from the measured text. FullscreenGuard calls ShowNear on each tick while a browser is
 * fullscreen and HideBanner when it is not.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScamCheckPro;

/// <summary>
/// Passive hint bar shown at the top of the screen while a browser is in borderless fullscreen.
/// Doesn't trap the user — shows a tip pointing at the panic hotkey.
/// </summary>
sealed class HintBanner : Form
{
    private readonly string _text;

    public HintBanner(AppConfig cfg)
    {
        _text = $"Stuck on a scary full-screen page?  Press {cfg.PanicHotkey} to escape it safely.";

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        // Scaling off, so sizes come only from BrandUi.S.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = BrandColors.Primary;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        using var f = new Font("Segoe UI", 12f, FontStyle.Bold);
        int textW = TextRenderer.MeasureText(_text, f).Width;
        // Width is the measured text plus S(64) of left space and S(24) of right margin; OnPaint
        // draws text from S(56) across Width - S(64), so both must use the same font for the text
        // to fit.
        Size = new Size(BrandUi.S(64) + textW + BrandUi.S(24), BrandUi.S(50));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs a real handle, so it runs once the window handle exists.
        BrandUi.RoundWindowCorners(Handle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        BrandUi.Smooth(g);

        using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, BrandColors.PrimaryDark, BrandColors.Primary, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            g.FillRectangle(br, ClientRectangle);

        // The shield is 60% of the bar's height, 0.84 of that wide, and centered vertically.
        float iconH = Height * 0.6f;
        BrandUi.DrawShieldMark(g, new RectangleF(BrandUi.S(18), (Height - iconH) / 2f, iconH * 0.84f, iconH), Color.White, BrandColors.Primary);

        using var fnt = new Font("Segoe UI", 12f, FontStyle.Bold);
        TextRenderer.DrawText(g, _text, fnt,
            new Rectangle(BrandUi.S(56), 0, Width - BrandUi.S(64), Height), Color.White,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix);
    }

    public void ShowNear()
    {
        var wa = Screen.PrimaryScreen!.WorkingArea;
        // Centered across the primary screen's working area, S(8) below its top, recomputed on
        // every call.
        Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + BrandUi.S(8));
        if (!Visible) Show();
        TopMost = true;
    }

    public void HideBanner() { if (Visible) Hide(); }

    /// <summary>
    /// Showing the banner never takes focus away from the browser.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
}
