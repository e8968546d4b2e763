using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// Offline look-alike-email scoring. It needs no network at all: it reads the FROM field and the
/// text of the message and asks whether the sender is really who they claim to be.
///
/// Two parts:
///  - Brand impersonation: the sender poses as a well-known brand and does not send from that
///    brand's own web address (a "Microsoft" display name on a free-mail address, a USPS tracking
///    mail sent from a .ru address, and so on).
///  - Sender domain: no brand in the display name, but the message still comes from a random-looking,
///    freshly registered or oddly named domain.
/// </summary>
static class HeuristicAnalyzer
{
    public sealed class Result
    {
        /// <summary>Total weight of the looks-like-a-scam signs.</summary>
        public int Score;
        /// <summary>A sign that can't be explained away.</summary>
        public bool Strong;
        /// <summary>A sign that points at the sender itself (their address, their name, or a brand pretense).</summary>
        public bool SenderFlag;
        /// <summary>The sender is doubtful, but not enough to count against the message.</summary>
        public bool SenderDoubt;
        /// <summary>Reasons for the verdict, one line each.</summary>
        public List<string> Reasons = [];
        /// <summary>The message reads like a class-action or settlement notice.</summary>
        public bool LegalNotice;
        /// <summary>The sender looks like a company that really exists: its web address matches the name or the brand it claims, and it has been around a while.</summary>
        public bool TrustedSender;
        /// <summary>Short note on why that trust was granted, for the explanation.</summary>
        public string TrustNote;
        /// <summary>The brand it pretends to be (e.g. "Microsoft"); null when it claims none.</summary>
        public string ClaimedBrand;
        /// <summary>A single hard sign that's enough for a warning by itself.</summary>
        public bool Hard;
        /// <summary>A reply inside a conversation the user's own mailbox is part of.</summary>
        public bool OwnThread;
        /// <summary>The subject or display name names the sender's own domain, as real company mail does.</summary>
        public bool SpeaksForSender;
        /// <summary>The user's own domain whose name the sender is wearing.</summary>
        public string OwnDressReg;
        // Internal helpers.
        internal string ClaimedKey;

        /// <summary>
        /// Set to an empty message so Mail is never null, even when Analyze returns early.
        /// </summary>
        public MailMessage Mail = new();
    }

    // Brand keys, and the domains each brand legitimately sends from (some with regional TLDs,
    // such as amazon.ca and amazon.co.uk).
    internal static readonly Dictionary<string, string[]> Brands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["microsoft"] = ["microsoft.com", "microsoftonline.com", "office.com", "office.net", "live.com", "outlook.com", "office365.com", "microsoft365.com", "cloud.microsoft", "sharepoint.com", "sharepointonline.com", "onedrive.com", "1drv.ms", "aka.ms"],
        ["microsoft 365"] = ["microsoft.com", "microsoftonline.com", "office.com", "office.net", "live.com", "outlook.com", "office365.com", "microsoft365.com", "cloud.microsoft", "sharepoint.com", "sharepointonline.com", "onedrive.com", "1drv.ms", "aka.ms"],
        ["office 365"] = ["microsoft.com", "microsoftonline.com", "office.com", "office.net", "live.com", "outlook.com", "office365.com", "microsoft365.com", "cloud.microsoft", "sharepoint.com", "sharepointonline.com", "onedrive.com", "1drv.ms", "aka.ms"],
        ["onedrive"] = ["microsoft.com", "microsoftonline.com", "office.com", "office.net", "live.com", "outlook.com", "office365.com", "microsoft365.com", "cloud.microsoft", "sharepoint.com", "sharepointonline.com", "onedrive.com", "1drv.ms", "aka.ms"],
        ["sharepoint"] = ["microsoft.com", "microsoftonline.com", "office.com", "office.net", "live.com", "outlook.com", "office365.com", "microsoft365.com", "cloud.microsoft", "sharepoint.com", "sharepointonline.com", "onedrive.com", "1drv.ms", "aka.ms"],
        ["windows"] = ["microsoft.com"],
        ["apple"] = ["apple.com", "icloud.com", "me.com"],
        ["icloud"] = ["apple.com", "icloud.com"],
        ["itunes"] = ["apple.com"],
        ["google"] = ["google.com", "googlemail.com", "gmail.com", "accounts.google.com", "youtube.com"],
        ["gmail"] = ["google.com", "gmail.com", "googlemail.com"],
        ["google drive"] = ["google.com"],
        ["amazon"] = ["amazon.com", "amazon.net", "amazon.ca", "amazon.co.uk"],
        ["prime"] = ["amazon.com"],
        ["paypal"] = ["paypal.com"],
        ["netflix"] = ["netflix.com"],
        ["geek squad"] = ["bestbuy.com", "geeksquad.com"],
        ["best buy"] = ["bestbuy.com"],
        ["norton"] = ["norton.com", "nortonlifelock.com", "gen.com", "lifelock.com"],
        ["lifelock"] = ["norton.com", "lifelock.com"],
        ["mcafee"] = ["mcafee.com"],
        ["malwarebytes"] = ["malwarebytes.com"],
        ["docusign"] = ["docusign.com", "docusign.net"],
        ["ups"] = ["ups.com"],
        ["fedex"] = ["fedex.com"],
        ["usps"] = ["usps.com", "usps.gov"],
        ["dhl"] = ["dhl.com"],
        ["chase"] = ["chase.com", "jpmorgan.com", "jpmorganchase.com"],
        ["bank of america"] = ["bankofamerica.com", "bofa.com"],
        ["wells fargo"] = ["wellsfargo.com", "wf.com"],
        ["capital one"] = ["capitalone.com"],
        ["citibank"] = ["citi.com", "citibank.com"],
        ["american express"] = ["americanexpress.com", "aexp.com"],
        ["dropbox"] = ["dropbox.com", "dropboxmail.com", "db.tt"],
        ["adobe"] = ["adobe.com", "adobesign.com", "echosign.com", "acrobat.com", "adobe.io"],
        ["acrobat"] = ["adobe.com", "adobesign.com", "echosign.com", "acrobat.com", "adobe.io"],
        ["wetransfer"] = ["wetransfer.com", "we.tl"],
        ["facebook"] = ["facebook.com", "facebookmail.com", "meta.com"],
        ["instagram"] = ["instagram.com", "facebookmail.com"],
        ["venmo"] = ["venmo.com"],
        ["zelle"] = ["zellepay.com"],
        ["cash app"] = ["cash.app", "square.com", "squareup.com"],
        ["coinbase"] = ["coinbase.com"],
        ["intuit"] = ["intuit.com", "intuit.ca", "quickbooks.com", "turbotax.com"],
        ["quickbooks"] = ["intuit.com", "quickbooks.com"],
        ["turbotax"] = ["intuit.com", "turbotax.com"],
        ["walmart"] = ["walmart.com"],
        ["costco"] = ["costco.com"],
        ["sam's club"] = ["samsclub.com"],
        ["target"] = ["target.com"],
        ["home depot"] = ["homedepot.com"],
        ["lowe's"] = ["lowes.com"],
        ["ebay"] = ["ebay.com"],
        ["xfinity"] = ["xfinity.com", "comcast.com", "comcast.net"],
        ["comcast"] = ["xfinity.com", "comcast.com", "comcast.net"],
        ["verizon"] = ["verizon.com", "verizon.net", "vzw.com"],
        ["at&t"] = ["att.com", "att.net"],
        ["spectrum"] = ["spectrum.com", "spectrum.net", "charter.com", "charter.net"],
        ["medicare"] = ["medicare.gov", "cms.gov", "hhs.gov"],
        ["social security"] = ["ssa.gov"],
        ["irs"] = ["irs.gov", "treasury.gov"],
        ["aarp"] = ["aarp.org"],
        ["jg wentworth"] = ["jgwentworth.com"],
        ["publishers clearing house"] = ["pch.com"],
        // Ours.
        ["belleza scam check"] = OwnSites.Domains,
        ["belleza techs"] = OwnSites.Domains,
    };

    private static readonly Dictionary<string, string> Pretty = new(StringComparer.OrdinalIgnoreCase)
    {
        ["office 365"] = "Office 365",
        ["acrobat"] = "Adobe Acrobat",
        ["microsoft 365"] = "Microsoft 365",
        ["sharepoint"] = "SharePoint",
        ["wetransfer"] = "WeTransfer",
        ["onedrive"] = "OneDrive",
        ["icloud"] = "iCloud",
        ["itunes"] = "iTunes",
        ["paypal"] = "PayPal",
        ["mcafee"] = "McAfee",
        ["docusign"] = "DocuSign",
        ["ups"] = "UPS",
        ["fedex"] = "FedEx",
        ["usps"] = "USPS",
        ["dhl"] = "DHL",
        ["quickbooks"] = "QuickBooks",
        ["turbotax"] = "TurboTax",
        ["ebay"] = "eBay",
        ["at&t"] = "AT&T",
        ["irs"] = "the IRS",
        ["aarp"] = "AARP",
        ["jg wentworth"] = "JG Wentworth",
        ["sam's club"] = "Sam's Club",
        ["lowe's"] = "Lowe's",
        ["belleza scam check"] = "BelleZa Scam Check",
        ["belleza techs"] = "BelleZa Techs",
        ["bank of america"] = "Bank of America",
        ["american express"] = "American Express",
        ["cash app"] = "Cash App",
    };

    // Brand keys that are also common words; a subject line naming them doesn't count as a claim.
    private static readonly HashSet<string> WeakBrands = new(StringComparer.OrdinalIgnoreCase)
        { "windows", "prime", "ups", "target", "chase", "apple", "spectrum", "irs", "comcast" };

    private static readonly HashSet<string> FreeMail = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "yahoo.com", "ymail.com",
        "aol.com", "icloud.com", "me.com", "proton.me", "protonmail.com", "gmx.com", "mail.com",
        "yandex.com", "zoho.com", "msn.com", "att.net", "comcast.net", "spectrum.net", "charter.net",
    };

    // Words that make a sender name sound official.
    private static readonly string[] OfficialWords =
        ["storage", "cloud", "account", "security", "support", "billing", "payment", "invoice",
         "service", "services", "team", "notification", "notifications", "alert", "alerts", "helpdesk",
         "customer", "verification", "subscription", "webmail", "administrator", "it department",
         "help desk", "update", "renewal", "mailbox"];

    // TLDs commonly used by disposable, low-reputation senders.
    private static readonly HashSet<string> RiskyTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "ru", "su", "by", "cn", "ir", "kp", "top", "xyz", "tk", "ml", "ga", "cf", "gq", "icu",
        "cyou", "sbs", "cfd", "buzz", "rest", "bar", "click", "work", "loan", "kim", "country",
        "zip", "mov", "monster", "lol", "quest", "beauty", "hair", "skin", "makeup", "autos",
    };

    // Words that read as a department or a role rather than a company. A display name made
    // only of these ("Sales Team", "Support", "Billing Department") names a mailbox, not a company.
    private static readonly HashSet<string> RoleWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "sales", "support", "info", "information", "billing", "team", "office", "accounts", "accounting", "admin", "marketing", "hr", "orders", "order", "reservations", "contact", "hello",
        "service", "services", "customer", "care", "help", "desk", "noreply", "no", "reply", "do", "not",
        "notifications", "notification", "news", "newsletter", "the", "payroll",
        "invoices", "invoice", "receivables", "payables", "careers", "jobs", "events", "membership",
        "members", "frontdesk", "front", "reception", "dept", "department", "general", "inquiries",
        "enquiries", "estimates", "quotes", "service", "webmaster", "postmaster", "mailer", "daemon",
        "of", "and", "our", "your",
    };

    /// <summary>Wording of a class-action or settlement notice ("Notice of Proposed Class Action Settlement", "IN RE: ...").</summary>
    internal static readonly Regex LegalNoticeRx = new(
        @"\b(class action|settlement administrator|claims administrator|litigation|settlement (notice|website|claim)|notice of (proposed )?(class action )?settlement|in re:?\s)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Words a scam uses in its own domain to make a site look official: "invoice-paypal.cyou",
    // "microsoft-helpdesk.xyz".
    private static readonly string[] LureDomainWords =
        ["invoice", "helpdesk", "billing", "support", "secure", "verify", "account",
         "service", "notice", "renewal", "refund", "payment", "update", "login", "signin", "wallet", "recovery", "alert"];

    // A request to call a phone number ("call us at ...", "... to cancel").
    private static readonly Regex CallWithNumber = new(
        @"\b(call|dial|reach (us|our|me)|contact (us|our|me|the)|speak (to|with)|phone (us|me|our))\b[^\n]{0,100}?(\+?1[\s.-]?)?\(?\d{3}\)?[\s.-]?\d{3}[\s.-]?\d{4}\b|(\+?1[\s.-]?)?\(?\d{3}\)?[\s.-]?\d{3}[\s.-]?\d{4}\b[^\n]{0,60}?\b(call (us|now|today|immediately)|to (cancel|dispute|stop|get a refund|speak))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // A money topic (payment, renewal, subscription, charge, refund).
    private static readonly Regex MoneyTopic = new(
        @"\b(payment|renewal|renew(ed|s)?|subscription|invoice|your order|order (#|number|no\.?|confirmation|id)|charged?|charges|refund|billing|transaction|your purchase|auto-?renew(al)?|membership)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly HashSet<string> NeutralCc = new(StringComparer.OrdinalIgnoreCase)
    {
        "us", "uk", "ca", "io", "co", "ai", "me", "tv", "ly", "to", "gg", "sh", "fm", "am", "cc", "ws", "la", "so", "gl", "gd", "vc", "ac", "im", "ms", "app",
    };

    /// <summary>
    /// The whole local part must be one of these; such mailboxes never count as copying the user's
    /// own mailbox.
    /// </summary>
    private static readonly Regex GenericLocal = new(@"^(info|admin|support|sales|office|contact|hello|mail|billing|help|service|team|noreply|no-reply|donotreply|accounts?|webmaster|postmaster|notifications?|alerts?)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex AutoNotice = new(@"\b(sent automatically|automated (message|notification|e-?mail)|automatic (message|notification)|do not reply|don'?t reply|no-?reply)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Something that presents itself as a mail system or an internal department ("Voice Portal", "E-Mail Administrator", "IT Support").</summary>
    private static readonly Regex SystemNoun = new(
        @"\b(voice\s*(portal|system|server)|phone\s*(system|portal)|(e-?mail|mail|web\s*mail)\s*(server|system|portal|admin(istrator)?|team|services?|security|support)|it\s*(department|support|team|services|desk|admin)|help\s*desk|web\s*mail|(system|network|domain)\s*admin(istrator)?|administrator|portal|security\s*team|file\s*shar(e|ing)\s*(portal|system|service)|document\s*(portal|center|centre)|fax\s*(server|service|portal))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // A message that wants you to open something: "shared a file", "new voicemail", "mailbox full",
    // "action required", "sign the document", "verify your account", "update available" and the like.
    // Legit notifications do this too, so it counts only next to a sender sign.
    private static readonly Regex DressLure = new(
        @"\b(shared (a |an |the |\d+ )?(file|document|folder|pdf|spreadsheet|item|invoice)s?|has shared|wants to share|(review|view|open|access|download|retrieve) (the |your |this |a )?(shared |secure |encrypted |new )?(file|document|pdf|folder|message|invoice|statement|fax|voicemail)s?|open shared|secure (file|document|message)s?|encrypted (file|document|message|attachment|pdf)|you have (a |\d+ )?new (voicemail|voice message|fax|secure message|document)s?|(action|signature|review) required|(sign|e-?sign) (the |your |this )?(document|agreement|contract)|documents? (is |are )?ready|(mailbox|storage|inbox) (is )?(almost |nearly )?full|password (expires|expiring|will expire|has expired)|verify your (account|email|identity|mailbox)|confirm your (account|email|identity)|unusual sign-?in|(account|mailbox) (will be |has been )?(suspended|disabled|deactivated|closed|locked)|(pending|undelivered|held) (messages|emails|mail)|(execute|run) (it|the file|the attachment)|update (to (the )?)?(latest|newest) version|new version (of [\w ]{2,30} )?is (now )?available|update available|(storage|cloud|drive|icloud) (is )?(almost |nearly )?full|run out of (storage|space)|backup (is |has been )?paused|left you a (new )?(voice ?mail|voice message|message)|new voice ?mails?|missed (phone )?call|voice ?mail (message )?(received|waiting|notification)|voice (portal|message)s?|play (the |your )?(voice )?message|listen to (the |your |this )?(voice )?(message|voice ?mail))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // A display name that sounds like a mailbox, a system or a bot ("Secure File Sharing",
    // "Voicemail Notifications", "Mail Admin").
    private static readonly Regex GenericSender = new(@"\b(file|files|sharing|share|shared|document|documents|docs|e-?sign(ature)?|fax|voicemail|voice ?mail|scan(ner)?|it|mail|mailbox|admin|notifications?|no-?reply|system|server|postmaster|helpdesk|help desk|storage|cloud|secure|portal|office)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // A line that is only a web address.
    private static readonly Regex UrlLine = new(@"^https?://[^\s<>""]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // A button caption that asks for an action or names a document ("Open shared file", "Review document",
    // "Verify your account").
    private static readonly Regex ActionLabel = new(
        @"^(?:(?:click|tap) here|open|view|review|download|access|sign ?in|log ?in|verify|confirm|update|pay|check|see|read|get|claim|unlock|restore|reactivate|accept|continue|start|secure|validate|retrieve|release|listen|play|track|keep|upgrade|resolve)\b|\b(shared (file|document)|document|file|pdf|invoice|statement|voicemail|fax|message)s?\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // Footer links nearly every mailing has; they are never the impersonating button.
    private static readonly Regex FooterLabel = new(
        @"\b(unsubscribe|privacy|terms|preferences|manage (your )?(email|subscription)|view (this |it )?(email )?in (your |a )?browser|help center|contact us)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Links to these are never reported as foreign buttons.
    /// </summary>
    private static readonly string[] Shorteners = ["bit.ly", "tinyurl.com", "t.co", "goo.gl", "ow.ly", "rebrand.ly", "cutt.ly", "is.gd", "buff.ly"];

    // An address written in angle brackets: <sender@domain.xx>.
    private static readonly Regex BracketRx = new(@"<\s*([A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})\s*>", RegexOptions.Compiled);

    /// <summary>A link in the message body with the caption on the line above it.</summary>
    internal sealed record MailLink(string Label, string Url, string Host, string Path);

    /// <summary>
    /// Pretty wins; otherwise each word is capitalised, so "walmart" gives "Walmart" and "paypal"
    /// gives "PayPal".
    /// </summary>
    internal static string BrandName(string key) => Pretty.TryGetValue(key, out var pretty) ? pretty : Capitalize(key);

    // --- Main analysis ---
    public static Result Analyze(string text, string title = null, SiteFacts senderFacts = null, SiteFacts forwardedFacts = null, bool loose = false)
    {
        var r = new Result();
        if (string.IsNullOrWhiteSpace(text)) {
            // Empty or blank text gives a zero score, no reasons and an empty Mail.
            return r;
        }

        // Weights always add up, even when the same reason text comes again; the text itself is
        // listed once.
        void Add(int w, string reason, bool strong = false, bool sender = false)
        {
            r.Score += w;
            if (sender) {
                r.SenderFlag = true;
            }
            if (strong) {
                r.Strong = true;
            }
            if (!r.Reasons.Contains(reason)) {
                r.Reasons.Add(reason);
            }
        }

        var msg = MailRead.Read(text, title, loose);
        r.Mail = msg;
        if (msg.Sender != null) {
            // This must run before the checks below. They read TrustedSender, ClaimedKey,
            // ClaimedBrand, SpeaksForSender and SenderFlag as it leaves them.
            JudgeSender(r, msg.Sender, msg.Subject, senderFacts, false, Add);
        }

        // The sender of a forwarded original is judged on its own; its reasons are listed unless
        // that sender turned out to be trusted.
        if (msg.Forwarded != null) {
            var fwd = new Result();
            // A separate Result keeps the forwarded sender's trust, brand claim and trust note
            // from landing on the main result.
            JudgeSender(fwd, msg.Forwarded, "", forwardedFacts, forwarded: true, add: (w, reason, strong, sender) =>
            {
                fwd.Score += w;
                if (strong) {
                    fwd.Strong = true;
                }
                if (sender) {
                    fwd.SenderFlag = true;
                }
                if (!fwd.Reasons.Contains(reason)) {
                    fwd.Reasons.Add(reason);
                }
            });
            if (!fwd.TrustedSender) {
                foreach (var reason in fwd.Reasons) {
                    // Weight 0 because the forwarded score is added once, in full, just below.
                    Add(0, $"In the forwarded email: {reason}");
                }
            }

            // The forwarded sender's score, Strong and SenderFlag carry over whether or not that
            // sender was trusted. Only its reasons depend on trust.
            r.Score += fwd.Score;
            if (fwd.Strong) {
                r.Strong = true;
            }
            if (fwd.SenderFlag) {
                r.SenderFlag = true;
            }
        }

        // The mail service's own spam flag or warning banner.
        if (msg.ProviderWarned) {
            Add(3, "Your email service itself flagged this message (it's in Spam or shows a warning).", sender: true);
        }

        // Mail dressed up as the user's own company or mailbox.
        if (msg.Sender != null && !r.TrustedSender) {
            // OwnChecks is skipped for a trusted sender, so a real brand or company mail can't
            // count as posing as the user's company.
            OwnChecks(r, msg, senderFacts, (w, reason, strong, sender) => Add(w, reason, strong, sender));
        }

        r.OwnThread = InOwnThread(msg);

        // A brand claimed by the sender or named in the body, while a button of the message leads
        // somewhere that isn't the brand's website.
        var body = msg.Body;
        if (!r.TrustedSender && msg.Sender != null) {
            // A brand claimed in the name or subject takes precedence. The body is searched only
            // when the subject or name doesn't name the sender's own domain.
            var claim = r.ClaimedKey ?? (r.SpeaksForSender ? null : BodyBrand(msg, title));
            if (claim != null && !IsBrandHost(claim, msg.Sender.Domain)) {
                var brand = BrandName(claim);
                // The sender's registrable is passed so that buttons into the sender's own site
                // are skipped.
                var away = ForeignActionLink(claim, msg.Sender.Registrable, Links(body));
                if (away != null) {
                    r.Hard = true;
                    Add(6, $"It is made to look like {brand}, but its “{away.Label}” button goes to {SiteFactsService.RegistrableOf(away.Host)}, which isn't {brand}'s website." + (HiddenInSiteFiles(away.Path) ? " That page is tucked inside another website's program files, where hacked websites hide fake pages." : ""), strong: true, sender: true);
                } else if (r.ClaimedKey == null && !MailRead.NameFitsDomain(msg.Sender.Name, msg.Sender.Address)) {
                    // This counts only with no display name, a company-like name or a mailbox-like
                    // name. A person's name on a mismatched domain adds nothing.
                    if (msg.Sender.Name.Length == 0 || MailRead.LooksLikeCompany(msg.Sender.Name) || GenericSender.IsMatch(msg.Sender.Name)) {
                        Add(2, $"It is made to look like {brand}, but it was sent from {msg.Sender.Registrable}, which isn't {brand}'s.", sender: true);
                    }
                }
            }
        }

        // All-caps pressure, generic greetings.
        if (Regex.Matches(body, @"\b(URGENT|ACTION REQUIRED|FINAL NOTICE|IMMEDIATELY|OVERDUE|SUSPENDED|PAST DUE|VERIFY NOW|ACT NOW)\b").Count >= 1) {
            // The pattern has no IgnoreCase, so only capitalised words count. "Urgent" in normal
            // case does not.
            Add(2, "Uses ALL-CAPS pressure wording");
        }

        if (Regex.IsMatch(body, @"\bdear\s+(customer|user|valued\s+(customer|member)|account\s+holder|member|client|sir/?madam|email\s+user)\b", RegexOptions.IgnoreCase)) {
            Add(2, "Greets you generically instead of by name");
        }

        if (Regex.IsMatch(body, @"\bkindly\b", RegexOptions.IgnoreCase)) {
            Add(1, "Uses wording common in scam emails (“kindly”)");
        }

        // A doubtful sender asking you to call a number about money.
        var full = msg.Subject + "\n" + body;
        if (!r.TrustedSender) {
            // All three are needed: a doubtful sender or claimed brand, a money topic and a call
            // request with a number. All are matched over the subject and body together.
            if ((r.SenderFlag || r.ClaimedBrand != null) && MoneyTopic.IsMatch(full) && CallWithNumber.IsMatch(full)) {
                r.Hard = true;
                Add(5, "It wants you to call a phone number about a payment or subscription. Scammers do this to get you on the phone. Only call the number on your bill, your card, or the company's real website.", strong: true, sender: true);
            }
        }

        // This reset runs after every other check, so nothing added later can bring the score
        // back. A reply in the user's own thread is cleared unless a hard sign was found.
        // ClaimedBrand, TrustedSender and LegalNotice keep their values.
        if (r.OwnThread && !r.Hard) {
            r.Strong = r.SenderFlag = false;
            r.SenderDoubt = false;
            r.Score = 0;
            r.Reasons.Clear();
            r.OwnDressReg = null;
        }

        return r;
    }

    // --- Our own company's mail ---

    private static string Compact(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>A system or department noun preceded by a name that starts with the given domain label ("Example IT Support").</summary>
    internal static string OwnSystem(string text, string label)
    {
        // Labels under 5 characters never match, so a 4-letter company label gets no own-company
        // check.
        if (label.Length < 5) {
            return null;
        }
        foreach (Match m in SystemNoun.Matches(text)) {
            var lineStart = text.LastIndexOf('\n', Math.Max(0, m.Index - 1)) + 1;
            if (m.Index > 0 && text[m.Index - 1] == '\n') {
                lineStart = m.Index;
            }

            // Only the same line is searched, at most 40 characters before the system noun.
            var words = text[Math.Max(lineStart, m.Index - 40)..m.Index].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // Tries the last 1 to 4 words. For label "example" and "Example Corp IT Support",
            // "Example Corp" compacts to "examplecorp": it starts with the label and its 11
            // characters are within 7 + 6, so the result is "Example Corp IT Support".
            for (var n = 1; n <= Math.Min(4, words.Length); n++) {
                var candidate = string.Join(" ", words[^n..]);
                var c = Compact(candidate);
                if (c.StartsWith(label) && c.Length <= label.Length + 6) {
                    return (candidate + " " + m.Value).Trim(' ', '.', ',', ':');
                }
            }
        }

        return null;
    }

    private static void OwnChecks(Result r, MailMessage msg, SiteFacts facts, Action<int, string, bool, bool> add)
    {
        var s = msg.Sender;
        // Nothing to compare without the user's own addresses or a sender registrable.
        if (msg.Own.Count == 0 || s.Registrable.Length == 0) {
            return;
        }

        var own = msg.Own.Select(a => SiteFactsService.RegistrableOf(a[(a.IndexOf('@') + 1)..])).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The exact-address test is case-sensitive against Own, so it matches lower-case entries
        // only.
        if (own.Contains(s.Registrable, StringComparer.OrdinalIgnoreCase) || msg.Own.Contains(s.Address.ToLowerInvariant())) {
            return; // the real thing
        }

        var body = msg.Subject + "\n" + msg.Body;
        var dressed = DressLure.IsMatch(body);
        // A name that is missing, is an address, or just repeats the local part counts as no name.
        var unnamed = s.Name.Length == 0 || s.Name.Contains('@') || s.Name.Equals(s.Local, StringComparison.OrdinalIgnoreCase);
        var tld = s.Registrable.Contains('.') ? s.Registrable[(s.Registrable.LastIndexOf('.') + 1)..] : "";
        // A two-letter TLD counts as a country domain unless it is generic-looking: "de" counts,
        // "io" and "co" don't.
        var cc = tld.Length == 2 && !NeutralCc.Contains(tld);
        var riskyTld = RiskyTlds.Contains(tld);

        bool disguisedOurs;
        // With site facts, a sender counts as not disguised only if unflagged and strong-trusted,
        // established, ranked 200000 or better, or at least 1825 days old. A null Rank fails the
        // rank test.
        if (facts != null && facts.Flagged != true &&
            (facts.StrongTrust || facts.Established ||
             facts.Rank is <= 200000 || facts.AgeDays >= 1825)) {
            disguisedOurs = false;
        } else {
            disguisedOurs = true;
        }

        var mocksOurMailbox = s.Local.Length >= 4 && !GenericLocal.IsMatch(s.Local) &&
                              msg.Own.Any(a => a.StartsWith(s.Local.ToLowerInvariant() + "@", StringComparison.OrdinalIgnoreCase));
        var claimsACompany = GenericSender.IsMatch(s.Name) || RoleName(s.Name, s.Local) || (MailRead.LooksLikeCompany(s.Name) && !MailRead.NameFitsDomain(s.Name, s.Address));
        // With facts known, the disguise test decides; without facts, a company-like or role-like
        // display name does.
        var suspectSender = unnamed || mocksOurMailbox || cc || riskyTld || (facts == null ? claimsACompany : disguisedOurs);
        if (mocksOurMailbox) {
            // Hard only with no sender name or with open/verify/sign wording; otherwise a weak
            // 2-point sign.
            if (unnamed || dressed) {
                r.Hard = r.Strong = true;
                add(6, $"It was sent from {s.Address}: your own mailbox name ({s.Local}@) on someone else's web address. Scammers fake the sender like this.", true, true);
            } else {
                add(2, $"It was sent from {s.Address}, which uses your own mailbox name ({s.Local}@) on someone else's web address.", false, true);
            }
        }

        foreach (var host in own) {
            // Free-mail domains are skipped because the user's own label there would be a public
            // brand, not their company.
            if (FreeMail.Contains(host)) {
                continue;
            }

            var sld = SldOf(host).ToLowerInvariant();
            var named = OwnSystem(s.Name + "\n" + body, sld);

            // Both branches break, so at most one own-company reason is added per message.
            if (named != null && dressed && suspectSender) {
                r.OwnDressReg = host;
                add(6, $"It pretends to come from your own company (“{named}”), but it was sent from {s.Registrable}, which isn't {host}.", true, true);
                break;
            }

            // The subject or body quotes an address at the user's own domain.
            if (dressed && suspectSender && Regex.IsMatch(body, @"[A-Za-z0-9._%+'-]+@" + Regex.Escape(host) + @"\b", RegexOptions.IgnoreCase)) {
                add(3, $"It's a notice about your own {host} email, but it was sent from {s.Registrable}, not from {host}.", false, true);
                break;
            }
        }

        // No sender name, a foreign country domain, and the tone of an automatic notice.
        if (unnamed && cc && AutoNotice.IsMatch(body)) {
            r.SenderDoubt = true;
            add(0, "It has no sender name and comes from a foreign web address (" + s.Registrable + ") while posing as an automatic notice.", false, false);
        }
    }

    /// <summary>A reply whose quoted header names one of the user's own addresses.</summary>
    internal static bool InOwnThread(MailMessage msg)
    {
        // Needs quoted text, own addresses, and a subject starting with Re:, AW: or SV:.
        if (msg.Quoted.Length == 0 || msg.Own.Count == 0) {
            return false;
        }
        if (!Regex.IsMatch(msg.Subject, @"^\s*(re|aw|sv)\s*:", RegexOptions.IgnoreCase)) {
            return false;
        }
        var lines = msg.Quoted.Split('\n').Select(l => l.Trim()).ToArray();
        for (var i = 0; i < lines.Length; i++) {
            if (!Regex.IsMatch(lines[i], @"^(from|sender)\s*:|wrote:?$", RegexOptions.IgnoreCase)) {
                continue;
            }

            // The header line and the next three are searched; the match is case-sensitive against
            // lower-cased text.
            var near = string.Join(" ", lines.Skip(i).Take(4)).ToLowerInvariant();
            if (msg.Own.Any(a => near.Contains(a))) {
                return true;
            }
        }

        return false;
    }

    private static void JudgeSender(Result r, MailSender s, string subject, SiteFacts facts, bool forwarded, Action<int, string, bool, bool> add)
    {
        var dom = s.Domain;
        var reg = s.Registrable;
        // Leaves the result untouched when the sender has no registrable domain.
        if (reg.Length == 0) {
            return; // no usable domain, so stay quiet
        }

        var claim = MailRead.ClaimText(s, subject);
        var free = FreeMail.Contains(reg);
        var risky = RiskyTlds.Contains(reg.Contains('.') ? reg[(reg.LastIndexOf('.') + 1)..] : "");
        var random = MailRead.RandomWordMailbox(s.Local);
        // Unknown facts or age leave this false, because a lifted comparison with null is false.
        var young = facts?.AgeDays < 365;
        // A site on a security list.
        var flagged = facts?.Flagged == true;
        bool established;
        // Free mail is never established. A rank of 200000 or better counts only when the age is
        // unknown or at least 730 days. For example, rank 150000 and age 500 is not enough, but
        // age 1825 alone is.
        if (!free && facts != null && facts.Flagged != true &&
            (facts.StrongTrust || facts.Established ||
             (facts.Rank is <= 200000 && !(facts.AgeDays < 730)) ||
             facts.AgeDays >= 1825)) {
            established = true;
        } else {
            established = false;
        }

        // An established domain is never called gibberish.
        var gibberish = LooksGibberish(SldOf(reg)) && !established;
        // Words like "login" or "billing" in the domain itself.
        var luredWord = LureDomainWords.Any(w => SldOf(reg).ToLowerInvariant().Contains(w));
        // Separators are dropped so "pay-pal.support" becomes "paypalsupport" and can be compared
        // with brand keys stripped of spaces, apostrophes and "&".
        var mailbox = s.Local.ToLowerInvariant()
           .Replace("-", "")
           .Replace(".", "")
           .Replace("_", "");

        if (flagged) {
            r.Hard = r.Strong = true;
            add(6, "Internet security filters list the sender's address (" + dom + ") as dangerous.", true, true);
        }

        var brandJudged = false;
        var nameClaim = MailRead.ClaimText(s, "");
        var subjectClaim = MailRead.ClaimText(null, subject);
        var weakEvidence = free || gibberish || random || young || flagged || luredWord || risky;
        // Only the main sender's name and subject are read. A legal notice stops the brand loop,
        // so no brand claim is made from it.
        if (!forwarded && LegalNoticeRx.IsMatch(claim)) {
            r.LegalNotice = true;
        }

        foreach (var (key, doms) in Brands) {
            if (r.LegalNotice) {
                break;
            }

            var inName = MailRead.Claims(nameClaim, key);
            // Brands that are common words count only in the display name, never in the subject.
            var inSubject = !WeakBrands.Contains(key) && MailRead.Claims(subjectClaim, key);
            if (!inName && !inSubject) {
                continue;
            }
            var pretty = BrandName(key);

            // Sent from one of the brand's own domains.
            if (doms.Any(d => reg == d || dom.EndsWith("." + d) || dom == d)) {
                brandJudged = true;
                // Even on the brand's own domain, a flagged site is not trusted.
                r.TrustedSender = !flagged;
                if (forwarded) {
                    break;
                }

                r.TrustNote = $"It was sent from {reg}, {pretty}'s own address.";
                break;
            }

            var inMailbox = mailbox.Contains(key.Replace(" ", "").Replace("'", "").Replace("&", ""));
            var lookalike = LooksLikeBrand(reg, key);
            // A brand named only in the subject, from a domain with no doubt sign, is passed over
            // and the next key is tried.
            if (!inName && !lookalike && !weakEvidence && !inMailbox) {
                continue;
            }

            brandJudged = true;
            if (!forwarded) {
                r.ClaimedBrand = pretty;
                r.ClaimedKey = key;
            }

            // Weights fall from 6 for a look-alike down to 1 for an established domain; that last
            // one is not a sender flag.
            if (lookalike) {
                r.Hard = true;
                add(6, $"Sender web address imitates {pretty} ({dom})", true, true);
            } else if (free || gibberish) {
                add(6, $"Claims to be {pretty} but was sent from {dom}, which isn't {pretty}", true, true);
            } else if (weakEvidence || inMailbox) {
                add(6, $"Says it's from {pretty}, but it was sent from {dom}, which isn't {pretty}'s.", true, true);
            } else if (!established) {
                add(3, "Sender domain (" + dom + ") doesn't match " + pretty, false, true);
            } else {
                add(1, "Sender domain (" + dom + ") doesn't match " + pretty, false, false);
            }

            // Only the first brand key that gets this far is judged.
            break;
        }

        var companyByName = MailRead.LooksLikeCompany(s.Name);
        var nameFits = MailRead.NameFitsDomain(s.Name, s.Address);
        var speaksForItself = !free && !forwarded && SpeaksForItself(subject, s.Name, reg);
        // Used in Analyze to skip the body-brand search, and only when the domain shows no doubt
        // sign.
        if (speaksForItself && !young && !risky && !gibberish && !random && !flagged) {
            r.SpeaksForSender = true;
        }

        if (!brandJudged) {
            var official = OfficialWords.Any(w => claim.Contains(w));
            if (gibberish) {
                // 6 and strong with an official-sounding or company-like name, otherwise 4.
                add(official || companyByName ? 6 : 4, "Sender address looks fake or random (" + dom + ")", official || companyByName, true);
            }
            // A company-like name on an address that has nothing to do with it.
            else if (companyByName && !nameFits && !free && !RoleName(s.Name, s.Local)) {
                if (!established) {
                    add(random || young || risky ? 4 : 2, $"The sender's name (“{s.Name}”) has nothing to do with the address it came from ({dom}).", false, true);
                } else if (!forwarded) {
                    r.SenderDoubt = true;
                    add(0, $"The sender's name (“{s.Name}”) has nothing to do with the address it came from ({dom}).", false, false);
                }
            } else if (risky && companyByName && !nameFits) {
                add(3, "It was sent from " + dom + ", a kind of address real U.S. companies don't use.", false, true);
            } else if (official && free) {
                add(3, "Uses an official-sounding name but a personal " + reg + " address", false, true);
            }

            // A mailbox name of random words blocks trust even on a fitting, established domain.
            if (nameFits && established && !random) {
                r.TrustedSender = true;
                if (!forwarded) {
                    r.TrustNote = facts?.Describe() is { Length: > 0 } described ? $"It was sent from {reg}, which matches the sender's name. " + described : $"It was sent from {reg}, which matches the sender's name.";
                }
            } else if (speaksForItself && established && !random && !risky) {
                // The subject or name speaks for the sender's own domain, as real company mail does.
                r.TrustedSender = true;
                r.TrustNote = facts?.Describe() is { Length: > 0 } described ? $"It was sent from {reg}, the company the email says it's from. " + described : $"It was sent from {reg}, the company the email says it's from.";
            }
        }

        if (random) {
            add(4, "The sender's mailbox name is a string of random words (" + s.Local + "@). Bulk junk-mail senders make up names like this.", false, true);
        }

        if (young && !r.TrustedSender) {
            // Safe, since young is true only when facts and AgeDays are both present.
            var age = facts.AgeDays.Value;
            // Under 60 days weighs 5, and is strong only with a company-like name or a claimed
            // brand. An age of 0 reads as "about 1 days".
            add(age < 60 ? 5 : 4, age < 60 ? $"The sender's web address ({reg}) was created only about {Math.Max(1, age)} days ago. Real companies' email addresses are usually years old." : $"The sender's web address ({reg}) was created less than a year ago. Real companies' email addresses are usually years old.", age < 60 && (companyByName || r.ClaimedBrand != null), true);
        }
    }

    /// <summary>
    /// The brand named earliest in the body, near wording that asks the reader to open, verify or
    /// sign something. Null when the message has no such wording.
    /// </summary>
    internal static string BodyBrand(MailMessage msg, string title)
    {
        // Only the first 2000 characters are searched for brands.
        var body = msg.Body.Length > 2000 ? msg.Body[..2000] : msg.Body;
        if (body.Length == 0) {
            return null;
        }

        var lures = DressLure.Matches(msg.Subject + "\n" + body);
        if (lures.Count == 0) {
            return null;
        }

        // In Gmail's own window the word "Gmail" is part of the page, not a claim.
        var gmailFrom = Regex.IsMatch(title + "\n" + (msg.Body.Length > 600 ? msg.Body[..600] : msg.Body),
            @"\bGmail\b", RegexOptions.IgnoreCase);
        // Lure matches index into subject plus newline plus body. Subtracting this offset gives
        // body positions. With a 15-character subject, a lure at 516 is body position 500, within
        // 400 of a brand at 200.
        var offset = msg.Subject.Length + 1;
        string best = null;
        var bestIndex = int.MaxValue;
        foreach (var key in Brands.Keys) {
            if (WeakBrands.Contains(key) || (gmailFrom && (key == "google" || key == "gmail"))) {
                continue;
            }

            // The letter-and-digit guards keep a key from matching inside a longer word.
            foreach (Match m in Regex.Matches(body, @"(?<![A-Za-z0-9])" + Regex.Escape(key) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase)) {
                // A lure in the subject qualifies every mention; otherwise a lure within 400
                // characters is needed.
                if (!lures.Any(l => l.Index < offset || Math.Abs(l.Index - offset - m.Index) <= 400)) {
                    continue;
                }

                // The earliest mention wins; on a tie, the longer brand key.
                if (m.Index >= bestIndex && (m.Index != bestIndex || key.Length <= (best?.Length ?? 0))) {
                    continue;
                }

                best = key;
                bestIndex = m.Index;
            }
        }

        return best;
    }

    /// <summary>Does the address belong to the brand it is supposed to be from?</summary>
    internal static bool IsBrandHost(string brandKey, string host)
    {
        // A trailing dot is dropped; an empty host or unknown brand key returns false.
        host = (host ?? "").ToLowerInvariant().TrimEnd('.');
        if (host.Length == 0 || !Brands.TryGetValue(brandKey, out var doms)) {
            return false;
        }

        var reg = SiteFactsService.RegistrableOf(host);
        return doms.Any(d => host == d || reg == d || host.EndsWith("." + d, StringComparison.Ordinal));
    }

    // Links that stand on a line of their own; the line above is taken as the button caption.
    internal static List<MailLink> Links(string body)
    {
        var result = new List<MailLink>();
        var lines = (body ?? "").Split('\n').Select(l => l.Trim()).ToList();
        for (var i = 0; i < lines.Count; i++) {
            if (!UrlLine.IsMatch(lines[i])) {
                continue;
            }

            // The caption is the previous line only if it isn't itself a link and is 1 to 80
            // characters long.
            var label = i > 0 && !UrlLine.IsMatch(lines[i - 1]) && lines[i - 1].Length is > 0 and <= 80 ? lines[i - 1] : "";
            // Unwrapped first so the host is the real target, not the redirect service.
            var url = Unwrap(lines[i]);
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0) {
                result.Add(new MailLink(label, url, uri.Host.ToLowerInvariant(), uri.AbsolutePath));
            }
        }

        return result;
    }

    private static string Unwrap(string url)
    {
        // Google redirect links and Outlook Safe Links carry the real target in the query string.
        try {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) {
                return url;
            }

            var host = u.Host.ToLowerInvariant();
            string wrapped = null;
            if ((host == "www.google.com" || host == "google.com") && u.AbsolutePath == "/url") {
                wrapped = QueryValue(u.Query, "q") ?? QueryValue(u.Query, "url");
            } else if (host.EndsWith("safelinks.protection.outlook.com")) {
                wrapped = QueryValue(u.Query, "url");
            }

            // A wrapped value that doesn't start with http is ignored and the wrapper is kept.
            return wrapped != null && wrapped.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? wrapped : url;
        } catch {
            return url;
        }
    }

    private static string QueryValue(string query, string key)
    {
        foreach (var pair in query.TrimStart('?').Split('&')) {
            var i = pair.IndexOf('=');
            if (i > 0 && pair[..i].Equals(key, StringComparison.OrdinalIgnoreCase)) {
                // '+' becomes a space before unescaping, so an encoded plus stays a literal '+'.
                // The first pair whose key matches wins.
                return Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
            }
        }

        return null;
    }

    /// <summary>
    /// A button whose caption asks for an action or names a document, and whose link leads neither
    /// to the brand, the sender's own site, a mail service, nor a link shortener.
    /// </summary>
    internal static MailLink ForeignActionLink(string brandKey, string senderRegistrable, List<MailLink> links)
    {
        foreach (var l in links) {
            // Only short captions that ask for an action or name a document are considered.
            if (l.Label.Length == 0 || l.Label.Length > 60 || !ActionLabel.IsMatch(l.Label)) {
                continue;
            }

            if (FooterLabel.IsMatch(l.Label) || IsBrandHost(brandKey, l.Host) || MailSiteLink(l.Host, l.Label)) {
                continue;
            }

            var reg = SiteFactsService.RegistrableOf(l.Host);
            // Links into the sender's own site, or with no registrable domain, are never reported.
            if (reg.Length == 0 || reg == senderRegistrable) {
                continue;
            }

            // The first link that is neither a mail service nor a shortener is returned.
            if (!MailRead.IsEmailService(l.Host) && !Shorteners.Any(s => l.Host == s || l.Host.EndsWith("." + s))) {
                return l;
            }
        }

        return null;
    }

    /// <summary>A link into the webmail or account pages of the mail provider itself.</summary>
    internal static bool MailSiteLink(string host, string label)
    {
        host = (host ?? "").ToLowerInvariant();
        // This caption counts as a mail-site link whatever host it points to.
        if (Regex.IsMatch(label ?? "", @"^\s*view (the )?entire message\s*$", RegexOptions.IgnoreCase)) {
            return true;
        }

        return new[] { "mail.google.com", "accounts.google.com", "support.google.com", "myaccount.google.com", "outlook.office.com", "outlook.office365.com", "outlook.live.com", "login.microsoftonline.com", "mail.yahoo.com", "login.yahoo.com", "mail.aol.com", "login.aol.com" }.Any(h => host == h || host.EndsWith("." + h));
    }

    // The subject or display name names the sender's own domain label, as a word or as words run together.
    internal static bool SpeaksForItself(string subject, string name, string registrable)
    {
        var sld = SldOf(registrable ?? "").ToLowerInvariant();
        // The label must be at least 4 letters or digits, so a hyphenated label never qualifies.
        if (sld.Length < 4 || !sld.All(char.IsLetterOrDigit)) {
            return false;
        }

        foreach (var said in new[] { subject ?? "", name ?? "" }) {
            if (said.Length == 0) {
                continue;
            }

            if (Regex.IsMatch(said, @"\b" + Regex.Escape(sld) + @"\b", RegexOptions.IgnoreCase)) {
                return true;
            }

            // Runs of up to 5 words are joined. "Blue Sky Mail" matches label "blueskymail"; a run
            // stops once it reaches the label's length.
            var words = Regex.Matches(said.ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value).ToList();
            for (var i = 0; i < words.Count; i++) {
                var run = "";
                for (var j = i; j < Math.Min(words.Count, i + 5); j++) {
                    run += words[j];
                    if (run == sld) {
                        return true;
                    }
                    if (run.Length >= sld.Length) {
                        break;
                    }
                }
            }
        }

        return false;
    }

    // WordPress program folders, where hacked websites hide fake pages.
    internal static bool HiddenInSiteFiles(string path) =>
        Regex.IsMatch(path ?? "", @"/wp-includes/|/wp-content/(plugins|themes)/|/wp-admin/(includes|css|js)/", RegexOptions.IgnoreCase);

    internal static (string name, string local) FindBracketSender(string text)
    {
        // Scans up to three lines up or down for a 2 to 80 character line without '@'.
        string Line(int from, int dir)
        {
            var pos = from;
            for (var guard = 0; guard < 3; guard++) {
                if (dir < 0) {
                    if (pos <= 0) {
                        return "";
                    }

                    var end = pos - 1;
                    var ls = text.LastIndexOf('\n', Math.Max(0, end - 1)) + 1;
                    var cand = text[ls..Math.Max(ls, end)].Trim(' ', '"', '\t');
                    pos = ls;
                    if (cand.Length is >= 2 and <= 80 && !cand.Contains('@')) {
                        return cand;
                    }
                } else {
                    var nl = text.IndexOf('\n', pos);
                    if (nl < 0) {
                        return "";
                    }

                    nl++;
                    var nl2 = text.IndexOf('\n', nl);
                    if (nl2 < 0) {
                        nl2 = text.Length;
                    }

                    var cand = text[nl..nl2].Trim(' ', '"', '\t');
                    pos = nl2;
                    if (cand.Length is >= 2 and <= 80 && !cand.Contains('@')) {
                        return cand;
                    }
                }
            }

            return "";
        }

        try {
            var m = BracketRx.Match(text);
            if (!m.Success) {
                return ("", "");
            }

            // Text before the bracket on the same line is tried first, then the line above, then
            // the line below. The second item holds the whole bracketed address.
            var ls = text.LastIndexOf('\n', Math.Max(0, m.Index - 1)) + 1;
            var before = text[ls..m.Index].Trim(' ', '"', '\t', '-', ':');
            if (before.Length is >= 2 and <= 80 && !before.Contains('@')) {
                return (before, m.Groups[1].Value);
            }

            var above = Line(ls, -1);
            return (above.Length > 0 ? above : Line(m.Index + m.Length, 1), m.Groups[1].Value);
        } catch {
            return ("", "");
        }
    }

    private static string Registrable(string host)
    {
        if (string.IsNullOrEmpty(host)) {
            return "";
        }

        var parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Takes the last two labels: "mail.example.com" gives "example.com".
        return parts.Length < 2 ? host : parts[^2] + "." + parts[^1];
    }

    private static string SldOf(string registrable)
    {
        // The first label: "paypal.com" gives "paypal"; a string with no dot is returned whole.
        var i = registrable.IndexOf('.');
        return i > 0 ? registrable[..i] : registrable;
    }

    /// <summary>
    /// A domain label that looks made up: few vowels or long runs of consonants.
    /// </summary>
    private static bool LooksGibberish(string label)
    {
        // Only letters are measured; digits and hyphens are dropped, and 'y' counts as a
        // consonant.
        label = new string(label.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        if (label.Length < 10) {
            return false; // too short to tell
        }

        var vowelRatio = (double)label.Count(c => "aeiou".Contains(c)) / label.Length;
        // From 18 letters: a vowel share under 0.3 or 5 consonants in a row. Shorter labels need
        // under 0.25 or 6 in a row.
        if (label.Length >= 18) {
            // Long labels get looser thresholds.
            var consonantRun = 0;
            var maxRun = 0;
            foreach (var c in label) {
                if ("aeiou".Contains(c)) {
                    consonantRun = 0;
                } else {
                    consonantRun++;
                    maxRun = Math.Max(maxRun, consonantRun);
                }
            }

            return vowelRatio < 0.3 || maxRun >= 5;
        }

        // A 12-letter label with 2 vowels has a share of 0.17 and is flagged.
        if (vowelRatio < 0.25) {
            return true;
        }

        var run = 0;
        var max = 0;
        foreach (var ch in label) {
            if ("aeiou".Contains(ch)) {
                run = 0;
            } else {
                run++;
                max = Math.Max(max, run);
            }
        }

        return max >= 6;
    }

    /// <summary>
    /// A display name made only of department or role words ("Sales Team", "Billing Department").
    /// </summary>
    internal static bool RoleName(string name, string local)
    {
        var words = Regex.Matches((name ?? "").ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value).ToList();
        // An empty name is never a role name. "Billing Department" is one; "Acme Billing" is not.
        return words.Count != 0 && words.All(t => RoleWords.Contains(t));
    }

    /// <summary>
    /// A domain label that contains the brand, also with digits standing in for letters
    /// ("paypa1-secure"), without being the brand itself.
    /// </summary>
    internal static bool LooksLikeBrand(string registrable, string brand)
    {
        var label = SldOf(registrable);
        // Digit swaps let "paypa1-secure" read as "paypal-secure".
        var skeleton = label.Replace("0", "o").Replace("1", "l").Replace("3", "e").Replace("5", "s").Replace("4", "a");
        var compact = brand.Replace(" ", "");
        // The brand's own label is excluded, so "paypal.net" is not a look-alike.
        return (skeleton.Contains(compact) || label.Contains(compact)) && label != compact;
    }

    /// <summary>
    /// "geek squad" becomes "Geek Squad".
    /// </summary>
    internal static string Capitalize(string s) => string.Join(' ', s.Split(' ').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
}
