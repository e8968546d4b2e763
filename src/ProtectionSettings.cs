/*
 * Keeps the person's protection choices in a JSON file of key-to-boolean flags next to the log,
 * and moves them to and from an AppConfig. Load reads the file, and Save reads it again, changes
 * one key and writes it back. ApplyTo, IsOn and Set turn the short keys into config flags. Changed
 * compares two configs key by key. CopyFlags copies the flags and block lists between configs,
 * including three flags that have no key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScamCheckPro;

/// <summary>
/// The "Personalise protections" choice: which protections are on, saved as plain flags in a file.
/// </summary>
internal static class ProtectionSettings
{
    public static string FilePath => Path.Combine(Log.Dir, "protections.json");

    public static Dictionary<string, bool> Load()
    {
        var chosen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Keeps only entries named in Keys that hold a boolean, stored under the lowercased key.
        // For example, {"DNS": true, "remote": "yes", "other": false} loads as just dns=true. A
        // file that is missing, unreadable or not a JSON object gives an empty result, and the
        // error is logged.
        try { if (!File.Exists(FilePath)) return chosen; var root = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject; if (root != null) foreach (var kv in root) if (Keys.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)) { try { if (kv.Value is JsonValue v && v.TryGetValue<bool>(out var on)) chosen[kv.Key.ToLowerInvariant()] = on; } catch { } } }
        catch (Exception ex) { Log.Error("protections load: " + ex.Message); }
        return chosen;
    }

    public static bool Save(string key, bool on)
    {
        // A null key becomes empty, so it fails the Keys check and nothing is written.
        key = (key ?? "").Trim().ToLowerInvariant();
        if (!Keys.Contains(key)) return false;
        try
        {
            // Starting from the saved choices keeps every other key as it was, so each call
            // changes only one flag.
            var chosen = Load(); chosen[key] = on;
            // Written whole via a temp file and a move, so a reader never sees a half-written file.
            var root = new JsonObject();
            // Only keys with a saved choice are written, in Keys order. Keys left out of the file
            // leave the config's own value alone when ApplyTo runs.
            foreach (var k in Keys) if (chosen.TryGetValue(k, out var v)) root[k] = v;
            // On first use the log folder may not exist yet, and the write would fail without it.
            Directory.CreateDirectory(Log.Dir);
            var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); File.Move(tmp, FilePath, true);
            Log.Info($"Protection '{key}' turned {(on ? "on" : "off")} on the home screen.");
            return true;
        }
        catch (Exception ex) { Log.Error("protections save: " + ex.Message); return false; }
    }

    /// <summary>Copy the saved choices onto a config, in both directions (on and off).</summary>
    public static void ApplyTo(AppConfig cfg) => ApplyTo(cfg, Load());

    /// <summary>Copy the given choices onto a config.</summary>
    public static void ApplyTo(AppConfig cfg, IDictionary<string, bool> choices)
    {
        // Sets only the keys present in choices. Any other flag on the config stays as it is.
        foreach (var kv in choices) Set(cfg, kv.Key, kv.Value);
    }

    /// <summary>The flag behind a key.</summary>
    public static bool IsOn(AppConfig cfg, string key) => key switch
    {
        Remote => cfg.BlockRemote, Session => cfg.EnableRemoteSessionWarning, Payment => cfg.EnablePaymentCircuitBreaker,
        Popups => cfg.EnableFullscreenGuard, Email => cfg.EnableEmailGuard, Dns => cfg.EnableProtectiveDns,
        ClickFix => cfg.EnableClickFixGuard, Install => cfg.EnableInstallWatch, Tamper => cfg.EnableTamperWatch,
        Button => cfg.EnableCheckButton, Family => cfg.EnableGuardianAlerts, Crypto => cfg.BlockCrypto,
        Ssh => cfg.BlockSsh, _ => false,
    };

    /// <summary>Set the flag behind a key; unknown keys are ignored.</summary>
    public static void Set(AppConfig cfg, string key, bool on)
    {
        // Lowercases the key, so "DNS" and "dns" reach the same flag. A null key becomes empty and
        // matches no case.
        switch ((key ?? "").ToLowerInvariant())
        {
            case Remote: cfg.BlockRemote = on; break;
            case Session: cfg.EnableRemoteSessionWarning = on; break;
            case Payment: cfg.EnablePaymentCircuitBreaker = on; break;
            case Popups: cfg.EnableFullscreenGuard = on; break;
            case Email: cfg.EnableEmailGuard = on; break;
            case Dns: cfg.EnableProtectiveDns = on; break;
            case ClickFix: cfg.EnableClickFixGuard = on; break;
            case Install: cfg.EnableInstallWatch = on; break;
            case Tamper: cfg.EnableTamperWatch = on; break;
            case Button: cfg.EnableCheckButton = on; break;
            case Family: cfg.EnableGuardianAlerts = on; break;
            case Crypto: cfg.BlockCrypto = on; break;
            case Ssh: cfg.BlockSsh = on; break;
        }
    }

    /// <summary>Copies the protection flags and block lists from one config to another
    /// (the lists as fresh copies).</summary>
    public static void CopyFlags(AppConfig from, AppConfig to)
    {
        // Also copies EnableProcessBlocking, EnableIfeo and EnableHostsBlocking. These have no
        // key, so Changed, IsOn and the settings file never touch them.
        to.BlockRemote = from.BlockRemote; to.EnableProcessBlocking = from.EnableProcessBlocking; to.EnableIfeo = from.EnableIfeo; to.EnableHostsBlocking = from.EnableHostsBlocking;
        to.EnableRemoteSessionWarning = from.EnableRemoteSessionWarning; to.EnablePaymentCircuitBreaker = from.EnablePaymentCircuitBreaker; to.EnableFullscreenGuard = from.EnableFullscreenGuard;
        to.EnableEmailGuard = from.EnableEmailGuard; to.EnableProtectiveDns = from.EnableProtectiveDns; to.EnableClickFixGuard = from.EnableClickFixGuard;
        to.EnableInstallWatch = from.EnableInstallWatch; to.EnableTamperWatch = from.EnableTamperWatch; to.EnableCheckButton = from.EnableCheckButton; to.EnableGuardianAlerts = from.EnableGuardianAlerts;
        to.BlockCrypto = from.BlockCrypto; to.BlockSsh = from.BlockSsh;
        // A null source list becomes an empty list. Each target list is a new List, so editing it
        // does not change the source config.
        to.BlockedProcessNames = new List<string>(from.BlockedProcessNames ?? new());
        to.BlockedPublisherKeywords = new List<string>(from.BlockedPublisherKeywords ?? new());
        to.BlockedDownloadDomains = new List<string>(from.BlockedDownloadDomains ?? new());
        to.PupKeywords = new List<string>(from.PupKeywords ?? new());
    }

    /// <summary>The keys whose protection differs between two configs.</summary>
    public static List<string> Changed(AppConfig before, AppConfig after) => Keys.Where(k => IsOn(before, k) != IsOn(after, k)).ToList();

    /// <summary>
    /// This order sets the key order in the saved file and in the list Changed returns.
    /// </summary>
    public static readonly string[] Keys = [Remote, Session, Payment, Popups, Email, Dns, ClickFix, Install, Tamper, Button, Family, Crypto, Ssh];
    /// <summary>
    /// The keys are lowercase to match what Load stores and what Set switches on. IsOn compares the
    /// key exactly as given, so callers should pass these constants.
    /// </summary>
    public const string Remote = "remote", Session = "session", Payment = "payment", Popups = "popups", Email = "email", Dns = "dns",
        ClickFix = "clickfix", Install = "install", Tamper = "tamper", Button = "button", Family = "family", Crypto = "crypto", Ssh = "ssh";

    /// <summary>
    /// An unknown key is returned unchanged as its own title.
    /// </summary>
    public static string Title(string key) => key switch
    {
        Remote => "Blocks remote-access apps", Session => "Tells you when someone connects", Payment => "Stops gift card and wire payment scams",
        Popups => "Rescues you from fake virus pop-ups", Email => "Spots scam emails", Dns => "Blocks dangerous websites",
        ClickFix => "Stops copy-and-paste tricks", Install => "Watches for new risky programs", Tamper => "Guards your security settings",
        Button => "“Is this safe?” button", Family => "Lets your family know", Crypto => "Blocks crypto sites and programs",
        Ssh => "Blocks SSH and terminal tools", _ => key,
    };
}
