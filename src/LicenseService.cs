using System.IO;
using System.Text.Json;

namespace ScamCheckPro;

/// <summary>
/// The paid licence. The licence server signs licenses/{key}.json plus a
/// detached .sig (RSA-SHA256) with its own private key; the app holds only
/// the public key and trusts nothing that doesn't verify against it.
///
/// It fails safe: an unreachable server or an unverifiable file never
/// locks anyone out on its own — a customer stays protected through the
/// grace window after the last confirmed date. The lapse path is for a
/// plan that is genuinely off, which the periodic re-checks pick up.
/// </summary>
internal sealed class LicenseService : IDisposable
{
    public event Action? Lapsed;
    public event Action? Restored;

    /// <summary>True when there's anything to enforce: a licence key
    /// or a code server to ask.</summary>
    public bool Enforcing => _cfg.EnforceLicense
        && (!string.IsNullOrWhiteSpace(_cfg.LicenseKey) || ProCodes.Available(_cfg));

    /// <summary>Enforceable, but this device has no code entered yet.</summary>
    private bool NoCodeYet => string.IsNullOrWhiteSpace(_cfg.LicenseKey)
                              && ProCodes.Available(_cfg);

    /// <summary>An activation code, not a demo or a licence key.</summary>
    private bool CodeMode => ProCodes.Available(_cfg)
                             && ProCodes.Normalize(_cfg.LicenseKey) != null;

    /// <summary>The plain-words reason the last code check said no.</summary>
    public string? Problem { get; private set; }

    /// <summary>Re-aim this service at new settings and check the code
    /// right away, so the device admits the new plan in the same session.</summary>
    public void Reload(AppConfig cfg)
    {
        _cfg = cfg;
        // Only the move to having no code is acted on here. Every other change waits for CheckNow.
        if (NoCodeYet && Enforcing && !_isLapsed)
        {
            _isLapsed = true;                 // went from admitted to no-code: shut down now
            _statusText = "no activation code yet";
            Lapsed?.Invoke();
        }
        // The _timer null check keeps a second Reload from starting a second timer.
        if (_timer == null && Enforcing) Start();   // first plan added to a device that had none
        CheckNow();
    }

    public bool IsLapsed => _isLapsed;

    /// <summary>True when this device is configured to be licensed but has
    /// no code entered yet.</summary>
    public bool NeedsCode => Enforcing && NoCodeYet;

    /// <summary>Pure rule: must the app stop before starting? Enforcement
    /// on + a server installed, and then either no code entered, a saved
    /// definite "no" from the server, or a confirmed date past its grace.</summary>
    internal static bool NeedsActivation(bool enforce, bool serverSet, string key,
        string status, DateTime paidThroughUtc, int graceDays, DateTime nowUtc)
    {
        // The order matters. Not enforced wins over everything, then a missing code, then a
        // definite server "no", and only then the date.
        if (!enforce || !serverSet) return false;        // no licensing here — free
        if (string.IsNullOrWhiteSpace(key)) return true;  // device needs a code first
        string s = (status ?? "").Trim().ToLowerInvariant();
        // These strings must match what SaveState writes in DoCheckCode.
        if (s is "ended" or "full" or "wrongdevice" or "unknown") return true;   // server speaking: no
        return nowUtc > paidThroughUtc.AddDays(Math.Max(0, graceDays));          // confirmed and old
    }

    /// <summary>Called before the app starts doing anything, from the state
    /// saved on disk. True = must stop and ask for sign-in. Every path that
    /// can't decide doesn't block: enforcement off, no server installed,
    /// an unreadable file.</summary>
    public static bool NeedsActivation(AppConfig cfg)
    {
        try
        {
            if (!cfg.EnforceLicense || !ProCodes.Available(cfg)) return false;
            // With no saved date the check uses "now", so a missing or dateless file never counts
            // as past grace.
            DateTime paidThroughUtc = DateTime.UtcNow; string saved = "";
            string path = Path.Combine(Log.Dir, "license.dat");
            if (File.Exists(path))
            {
                var st = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
                // A file without a date keeps "now" rather than MinValue, which would lock at
                // once.
                if (st != null) { saved = st.Status ?? ""; if (st.PaidThroughUtc != default) paidThroughUtc = st.PaidThroughUtc; }
            }
            return NeedsActivation(true, true, cfg.LicenseKey, saved, paidThroughUtc,
                cfg.LicenseGraceDays, DateTime.UtcNow);
        }
        catch { return false; }
    }

    /// <summary>What's saved on this PC about its licence, readable
    /// without a running service.</summary>
    internal static string? DiskStatusLine(AppConfig cfg)
    {
        try
        {
            if (!cfg.EnforceLicense || !ProCodes.Available(cfg)) return null;
            // MinValue with no file makes StatusLine leave the date out.
            string saved = ""; DateTime paid = DateTime.MinValue;
            DateTime ends = default, renews = default;
            string path = Path.Combine(Log.Dir, "license.dat");
            if (File.Exists(path))
            {
                var st = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
                if (st != null) { saved = st.Status ?? ""; paid = st.PaidThroughUtc; ends = st.EndsUtc; renews = st.RenewsUtc; }
            }
            return StatusLine(cfg.LicenseKey, saved, paid, DateTime.UtcNow, cfg.LicenseGraceDays, ends, renews);
        }
        catch { return null; }
    }

    /// <summary>The saved plan, read from disk without a running service.</summary>
    internal static PlanInfo? DiskPlan(AppConfig cfg)
    {
        try
        {
            if (!cfg.EnforceLicense || !ProCodes.Available(cfg)) return null;
            string path = Path.Combine(Log.Dir, "license.dat");
            var st = File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) : null;
            // With no state file, the device counts are -1, so no Devices row appears. The dates
            // are MinValue or default, which read as "no date".
            return new PlanInfo(cfg.LicenseKey, st?.Status ?? "", st?.PaidThroughUtc ?? DateTime.MinValue,
                st?.EndsUtc ?? default, st?.RenewsUtc ?? default, st?.Androids ?? -1, st?.Pcs ?? -1);
        }
        catch { return null; }
    }

    /// <summary>The shareable summary of a plan: the account identifies,
    /// the code is the fallback only; the devices line comes before the
    /// end/renew dates; the auto-renewal line is worded around the date.</summary>
    internal sealed record PlanInfo(string? Key, string Status, DateTime PaidThroughUtc,
        DateTime EndsUtc, DateTime RenewsUtc, int Androids, int Pcs);

    /// <summary>True when no plan is known or it covers no Android phone.</summary>
    internal static bool ShowAndroidReminder(PlanInfo? plan)
        => plan is null || plan.Androids <= 0;

    internal const string AndroidAppUrl = "https://www.cyrato.com/android/index.html";

    internal static string? DevicesText(int androids, int pcs)
    {
        // For example, N(1) gives "1 Android phone", N(0) "no Android phones" and N(3) "3 Android
        // phones".
        static string N(int c, string one, string many) =>
            c == 1 ? $"1 {one}" : c == 0 ? $"no {many}" : $"{c} {many}";
        // -1 means the counts were never saved, so the Devices row is left out. (0, 2) gives "No
        // Android phones, 2 Windows PCs".
        if (androids < 0 || pcs < 0) return null;
        string s = $"{N(androids, "Android phone", "Android phones")}, " +
                   $"{N(pcs, "Windows PC", "Windows PCs")}";
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    internal static List<(string Key, string Value, bool Strong)> PlanRows(
        PlanInfo p, string? email, DateTime nowUtc, int graceDays)
    {
        var rows = new List<(string, string, bool)> { ("Plan", "Scam Check Pro", false) };
        // With no code, the only row after Plan is Status, and no account is shown.
        if (string.IsNullOrWhiteSpace(p.Key))
        {
            rows.Add(("Status", "Not activated. Sign in to turn protection on.", true));
            return rows;
        }
        // An email, when known, identifies the plan. The code is shown only without one.
        if (!string.IsNullOrWhiteSpace(email))
            rows.Add(("Account", email.Trim(), false));
        else
            rows.Add(("Activation code", p.Key.Trim(), false));

        string s = (p.Status ?? "").Trim().ToLowerInvariant();
        if (s != "active")
        {
            rows.Add(("Status", Capital(StatusLine(p.Key, p.Status, p.PaidThroughUtc,
                nowUtc, graceDays, p.EndsUtc, p.RenewsUtc)), s is not ("" or "new")));
            return rows;
        }
        // A known renewal date means the plan renews by itself. Otherwise the end date is shown,
        // falling back to the paid-through date.
        if (p.RenewsUtc > DateTime.MinValue.AddYears(2))
        {
            var device = DevicesText(p.Androids, p.Pcs);
            if (device != null) rows.Add(("Devices", device, false));
            rows.Add(("Renews on", DateText.Mdy(p.RenewsUtc), false));
            rows.Add(("Auto-renewal", "On. It renews by itself until you cancel.", false));
        }
        else
        {
            DateTime end = p.EndsUtc > DateTime.MinValue.AddYears(2) ? p.EndsUtc : p.PaidThroughUtc;
            var device = DevicesText(p.Androids, p.Pcs);
            if (device != null) rows.Add(("Devices", device, false));
            // The end date is bold once the paid-through date has passed.
            rows.Add(("Ends on", DateText.Mdy(end), nowUtc > p.PaidThroughUtc));
            rows.Add(("Auto-renewal", "Off. Pro ends on the date above.", false));
        }
        return rows;
    }

    private static string Capital(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>What the plan is, in one line, from the saved state.</summary>
    internal static string StatusLine(string key, string status, DateTime paidThroughUtc,
        DateTime nowUtc, int graceDays, DateTime endsUtc = default, DateTime renewsUtc = default)
    {
        if (string.IsNullOrWhiteSpace(key)) return "Not activated";
        string s = (status ?? "").Trim().ToLowerInvariant();
        // Anything before year 3 counts as "no date", which covers both default and MinValue. With
        // no date, until is empty.
        string until = paidThroughUtc > DateTime.MinValue.AddYears(2)
            ? DateText.Mdy(paidThroughUtc) : "";
        if (s == "active")
            return nowUtc > paidThroughUtc
                ? $"Active (last confirmed through {until})"
                : $"Active. {PaidText(paidThroughUtc, endsUtc, renewsUtc)}";
        if (s == "ended") return "This plan has ended";
        if (s == "full") return "This plan is already on all the computers it covers";
        if (s == "wrongdevice") return "This plan isn't for Windows computers";
        if (s == "unknown") return "That plan wasn't found";
        return "Checking your plan…";
    }

    /// <summary>The sentence after "Active." — "renews on" when a renewal
    /// date is known, otherwise "ends on".</summary>
    internal static string PaidText(DateTime paidThroughUtc, DateTime endsUtc, DateTime renewsUtc)
    {
        // The same year-3 threshold as StatusLine. A renewal date wins over an end date, and the
        // paid-through date is the last fallback.
        if (renewsUtc > DateTime.MinValue.AddYears(2))
            return $"Renews on {DateText.Mdy(renewsUtc)}";
        DateTime end = endsUtc > DateTime.MinValue.AddYears(2) ? endsUtc : paidThroughUtc;
        return $"Ends on {DateText.Mdy(end)}";
    }

    /// <summary>For Diagnostics: the plainest true summary we have.</summary>
    public string StatusText => Enforcing ? _statusText : "not enforced";
    private int _androids = -1, _pcs = -1;          // -1 = never saved by this build
    private string _statusText = "not checked";

    /// <summary>Test keys, for wiring and demos. 1122 keeps protection on;
    /// 1120 takes it off the way a lapsed licence does. Only honoured while
    /// AllowTestKeys is on and no code server is configured.</summary>
    public const string DemoActiveKey = "1122";
    public const string DemoLapsedKey = "1120";

    private static bool TryDemoKey(AppConfig cfg, string key, out bool active)
    {
        active = false;
        // Test keys are ignored whenever a code server is available.
        if (!cfg.AllowTestKeys || ProCodes.Available(cfg)) return false;
        if (string.Equals(key, DemoActiveKey, StringComparison.OrdinalIgnoreCase)) { active = true; return true; }
        if (string.Equals(key, DemoLapsedKey, StringComparison.OrdinalIgnoreCase)) { active = false; return true; }
        return false;
    }

    // A short fixed timeout so a frozen server can't hang a check.
    private static readonly System.Net.Http.HttpClient Http = new()
    { Timeout = TimeSpan.FromSeconds(30) };

    private AppConfig _cfg;
    private readonly string _statePath;
    private System.Threading.Timer? _timer;
    private int _running;
    private DateTime _paidThroughUtc;   // last confirmed — drives the grace window
    private DateTime _endsUtc, _renewsUtc;
    private DateTime _firstRunUtc;
    private bool _isLapsed;

    public LicenseService(AppConfig cfg)
    {
        _cfg = cfg;
        _statePath = Path.Combine(Log.Dir, "license.dat");
        LoadState();
        // A test key decides the state on its own and ignores the saved date.
        if (Enforcing && TryDemoKey(_cfg, _cfg.LicenseKey, out bool demoOk))
            _isLapsed = !demoOk;                        // decided by the test key, not the cache
        else
            _isLapsed = Enforcing && (NoCodeYet ||      // no code yet = needs sign-in, same as a lapse
                        DateTime.UtcNow > _paidThroughUtc.AddDays(Math.Max(0, _cfg.LicenseGraceDays)));
        if (Enforcing && NoCodeYet) _statusText = "no activation code yet";
    }

    public void Start()
    {
        if (!Enforcing) { Log.Info("Licensing not enforced."); return; }
        int hours = Math.Max(1, _cfg.UpdateCheckIntervalHours);
        // The first check runs 10 seconds after Start, then repeats on the interval. An interval
        // below 1 hour, including 0, becomes 1 hour.
        _timer = new System.Threading.Timer(_ => CheckNow(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromHours(hours));
    }

    public void CheckNow()
    {
        if (!Enforcing) return;
        // A call made while a check is running returns without queueing another.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;   // one at a time
        _ = Task.Run(() =>
        {
            try { DoCheck(); }
            catch (Exception ex) { Log.Error("license check: " + ex.Message); }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    /// <summary>For the "Check my license now" button and the tray: check,
    /// bypassing nothing, and describe the result in plain words.</summary>
    public string CheckNowDescribe()
    {
        if (!Enforcing)
            return "This computer doesn't require a subscription — protection is on.";
        // This runs on the caller's thread and can block for up to 30 seconds per request.
        try { DoCheck(); } catch (Exception ex) { Log.Error("license check (ui): " + ex.Message); }

        if (TryDemoKey(_cfg, _cfg.LicenseKey, out bool demoOk))
            return demoOk ? "Test license is ACTIVE — protection is on."
                          : "Test license shows LAPSED — protection is paused.";
        // A server reason takes priority over the generic lapse wording.
        if (_isLapsed && Problem != null) return Problem;
        if (_isLapsed && NoCodeYet) return "Sign in to turn protection on.";
        if (_isLapsed)
            return "Your subscription is PAST DUE — protection is paused. " +
                   "Please renew to turn it back on.";
        // default(DateTime) is MinValue. Either way no date is known, so none is shown.
        string until = _paidThroughUtc == default || _paidThroughUtc == DateTime.MinValue
            ? "" : DateText.Mdy(_paidThroughUtc);
        // This depends on _statusText starting with "unverified", as set in the outage branches of
        // DoCheck and DoCheckCode.
        if (_statusText.StartsWith("unverified", StringComparison.OrdinalIgnoreCase))
            return until.Length > 0
                ? $"Couldn't reach the license server. Protection stays on through {until} while we keep checking."
                : "Couldn't reach the license server right now. CyraTo Pro will keep checking automatically.";
        return until.Length > 0
            ? $"Subscription is ACTIVE.\n\n{PaidText(_paidThroughUtc, _endsUtc, _renewsUtc)}."
            : "Subscription is ACTIVE — protection is on.";
    }

    private void DoCheck()
    {
        if (TryDemoKey(_cfg, _cfg.LicenseKey, out bool active))
        {
            // An active test key is paid a year ahead. A lapsed one is set to MinValue.
            _paidThroughUtc = active ? DateTime.UtcNow.AddYears(1) : DateTime.MinValue;
            _statusText = active ? "TEST key — active" : "TEST key — lapsed";
            bool nowLapsed = !active;
            if (nowLapsed && !_isLapsed) { _isLapsed = true; Lapsed?.Invoke(); }
            else if (!nowLapsed && _isLapsed) { _isLapsed = false; Restored?.Invoke(); }
            return;
        }

        // With no code entered, the device stays locked and nothing is asked of the server.
        if (NoCodeYet)                                  // a real server, but no code typed yet
        {
            _paidThroughUtc = DateTime.MinValue;
            _statusText = "no activation code yet";
            Problem = null;
            if (!_isLapsed) { _isLapsed = true; Lapsed?.Invoke(); }
            return;
        }

        if (CodeMode) { DoCheckCode(); return; }        // an activation code

        // Starts from the last confirmed date, so any throw before the save below leaves the grace
        // window counting from that date.
        DateTime effective = _paidThroughUtc;
        try
        {
            string url = !string.IsNullOrWhiteSpace(_cfg.LicenseUrl)
                ? _cfg.LicenseUrl
                : _cfg.UpdateBaseUrl.TrimEnd('/') + "/licenses/" + Uri.EscapeDataString(_cfg.LicenseKey) + ".json";
            var body = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();

            if (!string.IsNullOrWhiteSpace(_cfg.UpdatePublicKeyPem))
            {
                var sig = Http.GetByteArrayAsync(url + ".sig").GetAwaiter().GetResult();
                if (!Crypto.VerifyRsaSha256(body, sig, _cfg.UpdatePublicKeyPem))
                    throw new InvalidOperationException("license signature invalid");
            }
            else
                Log.Warn("license: no UpdatePublicKeyPem set — license is unsigned and spoofable. Set a key for real enforcement.");

            // The signature is checked over the raw bytes, BOM included. The BOM is stripped only
            // afterwards, for the parser.
            var info = JsonSerializer.Deserialize<LicenseInfo>(Bytes.StripBom(body),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new InvalidOperationException("license unparseable");

            // A validly signed file for another key can't be used under this key.
            if (!string.Equals(info.Key, _cfg.LicenseKey, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("license key mismatch");

            DateTime paidThrough = ParseDate(info.Expires);
            bool valid = info.Status.Trim().Equals("active", StringComparison.OrdinalIgnoreCase)
                         && DateTime.UtcNow <= paidThrough;
            effective = valid ? paidThrough : DateTime.UtcNow;
            SaveState(effective, info.Status);
            _statusText = valid ? $"active. Ends on {DateText.Mdy(paidThrough)}" : $"{info.Status} — lapsing";
            Log.Info("license: " + _statusText);
        }
        catch (Exception ex)
        {
            // Unreachable or unverifiable: keep the last known date.
            Log.Warn("license check could not validate: " + ex.Message);
            // effective is not touched here and nothing is saved, so the grace window keeps
            // running from the last confirmed date.
            _statusText = $"unverified — using last known (through " +
                          $"{DateText.Mdy(_paidThroughUtc.AddDays(Math.Max(0, _cfg.LicenseGraceDays)))})";
        }

        _paidThroughUtc = effective;
        // A negative grace setting counts as 0. For example, with 7 grace days the device lapses 7
        // days after the effective date.
        bool nowLapsed2 = DateTime.UtcNow > effective.AddDays(Math.Max(0, _cfg.LicenseGraceDays));
        if (nowLapsed2 && !_isLapsed) { _isLapsed = true; Lapsed?.Invoke(); }
        else if (!nowLapsed2 && _isLapsed) { _isLapsed = false; Restored?.Invoke(); }
    }

    /// <summary>Code mode. A device that can't reach the server keeps
    /// protection through the grace window the same way the licence-key
    /// path does.</summary>
    private void DoCheckCode()
    {
        string code = ProCodes.Normalize(_cfg.LicenseKey)!;
        var (result, a) = ProCodes.Ask(_cfg, code);

        DateTime effective = _paidThroughUtc;
        // The channel choice is only changed on a definite answer, so an outage leaves it as it
        // was. Early counts only while the code is Good.
        if (result != ProCodes.Result.Unreachable) UpdateChannel.Remember(result == ProCodes.Result.Good && a.Early);
        switch (result)
        {
            case ProCodes.Result.Good:
                // Server times are Unix epoch milliseconds.
                effective = DateTimeOffset.FromUnixTimeMilliseconds(a.ValidUntilMs).UtcDateTime;
                // A zero time means the server sent no date. default is then read as "absent" by
                // the display code.
                _endsUtc = a.EndsAtMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(a.EndsAtMs).UtcDateTime : default;
                _renewsUtc = a.RenewsAtMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(a.RenewsAtMs).UtcDateTime : default;
                _androids = a.Androids; _pcs = a.Pcs;
                // SaveState writes _endsUtc, _renewsUtc, _androids and _pcs from the fields. They
                // are set just above so this save carries the new values.
                SaveState(effective, "active");
                _statusText = $"active. {PaidText(effective, _endsUtc, _renewsUtc)}";
                Problem = null;
                break;
            case ProCodes.Result.Unreachable:
                _statusText = $"unverified, using last known (through {DateText.Mdy(_paidThroughUtc.AddDays(Math.Max(0, _cfg.LicenseGraceDays)))})";
                break;
            case ProCodes.Result.Ended:
                effective = a.ValidUntilMs > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(a.ValidUntilMs).UtcDateTime
                    : DateTime.UtcNow;
                SaveState(effective, "ended");          // across a restart, "ended" can't be forgotten
                _statusText = "this code has run out";
                Problem = ProCodes.Say(result);
                break;
            default:                                    // full, unknown, or wrongdevice:
                effective = DateTime.MinValue;          // locked now — these are an answer, not an outage
                // The lowercased enum name is what gets saved ("full", "wrongdevice", "unknown").
                // NeedsActivation and StatusLine match those exact strings, so renaming an enum
                // member changes what a restart reads back.
                SaveState(effective, result.ToString().ToLowerInvariant());
                _statusText = result switch
                {
                    ProCodes.Result.Full => "this code is full",
                    ProCodes.Result.WrongDevice => "this code isn't for Windows PCs",
                    _ => "this code wasn't found"
                };
                Problem = ProCodes.Say(result);
                break;
        }

        Log.Info("license (code): " + _statusText);
        _paidThroughUtc = effective;
        // Full, WrongDevice and Unknown lapse at once with no grace window. Ended is left out, so
        // an ended code still keeps the grace window after its valid-until date.
        bool nowLapsed = result is ProCodes.Result.Full or ProCodes.Result.WrongDevice
            or ProCodes.Result.Unknown || DateTime.UtcNow > effective.AddDays(Math.Max(0, _cfg.LicenseGraceDays));
        if (nowLapsed && !_isLapsed) { _isLapsed = true; Lapsed?.Invoke(); }
        else if (!nowLapsed && _isLapsed) { _isLapsed = false; Restored?.Invoke(); }
    }

    private static DateTime ParseDate(string s)
    {
        if (DateTime.TryParse(s, null,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var d))
            return s.Length <= 10 ? d.Date.AddDays(1).AddSeconds(-1) : d;   // date-only = whole day
        return DateTime.MinValue;
    }

    /// <summary>
    /// One-shot validity check of a key that trusts nothing cached: it asks
    /// now, with no grace window. An unreachable server reads as Unreachable.
    /// </summary>
    public static LicenseCheck ValidateKeyOnce(AppConfig cfg, string key)
    {
        // Test keys answer without any network call.
        if (TryDemoKey(cfg, key, out bool demoOk)) return demoOk ? LicenseCheck.Active : LicenseCheck.Inactive;   // only while test keys are honoured
        if (ProCodes.Available(cfg) && ProCodes.Normalize(key) is { } code)
            return ProCodes.Ask(cfg, code).result switch
            {
                ProCodes.Result.Good => LicenseCheck.Active,
                ProCodes.Result.Ended => LicenseCheck.Inactive,
                ProCodes.Result.Full => LicenseCheck.Full,
                ProCodes.Result.WrongDevice => LicenseCheck.WrongDevice,
                ProCodes.Result.Unknown => LicenseCheck.Unknown,
                _ => LicenseCheck.Unreachable
            };
        try
        {
            string url = !string.IsNullOrWhiteSpace(cfg.LicenseUrl)
                ? cfg.LicenseUrl
                : cfg.UpdateBaseUrl.TrimEnd('/') + "/licenses/" + Uri.EscapeDataString(key) + ".json";
            var body = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            if (!string.IsNullOrWhiteSpace(cfg.UpdatePublicKeyPem))
            {
                var sig = Http.GetByteArrayAsync(url + ".sig").GetAwaiter().GetResult();
                // A bad signature is a definite no (Inactive), not an outage.
                if (!Crypto.VerifyRsaSha256(body, sig, cfg.UpdatePublicKeyPem)) return LicenseCheck.Inactive;
            }
            var info = JsonSerializer.Deserialize<LicenseInfo>(
                Bytes.StripBom(body),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A null body or a file for another key counts as Inactive rather than Unreachable.
            if (info == null || !string.Equals(info.Key, key, StringComparison.OrdinalIgnoreCase))
                return LicenseCheck.Inactive;
            return info.Status.Trim().Equals("active", StringComparison.OrdinalIgnoreCase)
                   && DateTime.UtcNow <= ParseDate(info.Expires)
                   ? LicenseCheck.Active : LicenseCheck.Inactive;
        }
        catch { return LicenseCheck.Unreachable; }
    }

    private void LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                var st = JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath));
                if (st != null)
                {
                    _firstRunUtc = st.FirstRunUtc == default ? DateTime.UtcNow : st.FirstRunUtc;
                    // State with no saved date starts its grace from the first run.
                    _paidThroughUtc = st.PaidThroughUtc == default ? _firstRunUtc : st.PaidThroughUtc;
                    _endsUtc = st.EndsUtc; _renewsUtc = st.RenewsUtc;
                    _androids = st.Androids; _pcs = st.Pcs;
                    _statusText = string.IsNullOrEmpty(st.Status) ? "not checked" : st.Status;
                    return;
                }
            }
        }
        catch (Exception ex) { Log.Error("license state load: " + ex.Message); }

        // A missing or unreadable file is replaced by a fresh one, with grace counted from now.
        _firstRunUtc = DateTime.UtcNow;
        _paidThroughUtc = DateTime.UtcNow;            // fresh install = in grace
        SaveState(_paidThroughUtc, "new");
    }

    private void SaveState(DateTime paidThrough, string status)
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            var st = new State
            {
                PaidThroughUtc = paidThrough, FirstRunUtc = _firstRunUtc,
                Status = status, EndsUtc = _endsUtc, RenewsUtc = _renewsUtc,
                Androids = _androids, Pcs = _pcs
            };
            // A failed write is only logged. The in-memory state stays, but a restart won't see
            // it.
            File.WriteAllText(_statePath, JsonSerializer.Serialize(st));
        }
        catch (Exception ex) { Log.Error("license state save: " + ex.Message); }
    }

    public void Dispose()
    {
        // Dispose only stops the timer. A check already running can still finish.
        try { _timer?.Dispose(); } catch { }
    }

    private sealed class State
    {
        public DateTime PaidThroughUtc { get; set; }
        public DateTime FirstRunUtc { get; set; }
        public DateTime EndsUtc { get; set; }
        public DateTime RenewsUtc { get; set; }
        public string Status { get; set; } = "";
        public int Androids { get; set; } = -1;
        public int Pcs { get; set; } = -1;
    }
}
