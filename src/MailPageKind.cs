using System.Text.RegularExpressions;

/// <summary>
/// Tells a logged-in mail page apart from everything else, from its title bar and its text.
/// Pure on strings, so a test can hold it.
/// </summary>
static class MailPageKind
{
    /// <summary>
    /// A mail client's own Settings page, as opposed to a message: options, preferences,
    /// filter rules and the like.
    /// Three independent matches, because one webmail console's phrases say nothing about
    /// another's, and a message that merely quotes one or two of these must not count.
    /// </summary>
    internal static bool IsSettingsPage(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        // The phrases are all lowercase, so the text is lowered to match. A new phrase must be
        // written in lowercase too.
        var t = text.ToLowerInvariant();
        // Each phrase counts at most once. They overlap: one "filters and blocked addresses" line
        // also holds "blocked addresses", so that single line supplies two of the three.
        return SettingsPhrases.Count(p => t.Contains(p)) >= 3;
    }

    static readonly string[] SettingsPhrases =
    [
        "mailbox management",       // Yahoo's console
        "mailbox list",
        "send-only email address",  // Yahoo
        "temporary email addresses",// Yahoo
        "vacation response",        // Yahoo
        "writing email",            // Yahoo's settings-nav item
        "viewing email",            // Yahoo
        "back to inbox",            // Yahoo manage-addresses page
        "yahoo mail plus",          // Yahoo settings chrome
        "blocked addresses",
        "security and privacy",
        "add mailbox",
        "forwarding and pop/imap",  // Gmail settings
        "accounts and import",      // Gmail settings
        "filters and blocked addresses",
        "see all settings",         // Gmail general
        "check mail from other accounts",
        "send mail as",
        "view all outlook settings", // Outlook's settings panel
        "message handling",          // Outlook settings nav
        "junk email",                // Outlook settings nav
        "sync email",                // Outlook settings nav
        "customize actions",         // Outlook settings nav
        "email accounts",            // Outlook settings nav
        "reply-to address",          // ProtonMail settings
        "auto-reply",                // ProtonMail settings
        "out of office",             // ProtonMail/Outlook settings chrome
    ];

    /// <summary>
    /// How many lines of a page look like one row of a message list: every mail client's
    /// list pane carries a preview row per message, and each row carries a clock time, a date
    /// or "yesterday". Rows are counted rather than looked for once, because a message
    /// mentions a date somewhere too.
    /// </summary>
    internal static int ListRowCount(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;

        int n = 0;
        // Only '\n' splits lines, so a trailing '\r' stays and counts toward the length limits.
        foreach (var line in text.Split('\n'))
        {
            // Very short and very long lines are not list rows.
            if (line.Length <= 12 || line.Length >= 400) continue;
            // A line counts once however many stamps it holds.
            if (RowStamp.IsMatch(line))
                n++;
        }
        return n;
    }

    /// <summary>
    /// The title or the text reads as an OPEN message. A message list's title rules it out,
    /// and so does text carrying many list rows. Otherwise an open-message title settles it,
    /// and without one the text needs both a From line and a To line.
    /// </summary>
    internal static bool IsOpenMessage(string? title, string? text)
    {
        // The list-title pattern is anchored at the start, and the folder name must end the title
        // or be followed by a dash, bar or colon. "(3) Inbox - Mail" is a list; "Inbox zero tips"
        // is not.
        var t = (title ?? "").Trim();

        // A MESSAGE LIST's own title outranks the text beneath it, because an inbox tab
        // keeps the loaded message's preview text on the page.
        if (t.Length > 0 && ListTitle.IsMatch(t))
            return false;

        // Checked after the title, so a list title rules a page out even with empty text.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 120)
            return false;

        // A page with enough preview rows is a list, whatever else it says; an open-message
        // title raises the bar.
        bool opened = t.Length > 0 && OpenTitle.IsMatch(t);
        // With an open-message title, 8 stamped lines still read as a message; without one, 5
        // already make it a list.
        if (ListRowCount(text) >= (opened ? 12 : 5))
            return false;

        if (opened) return true;
        // Both header lines are needed, because a message quoting just a "From:" line is common.
        return FromLine.IsMatch(text) && ToLine.IsMatch(text);
    }

    // First segment is a Yahoo-style unread count, a second is Outlook's of the same shape
    static readonly Regex ListTitle = new(
        @"^\s*(\(\d+\)\s*)?(inbox|search( results)?|sent( items| mail)?|drafts?|junk( e-?mail)?|spam|trash|deleted( items)?|archive|starred|snoozed|all mail|important|scheduled|outbox|promotions|social|updates|forums|primary|focused|other|folders?|mail|calendar|people)(\s*\(\d+\))?\s*($|[-–—|:])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Open-message titles: Outlook's "- Message (HTML)", Gmail's "Subject - address - Gmail",
    // other webmail's "Subject - address - ... Mail" without an unread count in front, and
    // Thunderbird's "- Mozilla Thunderbird".
    static readonly Regex OpenTitle = new(@"(-\s*message\s*\((html|plain text|rich text)\)\s*$)|(^.+\s-\s[^\s@]+@[^\s@]+\s-\sgmail\b)|(^(?!\(\d+ unread\)).+\s-\s[^\s@]+@[^\s@]+\s-\s[^-]{1,60}\bmail\b)|(^.+\s-\smozilla thunderbird\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // The clock time or the date a message arrived: three-letter months and digit/digit forms.
    static readonly Regex RowStamp = new(@"\b\d{1,2}:\d{2}\s?(am|pm)?\b|\b(jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*\.?\s+\d{1,2}\b|\byesterday\b|\b\d{1,2}/\d{1,2}(/\d{2,4})?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A "From" header line naming an address.
    static readonly Regex FromLine = new(@"(^|\n)\s*from:?\s+[^\n]*(@|<)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A "To", "Cc" or "Bcc" header line, or the "to me" a webmail message header shows.
    static readonly Regex ToLine = new(@"(^|\n)\s*(to|cc|bcc):?\s+\S|(^|\n|\s)to me\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
