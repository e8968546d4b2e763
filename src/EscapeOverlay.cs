using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace ScamCheckPro;

/// <summary>
/// The notice shown after the scare page is gotten away from. Reads as a "you're safe" screen —
/// because that's the relief this person is waiting for — not as an instruction to dial in and
/// hand over their computer.
/// </summary>
sealed class EscapeOverlay : Form
{
    private readonly int _browserPid;

    // (auto) means the page was closed automatically rather than by the hotkey.
    public EscapeOverlay(AppConfig cfg, int browserPid, bool auto)
    {
        _browserPid = browserPid;
        var bizName = ServiceArea.Biz(cfg);

        Text = $"{bizName} — {(auto ? "Fake virus warning closed" : "Full-screen page closed")}";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        // On its own, and not hidden behind the main window.
        ShowInTaskbar = true;
        TopMost = true;

        // A pid of 0 means the front window was not a known browser, so the close button and the
        // sentence pointing to it are both left out.
        bool browserClosable = browserPid != 0;
        var spec = new NoticeSpec
        {
            HeaderTitle = auto ? "Fake virus warning closed" : "Full-screen page closed",
            HeaderSub = $"Brightway Scam Check Pro  ·  {bizName}",

            BadgeRing = BrandColors.SuccessBg,
            BadgeGlyph = BrandColors.Success,
            BadgeSymbol = "✓",
            Headline = auto ? "You're safe — we closed it" : "You're safe — it's out of the way",

            Bullets =
            {
                "Don't call any phone number it showed.",
                "Microsoft, Apple, and your bank never lock your screen like that.",
                "Don't let anyone connect to your computer because of it.",
            },
            Body = (auto
                    ? "A fake warning page was taking over your screen. Pages like that are made to scare you into calling a scammer."
                    : "The full-screen page has been put away. If it said your computer has a virus or is locked, or told you to call a number, it was fake.")
                + "\n\nYou did nothing wrong, and your computer is fine."
                + (browserClosable ? " If the page comes back, press “Close the browser completely”." : ""),
            Phone = ServiceArea.CallLine(cfg, "Still worried? Call"),
        };

        if (browserClosable)
            spec.Buttons.Add(("Close the browser completely", BrandButton.Kind.Secondary, CloseBrowser));

        spec.Buttons.Add(("I'm OK now", BrandButton.Kind.Primary, () => { DialogResult = DialogResult.OK; Close(); }));

        Notice.Build(this, spec);
    }

    private void CloseBrowser()
    {
        try
        {
            if (_browserPid != 0)
            {
                // Every process with the same name as the browser is killed, not just this pid, so
                // all of that browser's windows close too.
                string name = Process.GetProcessById(_browserPid).ProcessName;
                foreach (var p in Process.GetProcessesByName(name))
                {
                    // A process that can't be killed, or has already exited, is skipped so the
                    // rest still get killed.
                    try { p.Kill(entireProcessTree: true); } catch { }
                }
            }
        }
        catch (Exception e) { Log.Error("close browser: " + e.Message); }
        DialogResult = DialogResult.OK;
        Close();
    }
}
