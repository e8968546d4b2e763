using System.Text;
using System.Text.Json;

namespace ScamCheckPro;

/// <summary>
/// Talks to the help-desk server for the My Account sign-in: ask for a sign-in code by email
/// address, then trade the address and its six numbers for the activation code of an active plan.
/// The session the server opens for that is closed again once the code is in hand.
/// </summary>
static class AccountApi
{
    /// <summary>
    /// One shared client for every call. The 20-second timeout applies to each request separately,
    /// so SignIn, which makes up to three requests, can block for about a minute. A timeout
    /// surfaces as an exception and ends up in the callers' catch blocks.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The configured server address, without a trailing slash.</summary>
    public static string Base(AppConfig cfg) => (cfg.HelpServerUrl ?? "").Trim().TrimEnd('/');

    public static string AccountUrl(AppConfig cfg) => Base(cfg) + "/account";

    public static string SignupUrl(AppConfig cfg) => Base(cfg) + "/signup";

    public static bool Available(AppConfig cfg) => ProCodes.Available(cfg);

    /// <summary>
    /// Loose shape check only (one @, no spaces, a dot in the domain): the server owns what counts
    /// as an address, this just spares a round trip for a string no server would accept.
    /// </summary>
    public static bool LooksLikeEmail(string? text)
    {
        var e = (text ?? "").Trim();
        if (e.Length < 5 || e.Length > 254 || e.Count(c => c == '@') != 1 || e.Any(char.IsWhiteSpace))
            return false;

        var at = e.IndexOf('@');
        var local = e[..at];
        var d = e[(at + 1)..];
        return !(local.Length == 0 || d.Length < 3 || !d.Contains('.') || d.StartsWith('.') || d.EndsWith('.') || d.Contains(".."));
    }

    /// <summary>The session token from a verify answer, or null when there is none worth using.</summary>
    public static string? ParseToken(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("token", out var token)
                && token.ValueKind == JsonValueKind.String
                && token.GetString()!.Length >= 20
                ? token.GetString()
                : null;
        }
        catch { return null; }
    }

    /// <summary>The server's own error line, if its answer carries one.</summary>
    public static string? ParseError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The plan answer: whether it is Pro, its state, and the activation code. A Pro answer without
    /// a usable code reads as null, the same as an answer that cannot be read at all.
    /// </summary>
    public static LicenseAnswer? ParseLicense(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            bool pro = root.TryGetProperty("pro", out var p) && p.ValueKind == JsonValueKind.True;
            string state = root.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() ?? ""
                : "";
            string? code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()
                : null;
            // A Pro answer is only useful with a code ProCodes accepts, so one without it is
            // treated like an unreadable answer.
            if (pro && ProCodes.Normalize(code ?? "") == null)
                return null;
            // A non-Pro answer keeps its state word for SayNoPlan and never carries a code.
            return new LicenseAnswer(pro, state, pro ? code : null);
        }
        catch { return null; }
    }

    /// <summary>What to tell the user when the plan is not active, by the server's state word.</summary>
    public static string SayNoPlan(string? state) => state switch
    {
        "ended" => "Your plan has ended. Open My Account to start it again.",
        "none" => "We found no plan for that email yet. You can sign up first, then sign in here.",
        _ => "Your plan isn't active right now. Open My Account to see why."
    };

    /// <summary>
    /// Synchronous, and it blocks the calling thread. Any HTTP status comes back as a value for the
    /// caller to sort out; only transport failures and timeouts throw.
    /// </summary>
    static (int Status, string Body) Post(AppConfig cfg, string op, object payload)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Base(cfg) + "/api/account/" + op)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        using var response = Http.Send(request);
        return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>Asks the server to mail a sign-in code to this address. The message is empty on success.</summary>
    public static (bool Ok, string Message) RequestCode(AppConfig cfg, string email)
    {
        if (!LooksLikeEmail(email))
            return (false, "That doesn't look like an email address. Check it and try again.");

        try
        {
            var (status, body) = Post(cfg, "login", new { email = email.Trim() });
            if (status == 200)
                return (true, "");
            if (status == 429)
                return (false, ParseError(body) ?? "Too many tries. Please wait a few minutes.");
            // 503 gets a fixed message that points the user to activation codes, whatever the body
            // says.
            if (status == 503)
                return (false, "Sign-in by email isn't switched on yet. Use an activation code instead, or call us.");
            return (false, ParseError(body) ?? "That didn't work. Please try again.");
        }
        catch (Exception ex)
        {
            Log.Warn("account login: " + ex.Message);
            return (false, "Couldn't reach the server. Check the internet connection and try again.");
        }
    }

    /// <summary>
    /// Signs in with the address and the six numbers mailed to it, and returns the plan's activation
    /// code when the plan is Pro. The code is null and the message says why otherwise.
    /// </summary>
    public static (string? Code, string Message) SignIn(AppConfig cfg, string email, string digits)
    {
        try
        {
            var (status, body) = Post(cfg, "verify", new { email = email.Trim(), code = digits });
            if (status == 429)
                return (null, ParseError(body) ?? "Too many tries. Please wait a few minutes.");

            // A 200 without a usable token reads the same as a rejected code.
            var token = status == 200 ? ParseToken(body) : null;
            if (token == null)
                return (null, "That code didn't work. Check the 6 numbers, or go back and ask for a new one.");

            var (licenseStatus, licenseBody) = Post(cfg, "license", new { token });
            var license = licenseStatus == 200 ? ParseLicense(licenseBody) : null;
            if (license == null)
                return (null, "Signed in, but we couldn't read your plan. Please try again.");
            if (!license.Pro)
                return (null, SayNoPlan(license.State));

            // Logout is best effort. Its failure is swallowed here so the code already read is
            // still returned.
            try { Post(cfg, "logout", new { token }); } catch { }
            return (license.Code, "");
        }
        catch (Exception ex)
        {
            Log.Warn("account sign-in: " + ex.Message);
            return (null, "Couldn't reach the server. Check the internet connection and try again.");
        }
    }

    public sealed record LicenseAnswer(bool Pro, string State, string? Code);
}
