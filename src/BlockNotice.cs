/*
 * Builds the dialog shown when a program, the Microsoft Store or a website is blocked. The
 * constructor picks wording with BlockWording, fills a NoticeSpec with header, badge, body text,
 * phone line and buttons, then passes it to Notice.Build with this form. Button callbacks close
 * this form themselves.
 */
using System;
using System.Windows.Forms;

namespace ScamCheckPro;

/// <summary>
/// Shown when a program, the Microsoft Store or a website is blocked. The message is plain
/// and doesn't shout "virus" or "under attack".
/// </summary>
internal sealed class BlockNotice : Form
{
    public BlockNotice(string kind, string subject, AppConfig cfg, Func<string, bool>? openAnyway = null)
    {
        // A blank or whitespace business name falls back to the built-in name, which is also used
        // in the title and button labels.
        string biz = string.IsNullOrWhiteSpace(cfg.BusinessName)
            ? "BelleZa Techs"
            : cfg.BusinessName;

        // The kind check ignores case, so "Site" and "SITE" both count as a website.
        bool isSite = kind.Equals("site", StringComparison.OrdinalIgnoreCase);
        Text = biz + " — Blocked";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;  // a hidden/behind notice would defeat its safety purpose

        BlockWording.Words w = BlockWording.For(kind, subject);
        // The friendly label goes into any report sent from this notice: "store" gives the Store
        // wording, and any kind other than site or store is called a program.
        string friendly = isSite ? "Blocked website"
                        : (kind.Equals("store", StringComparison.OrdinalIgnoreCase) ? "Closed the Microsoft Store"
                        : "Blocked program");

        var spec = new NoticeSpec
        {
            HeaderTitle     = "Blocked for your protection",
            HeaderSub       = "BelleZa Scam Check Pro  ·  " + biz,
            BadgeRing       = BrandColors.SuccessBg,
            BadgeGlyph      = BrandColors.Success,
            BadgeSymbol     = "✓",
            Headline        = "You're safe — we stopped it",
            Subject         = subject,
            Body            = w.Main,
            BoldBody        = w.SwitchOff,
            Phone           = ServiceArea.CallLine(cfg, "Need real help? Call")
        };

        if (cfg.EnableReporting && ServiceArea.Local(cfg))
        {
            spec.Buttons.Add(("Send to " + biz + " for help", BrandButton.Kind.Secondary,
                () => Reporter.SendInteractive(this, cfg, friendly, subject, new[] { friendly + ": " + subject })));
        }

        // All three must hold: the kind is a website, a callback was passed, and the wording
        // allows it.
        if (isSite && openAnyway != null && w.CanOpenAnyway)
        {
            spec.Buttons.Add(("I know this site: open it anyway", BrandButton.Kind.Neutral, () =>
            {
                // If the callback returns false, no message appears and the notice stays open.
                if (!openAnyway(subject)) return;
                BrandUi.TopMessage(
                    subject + " is allowed now. Go back to your browser and reload the page (press F5). " +
                    "If it still says blocked, close the browser and open it again.",
                    "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }));
        }

        // Buttons are added in order, so the close button always comes after any optional ones.
        spec.Buttons.Add(("OK, close this", BrandButton.Kind.Primary, Close));

        Notice.Build(this, spec);
    }
}
