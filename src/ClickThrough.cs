using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// What the email that brought you here claimed to be, and whether the page
/// you landed on belongs to the company the email named.
/// </summary>
internal static class ClickThrough
{
    private static readonly HashSet<string> WeakBrands = new(StringComparer.OrdinalIgnoreCase)
    {
        // Common enough words that they only count when the sender itself names them.
        "windows", "prime", "ups",
    };

    // The only other way a prose reference counts as a claim is a sign-in
    // demand standing right next to it: "your password expires today", "verify
    // your Microsoft account", "Amazon Prime payment".
    private static readonly Regex SignInWords = new(
        @"\b(password|sign[ -]?in|log[ -]?in|verify (your|account)|confirm your|account (has been |is |was )?(suspended|locked|limited|disabled|on hold)|security alert|unusual (sign-in|activity)|expires?( today| soon|s in)?|re-?activate)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A URL, a host, or a word that points somewhere the reader could go.
    private static readonly Regex WayOutRx = new(
        @"https?://|\bwww\.|\b[a-z0-9-]+\.(?:com|net|org|co|io|us|info|biz|app|link|ly|me|site|online|xyz|top|gov|edu|shop|store|page|live)\b" +
        @"|\b(?:click|tap|here|sign ?in|log ?in|login|verify|confirm|update|view|open|download|review|pay|reset|unlock|restore|claim|access|activate|secure|track|visit|start|learn more|shop|order|see|watch|read more|join|apply|application|accept|subscribe|unsubscribe|link|button|portal|complete|continue|submit|request|get started|go to|book|schedule|register|sign up|buy|donate|renew|install|redeem|enroll|payment|invoice|document|file|attachment|statement|form)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // https:// URLs and bare www. addresses written out in the text.
    private static readonly Regex InlineUrl = new(
        @"https?://[^\s<>""'()\[\]]+|\bwww\.[a-z0-9-]+(?:\.[a-z0-9-]+)*\.[a-z]{2,}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Link wrappers, trackers and shorteners: the page behind them is not settled yet.
    private static readonly string[] WrapperHosts =
    {
        "safelinks.protection.outlook.com", "urldefense.com", "urldefense.proofpoint.com",
        "mailchi.mp", "list-manage.com", "sendgrid.net", "t.co", "bit.ly", "tinyurl.com",
        "goo.gl", "ow.ly", "lnkd.in", "l.facebook.com", "lm.facebook.com", "rebrand.ly",
        "cutt.ly", "is.gd",
        "mandrillapp.com", "mailgun.org", "constantcontact.com", "r20.rs6.net",
        "hubspotlinks.com", "hs-sites.com", "e.customeriomail.com",
    };
    private static readonly string[] WrapperPrefixes =
    {
        "click.", "links.", "link.", "track.", "trk.", "url.", "email.", "e.", "go.", "mkt.", "elink.",
    };

    // Webmail hosts: the reader's own mail page, never a page the mail sent them to.
    private static readonly string[] MailHosts =
    {
        "mail.google.com", "outlook.live.com", "outlook.office.com", "outlook.office365.com",
        "mail.yahoo.com", "mail.aol.com", "mail.proton.me", "mail.protonmail.com", "mail.com",
        "webmail.spectrum.net", "email.spectrum.net", "webmail.att.net", "mail.spectrum.net",
        "mail2.spectrum.net", "mail3.spectrum.net", "webmail.charter.net", "connect.xfinity.com",
        "mail.zoho.com", "mail.gmx.com", "navigator.gmx.com", "navigator.gmx.net",
        "currently.com", "webmail.roadrunner.com",
    };

    /// <summary>
    /// Page words for a sign-in form; PageHasSignIn needs two of them.
    /// </summary>
    private static readonly Regex PageSignIn = new(
        @"\b(password|sign[ -]?in|log[ -]?in|verify|enter your (email|code)|username)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>One brand an email claimed to come from.</summary>
    /// <param name="Strong">The sender itself, not only the text, names the brand.</param>
    /// <param name="Own">The brand is the reader's own company.</param>
    internal sealed record Claim(string Brand, string[] Domains, bool Strong = false, bool Own = false);

    /// <summary>
    /// What the mail was about and where it sent you.  <paramref name="Sites"/>
    /// lists the registrable domains the mail links to; <paramref name="SenderDomain"/>
    /// is who the envelope said it was from.  <paramref name="HasLinks"/> is false
    /// when the body offers no way out at all.
    /// </summary>
    internal sealed record Context(
        string SenderDomain,
        List<Claim> Claims,
        bool AsksForSignIn,
        string Doubt = "",
        bool HasLinks = true,
        IReadOnlyList<string>? Sites = null);

    internal sealed record Verdict(Level Level, List<string> Reasons, string Host);

    internal enum Level
    {
        /// <summary>
        /// Nothing to say about this page.
        /// </summary>
        None,
        /// <summary>
        /// The page is a link service; judge again at the final page.
        /// </summary>
        Wait,
        Warn,
    }

    // Null unless there is text to read.
    public static Context? ReadEmail(string? text, string? title = null)
    {
        // Blank text has no email to read.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var analysis = HeuristicAnalyzer.Analyze(text, title);
        var mailMessage = analysis.Mail;
        var senderDomain = mailMessage.Sender?.Domain ?? "";
        var senderReg = SiteFactsService.RegistrableOf(senderDomain);
        var senderClaimText = MailRead.ClaimText(mailMessage.Sender, "");
        var claimText = MailRead.ClaimText(mailMessage.Sender, mailMessage.Subject);
        // Sign-in words and ways out are read only from the first SignInPageMaxChars of the body;
        // Sites still reads all of it.
        var body = mailMessage.Body.Length > SignInPageMaxChars ? mailMessage.Body[..SignInPageMaxChars] : mailMessage.Body;
        // The newline keeps a phrase from running across subject and body.
        var askedForSignIn = SignInWords.IsMatch(mailMessage.Subject + "\n" + body);

        var claims = new List<Claim>();
        foreach (var (brand, domains) in HeuristicAnalyzer.Brands)
        {
            // Weak brands are read only from the sender text, never from the subject, and never
            // through a nearby sign-in demand.
            var weak = WeakBrands.Contains(brand);
            var named = MailRead.Claims(weak ? senderClaimText : claimText, brand);
            // A prose mention counts only when the mail asks for sign-in, does not speak for its
            // sender, and the page is not that brand's own webmail.
            var nearSignIn = !weak && askedForSignIn && !analysis.SpeaksForSender
                             && !IsMailService(brand, title, text)
                             && NamedNearSignIn(body, brand);
            if (!named && !nearSignIn) continue;
            // The sender really is that brand.
            if (senderDomain.Length > 0 && domains.Any(d => Matches(senderDomain, senderReg, d))) continue;
            // Brands sharing one domain list make a single claim; the first one met is kept.
            if (claims.Any(c => c.Domains.SequenceEqual(domains))) continue;
            claims.Add(new Claim(brand, domains, MailRead.Claims(senderClaimText, brand), false));
        }

        // The brand the mail's own body dresses itself in outweighs the rest.
        if (mailMessage.Sender != null && !analysis.TrustedSender && !analysis.SpeaksForSender)
        {
            // Only an untrusted sender that does not speak for itself can be dressed as a brand.
            var bodyBrand = HeuristicAnalyzer.BodyBrand(mailMessage, title);
            if (bodyBrand != null && !HeuristicAnalyzer.IsBrandHost(bodyBrand, senderDomain))
            {
                var bodyDomains = HeuristicAnalyzer.Brands[bodyBrand];
                // The body brand replaces any claim on the same domains and goes first as a strong
                // claim.
                claims.RemoveAll(c => c.Domains.SequenceEqual(bodyDomains));
                claims.Insert(0, new Claim(bodyBrand, bodyDomains, true, false));
            }
        }

        // The mail dresses as the reader's own company.
        var ownReg = analysis.OwnDressReg;
        if (ownReg != null)
            claims.Insert(0, new Claim(ownReg.Split('.')[0], new[] { ownReg }, true, true));

        // A provider warning outranks a doubtful sender; an empty Doubt means neither applied.
        var doubt = mailMessage.ProviderWarned
            ? "The email that brought you here was in your Spam folder or flagged by your email service."
            : analysis.SenderFlag && !analysis.TrustedSender
                ? "The email that brought you here came from a doubtful sender."
                : "";

        return new Context(
            SenderDomain: senderDomain,
            Claims: claims,
            AsksForSignIn: askedForSignIn,
            Doubt: doubt,
            HasLinks: HasWayOut(body),
            Sites: SitesIn(mailMessage.Body));
    }

    // The registrable domains the text links to, in order of first appearance.
    internal static List<string> SitesIn(string? text)
    {
        var sites = new List<string>();
        void add(string url, string label)
        {
            var parsed = Parse(url);
            if (parsed == null || HeuristicAnalyzer.MailSiteLink(parsed.Value.Host, label)) return;
            var reg = SiteFactsService.RegistrableOf(parsed.Value.Host);
            // Empty registrable domains are skipped; the list keeps first-seen order, with links
            // before inline addresses.
            if (reg.Length > 0 && !sites.Contains(reg)) sites.Add(reg);
        }
        foreach (var l in HeuristicAnalyzer.Links(text ?? ""))
            add(l.Url, l.Label);
        foreach (Match m in InlineUrl.Matches(text ?? ""))
            add(m.Value.TrimEnd('.', ',', ';', ':', '!', '?'), "");
        return sites;
    }

    /// <summary>A mail reader or inbox is under the address bar right now.</summary>
    internal static bool EmailShowing(string? title, string? text)
    {
        if (MailPageKind.IsOpenMessage(title, text)) return true;
        // Text under 120 characters is never taken for a mail.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 120) return false;
        return MailRead.Read(text, title) is { HeaderFound: true, Sender: not null };
    }

    /// <summary>
    /// Chooses the article by the first letter alone: "Amazon" gives "an Amazon".
    /// </summary>
    internal static string A(string name) => (name.Length > 0 && "AEIOUaeiou".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;

    internal static bool HasWayOut(string body) => WayOutRx.IsMatch(body ?? "");

    // The mail service's own name on the page: the reader is looking at their
    // webmail, not at a message pretending to be from that company.
    private static bool IsMailService(string brand, string? title, string text)
    {
        // Only the title and the first 1500 characters are searched.
        var head = title + "\n" + (text.Length > 1500 ? text[..1500] : text);
        switch (brand.ToLowerInvariant())
        {
            case "google" or "gmail":
                return Regex.IsMatch(head, @"\bGmail\b", RegexOptions.IgnoreCase);
            case "microsoft" or "outlook" or "office 365" or "microsoft 365":
                return Regex.IsMatch(head, @"\bOutlook\b|\bOffice 365\b", RegexOptions.IgnoreCase);
            case "yahoo":
                return Regex.IsMatch(head, @"\bYahoo Mail\b", RegexOptions.IgnoreCase);
            case "aol":
                return Regex.IsMatch(head, @"\bAOL Mail\b", RegexOptions.IgnoreCase);
            case "spectrum":
                // The word Spectrum counts only in the title; in the page text only the domain
                // does.
                return Regex.IsMatch(title ?? "", @"\bSpectrum\b", RegexOptions.IgnoreCase)
                       || head.Contains("spectrum.net", StringComparison.OrdinalIgnoreCase);
            case "xfinity" or "comcast":
                return Regex.IsMatch(head, @"\bXfinity Connect\b|connect\.xfinity\.com", RegexOptions.IgnoreCase);
            case "at&t":
                return Regex.IsMatch(head, @"\bAT&T Mail\b|currently\.com", RegexOptions.IgnoreCase);
            default:
                return false;
        }
    }

    // "Microsoft" counts only written close to a sign-in demand, so a press
    // release or a news story naming it cannot supply one.
    private static bool NamedNearSignIn(string body, string brand)
    {
        const int Gap = 150;
        foreach (Match m in Regex.Matches(body, @"\b" + Regex.Escape(brand) + @"\b", RegexOptions.IgnoreCase))
        {
            var lo = Math.Max(0, m.Index - Gap);
            // The second Substring argument is a length, not an end index: a match at 40 of length
            // 9 gives lo 0 and length 309, so a window clipped at the start reaches further past
            // the name.
            var length = Math.Min(body.Length - lo, Gap * 2 + m.Length);
            if (SignInWords.IsMatch(body.Substring(lo, length))) return true;
        }
        return false;
    }

    /// <summary>
    /// Ordinal comparison, so the host must already be lowercase as Parse returns it:
    /// "login.example.com" matches "example.com".
    /// </summary>
    private static bool Matches(string host, string reg, string domain)
        => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal) || reg == domain;

    public static bool IsLinkService(string host, string path)
    {
        host = (host ?? "").ToLowerInvariant();
        // The leading dot keeps "mybit.ly" from matching "bit.ly".
        if (WrapperHosts.Any(w => host == w || host.EndsWith("." + w))) return true;
        if (MailRead.IsEmailService(host)) return true;
        // Google's own URL for redirecting you somewhere.
        if ((host == "google.com" || host == "www.google.com") && (path ?? "").StartsWith("/url", StringComparison.OrdinalIgnoreCase)) return true;
        // A prefix needs at least two dots: "click.example.com" counts, "click.com" does not.
        return WrapperPrefixes.Any(p => host.StartsWith(p, StringComparison.Ordinal)) && host.Count(c => c == '.') >= 2;
    }

    public static bool IsMailPage(string host)
    {
        host = (host ?? "").ToLowerInvariant();
        return host.Length > 0 && MailHosts.Any(h => host == h || host.EndsWith("." + h));
    }

    public static (string Host, string Path, bool Https)? Parse(string url)
    {
        var t = (url ?? "").Trim();
        if (t.Length == 0) return null;
        // A bare address is taken as https, so "example.com/login" parses with Https true.
        if (!t.Contains("://")) t = "https://" + t;
        // Any scheme other than http or https, such as mailto, yields null.
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.Host.Length == 0)
            return null;
        return (u.Host.ToLowerInvariant(), u.AbsolutePath, u.Scheme == "https");
    }

    // A page where somebody is about to enter a password.
    public static bool PageHasSignIn(string? pageText) =>
        !string.IsNullOrEmpty(pageText) && pageText.Length <= SignInPageMaxChars
        && PageSignIn.Matches(pageText).Count >= 2
        && Regex.IsMatch(pageText, "password", RegexOptions.IgnoreCase);

    // The judgement itself: warn only when the page the email led to is not
    // the claimed company's own and does not prove itself otherwise.
    public static Verdict Decide(Context? ctx, string url, SiteFacts? facts, string? pageText, bool settled = false)
    {
        var parsed = Parse(url);
        // An unreadable address gives no verdict and no host.
        if (parsed is null) return new Verdict(Level.None, new(), "");
        var (host, path, https) = parsed.Value;
        var reg = SiteFactsService.RegistrableOf(host);
        var none = new Verdict(Level.None, new(), host);

        // Wrappers and shorteners answer Wait until the caller passes settled for the final page.
        if (!settled && IsLinkService(host, path)) return new Verdict(Level.Wait, new(), host);
        // The reader's webmail and the program's own sites are never judged.
        if (IsMailPage(host)) return none;
        if (OwnSites.Is(host)) return none;

        var claims = ctx?.Claims ?? new();
        // With no way out in the body and no brand claimed, the mail cannot have led here.
        if (ctx is not null && !ctx.HasLinks && claims.Count == 0) return none;
        // The page is on a claimed company's own domain.
        if (claims.Any(c => c.Domains.Any(d => Matches(host, reg, d)))) return none;

        // A flagged site warns even with no email context.
        var flagged = facts?.Flagged == true;
        var lookalike = claims.Any(c => HeuristicAnalyzer.LooksLikeBrand(reg, c.Brand));
        var age = facts?.AgeDays;
        // A null age makes both comparisons false, so an unknown age never counts as fresh or very
        // new; 730 days is about two years.
        var isFresh = age < 730;
        var isVeryNew = age < 30;
        // Unpopular needs site facts in hand with no rank; missing facts are not unpopular.
        var unpopular = facts is not null && facts.Rank is null;
        // A plain http page has no certificate at all.
        var badCert = !https || facts?.CertValid == false;
        var signIn = PageHasSignIn(pageText);
        var strongTrust = facts?.StrongTrust == true;
        // A strong claim does not count when the page sits on the sender's own registrable domain.
        var strongClaim = claims.Any(c => c.Strong)
                          && !(ctx is not null && ctx.SenderDomain.Length > 0
                               && SiteFactsService.RegistrableOf(ctx.SenderDomain) == reg);
        var hiddenInFiles = ctx is not null && HeuristicAnalyzer.HiddenInSiteFiles(path);
        // The reader's own company is left out of the brand names shown.
        var brands = string.Join(" / ", claims.Where(c => !c.Own).Select(c => HeuristicAnalyzer.BrandName(c.Brand)).Distinct());
        var ownCompany = claims.Any(c => c.Own);

        var reasons = new List<string>();
        var warn = false;
        if (flagged)
        {
            warn = true;
            reasons.Add("Security filters list this website as dangerous.");
        }
        if (hiddenInFiles)
        {
            warn = true;
            reasons.Add("This page is tucked inside another website's program files, where hacked websites hide fake pages.");
        }

        if (claims.Count > 0)
        {
            // A strong claim warns with no reason of its own; the heading inserted below supplies
            // the explanation.
            if (strongClaim) warn = true;
            if (lookalike)
            {
                warn = true;
                reasons.Add($"The web address imitates {brands}.");
            }
            // A strongly trusted site skips the age, sign-in and certificate reasons; it warns
            // only if both page and mail are about signing in.
            if (!strongTrust)
            {
                if (age is int days && isFresh)
                {
                    // A day count under one is shown as 1.
                    reasons.Add(isVeryNew
                        ? $"This website was created only {Math.Max(days, 1)} day{(days == 1 ? "" : "s")} ago."
                        : days < 365
                            ? "This website was created less than a year ago."
                            : "This website is only a couple of years old.");
                    // A site between one and two years old warns only alongside another signal;
                    // under a year it always warns.
                    if (isVeryNew || signIn || unpopular || badCert || days < 365) warn = true;
                }
                else if (age is null && facts is not null && unpopular && (signIn || badCert))
                {
                    warn = true;
                    reasons.Add("Almost nobody visits this website, and nothing is known about its owner.");
                }
                if (signIn)
                {
                    warn = true;
                    reasons.Add("It asks you to sign in or enter a password.");
                }
                if (badCert) reasons.Add("Its security certificate is missing or invalid.");
            }
            else if (signIn && ctx?.AsksForSignIn == true)
            {
                warn = true;
                reasons.Add("It asks you to sign in, but it is not the company's own website.");
            }
            if (warn)
                reasons.Insert(0, ownCompany
                    ? $"The email pretends to come from your own company, but this page is not on your company's website ({reg})."
                    : strongClaim
                        ? $"The email is made to look like {brands}, but this page is not on {A(brands)} website ({reg})."
                        : $"The email says it is from {brands}, but this page is not on {A(brands)} website ({reg}).");
        }
        else if (ctx is not null && !string.IsNullOrEmpty(ctx.Doubt) && !strongTrust)
        {
            // No brand claimed, but the mail itself was doubtful.
            if (age is int days && days < 365)
            {
                warn = true;
                reasons.Add(isVeryNew
                    ? $"This website was created only {Math.Max(days, 1)} day{(days == 1 ? "" : "s")} ago."
                    : "This website was created less than a year ago.");
            }
            else if (signIn && (unpopular || age is null) && facts is not null)
            {
                warn = true;
                reasons.Add("It asks you to sign in or enter a password, and almost nobody visits this website.");
            }
            if (warn)
            {
                // The doubt about the mail leads, and the certificate reason is added only once a
                // warning stands.
                reasons.Insert(0, ctx.Doubt);
                if (badCert) reasons.Add("Its security certificate is missing or invalid.");
            }
        }

        // Duplicates go first, then at most five reasons are kept, heading included.
        return warn
            ? new Verdict(Level.Warn, reasons.Distinct().Take(5).ToList(), host)
            : none;
    }

    // The text we can inspect is capped by the reader, but cap again here.
    public const int SignInPageMaxChars = 3000;
}
