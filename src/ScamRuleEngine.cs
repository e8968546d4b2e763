/*
 * Scores text for scam warning signs by adding up the weights of the rules that match, with no
 * learning step. Load reads a JSON list of ScamRule from scam-rules.json beside the executable. It
 * falls back to the built-in Defaults list when the file is missing, cannot be read or parsed, or
 * yields no rules, and then compiles each regex rule once. Evaluate tests every rule against the
 * text and builds a ScamVerdict with the total score and a list of reasons, each reason listed
 * once. Rules marked Page can be left out of a call, and their share of the score is also kept
 * apart. Callers judge the score against their own threshold through IsScam.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// One scoring rule as read from JSON. Its properties bind to the file's keys in any casing. Weight
/// defaults to 1 when the file leaves it out.
/// </summary>
internal sealed class ScamRule
{
    /// <summary>What to look for. A plain phrase unless Regex is true, in which case a regular expression.</summary>
    public string Pattern { get; set; } = "";
    /// <summary>How much this adds to the score when it matches.</summary>
    public int    Weight  { get; set; } = 1;
    /// <summary>Shown to the user when this rule matters.</summary>
    public string Reason  { get; set; } = "";
    /// <summary>True = Pattern is a .NET regular expression; false = a plain substring match (case-insensitive).</summary>
    public bool   Regex   { get; set; }
    /// <summary>True = this rule is meant for text read from a web page's own code and link addresses.
    /// <see cref="ScamRuleEngine.Evaluate(string, bool)"/> skips it when includePageRules is false.</summary>
    public bool   Page    { get; set; }

    /// <summary>
    /// System.Text.Json leaves public fields alone by default, so the file never sets this; Load
    /// does. It is the regex built once for a rule with Regex true. It stays null for plain rules
    /// and for patterns that failed to compile, and a null Compiled means the rule never matches.
    /// </summary>
    public Regex? Compiled;
}

/// <summary>
/// The result of one Evaluate call. Each call creates a new one, so a caller may keep it.
/// </summary>
internal sealed class ScamVerdict
{
    /// <summary>
    /// Sum of Weight over every rule that matched, including rules that share a reason.
    /// </summary>
    public int      Score;
    /// <summary>
    /// Reason texts in rule order. Each is listed once, compared ignoring case, however many rules
    /// with that text fired.
    /// </summary>
    public List<string> Reasons = new();
    /// <summary>The part of <see cref="Score"/> that came from Page rules, and whether any such rule fired.</summary>
    public int      PageScore;
    /// <summary>
    /// Set by any matching Page rule, even one whose Weight is zero or negative, so it can be true
    /// while PageScore is 0.
    /// </summary>
    public bool     PageHit;
    /// <summary>
    /// The test is inclusive: Score 5 against a threshold of 5 counts as a scam.
    /// </summary>
    public bool IsScam(int threshold) => Score >= threshold;
}

/// <summary>
/// Weighted-phrase scorer.
/// Rules live in scam-rules.json (next to the exe) so they can be tuned WITHOUT rebuilding.
/// No machine learning: it's instant, runs offline, and you can read exactly why something scored.
/// </summary>
internal sealed class ScamRuleEngine
{
    /// <summary>
    /// Rules in file order, or in Defaults order. This order sets the order of Reasons. Only Load
    /// fills in Compiled; nothing else changes the list.
    /// </summary>
    private readonly List<ScamRule> _rules;

    /// <summary>
    /// The constructor is private, so every engine comes from Load with its regexes already
    /// compiled.
    /// </summary>
    private ScamRuleEngine(List<ScamRule> rules) => _rules = rules;

    /// <summary>
    /// A missing file, an I/O error or malformed JSON all end with the built-in list. An error is
    /// logged, and the engine is still built.
    /// </summary>
    public static ScamRuleEngine Load()
    {
        List<ScamRule>? rules = null;
        try
        {
            // The file is looked up in the application's base directory, not the working
            // directory.
            string path = Path.Combine(AppContext.BaseDirectory, "scam-rules.json");
            if (File.Exists(path))
            {
                rules = JsonSerializer.Deserialize<List<ScamRule>>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
            }
        }
        catch (Exception e) { Log.Error("scam-rules load: " + e.Message); }

        if (rules == null)            rules = Defaults();
        // An empty JSON array parses without error but would score nothing, so it is also replaced
        // with the defaults. Defaults builds a new list on each call.
        if (rules.Count == 0)         rules = Defaults();

        foreach (var r in rules)
        {
            if (r.Regex)
            {
                // IgnoreCase is needed here because Evaluate runs regexes on the original text,
                // not the lowercased copy. A bad pattern disables only its own rule: the error is
                // logged with the pattern, Compiled stays null, and the other rules still load.
                try { r.Compiled = new Regex(r.Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled); }
                catch (Exception e) { Log.Error($"bad regex '{r.Pattern}': {e.Message}"); r.Compiled = null; }
            }
        }
        // The logged count is the number of rules kept, including any disabled regex rules.
        Log.Info($"Loaded {rules.Count} scam rules.");
        return new ScamRuleEngine(rules);
    }

    /// <summary>Score a block of text. Score >= threshold means "likely scam".</summary>
    public ScamVerdict Evaluate(string text) => Evaluate(text, includePageRules: true);

    /// <summary>
    /// Score a block of text. When <paramref name="includePageRules"/> is false, rules flagged
    /// <see cref="ScamRule.Page"/> (which read a page's own code and link addresses, not its text) are
    /// skipped — so page <i>text</i> is read with the normal phrase rules only.
    /// </summary>
    public ScamVerdict Evaluate(string text, bool includePageRules)
    {
        // Null, empty or whitespace-only text returns Score 0, no reasons and PageHit false
        // without testing any rule.
        var v = new ScamVerdict();
        if (string.IsNullOrWhiteSpace(text)) return v;

        // Plain rules compare lowercase with lowercase using invariant culture. The text is
        // lowered once here, but each plain rule's pattern is lowered again on every call.
        string haystack = text.ToLowerInvariant();
        // Tracks the reasons already added, ignoring case, so a reason shared by several rules
        // appears once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every rule is tested and nothing stops early once a threshold is passed, so Score can go
        // past any threshold by any amount.
        foreach (var r in _rules)
        {
            // A skipped Page rule adds nothing to Score or PageScore and cannot set PageHit.
            if (r.Page && !includePageRules) continue;
            // Regex rules test the original text. In .NET, '.' does not match a newline unless
            // RegexOptions.Singleline is set, so patterns such as '.{0,40}' only join words on the
            // same line. Plain rules are substring tests, so 'act now' also matches inside 'react
            // now'.
            bool hit = r.Regex
                ? (r.Compiled != null && r.Compiled.IsMatch(text))
                : haystack.Contains(r.Pattern.ToLowerInvariant());

            if (hit)
            {
                // Weights add up. With the default rules, 'your computer is infected, call this
                // number' scores 5 + 3 = 8.
                v.Score += r.Weight;
                // Page weights also count in Score. With the default rules, the 'your new browser
                // is waiting' Page rule adds 10 to both Score and PageScore.
                if (r.Page) { v.PageHit = true; v.PageScore += r.Weight; }
                // A rule whose Reason is blank reports its Pattern instead.
                string reason = string.IsNullOrWhiteSpace(r.Reason) ? r.Pattern : r.Reason;
                // A repeated reason is dropped, but its weight still counts. The default plain
                // 'toll-free' rule (1) and the toll-free number regex (2) share one reason, so
                // 'Call toll-free 800-555-1234' scores 3 with that reason listed once.
                if (seen.Add(reason)) v.Reasons.Add(reason);
            }
        }
        return v;
    }

    // Built-in fallback if scam-rules.json is missing or empty.
    private static List<ScamRule> Defaults() => new()
    {
        new() { Pattern = "your computer is infected",    Weight = 5, Reason = "Claims your computer is infected" },
        new() { Pattern = "we detected a virus",          Weight = 5, Reason = "Claims a virus was detected" },
        new() { Pattern = "windows defender alert",       Weight = 4, Reason = "Fake Windows security alert" },
        new() { Pattern = "microsoft support",            Weight = 2, Reason = "Impersonates Microsoft support" },
        new() { Pattern = "call this number",             Weight = 3, Reason = "Tells you to call a number" },
        new() { Pattern = "call immediately",             Weight = 3, Reason = "Pressures you to call immediately" },
        new() { Pattern = "toll-free",                    Weight = 1, Reason = "Has a toll-free phone number in it" },
        new() { Regex = true, Pattern = @"\b(1[-.\s]?)?\(?8(00|33|44|55|66|77|88)\)?[-.\s]?\d{3}[-.\s]?\d{4}\b",
                Weight = 2, Reason = "Has a toll-free phone number in it" },
        new() { Pattern = "remote access",                Weight = 3, Reason = "Asks for remote access to your computer" },
        new() { Regex = true, Pattern = @"(download|install)\s+(anydesk|teamviewer|ultraviewer|screenconnect|supremo)",
                Weight = 5, Reason = "Asks you to install a remote-control tool" },
        new() { Pattern = "geek squad",                   Weight = 3, Reason = "Fake Geek Squad renewal" },
        new() { Pattern = "your subscription has been renewed", Weight = 3, Reason = "Fake subscription renewal invoice" },

        new() { Regex = true, Pattern = @"(norton|mcafee|geek squad|paypal).{0,40}(renew|charged|invoice|subscription)", Weight = 3, Reason = "Fake antivirus/service invoice" },
        new() { Regex = true, Pattern = @"you (will|have) be(en)? charged",  Weight = 2, Reason = "Says you will be charged" },
        new() { Pattern = "auto-renewal",                 Weight = 1, Reason = "Mentions an auto-renewal charge" },

        new() { Regex = true, Pattern = @"(account|profile).{0,40}(suspend|lock|disabl|clos|deactivat)", Weight = 3, Reason = "Threatens to suspend/lock your account" },
        new() { Regex = true, Pattern = @"verify your (account|identity|payment|information)", Weight = 3, Reason = "Asks you to 'verify' your account" },
        new() { Regex = true, Pattern = @"unusual (sign-?in|login|activity)",      Weight = 2, Reason = "Claims unusual login activity" },
        new() { Pattern = "confirm your password",          Weight = 4, Reason = "Asks you to confirm a password" },
        new() { Regex = true, Pattern = @"update your (payment|billing|card|account)", Weight = 2, Reason = "Asks you to update payment/billing details" },
        new() { Pattern = "payment declined",            Weight = 2, Reason = "Fake 'payment declined' notice" },
        new() { Regex = true, Pattern = @"payment (method )?(has )?(expired|failed|failure|declined|unsuccessful|was not (processed|successful))|(couldn.?t|could not|unable to|we were unable to) process (your )?payment", Weight = 3, Reason = "Says a payment failed or expired" },
        new() { Regex = true, Pattern = @"(payment|invoice|balance|account)\s+(is\s+)?(past\s*due|overdue)", Weight = 3, Reason = "Claims your payment is past due" },
        new() { Pattern = "past due",                    Weight = 2, Reason = "Pressures with a 'past due' balance" },
        new() { Regex = true, Pattern = @"(subscription|plan|membership).{0,40}(expired|expir|paused|suspend|could not be renewed|was not renewed|not been renewed|will be cancel)", Weight = 3, Reason = "Fake subscription expiration/pause" },
        new() { Regex = true, Pattern = @"renew (your )?(subscription|plan|membership|account)",   Weight = 1, Reason = "Pushes you to renew a subscription" },
        new() { Regex = true, Pattern = @"reactivate( your)?( account| subscription| plan| today| now)", Weight = 3, Reason = "Pushes you to 'reactivate' an account" },
        new() { Regex = true, Pattern = @"(storage|mailbox|account).{0,20}(is )?(full|almost full|exceeded|over quota)", Weight = 3, Reason = "Fake 'storage full' scare" },
        new() { Regex = true, Pattern = @"exceeded your (storage|quota|plan)",            Weight = 3, Reason = "Fake 'storage exceeded' scare" },
        new() { Regex = true, Pattern = @"(upgrade|add|buy) (more )?storage",            Weight = 2, Reason = "Pushes a storage upgrade" },
        new() { Pattern = "cloud storage",                Weight = 1, Reason = "Generic 'cloud storage' provider" },
        new() { Regex = true, Pattern = @"(your )?(data|files|photos|videos|documents|backups?).{0,40}(will|may|could|going to).{0,15}(be )?(lost|deleted|removed|erased|inaccessible|permanently)", Weight = 4, Reason = "Threatens your files will be lost/deleted" },
        new() { Regex = true, Pattern = @"(avoid|prevent|stop) losing( access)?",         Weight = 3, Reason = "Pressures you to avoid losing access" },
        new() { Regex = true, Pattern = @"losing access to your",                        Weight = 3, Reason = "Threatens loss of access" },
        new() { Regex = true, Pattern = @"permanent(ly)? (suspen|delet|remov|disabl|clos)", Weight = 3, Reason = "Threatens permanent deletion/suspension" },
        new() { Pattern = "temporarily disabled",         Weight = 2, Reason = "Claims your service is 'temporarily disabled'" },
        new() { Regex = true, Pattern = @"backup (failed|error)|files? (were )?not (saved|backed up)", Weight = 3, Reason = "Fake 'backup failed' scare" },
        new() { Pattern = "action required",              Weight = 2, Reason = "Pressures with 'action required'" },
        new() { Pattern = "gift card",                    Weight = 2, Reason = "Mentions gift cards" },
        new() { Regex = true, Pattern = @"(google play|apple|itunes|steam|amazon) (gift )?card",
                Weight = 3, Reason = "Mentions Google Play / Apple / Amazon gift cards (a scammer favorite)" },
        new() { Pattern = "wire transfer",                Weight = 3, Reason = "Requests a wire transfer" },
        new() { Regex = true, Pattern = @"\b(bitcoin|btc|crypto|cryptocurrency|usdt|ethereum)\b", Weight = 2, Reason = "Mentions Bitcoin or crypto" },
        new() { Regex = true, Pattern = @"(refund|overpay).{0,30}(gift card|wire|bitcoin|remote)", Weight = 4, Reason = "Refund/overpayment scam pattern" },

        new() { Regex = true, Pattern = @"(antivirus|anti-virus|virus protection|security software|norton|mcafee|avast|avg|kaspersky|webroot|total ?av)\b.{0,60}(expired|expir|renew|renewal|subscription|payment|charged|invoice)|(subscription|license|protection)\b.{0,40}(antivirus|anti-virus|security software)", Weight = 4, Reason = "Antivirus renewal or expiry notice (a very common scam)" },
        new() { Regex = true, Pattern = @"(approved|pre-?approved|qualif(y|ied)|eligible)\b.{0,60}\b(business line|line of credit|credit line|funding|loan|capital|cash advance)|(business line|line of credit|funding|loan|cash advance)\b.{0,40}\b(approved|pre-?approved) (for )?(up to|of)", Weight = 4, Reason = "Says you're approved for a loan or funding you didn't ask for" },
        new() { Regex = true, Pattern = @"(zero|no) (pg|personal guarantee|fico( minimums?)?|credit check|hard (credit )?pulls?)\b|lines? of credit for (your|small|cybersecurity|businesses|companies)|approved in \d+ (hours|minutes)", Weight = 3, Reason = "Offers a loan or line of credit out of the blue (a common lending scam)" },
        new() { Regex = true, Pattern = @"debt (relief|settlement|forgiveness|free)|qualify for (debt )?relief|total debt|consolidate your debt", Weight = 3, Reason = "Debt-relief sales pitch" },
        // A file that tells you to "execute it" to unlock — that's how malware is installed.
        new() { Regex = true, Pattern = @"(execute|run|open) (it|the file|the attachment|the document)\b.{0,60}\b(decrypt|unlock)|(decrypt|unlock)\w*\b.{0,60}\b(execute|run) (it|the file|the attachment)", Weight = 5, Reason = "Tells you to run a file to 'decrypt' or 'unlock' it (that is how malware gets installed)" },
        new() { Regex = true, Pattern = @"left you a (new )?(voice ?mail|voice message)|you have (a |\d+ )?new voice ?mails?|new voice ?mail (for|from|received)|missed (phone )?call (from|for|notification)|voice (portal|message received)|(play|listen to) (the |your |this )?(voice ?mail|voice message|message)\b", Weight = 3, Reason = "Says you have a voicemail or missed call waiting in an email (a common trick to get you to click)" },
        new() { Regex = true, Pattern = @"backup (is |has been |was )?(paused|stopped|suspended|disabled|turned off)|sync(ing)? (is |has been )?(paused|stopped|suspended)", Weight = 3, Reason = "Says your backup or syncing has stopped (part of the fake 'storage full' scare)" },
        new() { Regex = true, Pattern = @"(run|ran|running) out of (storage|space)|(sending|receiving)( or (sending|receiving))? (new )?(e-?mails?|messages)( is| are| has been)? (currently )?(paused|stopped|blocked|on hold)|can'?t (back ?up|send|receive) (new )?(data|e-?mails?|messages|files|photos)", Weight = 2, Reason = "Says you can't back up or get your email until you act" },
        new() { Regex = true, Pattern = @"(older|old|current|previous) versions? (will|may|are going to) (stop working|no longer work|be (disabled|blocked|unsupported))|stop working in \d+ days", Weight = 3, Reason = "Says your program will stop working unless you update it from the email (a common fake-update trick)" },
        new() { Regex = true, Pattern = @"update to (the )?(latest|newest) version|install (the )?(latest|newest) (version|update)|(security )?update (is )?available for your (device|computer|pc)", Weight = 2, Reason = "Pushes you to install an update from an email (real updates come through the program itself)" },

        new() { Regex = true, Pattern = @"within (24|48|72) hours",   Weight = 2, Reason = "Creates a false deadline" },
        new() { Pattern = "act now",                      Weight = 1, Reason = "Uses pressure to act now" },
        new() { Pattern = "final notice",                 Weight = 2, Reason = "Claims to be a 'final notice'" },
        new() { Pattern = "immediate action required",    Weight = 2, Reason = "Demands immediate action" },
        new() { Regex = true, Pattern = @"(you.?ve won|congratulations).{0,40}(prize|lottery|gift|reward)", Weight = 3, Reason = "Fake prize/lottery win" },
        new() { Pattern = "beneficiary",                  Weight = 2, Reason = "Inheritance/beneficiary scam language" },

        // Known "download before you can continue" / fake-player tells. Marked Page, so
        // Evaluate(text, includePageRules: false) skips them.
        new() { Page = true, Regex = true, Pattern = @"powered by\s+(blazer|shift|wave|onelaunch|manuals?)", Weight = 8, Reason = "Known deceptive 'powered by…' download page" },
        new() { Page = true, Regex = true, Pattern = @"your new browser is waiting",                      Weight = 10, Reason = "Fake 'new browser' download page" },
        new() { Page = true, Regex = true, Pattern = @"(download|get|install|try)\b.{0,15}\bnew browser\b", Weight = 6,  Reason = "Pushes a replacement web browser" },
        new() { Page = true, Regex = true, Pattern = @"open the downloaded file",                         Weight = 5,  Reason = "Deceptive download walkthrough" },
        new() { Page = true, Regex = true, Pattern = @"customizing your (new )?browser",                  Weight = 6,  Reason = "Pushes a replacement web browser" },
        new() { Page = true, Regex = true, Pattern = @"(click|press|tap)\b.{0,15}(continue|allow|accept|next|download|get|open|install)\b.{0,40}(print|convert|download|install|capture|open|manual|pdf|file|browser)", Weight = 6, Reason = "Tricks you into clicking to install software" },
        new() { Page = true, Regex = true, Pattern = @"convert\s+pdf.{0,25}(single|one)[- ]?click",      Weight = 6,  Reason = "Fake one-click PDF tool (common bait)" },
        new() { Page = true, Regex = true, Pattern = @"(browser|flash|player|java|driver)s?\b.{0,25}(out[- ]?of[- ]?date|outdated|is not up to date|needs? (an )?update|update (required|now))", Weight = 7, Reason = "Fake 'update required' page" },
        new() { Page = true, Regex = true, Pattern = @"download\s+(will|should)\s+(start|begin)\s+(automatically|shortly|in a few)", Weight = 4, Reason = "Fake automatic-download page" },
        new() { Page = true, Regex = true, Pattern = @"\b(onelaunch|wave browser|wavesor|pdf ?pro(?!duct)|my ?way|search marquis|fast ?search|chromstera|artura|polarity browser|blazer browser|shift browser)\b", Weight = 7, Reason = "Known junk browser / unwanted program" },
        new() { Page = true, Regex = true, Pattern = @"(add|install)\b.{0,20}(extension|toolbar|search)\b.{0,30}(continue|download|free)", Weight = 5, Reason = "Pushes a browser toolbar/extension" },
        new() { Page = true, Regex = true, Pattern = @"your (pdf|file|document) is ready.{0,30}(download|print|continue)", Weight = 5, Reason = "Fake 'your file is ready' bait" },
    };
}
