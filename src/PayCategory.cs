using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>A kind of payment page, with the noun that names it and the headline used to warn about it.</summary>
internal sealed record PayCategory(string Key, string Noun, string Headline, bool AlwaysAsk);

/// <summary>Recognises the kind of page someone has landed on.</summary>
///
/// Gift cards, wires and crypto are recognised on any page. Money-transfer and bank pages only count in a
/// risk context (see riskContext), so that banking sites keep working when there is no attack.
internal static class PaymentPages
{
    private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    public static readonly PayCategory GiftCard = new("giftcard", "gift cards",
        "Stop — are you buying gift cards because someone asked you to?", true);
    public static readonly PayCategory Wire = new("wire", "a wire transfer",
        "Stop — is someone telling you to wire money?", true);
    public static readonly PayCategory Crypto = new("crypto", "Bitcoin or cryptocurrency",
        "Stop — is someone telling you to buy Bitcoin?", true);
    public static readonly PayCategory Transfer = new("transfer", "a money transfer",
        "Stop — is someone asking you to send money?", false);
    public static readonly PayCategory Bank = new("bank", "your bank account",
        "Someone may be able to see your bank account", false);

    private static readonly Regex GiftRx = new(
        @"gift[\s\-_]?cards?\b|giftcards?|\be-?gifts?\b|giftcardmall|vanillagift|mygiftcardsite|cardcash|\braise\.com|digitalgiftcards" +
        @"|steam\s?wallet|razer\s?gold|google\s?play\s?(gift\s?)?card|apple\s?gift\s?card|itunes\s?card", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex WireHostRx = new(
        @"(^|\.)(westernunion|moneygram|riamoneytransfer|remitly|xoom|worldremit|sendwave|wise)\.(com|net|us)$", O);
    private static readonly Regex WireTextRx = new(@"\bwire\s?(transfer|money|funds)|send\s?a\s?wire|international\s?(money\s?)?transfer", O);
    private static readonly Regex CryptoHostRx = new(
        @"(^|\.)(coinbase|crypto|binance|kraken|gemini|bitcoindepot|coinatmradar|coinflip|athenabitcoin|libertyx" +
        @"|bitstop|coinme|blockchain|strike|bitpay|paxful|moonpay)\.(com|us|co|tech|me|io)$", O);
    private static readonly Regex CryptoTextRx = new(@"bitcoin\s?atm|buy\s?(bitcoin|crypto|btc|ethereum|usdt)|send\s?(bitcoin|btc|crypto)|crypto\s?wallet|btc\s?address", O);
    private static readonly Regex TransferRx = new(@"(^|[./])(zellepay|venmo|cash\.app|paypal)([./:?#\s]|$)|\bzelle\b|send\s?money|transfer\s?(money|funds)|pay\s?(a\s?)?person", O);
    private static readonly Regex BankHostRx = new(
        @"(^|\.)(chase|bankofamerica|wellsfargo|usbank|pnc|53|fifththird|huntington|key|keybank|citi|citibank|capitalone|ally" +
        @"|navyfederal|wpcu|dayair|discover|schwab|fidelity|vanguard|tdbank|truist|regions|usaa|americanexpress|synchrony|sofi" +
        @"|chime|varo|santander|citizensbank)\.(com|org|coop|net|bank)$", O);
    private static readonly Regex BankTextRx = new(@"online\s?banking|credit\s?union|account\s?summary|accounts?\s?overview|\bbank\b", O);

    /// Sites people look scams up on. They name scams and teach prevention, so their pages would match the
    /// keywords while there is no attack at all; they are left alone.
    private static readonly Regex InfoHostRx = new(
        @"(^|\.)(ftc\.gov|consumer\.ftc\.gov|identitytheft\.gov|usa\.gov|aarp\.org|bbb\.org|wikipedia\.org|consumerreports\.org" +
        @"|fbi\.gov|ic3\.gov|helpdesk\.example|snopes\.com)$", O);

    /// Null = leave the page alone.
    public static PayCategory? Classify(string url, string title, bool riskContext)
    {
        string host = HostOf(url);
        // Scam-advice hosts are checked before any keyword, so even a gift-card article on one of
        // them returns null.
        if (host.Length > 0 && InfoHostRx.IsMatch(host)) return null;

        string text = (url + " " + title).ToLowerInvariant();

        // The order of checks sets precedence. A page that matches both gift-card and wire words
        // is reported as a gift card, and the risk-context checks below are not reached.
        if (GiftRx.IsMatch(text)) return GiftCard;

        // Wires and crypto count on their own, by host or by the words in the address and title.
        if (host.Length > 0 && WireHostRx.IsMatch(host) || WireTextRx.IsMatch(text)) return Wire;
        if (host.Length > 0 && CryptoHostRx.IsMatch(host) || CryptoTextRx.IsMatch(text)) return Crypto;
        // Transfers and banks only count while an attack may be under way.
        if (!riskContext) return null;

        if (TransferRx.IsMatch(text)) return Transfer;
        // Bank words are looked for in the title only. A URL with "bank" in it counts only through
        // a known bank host.
        if (host.Length > 0 && BankHostRx.IsMatch(host) || BankTextRx.IsMatch(title)) return Bank;
        return null;
    }

    /// True for a known wire-transfer or crypto host.
    public static bool IsMoneyServiceHost(string host) => host.Length > 0 && (
        WireHostRx.IsMatch(host) || CryptoHostRx.IsMatch(host));

    internal static string HostOf(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        string u = url.Trim();
        // A bare address such as "chase.com/login" gets a scheme so Uri can parse it, which gives
        // the host "chase.com".
        if (!u.Contains("://")) u = "https://" + u;
        // An unparsable address yields an empty host. That turns off the host checks but not the
        // keyword checks.
        return Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant().TrimStart('.') : "";
    }
}
