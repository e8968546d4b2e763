using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScamCheckPro;

/// <summary>
/// Command-line helpers for the release scripts: building the config.json a
/// setup ships with, making the update key pair and signing release files.
/// Each one reports through files next to what it writes.
/// </summary>
internal static class ReleaseTools
{
    /// <summary>
    /// The person's own values, kept in the project folder next to config.json.
    /// </summary>
    public const string MySettingsFile = "my-settings.json";

    /// <summary>
    /// Settings the starter my-settings.json always lists, blank when no value
    /// is found for them yet.
    /// </summary>
    internal static readonly string[] PersonalKeys =
    {
        "CheckEndpointUrl", "CheckEndpointToken", "ReportUrl", "ReportToken",
        "UpdateBaseUrl", "UpdatePublicKeyPem", "VirusTotalApiKey", "HelpServerUrl",
    };
    private static readonly string[] OptionalKeys =
    {
        "SafeBrowsingApiKey", "LicenseUrl", "ServiceAreaUrl",
    };

    /// <summary>
    /// Notes from the last settings merge, written next to the output config.
    /// </summary>
    public const string ResultFile = "my-settings-result.txt";

    // Shared read and merge options (kept in one place).
    internal static readonly JsonDocumentOptions Lenient = new JsonDocumentOptions
    { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
    private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// --settings &lt;project folder&gt; &lt;output&gt;: writes the config.json the app will
    /// run with: the project's config.json with the values from my-settings.json
    /// laid over it. When my-settings.json is missing, a starter is created first
    /// with the values found in the installed or the project config. What
    /// happened is written to the result file; returns 1 when the merge stopped
    /// (a typo that won't parse, a missing file), otherwise 0.
    /// </summary>
    public static int ApplySettings(string projectDir, string outConfig)
    {
        var notes = new List<string>();
        // The notes file goes beside the output config, not in the project folder, so it sits
        // where the build just wrote.
        string resultFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outConfig)) ?? ".", ResultFile);
        int code = 0;
        try
        {
            var projectJsonText = File.ReadAllText(Path.Combine(projectDir, "config.json"));
            var mySettingsPath = Path.Combine(projectDir, MySettingsFile);

            // The starter is only written when my-settings.json is absent, so an existing file,
            // even one that is blank or broken, is never overwritten.
            if (!File.Exists(mySettingsPath))
            {
                // First build in this folder: write a starter holding the
                // values already on this PC.
                var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // The installed config is looked for in two Program Files folders. The second is
                // used only when the first has no config.json.
                string installedConfig = Path.Combine(pf, "BelleZa Scam Check Pro", "config.json");
                if (!File.Exists(installedConfig))
                    installedConfig = Path.Combine(pf, "BrimeTec", "ScamCheckPro", "config.json");
                // UTF8Encoding(false) writes no byte-order mark, which keeps the file plain for
                // Notepad and for the lenient parser.
                File.WriteAllText(mySettingsPath,
                    StarterSettings(TryRead(installedConfig), projectJsonText, out var found),
                    new UTF8Encoding(false));
                notes.Add("NEW Created " + MySettingsFile + " in the project folder" +
                    (found.Count > 0
                        ? " with the values already on this PC for: " + string.Join(", ", found) + "."
                        : ". Fill in your values there (Notepad is fine)."));
            }

            // The merge runs even right after the starter is created, so the first build already
            // uses the values found on this PC.
            string merged = MergeAppSettings(projectJsonText, File.ReadAllText(mySettingsPath), notes);
            File.WriteAllText(outConfig, merged, new UTF8Encoding(false));
        }
        catch (JsonException jex)
        {
            // Turn the parser's wording ("..., LineNumber: 9 | BytePositionInLine: 1.")
            // into something someone can act on: find it and fix it.
            long line = jex.LineNumber.GetValueOrDefault() + 1;
            notes.Add("ERROR " + MySettingsFile + " has a typo near line " + line +
                ". Check for a missing comma or quote. (" + jex.Message.Split('.')[0] + ")");
            // A parse failure leaves the output config unwritten, because the write above is
            // skipped.
            code = 1;
        }
        catch (Exception ex)
        {
            notes.Add("ERROR " + ex.Message);
            code = 1;
        }
        // The notes are written whether the merge succeeded or not. Exit code 1 tells the script
        // to look at them.
        try
        {
            // This overwrites the previous notes, so only the last merge is ever described.
            File.WriteAllLines(resultFile, notes, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            // Leave the notes wherever they can still be written.
            WriteFailure(outConfig, string.Join(Environment.NewLine, notes) +
                Environment.NewLine + "ERROR Couldn't write " + resultFile + ": " + ex.Message);
        }
        return code;
    }

    /// <summary>
    /// Leaves a note where the failed build's person will look for it: next to
    /// the config the build was about to write (result file), and failing that,
    /// in the temp folder.
    /// </summary>
    internal static void WriteFailure(string outConfig, string text)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(outConfig)) ?? ".";
            File.WriteAllText(Path.Combine(dir, ResultFile), text + Environment.NewLine, new UTF8Encoding(false));
            return;
        }
        catch { /* fall through to the temp folder */ }
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "scp-settings-error.txt"),
                text + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { /* nowhere left to note this */ }
    }

    private static string? TryRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    /// <summary>
    /// The build's merge step, on the config.json and my-settings.json texts:
    /// every value in my-settings.json's App section and at its top level
    /// (except the worker sections and keys starting with "_") replaces the same
    /// key in the config, matched case-insensitively. A blank string keeps the
    /// config's value; a key the config doesn't have is reported and skipped.
    /// Each value taken on is noted, as are settings that leave a feature off,
    /// and the result is pretty-printed back.
    /// </summary>
    internal static string MergeAppSettings(string baseJson, string mySettingsJson, List<string> notes)
    {
        // Comments and trailing commas are accepted in both files, because people edit them by
        // hand.
        JsonObject cfg = JsonNode.Parse(baseJson, null, Lenient) as JsonObject
            ?? throw new InvalidOperationException("config.json isn't a settings object.");

        // Missing keys, numbers, booleans and JSON null all read as "". Strings are trimmed, so "
        // " also counts as blank.
        string S(string k) => (cfg[k] as JsonValue)?.TryGetValue<string>(out var x) == true ? x.Trim() : "";

        var mine = JsonNode.Parse(mySettingsJson, null, Lenient) as JsonObject
            ?? throw new InvalidOperationException(MySettingsFile + " isn't a settings object.");
        var pairs = new List<KeyValuePair<string, JsonNode?>>();
        // App values are added first and top-level values second. When both name the same key, the
        // top-level value is applied last and wins.
        if (mine["App"] is JsonObject app)
            pairs.AddRange(app);
        foreach (var p in mine)
        {
            if (p.Key == "App" || p.Key == "CheckWorker" || p.Key == "ReportWorker" || p.Key.StartsWith('_')) continue;
            pairs.Add(p);
        }
        foreach (var (key, value) in pairs)
        {
            // Keys inside App are not filtered by the loop above, so "_" notes there are skipped
            // here.
            if (key.StartsWith('_')) continue;
            // A key is matched case-insensitively to the config's own spelling, and that spelling
            // is kept. For example, "reporturl" updates "ReportUrl".
            var canonical = cfg.Select(p => p.Key).FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (canonical is null)
            {               // worth saying: someone typed an unknown one
                notes.Add("WARN \"" + key + "\" in " + MySettingsFile + " isn't a BelleZa Scam Check Pro setting — check the spelling. Skipped.");
                continue;
            }
            // Only a blank string keeps the config's value. A JSON null or any non-string value
            // replaces it as given.
            if (value is JsonValue v && v.TryGetValue<string>(out var s) && string.IsNullOrWhiteSpace(s))
            {
                continue; // blank means "keep the settings already there"
            }
            // DeepClone is needed because a JsonNode can belong to only one parent. Assigning the
            // node from my-settings directly would throw.
            cfg[canonical] = value?.DeepClone();
            notes.Add("OK " + canonical + " = " + Shown(canonical, value));
        }
        // Point out settings that leave a feature off or won't work as set.
        if (S("CheckEndpointUrl").Length == 0)
            notes.Add("NOTE CheckEndpointUrl is blank: \"Is this safe?\" uses only the on-computer check (no AI checker).");
        else if (S("CheckEndpointToken").Length == 0)
            notes.Add("WARN CheckEndpointToken is blank: the AI checker will refuse this computer.");
        // The checks below read the merged config, so they reflect my-settings and config.json
        // together.
        if (S("ReportUrl").Length == 0)
            notes.Add("NOTE ReportUrl is blank: \"Send to BrimeTec\" saves reports on the PC instead of emailing them.");
        else if (S("ReportToken").Length == 0)
            notes.Add("WARN ReportToken is blank: the report worker will refuse reports and family alerts.");
        // Mode is compared in lower case, and an empty mode is treated the same as "auto".
        var mode = S(nameof(AppConfig.ServiceAreaMode)).ToLowerInvariant();
        // This only fires for a JSON boolean false. The string "false" is not recognised here.
        if (cfg[nameof(AppConfig.ShowHelpOptions)] is JsonValue show && show.TryGetValue<bool>(out var showed) && !showed)
            notes.Add("NOTE ShowHelpOptions is false: your phone number, booking and \"Send to BrimeTec\" are hidden everywhere.");
        else if (mode == "outside")
            notes.Add("NOTE ServiceAreaMode is \"outside\": your phone number, booking and \"Send to BrimeTec\" are hidden.");
        else if ((mode == "" || mode == "auto")
                 && S(nameof(AppConfig.ServiceAreaUrl)).Length == 0
                 && S(nameof(AppConfig.CheckEndpointUrl)).Length == 0)
            notes.Add("WARN ServiceAreaMode is \"auto\" but there's no CheckEndpointUrl to check the area with, so your phone number, booking and \"Send to BrimeTec\" stay hidden. Set CheckEndpointUrl, or \"ServiceAreaMode\": \"inside\".");
        if (S("HelpServerUrl").Length == 0)
            notes.Add("NOTE HelpServerUrl is blank: no Pro codes, no anonymous counts for the console, no program rules from the console.");
        else if (!S("HelpServerUrl").StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            notes.Add("WARN HelpServerUrl must start with https:// (it is ignored otherwise).");
        if (S("UpdateBaseUrl").Length > 0 && S("UpdatePublicKeyPem").Length == 0)
            notes.Add("WARN UpdateBaseUrl is set but UpdatePublicKeyPem is blank: updates stay off.");

        // A trailing newline is added so the written file ends with one.
        return cfg.ToJsonString(Pretty) + Environment.NewLine;
    }

    /// <summary>How a value is shown back: secrets only as "(set)", long values shortened.</summary>
    internal static string Shown(string key, JsonNode? value)
    {
        string text = value is JsonValue v && v.TryGetValue<string>(out var s)
            ? s
            : value?.ToJsonString() ?? "null";
        // Secrets are found by name. For example, "VirusTotalApiKey" and "UpdatePublicKeyPem" both
        // match "Key", but "ReportUrl" matches nothing.
        bool secret = key.Contains("Token", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Key", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Secret", StringComparison.OrdinalIgnoreCase)
            || key.Contains("Pem", StringComparison.OrdinalIgnoreCase);
        // The blank check comes before the secret check, so a blank token shows "(blank)" rather
        // than "(set)".
        if (string.IsNullOrWhiteSpace(text)) return "(blank)";
        if (secret) return "(set)";
        // The result is at most 80 characters: 77 kept plus "...".
        return text.Length <= 80 ? text : text[..77] + "...";
    }

    /// <summary>The starter written on the first build in a folder (no my-settings.json yet).</summary>
    internal static string StarterSettings(string? installedJson, string projectJson, out List<string> found)
    {
        found = new List<string>();
        // The installed config comes before the project config, so a value already in use on this
        // PC wins. Either source may be null.
        var sources = new[] { Obj(installedJson), Obj(projectJson) };
        string? FirstSet(string key)
        {
            foreach (var c in sources)
            {
                // Only non-blank strings count as found. Numbers and booleans are not carried into
                // the starter.
                if (c?[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)) return s;
            }
            return null;
        }
        var app = new JsonObject();
        foreach (var key in PersonalKeys)
        {
            var v = FirstSet(key);
            // Personal keys are always listed, blank when unknown, so the person sees what to fill
            // in.
            app[key] = v ?? "";
            if (v != null) found.Add(key);
        }
        foreach (var key in OptionalKeys)
        {
            var v = FirstSet(key);
            // Optional keys appear only when a value was found.
            if (v != null) { app[key] = v; found.Add(key); }
        }
        var doc = new JsonObject
        {
            ["_read_me"] = "Your own settings. Builds from Claude never include this file, so unzipping a new one can't wipe it. make-setup (and publish-update, build-installer, install) put the App values into the config.json they build with; any config.json setting can go here. deploy-checker.cmd / deploy-report.cmd pass the CheckWorker / ReportWorker values to Cloudflare. Keep secrets (API keys, KEY_SECRET) out of here: those are set once with 'npx wrangler secret put'.",
            ["App"] = app,
            ["CheckWorker"] = new JsonObject
            {
                ["_example"] = "Cut off one computer: \"REVOKED_IDS\": \"its-checker-id\". Old app versions: \"ALLOW_SHARED_TOKEN\": \"true\".",
            },
            ["ReportWorker"] = new JsonObject
            {
                ["_example"] = "Another shop address reports may go to: \"ALLOWED_TO\": \"tech@brimetec.com\".",
            },
        };
        return doc.ToJsonString(Pretty) + Environment.NewLine;
    }

    /// <summary>Parses a settings text into an object, or null when it's missing or isn't one.</summary>
    internal static JsonObject? Obj(string? s)
    {
        // Any parse error yields null, so a broken installed config doesn't stop the starter from
        // being written.
        try { return s != null ? JsonNode.Parse(s, null, Lenient) as JsonObject : null; }
        catch { return null; }
    }

    /// <summary>
    /// --keys &lt;folder&gt;: makes the RSA key pair for updates (private.pem,
    /// public.pem) and the config.json line for the public key
    /// (public-key-for-config.txt). A private.pem that's already there is left
    /// alone and 2 is returned.
    /// </summary>
    public static int GenerateKeys(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var priv = Path.Combine(folder, "private.pem");
            // Nothing is generated when a private key exists. A new pair would no longer match the
            // public key already pasted into config.json.
            if (File.Exists(priv)) { Note(folder, "private.pem already exists — not replacing it."); return 2; }
            // RSA.Create(3072) gives a 1024-bit key under Mono; the provider takes the size as asked.
            using var rsa = new RSACryptoServiceProvider(3072);
            File.WriteAllText(priv, rsa.ExportPkcs8PrivateKeyPem());
            var pub = rsa.ExportSubjectPublicKeyInfoPem();
            File.WriteAllText(Path.Combine(folder, "public.pem"), pub);
            // CRLF is first reduced to LF, then each LF becomes the two characters \n, so the PEM
            // fits inside one JSON string line.
            var pasted = pub.Replace("\r\n", "\n").Replace("\n", "\\n");
            File.WriteAllText(Path.Combine(folder, "public-key-for-config.txt"),
                "\"UpdatePublicKeyPem\": \"" + pasted + "\",\r\n");
            return 0;
        }
        catch (Exception ex)
        {
            Note(folder, "Couldn't make the keys: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// --sign &lt;file&gt; &lt;privateKeyPem&gt;: writes &lt;file&gt;.sig (PKCS#1 SHA-256,
    /// base64), to be checked against the public key in config.json.
    /// </summary>
    public static int SignFile(string file, string privateKeyPem)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(privateKeyPem).AsSpan());
            byte[] sig = rsa.SignData(File.ReadAllBytes(file), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // ASCII is enough because base64 text has only ASCII characters.
            File.WriteAllText(file + ".sig", Convert.ToBase64String(sig), Encoding.ASCII);
            return 0;
        }
        catch (Exception ex)
        {
            // The error note goes beside the file being signed.
            Note(Path.GetDirectoryName(Path.GetFullPath(file)) ?? ".", "Couldn't sign: " + ex.Message);
            return 1;
        }
    }

    private static void Note(string folder, string text)
    {
        // Each call overwrites the file, so only the latest error remains.
        try { File.WriteAllText(Path.Combine(folder, "release-tools-error.txt"), text); }
        catch { /* nowhere left to write */ }
    }

}
