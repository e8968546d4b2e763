using System;
using System.Windows.Forms;

namespace ScamCheckPro
{
    /// <summary>
    /// Offers Malwarebytes Premium as an add-on to the client's plan, through the account page
    /// (2026-07-16).
    /// </summary>
    internal static class AvOffer
    {
        /// <summary>The offer speaks a sentence; the button stays short.</summary>
        public const string ButtonLabel = "Add it to my plan";

        /// <summary>The way the offer is OPENED, said once, at the end of every offer line.</summary>
        public const string PlanSentence =
            " You can add it to your Scam Check plan, and we email you the key with simple steps to set it up.";

        public const string Caption = "Add Malwarebytes Premium";

        /// <summary>Which page the offer opens — PURE so the choice between them is pinned.</summary>
        public static bool UseAccountPage(bool serverSet, bool signedIn, bool local)
            => serverSet && (signedIn || !local);

        /// <summary>The account page with the client's own email filled in. PURE.</summary>
        public static string AccountPage(string baseAccountUrl, string email)
            => baseAccountUrl + (AlertEmails.IsValid(email)
                ? "#e=" + Uri.EscapeDataString(email.Trim()) : "");

        /// <summary>Said AT the button, because installing means changing the plan and paying more.</summary>
        public static string Steps(string removeBrands) =>
            "Your account page will open in your web browser.\n\n" +
            "1. Sign in if it asks (we email you a code).\n" +
            "2. Under \"Change your plan\", add Malwarebytes Premium (it comes with yearly plans) " +
            "and agree to the price shown.\n" +
            "3. We email you the Malwarebytes key and simple steps to set it up."
            + (string.IsNullOrWhiteSpace(removeBrands)
                ? "" : "\n\nOnce Malwarebytes is set up, remove " + removeBrands +
                       " in Settings > Apps > Installed apps.");

        /// <summary>
        /// The steps box is modal, so the browser opens only after OK.
        /// </summary>
        public static void OpenAccountPage(AppConfig cfg, string removeBrands)
        {
            // The email is appended only when AlertEmails.IsValid passes. It is trimmed and
            // escaped into the #e= fragment; otherwise the bare account URL is used.
            string url = AccountPage(AccountApi.AccountUrl(cfg), AccountEmail.Load());
            BrandUi.TopMessage(Steps(removeBrands), Caption, MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            if (!ShellLaunch.Open(url, "", false))
            {
                // The address shown here is the bare account URL, without the email fragment.
                BrandUi.TopMessage(
                    "Open this address in your web browser:\n\n" + AccountApi.AccountUrl(cfg),
                    Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
