using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ScamCheckPro;

/// <summary>
/// Optional, remote updates. Checked before anything installs them: a compromised
/// update server could ship a trojan that the folder lock and the launch watchdog then
/// *protect*. Two independent checks must pass before an update is staged:
///   (a) the manifest carries a valid RSA signature ("manifest.json.sig"), and
///   (b) the package's SHA-256 matches what that signed manifest declared.
/// A config-only update is applied in place; an app update is staged and handed on
/// (swapping our own file set while running needs a separate updater process).
/// No-op when UpdateBaseUrl / UpdatePublicKeyPem isn't configured.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    /// <summary>One HttpClient for the whole app, not one per call, so connections are pooled
    /// instead of reconnecting (TCP + TLS) on every check. 45 s covers a package download on a
    /// slow line.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>What happened when an update check ran, so a button the owner presses can tell
    /// the truth instead of nothing at all.</summary>
    public enum UpdateCheckResult
    {
        /// <summary>No update address or signing key is configured here.</summary>
        NotConfigured,
        /// <summary>The server couldn't be reached.</summary>
        Unreachable,
        /// <summary>A valid, signed manifest reported the version we're already running.</summary>
        UpToDate,
        /// <summary>A valid, signed manifest reported a newer version than ours.</summary>
        UpdateAvailable,
        /// <summary>The server answered, but there is no published manifest for any channel yet.</summary>
        NothingPublished
    }

    private readonly AppConfig _cfg;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Holds 0 or 1, and is flipped only with Interlocked.Exchange, so the timer and a button press
    /// can never run two checks at once. The check that set it to 1 clears it in its own finally.
    /// </summary>
    private int _running;
    /// <summary>
    /// Null until a check gets past UnsafeSetup. CheckBlocking's cooldown reads it.
    /// </summary>
    private DateTime? _lastCheckUtc;
    private bool _failNoted;             // log the holding-off reason once, not every probe
    /// <summary>
    /// Copied from the local file over the pushed one whenever the local file has the key at all,
    /// even if that local value is blank or null.
    /// </summary>
    private static readonly string[] PreserveKeys = new[]
    {
        "LicenseKey", "HelpServerUrl", "UpdateBaseUrl", "UpdatePublicKeyPem",
        "ReportUrl", "ReportToken", "CheckEndpointToken",
        "GuardianName", "GuardianEmail", "ProtectedPersonName",
        "EnableGuardianAlerts", "GuardianNotifyShop",
        // End-user consent choices belong to this shop, not to whatever ships next.
        "CheckConsentPreapproved", "CheckAskFirst"
    };

    /// <summary>Settings that get filled in later that a push shouldn't erase just because
    /// the shop version still has it blank: overwritten when the pushed file has a value.</summary>
    private static readonly string[] PreserveIfSet = new[]
    {
        "CheckEndpointUrl",
    };
    /// <summary>Fired on a config-only update so the UI can reload.</summary>
    public event EventHandler? LocalFilesUpdated;
    /// <summary>Fired when a valid app update has been staged (folder path).</summary>
    public event EventHandler<string>? AppPackageStaged;

    public static Version CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

    public UpdateService(AppConfig cfg)
    {
        _cfg = cfg;
        // First check shortly after start (not instant - let the shield come up), then poll.
        _timer = new System.Threading.Timer(_ => CheckNow(), null,
            TimeSpan.FromSeconds(30), UpdateRules.BackgroundEvery);
    }

    /// <summary>Check for an update on a background thread. Never throws.</summary>
    public void CheckNow()
    {
        if (string.IsNullOrWhiteSpace(_cfg.UpdateBaseUrl)) return;
        // Exchange returns the previous value. A 1 means another check holds the flag, so this
        // request is dropped rather than queued.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        // The flag is cleared in finally, so a check that throws can't leave updates stuck off for
        // the life of the process.
        Task.Run(() => { try { DoCheck(false); } catch (Exception ex) { Log.Error("update check: " + ex.Message); } finally { Interlocked.Exchange(ref _running, 0); } });
    }

    /// <summary>Check now, on this thread, and wait for the answer. Lets a person's own button
    /// report the truth instead of a doubtful success. Never throws.
    /// Inside UpdateRules.AskCooldown of the last real check it returns the recorded truth
    /// instead of asking the server again. Callers that mean "the owner wants this done now"
    /// (the hands-off installer) pass force, the same as the button does: they only run once a
    /// newer version has already been confirmed, so answering from the recorded truth would
    /// lose an update the machine has just said it wants.</summary>
    public UpdateCheckResult CheckBlocking(bool force)
    {
        if (string.IsNullOrWhiteSpace(_cfg.UpdateBaseUrl)) return UpdateCheckResult.NotConfigured;
        // Inside the cooldown the answer comes from the notice on disk. DoCheck writes that notice
        // when it finds a newer version and clears it when it doesn't.
        if (!UpdateRules.CheckDue(_lastCheckUtc, DateTime.UtcNow, force))
            return (UpdateNotice.Read(CurrentVersion) is not null)
                ? UpdateCheckResult.UpdateAvailable : UpdateCheckResult.UpToDate;
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {   // a check is already in flight; wait for it, then use what it found
            // Polls every 250 ms for at most 200 rounds, about 50 seconds. After that it reads the
            // notice whether or not the other check has finished.
            for (int i = 0; i < 200 && Volatile.Read(ref _running) == 1; i++) Thread.Sleep(250);
            return (UpdateNotice.Read(CurrentVersion) is not null)
                ? UpdateCheckResult.UpdateAvailable : UpdateCheckResult.UpToDate;
        }
        // force is passed on as userAsked, so a forced check also takes the package when
        // AutoUpdateApp is off.
        try { return DoCheck(force); }
        catch (Exception ex) { Log.Error("update check: " + ex.Message); return UpdateCheckResult.Unreachable; }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    /// <summary>
    /// Ask whether a newer version is waiting, without installing anything — for the
    /// Check-for-updates button, which should show the truth rather than a lucky version number.
    /// </summary>
    public (UpdateCheckResult result, string message) PeekUpdate()
    {
        if (string.IsNullOrWhiteSpace(_cfg.UpdateBaseUrl))
            return (UpdateCheckResult.NotConfigured, "Automatic updates aren't set up for this computer.");
        string? unsafeReason = UnsafeSetup(_cfg);
        if (unsafeReason is not null)
            return (UpdateCheckResult.NotConfigured, "Automatic updates are turned off: " + unsafeReason);

        try
        {
            // The shop's own (early channel) manifest when that opt-in is on, plus the stable one.
            var fetched = new List<UpdateManifest?>();
            foreach (string name in UpdateChannel.ManifestNames(UpdateChannel.IsEarly(_cfg)))
            {
                try
                {
                    // Nothing fetched here is written or installed. It only decides which message
                    // to show.
                    var bytes = Http.GetByteArrayAsync(_cfg.UpdateBaseUrl.TrimEnd('/') + "/" + name).GetAwaiter().GetResult();
                    fetched.Add(JsonSerializer.Deserialize<UpdateManifest>(Bytes.StripBom(bytes),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));
                }
                catch (HttpRequestException hx) when (hx.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 still adds a null, so fetched stays index-aligned with the names Pick
                    // chooses among.
                    fetched.Add(null);   // no such channel yet: not an outage
                }
                catch
                {
                    // Any other failure on the stable manifest reaches the outer catch and reports
                    // Unreachable. An early-channel failure only leaves its slot empty.
                    if (name == "manifest.json") throw;   // a stable failure is the real answer
                    fetched.Add(null);
                }
            }
            int idx = UpdateChannel.Pick(fetched.Select(x => x?.AppVersion).ToList());
            var manifest = idx < 0 ? null : fetched[idx];
            if (manifest is null)
                return (UpdateCheckResult.NothingPublished,
                    "No update has been published yet.\n\nYou're on version " + CurrentVersion + ", which is the newest available.");
            if (Version.TryParse(manifest.AppVersion, out var newer) && newer > CurrentVersion)
                return (UpdateCheckResult.UpdateAvailable,
                    "An update (v" + newer + ") is available.\n\nIt will download and install now, and On Spot Scam Check Pro will restart.");
            return (UpdateCheckResult.UpToDate,
                "On Spot Scam Check Pro is up to date.\n\nYou're on version " + CurrentVersion + ".");
        }
        catch (Exception ex)
        {
            Log.Error("peek update: " + ex.Message);
            return (UpdateCheckResult.Unreachable,
                "Couldn't reach the update server right now. On Spot Scam Check Pro will keep checking automatically.");
        }
    }

    /// <summary>Why this computer's update settings can't be trusted, or null when they're fine.
    /// Two things must be true before an updater exists: the address is https (an http one lets
    /// anyone on the network answer for the server), and there is a key to check signatures with
    /// (without one, a signature can't be verified and nothing would ever install).</summary>
    internal static string? UnsafeSetup(AppConfig cfg)
    {
        // A null address counts as empty, so it fails the https test instead of throwing.
        if (!(cfg.UpdateBaseUrl ?? "").Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "the update address must start with https://.";
        if (string.IsNullOrWhiteSpace(cfg.UpdatePublicKeyPem))
            return "this computer doesn't have your update signing key (UpdatePublicKeyPem) yet.";
        return null;
    }

    private UpdateManifest? LoadSigned(string baseUrl, string name, bool required, out bool notPublished)
    {
        notPublished = false;
        byte[] data, sig;
        // notPublished is set only for a 404 on the manifest itself. Any other failure throws when
        // required, so callers can tell an outage from an empty server.
        try { data = Http.GetByteArrayAsync(baseUrl + "/" + name).GetAwaiter().GetResult(); }
        catch (HttpRequestException hx) when (hx.StatusCode == System.Net.HttpStatusCode.NotFound)
        { notPublished = true; Log.Info($"update: no {name} published yet (404)."); return null; }
        catch (Exception ex)
        {
            if (required) throw;
            Log.Info($"update: no {name} ({ex.Message}).");
            return null;
        }
        // Any failure fetching the .sig, a 404 included, returns null. So does a bad signature, so
        // the manifest is only parsed after it verifies.
        try { sig = Http.GetByteArrayAsync(baseUrl + "/" + name + ".sig").GetAwaiter().GetResult(); }
        catch { Log.Warn($"update: {name}.sig is missing; skipping."); return null; }   // unsigned -> never trusted
        if (!VerifySignature(data, sig)) { Log.Warn($"update: {name} signature INVALID; skipping."); return null; }
        // The signature covers the bytes as served, BOM included. The BOM is stripped only for
        // parsing.
        return JsonSerializer.Deserialize<UpdateManifest>(Bytes.StripBom(data),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>The real work. Returns what it found.</summary>
    private UpdateCheckResult DoCheck(bool userAsked)
    {
        // Fail closed: an update must come over an address the owner can see (https), and there
        // must be a signing key to check it against. Either missing turns updates off entirely
        // rather than falling back to a link nobody can tell apart from somewhere else.
        string? unsafeReason = UnsafeSetup(_cfg);
        if (unsafeReason is not null)
        {
            Log.Warn("update: skipped — " + unsafeReason);
            return UpdateCheckResult.NotConfigured;
        }
        // Stamped before any fetch, so a check that then fails still starts the cooldown.
        _lastCheckUtc = DateTime.UtcNow;
        // Trailing slash removed so every baseUrl + "/" + name join has exactly one slash.
        string baseUrl = _cfg.UpdateBaseUrl.TrimEnd('/');

        bool isEarly = UpdateChannel.IsEarly(_cfg);
        // Manifests to consider: our own early-channel one only when the opt-in is on, and then
        // the public one too — we follow whichever version number is higher, so an early build
        // that hasn't been promoted never moves anybody backwards.
        var candidates = UpdateChannel.ManifestNames(isEarly);
        var fetched = new List<UpdateManifest?>();
        bool notPublished = false;
        foreach (var name in candidates)
        {
            // Only the stable manifest is required. A missing or unverified early manifest leaves
            // a null, and the stable one can still win.
            var got = LoadSigned(baseUrl, name, required: name == "manifest.json", out var missing);
            // A 404 on the stable manifest is remembered rather than returned, so a newer early
            // manifest can still be picked.
            if (name == "manifest.json" && missing) notPublished = true;
            else if (got is null && name == "manifest.json") return UpdateCheckResult.Unreachable;
            fetched.Add(got);
        }
        int idx = UpdateChannel.Pick(fetched.Select(x => x?.AppVersion).ToList());
        if (idx < 0)
            return notPublished ? UpdateCheckResult.NothingPublished : UpdateCheckResult.Unreachable;
        UpdateManifest m = fetched[idx]!;
        if (isEarly) Log.Info("update: early channel; using " + candidates[idx] + " (v" + m.AppVersion + ").");

        bool changed = false;
        if (_cfg.AutoUpdateConfig)
        {
            // |= rather than ||, so the rules file is still synced when config.json changed.
            changed |= SyncJsonFile(m.ConfigUrl, baseUrl, "config.json", m.ConfigSha256);
            changed |= SyncJsonFile(m.RulesUrl, baseUrl, "scam-rules.json", m.RulesSha256);
            if (changed) LocalFilesUpdated?.Invoke(this, EventArgs.Empty);
        }

        // Version.TryParse rejects "" and junk, so a manifest without a usable version falls
        // through to UpToDate and clears the notice.
        if (Version.TryParse(m.AppVersion, out var newer) && newer > CurrentVersion
            && !string.IsNullOrWhiteSpace(m.PackageUrl)
            && UpdateGuard.IsValidVersion(m.AppVersion))            // never build a path out of it
        {
            // Foreground the HUD for any update we truly found, even if we install hands-off
            // behind the scenes; otherwise a user who declined would stop knowing about it.
            UpdateNotice.Write(m.AppVersion);
            // Take the package when this machine is set to it, OR when the owner just asked for
            // it. The button is consent: they pressed Update, so refusing because the automatic
            // update setting is off would leave nothing installed, with no explanation.
            if (_cfg.AutoUpdateApp || userAsked)
            {
                // A huge silent download on every check, probably over a data plan, every time
                // an install keeps failing. Say why, then retry later — or now, if the owner asked.
                if (!userAsked && UpdateFailures.ShouldWait(UpdateFailures.Read(), m.AppVersion,
                        DateTime.UtcNow, out var retryAt))
                {
                    // Nothing here resets _failNoted, so the hold-off message is logged once per
                    // process.
                    if (!_failNoted)
                        Log.Warn($"update: v{m.AppVersion} didn't install completely last time; " +
                                 $"trying again after {retryAt.ToLocalTime():g}.");
                    _failNoted = true;
                }
                else
                {
                    Log.Info($"update: server has v{newer}, we are v{CurrentVersion}. Downloading.");
                    StageAppUpdate(m, baseUrl);
                }
            }
            // Returned whether or not staging ran. StageAppUpdate reports its outcome through the
            // log and AppPackageStaged.
            return UpdateCheckResult.UpdateAvailable;
        }
        // Also reached when the version isn't newer, the package URL is blank, or IsValidVersion
        // refuses it.
        UpdateNotice.Clear();          // up to date (or unverified): drop any stale HUD flag
        return UpdateCheckResult.UpToDate;
    }

    /// <summary>
    /// Fetches a JSON definition file, verifies its SHA-256 against the value the already
    /// signature-checked manifest declared, and refreshes the local copy if it changed.
    /// Verifying the hash is what keeps a tampered / MITM'd payload out.
    /// <c>urlOrName</c> may be an absolute URL or just a file name (resolved against the
    /// update base URL). Returns true if the local file was replaced.
    /// </summary>
    private static bool SyncJsonFile(string urlOrName, string baseUrl, string localName, string? expectedSha256)
    {
        try
        {
            // No declared hash -> don't apply it. An unsigned/hashless pointer must never be able
            // to rewrite a local definition file (config.json / scam-rules.json).
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                Log.Warn("update: the signed manifest has no hash for " + localName + "; not applying it (re-publish with publish-update.ps1).");
                return false;
            }
            string url = Resolve(urlOrName, baseUrl, localName);
            var data = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            // An empty download leaves the local file as it is.
            if (data.Length == 0) return false;

            string actual = Convert.ToHexString(SHA256.HashData(data));
            // Spaces are removed and case is ignored, so "ab cd ..." matches the uppercase hex
            // that Convert.ToHexString gives.
            if (!actual.Equals((expectedSha256 ?? "").Replace(" ", "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn("update: " + localName + " doesn't match the signed manifest; not applying it.");
                return false;
            }

            // The BOM is stripped only after hashing, because the declared hash covers the file as
            // served.
            byte[] body = Bytes.StripBom(data);
            // Throws on invalid JSON. The outer catch then leaves the local file untouched.
            using (JsonDocument.Parse(body)) { } // must be valid JSON

            string local = Path.Combine(AppContext.BaseDirectory, localName);

            // config.json is never replaced wholesale: pushed fleet settings are merged
            // over the local file, keeping this PC's own identity, contact details,
            // licence key and tokens (so publish can't blank a configured kiosk/shop).
            var merged = body;
            if (localName.Equals("config.json", StringComparison.OrdinalIgnoreCase) && File.Exists(local))
            {
                try { merged = MergePreservingLocal(body, File.ReadAllBytes(local)); }
                catch (Exception mx) { Log.Error("config merge failed, keeping the local file: " + mx.Message); return false; }
            }

            // Compared with the file on disk after merging, so a push that differs only in
            // preserved keys neither rewrites config.json nor fires LocalFilesUpdated.
            string sha = Convert.ToHexString(SHA256.HashData(merged));
            string current = File.Exists(local) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(local))) : "";
            if (sha == current) return false;

            // Written to a side file first, so an exception while writing leaves the live file
            // whole. A leftover .new is overwritten on the next sync.
            string tmp = local + ".new";
            File.WriteAllBytes(tmp, merged);
            File.Copy(tmp, local, overwrite: true);
            try { File.Delete(tmp); } catch (Exception) { }
            Log.Info("update: refreshed " + localName + " from server.");
            return true;
        }
        catch (Exception ex) { Log.Error("SyncJsonFile " + localName + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// Overlay a validated full config on top of the current local config: PUSHED values
    /// win for every setting (so fleet pushes still take effect), except the preserved
    /// local-identity/secret keys, which keep whatever this PC already has if it has one.
    /// </summary>
    internal static byte[] MergePreservingLocal(byte[] pushedBytes, byte[] localBytes)
    {
        // A pushed document that isn't a JSON object becomes an empty object.
        var pushedNode = JsonNode.Parse(Encoding.UTF8.GetString(pushedBytes)) as JsonObject
                         ?? new JsonObject();
        // A local file whose root isn't an object skips both loops, and the pushed config is
        // returned unchanged.
        // The local file is read as leniently as a hand edit may leave it, comments and trailing commas included.
        var localNode = JsonNode.Parse(Encoding.UTF8.GetString(Bytes.StripBom(localBytes)), null, ReleaseTools.Lenient) as JsonObject;
        if (localNode is not null)
        {
            foreach (var key in PreserveKeys)
            {
                // Cloned through ToJsonString and Parse because a JsonNode can have only one
                // parent. Reusing v would throw.
                if (localNode.TryGetPropertyValue(key, out var v))
                    pushedNode[key] = v is null ? null : JsonNode.Parse(v.ToJsonString());
            }
            // Keep the local value only when it's a real one; a blank local value lets the
            // pushed one through.
            foreach (var key in PreserveIfSet)
            {
                if (!localNode.TryGetPropertyValue(key, out var lv)) continue;
                if (lv is JsonValue lvv && lvv.TryGetValue<string>(out var s)
                    && !string.IsNullOrWhiteSpace(s))
                    pushedNode[key] = s;
            }
        }
        // Written back as indented UTF-8 with no BOM.
        return Encoding.UTF8.GetBytes(pushedNode.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    /// <summary>
    /// Downloads the versioned app package, checks its SHA-256, extracts, verifies
    /// the new exe is still signed by the same publisher as us, and stages it. The
    /// live files aren't touched here - the staged folder is handed on through AppPackageStaged.
    /// </summary>
    private void StageAppUpdate(UpdateManifest m, string baseUrl)
    {
        try
        {
            // PackageUrl is its own fallback. DoCheck already refused a blank one, so the fallback
            // isn't used here.
            string url = Resolve(m.PackageUrl, baseUrl, m.PackageUrl);
            var data = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();

            // The ONLY thing that stops a malicious / hacked server pushing an attacker's own
            // ScamCheckPro.exe onto customer PCs. require a declared hash, and refuse anything that
            // doesn't match it. never let a missing hash silently disable the trust check.
            if (string.IsNullOrWhiteSpace(m.PackageSha256))
            { Log.Warn("update: the manifest has no PackageSha256; not installing."); return; }
            // The downloaded bytes are hashed before anything is written to disk.
            string sha = Convert.ToHexString(SHA256.HashData(data));
            if (!sha.Equals((m.PackageSha256 ?? "").Replace(" ", "").Trim(), StringComparison.OrdinalIgnoreCase))
            { Log.Warn("update: package hash mismatch; aborting."); return; }

            // The version string is about to become a folder name. Refuse a path-shaped one
            // BEFORE writing anything to disk, not just before installing.
            if (!UpdateGuard.IsValidVersion(m.AppVersion))
            { Log.Warn("update: the manifest's version isn't a plain version number; not installing."); return; }
            // Harden must succeed and the lock must then be confirmed. Either failing stops the
            // update before the staging folder is written.
            if (!SecureStore.Harden() || !SecureStore.IsLocked())
            { Log.Warn("update: the settings folder isn't locked down; not staging the update."); return; }

            string staging = Path.Combine(Log.Dir, "staging");
            Directory.CreateDirectory(staging);
            string dir = Path.Combine(staging, m.AppVersion);
            // A leftover folder for the same version is wiped first, so old and new files can't
            // mix.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.CreateDirectory(dir);
            // The zip sits beside the version folder, not inside it, so the exe search never looks
            // into it.
            string zip = Path.Combine(staging, "pkg-" + m.AppVersion + ".zip");
            File.WriteAllBytes(zip, data);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, dir, overwriteFiles: true);
            try { File.Delete(zip); } catch (Exception) { }

            // The package may contain the exe directly or inside a subfolder.
            string? exe = Directory.EnumerateFiles(dir, "ScamCheckPro.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (exe is null) { Log.Warn("update: staged package has no ScamCheckPro.exe; aborting."); return; }

            var running = Signature.Check(Environment.ProcessPath);
            if (running.IsValid)
            {
                var staged = Signature.Check(exe);
                if (!staged.IsValid || !staged.Signer.Equals(running.Signer, StringComparison.OrdinalIgnoreCase))
                {
                    // A self-consistent package under a *different* publisher is exactly
                    // what a compromised token/server would look like - never install it.
                    Log.Warn("update: the new ScamCheckPro.exe isn't signed by '" + running.Signer + "'; not installing it.");
                    // delete the untrusted staged copy rather than leaving it on disk.
                    try { Directory.Delete(dir, recursive: true); } catch (Exception) { }
                    return;
                }
            }

            // The handed-on folder is the one holding the exe, which may be a subfolder of the
            // version folder.
            string stagedDir = Path.GetDirectoryName(exe)!;
            Log.Info($"update: staged v{m.AppVersion} at {stagedDir}.");

            // Hand the staged folder on; we do NOT relaunch ourselves from here.
            AppPackageStaged?.Invoke(this, stagedDir);
        }
        catch (Exception ex) { Log.Error("StageAppUpdate: " + ex.Message); }
    }

    // ---------------- helpers ----------------

    /// <summary>RSA(SHA-256) verify of <paramref name="data"/> against the configured public key PEM.</summary>
    private bool VerifySignature(byte[] data, byte[] sigFile)
    {
        // Every failure, including a PEM that won't import, reads as "not verified" and never as
        // an exception.
        try
        {
            // The .sig file may be raw signature bytes or base64 text.
            byte[] sig;
            // Text that isn't valid base64 throws, and the raw bytes are then used as the
            // signature.
            try { sig = Convert.FromBase64String(Encoding.UTF8.GetString(sigFile).Trim()); }
            catch (Exception) { sig = sigFile; }

            using var rsa = RSA.Create();
            rsa.ImportFromPem(_cfg.UpdatePublicKeyPem.AsSpan());
            // PKCS#1 v1.5 padding over SHA-256. The signer must use the same scheme, or every
            // manifest fails.
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) { Log.Error("VerifySignature: " + ex.Message); return false; }
    }

    /// <summary>
    /// Blank gives baseUrl + "/" + fallbackName. An absolute URL is used as given. Anything else is
    /// joined to the base, so "/releases/x.zip" becomes baseUrl + "/releases/x.zip".
    /// </summary>
    private static string Resolve(string? given, string baseUrl, string fallbackName)
    {
        if (string.IsNullOrWhiteSpace(given)) return baseUrl + "/" + fallbackName;
        if (given.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            given.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return given;
        return baseUrl + "/" + given.TrimStart('/');
    }

    public void Dispose()
    {
        try { _timer.Dispose(); } catch (Exception) { }
    }
}
