using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// The "Is this safe?" check behind CheckForm. The check on this computer always runs: the
/// message is read the way EmailGuard reads mail (HeuristicAnalyzer and the scam rules), and a
/// web address gets its site facts. When the person agreed (allowCloud), the text, the site facts
/// and the picture also go to the checker at CheckEndpointUrl, whose answer is merged in. Both
/// analyses run on a worker thread; every network wait inside is bounded.
/// </summary>
internal static class CheckService
{
    public enum Level { Safe, Caution, Danger }

    public sealed class Verdict
    {
        /// <summary>The check could not be finished; CheckForm shows "Not sure".</summary>
        public bool Error { get; set; }
        public Level Level { get; set; }
        public string Headline { get; set; } = "";
        public List<string> Reasons { get; set; } = new();
        /// <summary>The host of the web address that was checked, or empty.</summary>
        public string Host { get; set; } = "";
        /// <summary>A calm verdict that also confirmed the sender or the website is the real one.</summary>
        public bool Reassured { get; set; }
        public bool IsMail { get; set; }
        /// <summary>How the verdict was reached, line by line, for CheckRecord.</summary>
        public string Diag { get; set; } = "";
    }

    /// <summary>A live risk on this computer right now (such as a remote connection), or null.
    /// Set by Program.cs and the tray; may be unset.</summary>
    public static Func<string?>? RiskNow;

    /// <summary>Pasted text (with any words read from a pasted picture); sendShot gives the
    /// picture as JPEG base64 when it may be sent.</summary>
    public static Verdict AnalyzeText(AppConfig cfg, string input, bool allowCloud, Func<string>? sendShot)
    {
        var text = (input ?? "").Trim();
        var diag = new List<string> { "Pasted: " + text.Length + " characters" };
        // A pasted web address on its own is the site to check; in a message, its first linked site.
        var url = !text.Any(char.IsWhiteSpace) && text.Contains('.') && ClickThrough.Parse(text) != null ? text
            : ClickThrough.SitesIn(text).Where(s => !OwnSites.Is(s)).Select(s => "https://" + s).FirstOrDefault() ?? "";
        var v = Local(cfg, text, null, url, false, true, false, diag, out var facts);
        if (allowCloud) Cloud(cfg, v, "text", text, facts, url, "", () => sendShot?.Invoke() ?? "", diag);
        return Finish(cfg, v, diag);
    }

    /// <summary>The window in front, as ScreenCapture took and read it.</summary>
    public static Verdict AnalyzeScreen(AppConfig cfg, ScreenSnapshot snap, bool allowCloud)
    {
        var diag = new List<string> { "Address: " + (snap.Url.Length > 0 ? snap.Url : "(none read)"), "Text read: " + snap.Text.Length + " characters" };
        bool picture = allowCloud && cfg.CheckSendScreenshot && snap.AnalysisImage != null;
        if (snap.Text.Trim().Length == 0 && snap.Url.Length == 0 && !picture)
        {
            diag.Add("Nothing could be read from the window.");
            return Finish(cfg, new Verdict
            {
                Error = true, Level = Level.Caution,
                Headline = "We couldn't read what's on your screen.",
                Reasons = { "Nothing could be read from " + snap.AppLabel + ".",
                            "You can paste the message or web address instead: choose “Check a link or message instead” below." },
            }, diag);
        }
        var v = Local(cfg, snap.Text, snap.Title, snap.Url, snap.IsMail, false, true, diag, out var facts);
        if (allowCloud)
            Cloud(cfg, v, "screen", snap.Text, facts, snap.Url, CleanTitle(snap.Title),
                () => cfg.CheckSendScreenshot ? snap.JpegBase64(1568, 75L) : "", diag);
        return Finish(cfg, v, diag);
    }

    static readonly Regex AppSuffix = new(
        @"(?:^|\s+[-–—]\s+)(?:(?:Personal|Work|Guest|InPrivate|Profile \d+)\s+[-–—]\s+)?(?:Google Chrome|Chromium|Microsoft\W*Edge|Mozilla Firefox|Firefox|Brave|Opera|Vivaldi|Internet Explorer|Microsoft Outlook|Outlook|Mozilla Thunderbird|Thunderbird|Betterbird|eM Client|Mailbird)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex MorePages = new(@"\s+and \d+ more (?:pages?|tabs?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A window title without its app or browser suffix: "Pay now and 2 more pages -
    /// Personal - Microsoft Edge" reads "Pay now". Never null.</summary>
    public static string CleanTitle(string title) =>
        MorePages.Replace(AppSuffix.Replace((title ?? "").Trim(), ""), "").Trim();

    /// <summary>The check on this computer, combined the way EmailGuard combines it for mail and pages.</summary>
    static Verdict Local(AppConfig cfg, string text, string? title, string url, bool mailContext, bool loose,
        bool pageRules, List<string> diag, out SiteFacts? facts)
    {
        var v = new Verdict();
        facts = null;

        // The site: a flagged one is a scam, an established one reassures, a young or unranked
        // one that asks for a sign-in calls for care. Webmail and the program's own sites are not judged.
        var siteLevel = Level.Safe; var siteReasons = new List<string>(); bool siteGood = false;
        var host = ClickThrough.Parse(url)?.Host ?? "";
        bool mailPage = host.Length > 0 && ClickThrough.IsMailPage(host);
        if (host.Length > 0 && !mailPage)
        {
            v.Host = host;
            if (!OwnSites.Is(host))
            {
                try { facts = SiteFactsService.Gather(cfg, host, url); }
                catch (Exception ex) { Log.Warn("check site facts: " + ex.Message); }
                diag.Add("Site: " + (facts?.ForChecker() ?? host + " (no facts)"));
                if (facts?.Flagged == true)
                {
                    siteLevel = Level.Danger;
                    siteReasons.Add("Security filters list " + facts.Domain + " as a dangerous website.");
                }
                else if (facts != null && facts.Established && facts.Describe() is { Length: > 0 } good)
                {
                    siteGood = true;
                    siteReasons.Add(good);
                }
                else if (facts != null && (facts.AgeDays < 365 || facts.Rank == null) && ClickThrough.PageHasSignIn(text))
                {
                    siteLevel = Level.Caution;
                    siteReasons.Add(facts.AgeDays < 365
                        ? facts.Domain + " is less than a year old, and it asks you to sign in."
                        : "Almost nobody visits " + facts.Domain + ", and it asks you to sign in.");
                }
            }
        }

        // The message: mail when it was read in a mail window or a sender was found.
        int threshold = cfg.ScamScoreThreshold;
        var h = HeuristicAnalyzer.Analyze(text, title, loose: loose);
        bool mail = mailContext || mailPage || h.Mail.Sender != null;
        var msgLevel = Level.Safe; var msgReasons = new List<string>();
        if (mail && cfg.EnableSmartAnalysis)
        {
            v.IsMail = true;
            string evaluated = h.Mail.Sender != null || h.Mail.HeaderFound ? h.Mail.Subject + "\n" + h.Mail.Body : text;
            var rules = ScamRuleEngine.Load().Evaluate(evaluated, pageRules);
            if ((h.Strong || h.SenderFlag || rules.IsScam(threshold)) && cfg.EnableSiteFacts)
                h = HeuristicAnalyzer.Analyze(text, title, SenderFacts(cfg, h.Mail.Sender), SenderFacts(cfg, h.Mail.Forwarded), loose);
            diag.Add("Mail: sender " + (h.Mail.Sender != null ? h.Mail.Sender.Address : "(none read)") + ", subject \"" + h.Mail.Subject
                     + "\", look-alike score " + h.Score + (h.Strong ? " (strong)" : "") + (h.SenderFlag ? " (sender flagged)" : "")
                     + (h.TrustedSender ? " (trusted sender)" : "") + ", rules score " + rules.Score);
            if (h.TrustedSender)
                msgReasons.Add(string.IsNullOrWhiteSpace(h.TrustNote) ? "The sender's address belongs to the company it names." : h.TrustNote);
            else
            {
                bool flag = rules.IsScam(threshold) && h.SenderFlag;
                msgLevel = h.Strong || flag ? Level.Danger : h.SenderFlag || rules.IsScam(threshold) ? Level.Caution : Level.Safe;
                msgReasons.AddRange(h.Reasons.Concat(rules.IsScam(threshold) ? rules.Reasons : new List<string>()).Distinct().Take(6));
            }
            if (MailRead.InJunkFolder(title, url))
            {
                msgReasons.Add("Your email service put this message in its Junk or Spam folder.");
                if (msgLevel == Level.Safe) msgLevel = Level.Caution;
            }
        }
        else
        {
            var rules = ScamRuleEngine.Load().Evaluate(text, pageRules);
            diag.Add("Rules score " + rules.Score + (pageRules ? ", page score " + rules.PageScore : ""));
            msgLevel = rules.IsScam(threshold) || pageRules && rules.PageScore >= cfg.WebPageThreshold ? Level.Danger
                : rules.Score * 2 >= threshold ? Level.Caution : Level.Safe;
            if (msgLevel != Level.Safe) msgReasons.AddRange(rules.Reasons.Take(6));
        }

        v.Level = (Level)Math.Max((int)siteLevel, (int)msgLevel);
        v.Reasons = (siteLevel > msgLevel ? siteReasons.Concat(msgReasons) : msgReasons.Concat(siteReasons)).Distinct().ToList();
        v.Reassured = v.Level == Level.Safe && (v.IsMail ? h.TrustedSender : siteGood);
        v.Headline = Headline(v);
        return v;
    }

    static SiteFacts? SenderFacts(AppConfig cfg, MailSender? who)
    {
        if (who == null || who.Registrable.Length == 0) return null;
        try { return SiteFactsService.Gather(cfg, who.Registrable, "https://" + who.Registrable); }
        catch (Exception ex) { Log.Warn("check sender facts: " + ex.Message); return null; }
    }

    static string Headline(Verdict v)
    {
        string what = v.IsMail ? "email" : v.Host.Length > 0 ? "website" : "";
        return v.Level switch
        {
            Level.Danger => what.Length > 0 ? "This " + what + " looks like a scam" : "This looks like a scam",
            Level.Caution => "Be careful with this" + (what.Length > 0 ? " " + what : ""),
            _ => !v.Reassured ? "We didn't find signs of a scam"
                : v.IsMail ? "This email is from who it says" : "This looks like the real website",
        };
    }

    /// <summary>The live risk raises the verdict a step; the calm card gets its advice; Diag is written.</summary>
    static Verdict Finish(AppConfig cfg, Verdict v, List<string> diag)
    {
        string? risk = null;
        try { risk = RiskNow?.Invoke(); }
        catch (Exception ex) { diag.Add("Risk now: failed (" + ex.Message + ")"); }
        if (!string.IsNullOrWhiteSpace(risk))
        {
            diag.Add("Risk now: " + risk);
            v.Reasons.Insert(0, risk!.TrimEnd('.') + ". Scammers often stay connected while they ask you to do something.");
            if (!v.Error)
            {
                v.Level = v.Level == Level.Safe ? Level.Caution : Level.Danger;
                v.Reassured = false;
                v.Headline = Headline(v);
            }
        }
        if (!v.Error && v.Level == Level.Safe)
        {
            if (v.Reasons.Count == 0) v.Reasons.Add("We found none of the usual scam warning signs in it.");
            v.Reasons.Add("If it asks you for money, gift cards, a password or a code, stop and " + ServiceArea.CallUs(cfg) + ".");
        }
        diag.Add("Verdict: " + (v.Error ? "not finished" : v.Level.ToString()) + " - " + v.Headline);
        diag.AddRange(v.Reasons.Select(r => "  - " + r));
        v.Diag = string.Join("\r\n", diag);
        return v;
    }

    // ---------- the checker (CheckEndpointUrl) ----------

    /// <summary>What the checker is sent. Image is a JPEG in base64, or empty.</summary>
    internal sealed class CheckRequest
    {
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("site")] public string Site { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("image")] public string Image { get; set; } = "";
    }

    /// <summary>The checker's answer: level is "safe", "caution" or "danger".</summary>
    internal sealed class CheckAnswer
    {
        [JsonPropertyName("level")] public string Level { get; set; } = "";
        [JsonPropertyName("headline")] public string Headline { get; set; } = "";
        [JsonPropertyName("reasons")] public List<string> Reasons { get; set; } = new();
    }

    /// <summary>Bounds the whole exchange, so the paste check (which has no watchdog) can't hang.</summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>The more serious verdict leads: the checker's when it is at least as serious as the
    /// local one (its reasons first, the local findings after), the local one otherwise.</summary>
    static void Cloud(AppConfig cfg, Verdict v, string kind, string text, SiteFacts? facts, string url, string title,
        Func<string> picture, List<string> diag)
    {
        try
        {
            var body = JsonSerializer.Serialize(new CheckRequest
            {
                Kind = kind, Text = text.Length > 20000 ? text[..20000] : text, Site = facts?.ForChecker() ?? "",
                Url = url, Title = title, Image = picture() ?? "",
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, cfg.CheckEndpointUrl.Trim());
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var token = CheckerKey.Token(cfg);
            if (!string.IsNullOrWhiteSpace(token)) req.Headers.TryAddWithoutValidation("X-ScamCheckPro-Token", token);
            using var rsp = Http.Send(req);
            if (!rsp.IsSuccessStatusCode) { diag.Add("Checker: HTTP " + (int)rsp.StatusCode + ", checked on this computer only"); return; }
            var a = JsonSerializer.Deserialize<CheckAnswer>(rsp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (a == null || !Enum.TryParse<Level>(a.Level, true, out var level) || !Enum.IsDefined(typeof(Level), level))
            { diag.Add("Checker: no level in its answer, checked on this computer only"); return; }
            var reasons = (a.Reasons ?? new()).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Take(6).ToList();
            diag.Add("Checker: " + level + " - " + a.Headline + string.Concat(reasons.Select(r => "\r\n    " + r)));
            if (level < v.Level) return;
            v.Reasons = reasons.Concat(v.Level == Level.Safe && level > Level.Safe ? new List<string>() : v.Reasons).Distinct().ToList();
            if (level > Level.Safe) v.Reassured = false;
            v.Level = level;
            v.Headline = string.IsNullOrWhiteSpace(a.Headline) ? Headline(v) : a.Headline.Trim();
        }
        catch (Exception ex)
        {
            Log.Warn("checker: " + ex.Message);
            diag.Add("Checker: unreachable (" + ex.Message + "), checked on this computer only");
        }
    }
}
