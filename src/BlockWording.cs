namespace ScamCheckPro;

/// <summary>
/// The words for a block: the notice's body and bold line, the tray balloon's "blocked …" and
/// the alert line. Kind is "app", "site" or "store" (ignoring case; anything else reads as a
/// program). The tool's category, when the catalogue knows the subject, picks the wording and
/// whether a website may be opened anyway.
/// </summary>
internal static class BlockWording
{
    /// <summary>
    /// What: the balloon's object ("a website"). Main: the notice body. SwitchOff: the bold line
    /// that says how it could be allowed. Alert: the line the risk log and alert emails get.
    /// </summary>
    internal sealed record Words(string What, string Main, string SwitchOff, string Alert, bool CanOpenAnyway);

    /// <summary>Remote-control, crypto and spying blocks are never opened anyway, PIN or not.</summary>
    public static bool AllowsOpenAnyway(string? category) =>
        category is not (ToolCatalog.Remote or ToolCatalog.Crypto or ToolCatalog.Spy);

    public static Words For(string kind, string subject)
    {
        subject = (subject ?? "").Trim();
        if (kind.Equals("site", StringComparison.OrdinalIgnoreCase))
        {
            var cat = ToolCatalog.ToolOfDomain(subject)?.Category;
            string why = cat switch
            {
                ToolCatalog.Remote => "It's where a remote-control program is downloaded. Scammers send people there so they can take over the computer.",
                ToolCatalog.Crypto => "It's a crypto site. Scammers send people to sites like this to turn their savings into coins, and the money almost never comes back.",
                ToolCatalog.Spy => "It offers a spying program that records what is typed on a computer.",
                ToolCatalog.Ssh => "It's where a tool that types commands on another computer is downloaded. Attackers use tools like this to take over machines.",
                ToolCatalog.Browser => "It offers an unwanted web browser that is blocked on this computer.",
                ToolCatalog.Pup => "It offers junk software that tricks people into paying for fixes they don't need.",
                _ => "It's on the list of websites known for scams or harmful downloads.",
            };
            return new Words("a website", subject + " was blocked before it could open. " + why,
                SwitchOff(cat, "If you went there yourself and know the site, you can open it anyway. Never do it because a caller, a pop-up or an email told you to."),
                "Blocked a website: " + subject, AllowsOpenAnyway(cat));
        }
        var tool = ToolCatalog.Find(subject);
        var name = tool?.Pretty ?? subject;
        if (kind.Equals("store", StringComparison.OrdinalIgnoreCase))
            return new Words("the Microsoft Store",
                "The Microsoft Store was showing " + name + ", a program scammers use to take over computers, so it was closed. Nothing was installed.",
                SwitchOff(tool?.Category, "If someone on the phone asked you to install it, it's a scam: hang up."),
                "Closed the Microsoft Store: it showed " + name, false);
        return new Words("a program",
            name + " was stopped before it could open. " + (tool?.Category is ToolCatalog.Remote or ToolCatalog.Crypto or ToolCatalog.Ssh or ToolCatalog.Spy
                ? ToolCatalog.InstalledText(tool.Category)
                : "It's on this computer's list of blocked programs. If someone on the phone asked you to open it, it's a scam: hang up."),
            SwitchOff(tool?.Category, "If you use it yourself and trust it, you can allow it on the Flagged programs tab."),
            "Blocked a program: " + name + (tool == null ? "" : " (" + ToolCatalog.CategoryLabel(tool.Category) + ")"), false);
    }

    /// <summary>How a block of this category could be turned off, with the given line for the rest.</summary>
    private static string SwitchOff(string? category, string other) => category switch
    {
        ToolCatalog.Remote => "If you use remote access tools yourself, turn off “Remote access apps” under New-app checks on the Protection tab.",
        ToolCatalog.Crypto => "If you use crypto yourself, turn off “Crypto sites and programs” under New-app checks on the Protection tab.",
        ToolCatalog.Ssh => "If you use it for work, turn off “SSH and terminal tools” under New-app checks on the Protection tab.",
        ToolCatalog.Spy => "Spying programs are always blocked.",
        _ => other,
    };
}
