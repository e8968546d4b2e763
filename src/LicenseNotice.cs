/*
 * Builds the top-most dialog shown when protection pauses over a lapsed subscription, filling a
 * NoticeSpec and handing it to Notice.Build. ServiceArea.Local picks between a call-to-renew text
 * with the phone line and a renew text that can offer the online account page.
 */
namespace ScamCheckPro;

/// <summary>
/// Shown when protection pauses because the subscription lapsed: what stopped, and how to turn
/// it back on. The tray's balloon beside it says the same in one line.
/// </summary>
internal sealed class LicenseNotice : Form
{
    public LicenseNotice(AppConfig cfg)
    {
        var biz = ServiceArea.Biz(cfg);
        bool local = ServiceArea.Local(cfg);
        Text = biz + " — Protection paused";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;

        var spec = new NoticeSpec
        {
            HeaderTitle = "Protection is paused",
            HeaderSub = "Scam Check Pro  ·  " + biz,
            BadgeRing = BrandColors.WarnBg,
            BadgeGlyph = BrandColors.Warn,
            BadgeSymbol = "!",
            Headline = "Your subscription is past due",
            Body = "Programs, websites and emails are not being checked for scams right now, and the blocks were taken off.",
            BoldBody = local
                ? "Call to renew and protection turns back on."
                : "Renew it and protection turns back on.",
            Phone = local ? ServiceArea.CallLine(cfg, "To renew, call") : null,
        };
        // Only customers outside the local service area get this button, and only when
        // AccountApi.Available reports the account site; local customers get the phone line
        // instead.
        if (!local && AccountApi.Available(cfg))
            spec.Buttons.Add(("Renew my subscription", BrandButton.Kind.Secondary, () =>
            {
                // When ShellLaunch.Open cannot start the browser, the address is shown in a
                // message so it can be typed in by hand.
                if (!ShellLaunch.Open(AccountApi.AccountUrl(cfg)))
                    BrandUi.TopMessage("Open this address in your web browser:\n\n" + AccountApi.AccountUrl(cfg), biz, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
        spec.Buttons.Add(("OK", BrandButton.Kind.Primary, Close));
        Notice.Build(this, spec);
    }
}
