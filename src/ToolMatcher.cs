using System;
using System.Collections.Generic;
using System.Linq;

namespace ScamCheckPro;

/// <summary>
/// Decides whether ordinary process metadata or a service display name refers
/// to a remote-access tool, so that family labelling does not rest on its binary name alone.
///
/// Design rules, deliberately conservative:
///   • A term is matched as whole word tokens, never inside a longer word.
///   • It must be distinctive. Single words that are also ordinary vocabulary ("Level",
///     "Wave", "Strike", "Gemini", "Kraken", "Gate", "Client32", "Polarity", "Parsec",
///     "Shift", "Guarda"), generic words, or words shorter than four characters are never
///     a signature on their own.
///   • Multi-word entries are matched in order with nothing in between, so a long company
///     name can be a signature without every one of its words being dangerous on its own.
/// </summary>
internal sealed class ToolMatcher {
    // Single words that are ordinary vocabulary or other products' names; never a
    // signature on their own.
    static readonly HashSet<string> Everyday = new(StringComparer.OrdinalIgnoreCase) {
        "level", "wave", "strike", "gemini", "shift", "kraken", "tabby", "guarda",
        "ledger", "client32", "hostd", "gate", "parsec", "blazer", "torch", "polarity",
        "exodus", "electrum", "monero", "uphold", "atera", "trezor", "phantom", "safe"
    };

    // Ordinary words that appear inside tool names but are too generic to mean anything.
    static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase) {
        "remote", "support", "assist", "viewer", "browser", "connect", "control",
        "desktop", "update", "updater", "setup", "agent", "service", "client", "server",
        "host", "app", "io", "com", "net", "the", "my", "and", "for"
    };

    public sealed record Hit(string Product, string Pretty, string Category);

    readonly List<(string[] Terms, Hit Hit)> _terms = new();

    public ToolMatcher(AppConfig cfg, HashSet<string>? ignores = null) {
        ignores ??= new(StringComparer.OrdinalIgnoreCase);
        foreach (var t in ToolCatalog.Active(cfg)) {
            if (ToolCatalog.IsAllowed(t, ignores)) continue;          // intentional — not a tool
            var hit = new Hit(t.Product, t.Pretty, t.Category);
            var names = new List<string> { t.Product, t.Pretty };
            names.AddRange(t.Publishers);
            names.AddRange(t.Procs);
            foreach (var n in names.Distinct(StringComparer.OrdinalIgnoreCase)) {
                var terms = Words(n);
                if (terms.Length == 0) continue;
                // A lone word needs four or more characters and must be neither everyday nor
                // generic.
                if (terms.Length == 1 && (terms[0].Length < 4 || Everyday.Contains(terms[0]) || Generic.Contains(terms[0]))) continue;
                // A phrase is kept unless every word is generic or under three characters, so
                // everyday words may still appear inside one.
                if (terms.Length > 1 && terms.All(x => Generic.Contains(x) || x.Length < 3)) continue;
                _terms.Add((terms, hit));
            }
        }
        // Longest entries are tried first, so a multi-word or longer name wins over a shorter term
        // that also fits the same text.
        _terms.Sort((a, b) => string.Join(" ", b.Terms).Length.CompareTo(string.Join(" ", a.Terms).Length));
    }

    /// <summary>The known remote-access tool the text names, in whole or in part, or null.</summary>
    public Hit? Match(string text) {
        // Null or punctuation-only text gives no tokens and therefore no hit.
        var words = Words(text ?? "");
        if (words.Length == 0) return null;
        // Trailing version digits are dropped for a second comparison, so "foo12" can match the
        // term "foo". An all-digit word trims to empty.
        var norm = words.Select(x => x.TrimEnd('0','1','2','3','4','5','6','7','8','9')).ToArray();
        foreach (var (terms, hit) in _terms) {
            for (int i = 0; i + terms.Length <= words.Length; i++) {
                bool ok = true;
                for (int k = 0; k < terms.Length && ok; k++)
                    ok = words[i + k] == terms[k] || (norm[i + k] == terms[k] && norm[i + k].Length > 0);
                if (ok) return hit;
            }
        }
        return null;
    }

    /// <summary>The family to display for a matched tool, independent of the filename.</summary>
    public string? PrettyOf(string text) => Match(text)?.Pretty;

    /// <summary>
    /// Lower-cased word tokens of a metadata/process string. Each maximal run of letters
    /// or digits is one token.
    /// </summary>
    internal static string[] Words(string s) {
        var list = new List<string>();
        var b = new System.Text.StringBuilder();
        // Both catalog names and searched text pass through here, so tokens compare with plain ==.
        var l = s.ToLowerInvariant();
        for (int i = 0; i < l.Length; i++) {
            char ch = l[i];
            // Any other character splits tokens. For example, "Foo-Bar_2.exe" gives "foo", "bar",
            // "2", "exe".
            if (char.IsLetterOrDigit(ch)) b.Append(ch);
            else if (b.Length > 0) { list.Add(b.ToString()); b.Clear(); }
        }
        if (b.Length > 0) list.Add(b.ToString());
        return list.ToArray();
    }
}
