using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScamCheckPro;

/// <summary>
/// Assisting codes, Windows build. Twelve symbols set together in one string, cut into three
/// fours when on the screen. The server does the telling. We only send a code and a
/// device id and read back whether the code is good, and how much else it says.
/// </summary>
static class ProCodes
{
    /// <summary>What a code starts with, and how it has been made.</summary>
    internal sealed record Answer(bool Pro, string Status, long ValidUntilMs,
        bool Early = false, long EndsAtMs = 0, long RenewsAtMs = 0,
        int Androids = -1, int Pcs = -1);

    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The "code" with the separators taken out, or null when it has the wrong length or a
    /// character that isn't in the alphabet. The server still checks again, but that way most slipped
    /// keystrokes are caught here without bothering it.
    /// </summary>
    public static string? Normalize(string? text)
    {
        var sb = new StringBuilder();
        // Null reads as empty, and uppercasing comes first so lowercase input is kept. Every
        // non-ASCII-alphanumeric character is dropped, not just dashes and spaces. For example,
        // "abcd efgh-jkmn" gives "ABCDEFGHJKMN".
        foreach (var ch in (text ?? "").ToUpperInvariant())
            if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
        var code = sb.ToString();
        if (code.Length != 12) return null;
        // A character outside the alphabet, such as O or 1, rejects the code instead of being
        // replaced.
        foreach (var ch in code)
            if (!Alphabet.Contains(ch)) return null;
        return code;
    }

    /// <summary>
    /// Only 12-character input is grouped, e.g. "ABCDEFGHJKMN" becomes "ABCD-EFGH-JKMN". Any other
    /// length comes back unchanged, and the alphabet is not checked.
    /// </summary>
    public static string Format(string code) =>
        code.Length != 12
            ? code
            : code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8);

    /// <summary>
    /// What the server says, read defensively. Unknown or missing fields default to the quietest
    /// answer, because a server newer than this app must not be misread as one with something to
    /// say, and one older must not be misread as having nothing.
    /// </summary>
    internal static Answer? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            var r = doc.RootElement;
            // Only the JSON literal true counts. A string "true" or the number 1 reads as false.
            var pro = r.TryGetProperty("pro", out var p) && p.ValueKind == JsonValueKind.True;
            // A status that isn't a JSON string throws here. So do a non-object root, empty text
            // and a fractional or out-of-range number. Any of these makes Parse return null.
            var status = r.TryGetProperty("status", out var s) ? (s.GetString() ?? "") : "";
            long validUntil = r.TryGetProperty("validUntil", out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt64() : 0;
            var early = r.TryGetProperty("earlyUpdates", out var e) && e.ValueKind == JsonValueKind.True;
            long endsAt = r.TryGetProperty("endsAt", out var en) && en.ValueKind == JsonValueKind.Number
                ? en.GetInt64() : 0;
            long renews = r.TryGetProperty("renewsAt", out var rn) && rn.ValueKind == JsonValueKind.Number
                ? rn.GetInt64() : 0;
            // -1 means the server gave no limit for that kind of device.
            int androids = -1, pcs = -1;
            if (r.TryGetProperty("limits", out var l) && l.ValueKind == JsonValueKind.Object)
            {
                androids = l.TryGetProperty("android", out var a) && a.ValueKind == JsonValueKind.Number
                    ? a.GetInt32() : -1;
                pcs = l.TryGetProperty("windows", out var w) && w.ValueKind == JsonValueKind.Number
                    ? w.GetInt32() : -1;
            }
            return new Answer(pro, status, validUntil, early, endsAt, renews, androids, pcs);
        }
        catch { return null; }
    }

    /// <summary>
    /// One client is shared by every check and release.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Where this one's id number sits, as a whole. When set, it is always written there,
    /// whether or not this process runs as administrator. Null is the real thing.
    /// </summary>
    internal static string? DeviceIdPathOverride;

    /// <summary>
    /// Where this one's id number sits. An admin install
    /// writes where a non-admin one cannot, so a non-admin run keeps
    /// its own copy in the user's folder instead.
    /// </summary>
    private static string DeviceIdPath =>
        DeviceIdPathOverride ?? Path.Combine(Log.Dir, "device.id");

    /// <summary>
    /// This PC's id number. A new one is made and kept when there isn't one yet, because the server
    /// counts one way of coding per device and that only means anything if it stays put.
    /// </summary>
    public static string DeviceId()
    {
        try
        {
            if (File.Exists(DeviceIdPath))
            {
                var existing = File.ReadAllText(DeviceIdPath).Trim();
                // A file that is too short, too long or holds other characters is ignored and a
                // fresh id is made. A 32-digit hex id from below always passes.
                if (existing.Length is >= 16 and <= 64
                    && existing.All(char.IsAsciiLetterOrDigit)) return existing;
            }
        }
        catch { }

        var id = Guid.NewGuid().ToString("N");
        try
        {
            // The shared path is written only under an override or as administrator. Otherwise the
            // user's copy is used, and an existing one wins over the new id.
            if (DeviceIdPathOverride is not null || SelfProcess.IsAdministrator())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DeviceIdPath)!);
                File.WriteAllText(DeviceIdPath, id);
            }
            else
            {
                // Can't write the shared one, so keep this user's own copy and stop there.
                var userFile = Path.Combine(Log.UserDir, "device.id");
                Directory.CreateDirectory(Log.UserDir);
                if (File.Exists(userFile))
                {
                    var existing = File.ReadAllText(userFile).Trim();
                    // This copy only needs 16 or more characters, a looser rule than the shared
                    // file's 16 to 64 ASCII letters and digits.
                    if (existing.Length >= 16) return existing;
                }
                File.WriteAllText(userFile, id);
            }
        }
        catch (Exception ex) { Log.Warn("device id: " + ex.Message); }

        // When the write above fails, the new id is still returned but not kept, so the next call
        // makes a different one.
        return id;
    }

    /// <summary>Whether there is a server to ask at all.</summary>
    public static bool Available(AppConfig cfg) =>
        Uri.TryCreate((cfg.HelpServerUrl ?? "").Trim(), UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// What a check sends, serialized one field at a time, so that a computer name with a quote
    /// or a backslash in it still gives well-formed JSON.
    /// </summary>
    internal static string AskBody(string code, string deviceId,
        string computerName, AlertEmails.WhoInfo? who) =>
        JsonSerializer.Serialize(
            new
            {
                code,
                deviceId,
                os = "windows",
                computer = (computerName ?? "").Trim(),
                who = who is { Name.Length: > 0, Computer.Length: > 0 }
                    ? who.Name + " - " + who.Computer : "",
            });

    /// <summary>
    /// One check, asked off the UI thread because it waits on the network.
    /// </summary>
    public static (Result result, Answer? answer) Ask(AppConfig cfg, string code)
    {
        try
        {
            var body = AskBody(code, DeviceId(), Environment.MachineName,
                AlertEmails.LoadWho());

            using var req = new HttpRequestMessage(HttpMethod.Post,
                cfg.HelpServerUrl!.Trim().TrimEnd('/') + "/api/pro/status")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // This blocks for up to the 15-second timeout. A timeout throws and is reported as
            // unreachable.
            using var resp = Http.Send(req);
            // A 400 or 404 means the server turned the code down, so it counts as unknown. Any
            // other failure counts as unreachable.
            if (resp.StatusCode is System.Net.HttpStatusCode.BadRequest
                or System.Net.HttpStatusCode.NotFound)
                return (Result.Unknown, null);
            if (!resp.IsSuccessStatusCode) return (Result.Unreachable, null);
            var ans = Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // A body that can't be read counts as unreachable, not unknown. Classify gives
            // pro=true priority over any status, and any status other than "full" or
            // "wrong_device" counts as ended.
            return ans is null ? (Result.Unreachable, null) : (Classify(ans), ans);
        }
        catch (Exception ex)
        {
            Log.Warn("pro code check: " + ex.Message);
            return (Result.Unreachable, null);
        }
    }

    /// <summary>
    /// What a release sends, serialized one field at a time, the same as
    /// <see cref="AskBody"/> and for the same reason.
    /// </summary>
    internal static string ReleaseBody(string code, string deviceId) =>
        JsonSerializer.Serialize(new { code, deviceId, os = "windows" });

    /// <summary>
    /// Frees this PC's place on a code. The counting happens on the server; a code the server
    /// no longer knows counts as released.
    /// </summary>
    public static bool Release(AppConfig cfg, string code, string deviceId)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                cfg.HelpServerUrl!.Trim().TrimEnd('/') + "/api/pro/release")
            {
                Content = new StringContent(ReleaseBody(code, deviceId), Encoding.UTF8,
                    "application/json"),
            };
            using var resp = Http.Send(req);
            // A 404 counts as released. Any other failure, including a timeout, returns false.
            return resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.NotFound;
        }
        catch (Exception ex)
        {
            Log.Warn("release place: " + ex.Message);
            return false;
        }
    }

    /// <summary>What one check came to.</summary>
    public enum Result { Good, Ended, Full, WrongDevice, Unknown, Unreachable }

    /// <summary>What <see cref="Ask"/> makes of the server's answer.</summary>
    internal static Result Classify(Answer a) => a switch
    {
        { Pro: true } => Result.Good,
        { Status: "full" } => Result.Full,
        { Status: "wrong_device" } => Result.WrongDevice,
        _ => Result.Ended,
    };

    /// <summary>What to say about it.</summary>
    public static string Say(Result r) => r switch
    {
        Result.Good => "✓ Activated. Thank you!",
        Result.Ended => "That code has run out. Please call us to renew it.",
        Result.Full => "That code is already on all the devices it covers. Ask us about adding another.",
        Result.WrongDevice => "That code isn't for Windows computers. Ask us to add Windows PCs to it.",
        Result.Unknown => "We couldn't find that code. Check each letter and try again.",
        _ => "Couldn't reach the server. Check the internet connection and try again.",
    };
}
