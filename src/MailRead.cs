using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// Pure parsing of the message text we read from the mail client. Kept free of UI Automation
/// types so the verdict logic that fires on it can be replayed against captured fixtures.
/// </summary>
internal static class MailRead
{
    /// <summary>
    /// Domains of email SERVICES -- link-wrapping and tracking hosts, delivery engines. Used
    /// ONLY for "doesn't that look like their domain" checks. Deliberately not anti-phishing
    /// infrastructure: a message that SENDS via SendGrid but whose sender domain says microsoft
    /// is EXACTLY what the style test is meant to catch, and recognising a service is the hosting
    /// provider does not make it reputable.
    /// </summary>
    private static readonly string[] EmailServices =
    {
        "awstrack.me","amazonses.com","sendgrid.net","sendgrid.com","list-manage.com","mailchi.mp",
        "mcsv.net","mandrillapp.com","mailgun.org","mailgun.net","sparkpostmail.com","exct.net",
        "exacttarget.com","rs6.net","constantcontact.com","hubspotlinks.com","hs-sites.com","hubspotemail.net",
        "klclick.com","klclick1.com","klclick2.com","klclick3.com","customeriomail.com","cmail19.com",
        "cmail20.com","createsend.com","createsend1.com","mktoweb.com","mktossl.com","en25.com","eloqua.com",
        "pardot.com","sendibt2.com","sendibt3.com","sendibm1.com","mlsend.com","mjt.lu","postmarkapp.com",
        "zcsend.net","emltrk.com","bnc3.mailjet.com","braze.com","iterable.com","sailthru.com","urldefense.com",
        "urldefense.proofpoint.com","safelinks.protection.outlook.com","lnkd.in","e.customeriomail.com","ct.sendgrid.net",
        "click.convertkit-mail.com","convertkit-mail2.com","omnisend.com","attn.tv","rsys5.net","rsgsv.net"
    };
    /// <summary>
    /// Words that name a company or its business, never a person. A display name made only of
    /// these fits no domain, not because it is a different name but because it names an
    /// organisation.
    /// </summary>
    private static readonly Regex CompanyWords = new(
        @"\b(team|support|billing|club|partners?|relief|experts?|services?|store|shop|bank|credit|" +
        @"insurance|membership|rewards?|deals?|offers?|savings|notifications?|alerts?|security|accounts?|" +
        @"department|center|centre|customer|care|official|inc|llc|corp|ltd|group|solutions|financ(e|ial)|" +
        @"funding|loans?|lending|capital|pharmacy|warranty|protection|antivirus|invoices?|payments?|help ?desk|" +
        @"admin(istrator)?|webmail|delivery|shipping|tracking|express|logistics|refunds?|subscriptions?|" +
        @"renewals?|sales|marketing|news|newsletter)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Words that carry no name content of their own when matching a display name to a domain.</summary>
    private static readonly HashSet<string> NameStop = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "your", "you", "our", "for", "from", "with", "team", "support", "service", "services",
        "customer", "care", "billing", "account", "accounts", "notifications", "notification", "alerts", "alert",
        "news", "info", "mail", "email", "noreply", "reply", "partner", "partners", "relief", "experts", "official",
        "online", "dept", "department", "center", "inc", "llc", "ltd", "corp", "company", "group", "deals", "offers",
        "rewards", "store", "shop", "help", "desk", "via"
    };

    /// <summary>Supplies the account holder's own addresses; cached for ten minutes.</summary>
    public static Func<IEnumerable<string>>? OwnSource;
    private static List<string>? _ownCache;
    private static DateTime _ownAt;

    public static bool LooksLikeCompany(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (CompanyWords.IsMatch(name) || name.Contains('®') || name.Contains('™')) return true;
        // A lone word written all in capitals is the display name of a brand, not a person.
        var n = name.Trim();
        // "ACME" and "IBM" count; "AB" is too short, and "Acme" has lower case.
        if (!n.Contains(' ') && n.Length >= 3 && n.Any(char.IsLetter))
            return n.Where(char.IsLetter).All(char.IsUpper);
        return false;
    }

    public static bool IsEmailService(string host)
    {
        host = (host ?? "").ToLowerInvariant().TrimEnd('.');
        // Matches on a dot boundary: "ct.sendgrid.net" matches sendgrid.net, but "xsendgrid.net"
        // does not. A trailing dot is removed first, and null or empty gives false.
        return host.Length > 0 && EmailServices.Any(s => host == s || host.EndsWith("." + s, StringComparison.Ordinal));
    }

    /// <summary>
    /// The label is followed by a colon or just whitespace. The name is at most 80 characters with
    /// no &lt;, &gt; or @, and the brackets around the address are optional.
    /// </summary>
    private static readonly Regex FromForm = new(
        @"^(?:from|sender)(?:\s*:\s*|\s+)(?<name>[^<>@\n]{0,80}?)\s*<?(?<addr>" + Addr + @")>?$",
        RX);
    private static readonly Regex BracketForm = new(
        @"^(?<name>[^<>@\n]{0,80}?)\s*<(?<addr>" + Addr + @")>$",
        RX);
    private static readonly Regex AnyAddr = new(Addr, RegexOptions.Compiled);
    // Mail clients are inconsistent about whether the recipient line carries a label. A bare
    // "more items", "Message body" or "(No subject)" after a name line is NOT a recipient -- it
    // is the UI -- so those words fall through to the other shapes instead of vouching for one.
    private static readonly Regex RecipientLine = new(
        @"^(?:(?:to|cc)\s*:\s*\S|to\s*:$|to\s+(?:me|you)\b|to\s+[^\s@]+(?:@\S+)?$|to\s+\S+@\S+|to\s+(?:[^,\n]{1,60},\s*)+(?:me|you)(?:\s+show details)?$|to\s+[^\n]{1,200}?\s+show details$)",
        RX);
    /// <summary>The only forms Gmail puts on a recipient line: "to me" and "to &lt;addr&gt;".</summary>
    private static readonly Regex GmailTo = new(
        @"^(?:to\s+(?:me|you)\b|to\s+[^\s@]+(?:@\S+)?$|to\s+\S+@\S+|to\s+(?:[^,\n]{1,60},\s*)+(?:me|you)(?:\s+show details)?$|to\s+[^\n]{1,200}?\s+show details$)",
        RX);
    private static readonly Regex NotSenderLine = new(
        @"^(?:(?:to|cc|bcc|reply-to)\s*:|on\s+(?:(?:mon|tue|wed|thu|fri|sat|sun)[a-z]*,?\s|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?\s+\d|\d{1,2}[/.\-])|>)",
        RX);
    private static readonly Regex EmbeddedHeader = new(@"^(?:sent|date)\s*:(?:\s*\S|$)", RX);
    /// <summary>A label without its value, which is how Outlook lays the header out in its own reading pane.</summary>
    private static readonly Regex FromLabel = new(@"^(?:from|sender)\s*:$", RX);
    private static readonly Regex QuoteStart = new(
        @"^(?:on\s.{4,160}\swrote:?$|(?:-{2,}\s*)?original message(?:\s*-{2,})?$|_{10,}$|(?:from|sender)\s*:)",
        RX);
    /// <summary>"Jane Doe jane@example.com" written on one line with no separator -- Outlook does this.</summary>
    private static readonly Regex NameAddrForm = new(
        @"^(?<name>[^<>@\n:]{0,80}?)\s*(?<addr>[A-Za-z0-9._%+'-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+)$",
        RX);
    /// <summary>Spoken/accessible form of the sender line: "From: Name &lt;addr&gt;" / "Opens contact card for Name &lt;addr&gt;".</summary>
    private static readonly Regex FromLine = new(@"^(?:from:|opens (?:contact )?card for)\s", RX);
    /// <summary>
    /// A timestamp a person would only put on a ROW OF THEIR OWN, which is what separates a sent
    /// line from a row of someone's INBOX. A list can print a bare "12/1/22" or "9:05 AM", so
    /// those are not enough; a sent line carries a year together with a time.
    /// </summary>
    private static readonly Regex FullStamp = new(
        @"\d{1,2}/\d{1,2}/\d{4},?\s+\d{1,2}:\d{2}|\b(?:19|20)\d\d,?\s+(?:at\s+)?\d{1,2}:\d{2}", RX);
    /// <summary>
    /// A date or time cell a mail list puts at the end of a row: "Wed 9/5", "9/5/2023",
    /// "Mon 9:05 am", "9:05am", "Sep 5". This is how a row of your inbox gets mistaken for a
    /// message sent TO you.
    /// </summary>
    private static readonly Regex ListDate = new(
        @"(?:^|\s)(?:(?:mon|tue|wed|thu|fri|sat|sun)\s+\d{1,2}/\d{1,2}|\d{1,2}/\d{1,2}/\d{2,4}|(?:(?:mon|tue|wed|thu|fri|sat|sun)\s+)?\d{1,2}:\d{2}\s?(?:am|pm)|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)\s+\d{1,2})$",
        RX);
    private static readonly Regex ForwardMarker = new(
        @"^(?:-{2,}\s*(?:forwarded message|original message)\s*-{2,}|begin forwarded message\s*:?|forwarded message\s*:?|_{10,})$",
        RX);
    private static readonly Regex SubjectLine = new(@"^subject\s*:\s*(?<s>.+)$", RX);
    private static readonly Regex DateLike = new(
        @"^(?:(?:mon|tue|wed|thu|fri|sat|sun)[a-z]*,?\s+)?(?:\d{1,2}[/\-.]\d{1,2}(?:[/\-.]\d{2,4})?|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*\.?\s+\d{1,2})|^\d{1,2}:\d{2}\s?(?:am|pm)?$|^(?:today|yesterday)\b",
        RX);
    private static readonly HashSet<string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        "external", "inbox", "spam", "junk", "junk email", "promotions", "updates", "social",
        "forums", "purchases", "important", "starred", "sent", "drafts", "trash", "deleted items", "archive",
        "unread", "focused", "other", "report not spam", "not spam", "delete", "delete forever", "move",
        "move to", "more", "reply", "reply all", "forward", "back", "back to inbox", "report spam", "report junk",
        "print", "flag", "mark as read", "mark as not spam", "block sender", "view header",
        "show images", "always show images", "unsubscribe", "to me", "me", "label", "labels", "snooze", "archive", "today",
        "this message contains blocked images. show images or always show images", "flagged", "pinned",
        // UI words a name line shares the row with: a message that omits its opening quote
        // leaves these in the body, where one below a same-named thank-you reads as a sender row
        "summarize", "not junk", "more items", "more actions", "message body",
        "email message", "show original size", "show details", "hide details"
    };

    /// <summary>
    /// What a MAIL PROVIDER prints when a message is shown as its SPAM/JUNK copy or as a
    /// suspicious message. This is the provider's own verdict on the message, so it is not a
    /// keyword we guessed at.
    /// </summary>
    private static readonly Regex ProviderWarning = new(
        @"why is this message in spam\?|similar to messages that were identified as spam|" +
        @"this message seems dangerous|be careful with this message|" +
        @"this message might be dangerous|" +
        @"this (?:message|email) (?:looks|seems|may be|might be) (?:suspicious|dangerous|like spam|a scam|phishing)|" +
        @"(?:this|the) (?:message|email) (?:has been|was) (?:marked|identified|flagged) as (?:spam|junk|suspicious|phishing)|" +
        @"may not be who they appear to be|failed our fraud detection checks|" +
        @"we (?:could|can)(?:n'?t| not) verify (?:that )?(?:this|the) (?:email|message|sender)|" +
        @"this sender (?:may|might) be (?:impersonating|a scam|suspicious)|" +
        @"this is a suspicious (?:message|email)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A window title that opens with a junk folder's name: "(2) Junk Email - …", "Junk E-mail - …",
    /// "Spam - …", "Bulk Mail | …". Mail clients put the folder there when the opened message came
    /// out of it, and the title is not something the message body can write.
    /// </summary>
    private static readonly Regex JunkTitle = new(
        @"^\(?\d*\)?\s*(?:junk e-?mail|junk mail|junk|spam|bulk(?: mail)?|quarantine)\s*[-–—|]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The URL says the same thing when the title does not: "#spam", "/junkemail/…" or a
    /// "folder=Spam|Junk|Bulk" parameter. Anchored on the folder VALUE or on a folder-shaped path
    /// segment, never on a bare "spam" anywhere in the address.
    /// </summary>
    private static readonly Regex JunkUrl = new(
        @"#spam(?:[/?]|$)|/junkemail(?:[/?#]|$)|[?&]folder=(?:spam|junk|bulk)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>Social-profile and contact labels mail marketing carries beside its images.</summary>
    private static readonly Regex NotAName = new(
        @"^(?:facebook|instagram|linkedin|twitter|x|youtube|tiktok|pinterest|threads|whatsapp|" +
        @"website|web ?site|web|e-?mail( us)?|phone|mobile|cell|fax|logo|image|icon|map|" +
        @"directions|follow us.*|connect with us.*|visit us.*|https?://\S+|www\.\S+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A mail client's title: message subject, then " - " and the account address, then " - ".
    /// In the reading pane the subject has no other anchor.
    /// </summary>
    private static readonly Regex TitleSubject = new(
        @"^(?<s>.+?)\s[-–—]\s[^\s@]+@[^\s@]+\s[-–—]\s", RegexOptions.Compiled);
    /// <summary>
    /// A title that names a FOLDER rather than a message, such as "Inbox - account@host - …",
    /// which is why it may not become a subject.
    /// </summary>
    private static readonly Regex FolderTitle = new(
        @"^\(?\d+\)?\s|^\(\d+ unread\)|^(inbox|spam|junk|drafts|sent|trash|archive|all mail|starred|search results?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// RX and Addr are constants, so the regex fields declared above them get their values at
    /// compile time. As static readonly fields they would still be unset when those earlier
    /// initializers run in declaration order.
    /// </summary>
    private const RegexOptions RX = RegexOptions.IgnoreCase | RegexOptions.Compiled;
    private const string Addr = @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}";
    private const string GmailToPattern = @"to\s+(?:me|you)\b|to\s+[^\s@]+(?:@\S+)?$|to\s+\S+@\S+|to\s+(?:[^,\n]{1,60},\s*)+(?:me|you)(?:\s+show details)?$|to\s+[^\n]{1,200}?\s+show details$";

    public sealed record ScreenItem(string Text, int Left, int Top, int Right, int Bottom)
    {
        public bool Placed => Right > Left && Bottom > Top;
    }

    public static MailMessage Read(string text, string? title = null, bool loose = false)
    {
        var m = new MailMessage();
        text ??= "";
        // Carriage returns are removed and lines trimmed; every helper indexes this same array.
        var lines = (text ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).ToArray();

        // The provider's own spam/phishing banner, anywhere in the text.
        m.ProviderWarned = ProviderWarning.IsMatch(text!);
        // Both run on the whole text, before any cut at the Reading Pane marker.
        m.Own = OwnAddresses(text!, title);

        // When the text carries a "Reading Pane" marker, only what follows it is the open
        // message; its first plain line is kept as a fallback subject.
        var subjectFromGmail = "";
        var readerOpen = Array.FindIndex(lines, l => l.Equals("Reading Pane", StringComparison.OrdinalIgnoreCase));
        // At least three lines must follow the marker. With six lines, a marker at index 2 cuts
        // the text; one at index 3 does not.
        if (readerOpen >= 0 && readerOpen < lines.Length - 3)
        {
            // From here on, indices refer to the cut array, so readerOpen is used below only as a
            // found/not-found flag.
            lines = lines[(readerOpen + 1)..];
            subjectFromGmail = lines.FirstOrDefault(l => l.Length > 0 && !Labels.Contains(l)
                && !l.Contains('@') && !FromLine.IsMatch(l)) ?? "";
        }

        // Everything before the first forwarded-message separator is the visible message;
        // whatever follows is mail this one carries with it.
        var marker = Array.FindIndex(lines, l => ForwardMarker.IsMatch(l));
        // int.MaxValue stands for "no marker", so every c.at < marker test passes. lines[marker]
        // is only read after checking against it.
        if (marker < 0) marker = int.MaxValue;

        // Any title shaped "subject - address - " counts as Gmail here, whichever client wrote it.
        var gmail = (title ?? "").Contains("Gmail", StringComparison.OrdinalIgnoreCase)
                    || TitleSubject.IsMatch((title ?? "").Trim());

        var cands = Candidates(lines);
        var senderLine = Pick(lines, cands, marker, readerOpen >= 0, gmail, out var openHeader);

        if (senderLine >= 0)
        {
            // Pick returns only a candidate's index or -1, so First always finds its entry here.
            var c = cands.First(c => c.at == senderLine);
            m.Sender = WithName(c.sender, lines, c.at);
        }
        else if (loose)
        {
            // No header found: the first address in the opening 600 characters is the sender,
            // named by whatever precedes it on its line.
            var head = text!.Length > 600 ? text[..600] : text!;
            var a = AnyAddr.Match(head);
            if (a.Success) m.Sender = new MailSender(NameBefore(head, a.Index), a.Value);
        }

        {
            var head = Math.Min(Math.Min(lines.Length, marker), senderLine >= 0 ? senderLine + 5 : int.MaxValue);
            for (var i = 0; i < head; i++)
            {
                var s = SubjectLine.Match(lines[i]);
                if (s.Success) { m.Subject = s.Groups["s"].Value.Trim(); break; }
            }
        }
        if (m.Subject.Length == 0) m.Subject = subjectFromGmail;
        if (m.Subject.Length == 0) m.Subject = SubjectFromTitle(title);
        if (m.Subject.Length == 0 && senderLine >= 0)
            // Outlook's reading pane names no subject line, so the row above the sender's own
            // is what the client rendered as the subject.
            m.Subject = LineAbove(lines, NameLine(lines, senderLine, m.Sender) - 1, 5);

        // Only "Fw:"/"Fwd:" subjects or a marker containing "forward" count. An "Original message"
        // line or a row of underscores is a marker but not a forward.
        var forwarded = Regex.IsMatch(m.Subject, @"^\s*(fw|fwd)\s*:", RegexOptions.IgnoreCase)
                        || (marker != int.MaxValue && Regex.IsMatch(lines[marker], "forward", RegexOptions.IgnoreCase));
        if (forwarded)
        {
            var after = marker != int.MaxValue ? marker : senderLine;
            // Without a marker, the carried sender must be in a quoted-header shape below the
            // sender line. With neither a marker nor a sender line, after is -1 and nothing is
            // taken.
            var hit = cands.FirstOrDefault(c => c.at > after && after >= 0
                                                && (marker != int.MaxValue || Embedded(lines, c.at)));
            if (hit.sender != null) m.Forwarded = WithName(hit.sender, lines, hit.at);
        }

        var bodyStart = senderLine >= 0 ? senderLine + 1 : openHeader >= 0 ? openHeader + 1 : -1;
        if (bodyStart >= 0)
        {
            while (bodyStart < lines.Length && (RecipientLine.IsMatch(lines[bodyStart]) || GmailTo.IsMatch(lines[bodyStart])))
                bodyStart++;
            // An open message carries its UI after its text: a standalone "Reply" with
            // "Reply all" / "Forward" right beneath it. Cutting there is what keeps the
            // reminder off a perfectly ordinary mail's attachment list.
            var uiEnd = lines.Length;
            // Applies to Gmail-shaped titles only. The loop stops one line short, so a "Reply" on
            // the last line never cuts, and "Reply all" or "Forward" must follow within three
            // lines.
            if (gmail)
                for (var i = bodyStart; i < lines.Length - 1; i++)
                    if (lines[i].Equals("Reply", StringComparison.OrdinalIgnoreCase)
                        && lines.Skip(i + 1).Take(3).Any(l => l.Equals("Reply all", StringComparison.OrdinalIgnoreCase)
                                                             || l.Equals("Forward", StringComparison.OrdinalIgnoreCase)))
                    { uiEnd = i; break; }
            // A forwarded message keeps the carried mail in its body instead of splitting it off
            // as a quote.
            var quote = forwarded ? -1 : QuotedFrom(lines, bodyStart);
            // A quote at or past the UI cut would make lines[quote..uiEnd] empty or reversed, and
            // a reversed range throws. Such a quote is dropped, and everything up to the UI goes
            // to the body.
            if (quote >= uiEnd) quote = -1;

            m.Body = string.Join("\n", lines[bodyStart..(quote >= 0 ? quote : uiEnd)]);
            if (quote >= 0) m.Quoted = string.Join("\n", lines[quote..uiEnd]);
            // Also set when only a recipient cluster was found and there is no sender.
            m.HeaderFound = true;
        }
        else
        {
            // With no header, the body is the whole original text, including anything before a
            // Reading Pane marker.
            m.Body = text!;
        }

        return m;
    }

    /// <summary>
    /// Whether the open message is in a mail client's spam folder, judged by the window title
    /// or, failing that, by the page's URL.
    /// </summary>
    public static bool InJunkFolder(string? title, string? url) =>
        JunkTitle.IsMatch((title ?? "").Trim()) || JunkUrl.IsMatch(url ?? "");

    /// <summary>
    /// The message itself, read the way a person does. Mail shows the list and the opened
    /// message side by side, and everything on the left is other people's mail. The opened
    /// message is anchored on its sender line -- one followed by a recipient line -- and the
    /// pane is everything from that line's left edge rightwards. When no such sender line can
    /// be placed on screen, the whole text is returned and no pane is reported.
    /// </summary>
    public static string PaneText(IReadOnlyList<ScreenItem> items, out (int left, int top, int right, int bottom)? pane)
    {
        pane = null;
        var rows = new List<string>();
        var rowItem = new List<int>();
        for (var i = 0; i < items.Count; i++)
            foreach (var line in (items[i].Text ?? "").Replace("\r", "").Split('\n'))
            {
                rows.Add(line.Trim());
                // rowItem maps every row back to its item, so an item with several lines gives
                // several rows sharing one index.
                rowItem.Add(i);
            }

        var full = string.Join("\n", rows);
        var lines = rows.ToArray();
        var cands = Candidates(lines);
        var marker = Array.FindIndex(lines, l => ForwardMarker.IsMatch(l));
        if (marker < 0) marker = int.MaxValue;
        // An address quoted inside a forwarded or quoted header is never the sender of the
        // opened message.
        var senderCand = cands.FirstOrDefault(c => c.at < marker
            && !Embedded(lines, c.at) && RecipientFollows(lines, c.at));
        if (senderCand.sender == null) return full;
        var heading = senderCand.at;

        var anchor = items[rowItem[heading]];
        if (!anchor.Placed) return full;

        // The pane's left edge: an item just left of the sender line on the same row (its
        // card button) widens it.
        var left = anchor.Left;
        // Looks back at most three items. With the anchor at Left 500, Top 200, an item spanning
        // 460 to 496 at Top 205 is on the same row, ends before 504 and leaves a 4 px gap, so the
        // edge moves to 460.
        for (var k = rowItem[heading] - 1; k >= Math.Max(0, rowItem[heading] - 3); k--)
        {
            var above = items[k];
            if (above.Placed && Math.Abs(above.Top - anchor.Top) <= 30
                && above.Right <= anchor.Left + 4 && anchor.Left - above.Right <= 40)
                left = Math.Min(left, above.Left);
        }

        // Items without a position are only kept from the sender line onwards.
        var first = rowItem[heading];

        var text = new List<string>();
        var pl = int.MaxValue; var pt = int.MaxValue; var pr = int.MinValue; var pb = int.MinValue;
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (!it.Placed) { if (i >= first) text.Add(it.Text); continue; }
            // Items ending 20 px or more left of the edge are dropped. With left at 460, an item
            // whose right edge is 440 goes.
            if (it.Right <= left - 20) continue;
            text.Add(it.Text);
            // Only items starting no more than 100 px left of the edge shape the bounds, and their
            // left is clamped to 20 px left of it. With left at 460, an item from 400 to 900 sets
            // the pane's left to 440; one from 0 to 900 keeps its text but leaves the bounds
            // alone.
            if (it.Left >= left - 20 - 80)
            {
                pl = Math.Min(pl, Math.Max(it.Left, left - 20)); pt = Math.Min(pt, it.Top);
                pr = Math.Max(pr, it.Right); pb = Math.Max(pb, it.Bottom);
            }
        }

        // The pane is reported only when it has a positive area. If no item shaped the bounds, pr
        // stays at int.MinValue and the filtered text comes back without a pane.
        if (pr > pl && pb > pt) pane = (pl, pt, pr, pb);
        return string.Join("\n", text);
    }

    /// <summary>Whether the text reads as a mail message with a sender and a substantial body.</summary>
    public static bool ReadWell(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length < 200) return false;
        var m = Read(text);
        // With loose off, a sender is set only when a header was found, so the 300-character test
        // applies to the parsed body, not the whole text.
        return m.Sender != null && m.Body.Trim().Length >= 300;
    }

    private static List<(int at, MailSender sender, bool displayName)> Candidates(string[] lines)
    {
        var found = new List<(int, MailSender, bool)>();
        for (var i = 0; i < lines.Length; i++)
        {
            var l = lines[i];
            // Lines over 140 characters or without an @ are never candidates, and neither are
            // recipient, quote-attribution or ">" lines.
            if (l.Length == 0 || l.Length > 140 || !l.Contains('@') || NotSenderLine.IsMatch(l)) continue;
            var m = FromForm.Match(l);
            // Only the From:/Sender: form sets the display-name flag.
            if (m.Success) { found.Add((i, new MailSender(Clean(m.Groups["name"].Value), m.Groups["addr"].Value), true)); continue; }
            m = BracketForm.Match(l);
            if (m.Success) { found.Add((i, new MailSender(Clean(m.Groups["name"].Value), m.Groups["addr"].Value), false)); continue; }
            // "Jane Doe jane@example.com" written on one line, no separator at all -- Outlook's
            // reading pane does this. An ordinary line of prose is told apart by the structure
            // behind it: the candidate that actually opens the message carries a recipient line.
            m = NameAddrForm.Match(l);
            // This form needs a recipient line within ten counted lines, where the default window
            // is four.
            if (m.Success && RecipientFollows(lines, i, 10))
                found.Add((i, new MailSender(Clean(m.Groups["name"].Value), m.Groups["addr"].Value), false));
        }
        return found;
    }

    private static int Pick(string[] lines,
                            List<(int at, MailSender sender, bool displayName)> cands,
                            int marker, bool pane, bool gmail, out int openHeader)
    {
        openHeader = -1;
        if (gmail)
        {
            // The LAST cluster of recipient lines outside a quoted header belongs to the opened
            // message; its sender is the nearest candidate above it.
            var cluster = -100;
            var last = -1;
            for (var i = 0; i < lines.Length && i < marker; i++)
                if (GmailTo.IsMatch(lines[i]) && !InQuote(lines, i))
                {
                    // cluster starts at -100 so the first match always opens a cluster, and a
                    // match within six lines of the previous one extends it. Matches at 5, 8 and
                    // 20 form clusters starting at 5 and 20, so last is 20.
                    if (i - cluster > 6) last = i;
                    cluster = i;
                }
            if (last >= 0)
            {
                openHeader = last;
                // The nearest candidate within 12 lines above the cluster wins, unless a recipient
                // line more than six lines above the cluster lies between them, which ties the
                // candidate to an earlier header.
                var gmailPick = cands.LastOrDefault(c => c.at < last && last - c.at <= 12
                    && !Embedded(lines, c.at) && !Enumerable.Range(c.at + 1, last - c.at - 1).Any(k => GmailTo.IsMatch(lines[k]) && k < last - 6));
                // Returning -1 still leaves openHeader set, so Read takes the body from below the
                // recipient cluster; once a cluster exists the general search below is never
                // reached.
                return gmailPick.sender != null ? gmailPick.at : -1;
            }
        }

        var all = cands.Where(c => c.at < marker).ToList();
        if (all.Count == 0) return -1;
        var live = all.Where(c => !Embedded(lines, c.at)).ToList();
        // A candidate followed by a recipient line is the From line of the opened message.
        var withRecipient = live.FirstOrDefault(c => RecipientFollows(lines, c.at));
        if (withRecipient.sender != null) return withRecipient.at;
        // Otherwise the first candidate that is not a row of a message list.
        var notListRow = live.FirstOrDefault(c => !ListEntry(lines, c.at));
        if (notListRow.sender != null) return notListRow.at;
        // A lone candidate is taken even when it looks like a list row, as long as it is not in a
        // quoted header.
        if (live.Count == 1 && all.Count == 1) return live[0].at;
        if (live.Count == 0)
        {
            // every candidate sits in a quoted header: take the first one, unless there is a
            // pane or a recipient line above it, which makes it a row of the list behind it
            var listRow = all.FirstOrDefault(c => RecipientFollows(lines, c.at));
            var earliest = listRow.sender != null ? listRow.at : all[0].at;
            // && binds tighter than ||, so a From-style line counts here only when it carries no
            // address, while any recipient line counts regardless.
            if (pane || Enumerable.Range(0, earliest).Any(k => GmailTo.IsMatch(lines[k]) || FromLine.IsMatch(lines[k]) && !lines[k].Contains('@')))
                return -1;
            return earliest;
        }
        // Several live candidates that all look like list rows give no sender.
        return -1;
    }

    /// <summary>Where the message re-enters the mail that was carried with it, if the client says so.</summary>
    private static int QuotedFrom(string[] lines, int start)
    {
        // a "From:" line only opens a quote when a Sent:/Date: line follows it
        for (var i = Math.Max(0, start); i < lines.Length; i++)
        {
            var l = lines[i];
            if (l.Length == 0 || !QuoteStart.IsMatch(l)) continue;
            // Attribution lines, "Original message" and underscore rows open a quote at once. A
            // From: line needs a Sent: or Date: within the next six counted lines.
            if (!Regex.IsMatch(l, @"^(?:from|sender)\s*:", RegexOptions.IgnoreCase) || SentFollows(lines, i))
                return i;
        }
        return -1;
    }

    /// <summary>Within eight lines above k there is a header that leads a forwarded or quoted copy.</summary>
    private static bool InQuote(string[] lines, int k)
    {
        for (var j = k - 1; j >= Math.Max(0, k - 8); j--)
            if (EmbeddedHeader.IsMatch(lines[j])) return true;
        return false;
    }

    private static bool SentFollows(string[] lines, int i, int window = 6)
    {
        for (int j = i + 1, seen = 0; j < lines.Length && seen < window; j++)
        {
            var l = lines[j];
            // Lines under two characters and mailto: lines are passed over without using up the
            // window.
            if (l.Length < 2 || l.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) continue;
            seen++;
            if (EmbeddedHeader.IsMatch(l)) return true;
        }
        return false;
    }

    /// <summary>Part of a forwarded-message header rather than the open message's own arrival line.</summary>
    private static bool Embedded(string[] lines, int i)
    {
        // a bare "From:" label just above, or a Sent:/Date: line just below, marks a quoted header
        for (int j = i - 1, seen = 0; j >= 0 && seen < 2; j--)
        {
            // Checks the two nearest lines above that have two or more characters, then the next
            // two counted lines below.
            if (lines[j].Length < 2) continue;
            seen++;
            if (FromLabel.IsMatch(lines[j])) return true;
        }
        return SentFollows(lines, i, 2);
    }

    /// <summary>A candidate whose following lines end in a date is a row of a message LIST, not the open one.</summary>
    private static bool ListEntry(string[] lines, int i)
    {
        // A recipient line within five counted lines rules out a list row before any date is
        // looked at.
        if (RecipientFollows(lines, i, 5)) return false; // a pasted copy also keeps the header even beside a date
        for (int j = i + 1, seen = 0; j < lines.Length && seen < 3; j++)
            if (lines[j].Length > 0)
            {
                seen++;
                // A line with both a year and a time, among the next three non-empty lines, also
                // rules it out, even if a later line has a list date.
                if (FullStamp.IsMatch(lines[j])) return false;
                // short rows only: a prose body opening with a date must not count as a list row
                if (lines[j].Length <= 140 && ListDate.IsMatch(lines[j])) return true;
            }
        return false;
    }

    private static bool RecipientFollows(string[] lines, int i, int window = 4)
    {
        // mail-client UI labels between the sender and the recipient line do not count
        // toward the window
        for (int j = i + 1, seen = 0; j < lines.Length && seen < window; j++)
            if (lines[j].Length > 0)
            {
                // The recipient test runs before the label test because "to me" is both a label
                // and a recipient line. Blank lines and labels never use up the window.
                if (RecipientLine.IsMatch(lines[j])) return true;
                if (!Labels.Contains(lines[j])) seen++;
            }
        return false;
    }

    private static MailSender WithName(MailSender s, string[] lines, int i)
    {
        if (s.Name.Length > 0) return s;
        var above = LineAbove(lines, i - 1, 2);
        if (above.Length <= 0 || above.Length > 80 || NotAName.IsMatch(above)) return s;
        return s with { Name = Clean(above) };
    }

    /// <summary>
    /// The line where the displayed NAME appears, at most three lines above the sender line;
    /// the sender line itself when the name is not found there.
    /// </summary>
    private static int NameLine(string[] lines, int senderLine, MailSender s)
    {
        if (s.Name.Length == 0) return senderLine;
        // Searches the sender line and up to three lines above, ignoring case.
        for (var j = senderLine; j >= Math.Max(0, senderLine - 3); j--)
            if (lines[j].Contains(s.Name, StringComparison.OrdinalIgnoreCase)) return j;
        return senderLine;
    }

    /// <summary>Nearest line above, skipping the dates, delivery times and bare counts a client interleaves.</summary>
    private static string LineAbove(string[] lines, int from, int max)
    {
        for (int j = from, seen = 0; j >= 0 && seen < max; j--)
        {
            var l = lines[j];
            if (l.Length == 0) continue;
            seen++;
            // Skipped lines still count toward max, so a run of dates and labels can use it up.
            // Labels are matched with any trailing colon removed.
            if (Labels.Contains(l.TrimEnd(':')) || DateLike.IsMatch(l)) continue;
            // The initials test is case-sensitive, so it matches one to three capital letters
            // only.
            if (l.Contains('@') || Regex.IsMatch(l, @"^\d[\d,]*$") || Regex.IsMatch(l, @"^[A-Z]{1,3}$")
                || FromLine.IsMatch(l)) continue;
            // An over-long line ends the search with "" rather than being skipped.
            return l.Length <= 200 ? l : "";
        }
        return "";
    }

    private static string NameBefore(string head, int idx)
    {
        var start = head.LastIndexOf('\n', Math.Max(0, idx - 1)) + 1;
        var s = head[start..idx].Replace("<", " ").Trim(' ', '"', '\t', '-', ':', '(');
        s = Regex.Replace(s, @"^(from|sender)\s*:?\s*", "", RegexOptions.IgnoreCase);
        return s.Length <= 80 ? s : "";
    }

    private static string Clean(string name) =>
        Regex.Replace(name.Trim(), @"^(?:opens (?:contact )?card for|from:?)\s+", "", RegexOptions.IgnoreCase)
             .Trim('"', '\'', '-', ':', ',', '\t', '<', '(').Trim();

    public static List<string> OwnAddresses(string text, string? title)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The account holder's own addresses, from the owner source, refreshed every ten minutes.
        try
        {
            if (OwnSource != null)
            {
                // The first call always loads because the cache is null. A throwing source adds
                // nothing on this call and is asked again on the next, since _ownAt moves only on
                // success.
                if (_ownCache == null || DateTime.UtcNow - _ownAt > TimeSpan.FromMinutes(10))
                {
                    _ownCache = OwnSource().ToList();
                    _ownAt = DateTime.UtcNow;
                }
                foreach (var a in _ownCache) if (a.Contains('@')) set.Add(a.Trim());
            }
        }
        catch { /* cached account metadata must not crash a verdict */ }

        // "Subject - alice@example.com - Mail" -- the page title names the account a webmail
        // session is opened under.
        var mTitle = Regex.Match(title ?? "", @"\s[-–—]\s(?<a>[^\s@]+@[^\s@]+\.[A-Za-z]{2,})\s[-–—]\s");
        if (mTitle.Success) set.Add(mTitle.Groups["a"].Value);

        // "Google Account: … (<address>)" names the signed-in account in parentheses.
        foreach (Match m in Regex.Matches(text ?? "", @"Google Account:[^(\n]{0,80}\((?<a>[^\s@()]+@[^\s@()]+\.[A-Za-z]{2,})\)"))
            set.Add(m.Groups["a"].Value);

        // A "to <address>" line naming exactly one address is a recipient line addressed to
        // this account.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var x = raw.Trim();
            // Lines that list several recipients with commas are skipped; a line with exactly one
            // address adds it.
            if (x.Length <= 200 && x.StartsWith("to ", StringComparison.OrdinalIgnoreCase) && !x.Contains(','))
            {
                var toks = Regex.Matches(x, @"[A-Za-z0-9._%+'-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
                if (toks.Count == 1) set.Add(toks[0].Value);
            }
        }

        // The set removes case variants before the results are lowercased.
        return set.Select(a => a.ToLowerInvariant()).ToList();
    }

    /// <summary>The subject as the client itself wrote it in the window's title.</summary>
    internal static string SubjectFromTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        var m = TitleSubject.Match(title.Trim());
        if (!m.Success) return "";
        var subject = m.Groups["s"].Value.Trim();
        return FolderTitle.IsMatch(subject) ? "" : subject;
    }

    /// <summary>The claim side of a sender: its display name and the subject, lowercased, with every email address and apostrophe dropped.</summary>
    public static string ClaimText(MailSender? s, string? subject)
    {
        // A null sender or subject joins as empty. Name "Bob's Bank" with subject "Hi" gives "bobs
        // bank | hi".
        var text = (s?.Name + " | " + subject).ToLowerInvariant();
        // Addresses are removed before apostrophes, so an address that contains one is still
        // matched whole.
        text = AnyAddr.Replace(text, " ");
        return Regex.Replace(text, "['’‘`]", "");
    }

    /// <summary>Whether the claim text mentions a brand as its own token, apostrophes ignored.</summary>
    public static bool Claims(string claimText, string brand) =>
        Regex.IsMatch(claimText, "(?<![a-z0-9])" + Regex.Escape(Regex.Replace(brand.ToLowerInvariant(), "['’]", "")) + "(?![a-z0-9])");

    /// <summary>Mailboxes made of four or more capitalised words run together, with up to four digits after them.</summary>
    public static bool RandomWordMailbox(string? local) =>
        !string.IsNullOrEmpty(local) && Regex.IsMatch(local, @"^(?:[A-Z][a-z]{2,}){4,}\d{0,4}$");

    private static List<string> NameTokens(string name) =>
        Regex.Matches(Regex.Replace((name ?? "").ToLowerInvariant(), "['’]", ""), "[a-z0-9]+")
             .Select(x => x.Value).ToList();

    /// <summary>
    /// True when a display name shares a NAME TOKEN with its own address's domain -- the
    /// near-universal form of an honest mailbox. A content word of three or more letters, the
    /// initials of the name, or the name's words run together must appear in the domain.
    /// </summary>
    public static bool NameFitsDomain(string name, string address)
    {
        var s = new MailSender("", address);
        var dom = System.Text.RegularExpressions.Regex.Replace(s.Domain, @"[^a-z0-9]", ""); // drop hyphens so "hot-shot-seo" yields "hotshotseo" (domain embeds the name's words, hyphenated or not)
        // A domain with no letters or digits fits no name.
        if (dom.Length == 0) return false;
        var toks = NameTokens(name);
        // "Hot Shot SEO" fits "hot-shot-seo" through "hot".
        if (toks.Any(t => t.Length >= 3 && !NameStop.Contains(t) && dom.Contains(t))) return true;
        // initials are content too: a name of several words fits a domain that carries its
        // initials as a contiguous run
        var initials = new string(toks.Where(t => !NameStop.Contains(t) || t == "and").Select(t => t[0]).ToArray());
        // "New York Times" has no word in a domain carrying only "nyt", but its initials do fit.
        // "and" still gives its initial, so "Smith and Jones" gives "saj".
        if (initials.Length >= 3 && dom.Contains(initials)) return true;
        // whole words run together
        var joined = string.Concat(toks.Where(t => !NameStop.Contains(t)));
        // "Al Bo" has no three-letter word and only two initials, but "albo" fits.
        return joined.Length >= 4 && dom.Contains(joined);
    }
}
