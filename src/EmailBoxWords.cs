/*
 * Holds the fixed wording around an email address box, and picks the box heading from whether
 * existing accounts are listed and whether the address is the user's own.
 */
namespace ScamCheckPro;

/// <summary>Wording around the email address box.</summary>
internal static class EmailBoxWords
{
    public const string PicksHead = "Email accounts already on this computer (click one to use it):";
    public const string Placeholder = "Click here and type an email address";

    public static string BoxHead(bool hasPicks, bool own)
    {
        // With no accounts listed, the box is the only way in, so the heading drops the leading
        // "Or".
        if (!hasPicks)
            return own ? "Type your email address in the box below:" : "Type an email address in the box below:";
        return own ? "Or type your email address yourself in the box below:" : "Or type any email address yourself in the box below:";
    }
}
