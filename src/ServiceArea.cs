/*
 * Keeps a cached answer to whether the configured location lies inside the served area, and uses
 * it to choose between offering the business's phone and help options or pointing the user to a
 * trusted person. A config mode of "inside" or "outside" settles the answer with no file or
 * network access. In auto mode the status is loaded once from area.json, renewed by Refresh
 * through an HTTP GET, and written back by Save. Gate guards the shared fields, because Refresh
 * runs on a worker thread while the text helpers read the status elsewhere.
 */
using System.Text.Json;
using static ScamCheckPro.Log;

namespace ScamCheckPro;

/// <summary>Are we close to the area the tech serves? Drives the help options. Call <see cref="Refresh"/> on worker code.</summary>
internal static class ServiceArea
{
    /// <summary>
    /// Guards _status, _checkedUtc and _loaded; the lock is held only briefly and never during the
    /// HTTP call.
    /// </summary>
    static readonly object Gate = new();
    static AreaStatus _status = AreaStatus.Unknown;
    static DateTime _checkedUtc = DateTime.MinValue;
    static bool _loaded;
    /// <summary>
    /// One shared client with an 8-second timeout; a slow checker ends in an exception that Refresh
    /// logs.
    /// </summary>
    static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    const string TrustedPerson = "a family member or someone you trust";

    /// <summary>Fires from the background thread when the status actually changes.</summary>
    public static event Action? Changed;

    static string FilePath => Path.Combine(Dir, "area.json");

    /// <summary>True when the popup should offer its full help options (fix-it buttons, a call to us).</summary>
    public static bool Local(AppConfig cfg)
    {
        // Turning help options off wins even over a forced "inside" mode.
        if (!cfg.ShowHelpOptions) return false;
        // A null mode means "auto", and so does any value other than "inside" or "outside"; "
        // Inside " normalises to "inside".
        var mode = (cfg.ServiceAreaMode ?? "auto").Trim().ToLowerInvariant();
        // Configs may force the answer without any network call.
        if (mode == "inside") return true;
        if (mode == "outside") return false;
        EnsureLoaded();
        lock (Gate) return _status == AreaStatus.Inside;
    }

    /// <summary>
    /// Unlike Local, this ignores ShowHelpOptions, so it can report Inside while Local returns
    /// false.
    /// </summary>
    public static AreaStatus Status(AppConfig cfg)
    {
        var mode = (cfg.ServiceAreaMode ?? "auto").Trim().ToLowerInvariant();
        if (mode == "inside") return AreaStatus.Inside;
        if (mode == "outside") return AreaStatus.Outside;
        EnsureLoaded();
        lock (Gate) return _status;
    }

    /// <summary>The configured business name, otherwise the default one.</summary>
    public static string Biz(AppConfig cfg) =>
        !string.IsNullOrWhiteSpace(cfg.BusinessName) ? cfg.BusinessName! : "Nearby Computer Helpers";

    /// <summary>Who to call: our number inside the service area, otherwise someone trusted.</summary>
    public static string CallLine(AppConfig cfg, string lead = "Questions? Call") =>
        Local(cfg)
            ? $"{lead} {Biz(cfg)}: {cfg.BusinessPhone}"
            : "Not sure? Ask a family member or someone you trust.";

    public static string CallUs(AppConfig cfg) =>
        Local(cfg) ? $"call {Biz(cfg)} at {cfg.BusinessPhone}" : "call a family member or someone you trust";

    public static string CallUsShort(AppConfig cfg) =>
        Local(cfg) ? "call us" : "talk to someone you trust";

    /// <summary>
    /// Reads the saved file at most once per process: _loaded is set first, so a missing, empty or
    /// corrupt file is not retried and leaves Unknown with a MinValue check time.
    /// </summary>
    static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
                if (saved == null) return;
                // An unknown status name becomes Unknown, and an unreadable time becomes MinValue,
                // which makes the next Refresh pass its age gates.
                _status = Enum.TryParse<AreaStatus>(saved.Status, out var s) ? s : AreaStatus.Unknown;
                // RoundtripKind keeps the UTC kind of the "o" string that Save writes.
                _checkedUtc = DateTime.TryParse(saved.CheckedUtc, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var c) ? c : DateTime.MinValue;
            }
            catch (Exception ex) { Error("area load: " + ex.Message); }
        }
    }

    /// <summary>Ask the checker (worker thread). A saved answer is reused until it goes stale.</summary>
    public static void Refresh(AppConfig cfg, bool force = false)
    {
        try
        {
            var mode = (cfg.ServiceAreaMode ?? "auto").Trim().ToLowerInvariant();
            // Forced modes and disabled help options never reach the network.
            if (mode is "inside" or "outside" || !cfg.ShowHelpOptions) return;
            EnsureLoaded();
            AreaStatus before;
            lock (Gate)
            {
                before = _status;
                var age = DateTime.UtcNow - _checkedUtc;
                if (!force)
                {
                    // A known answer is 1 call a week; otherwise try again in an hour.
                    if (_status != AreaStatus.Unknown && age < TimeSpan.FromDays(7)) return;
                    if (_status == AreaStatus.Unknown && age < TimeSpan.FromHours(1)) return;
                }
                // Stamped before the request so a failed attempt still counts: an Unknown status
                // then waits an hour, a stale known one another week, and a second concurrent
                // caller sees a fresh age and returns.
                _checkedUtc = DateTime.UtcNow;
            }
            // ServiceAreaUrl is used as given; otherwise CheckEndpointUrl loses its trailing
            // slashes and gains "/area", so "base/" becomes "base/area".
            var url = !string.IsNullOrWhiteSpace(cfg.ServiceAreaUrl)
                ? cfg.ServiceAreaUrl!.Trim()
                : !string.IsNullOrWhiteSpace(cfg.CheckEndpointUrl)
                    ? cfg.CheckEndpointUrl!.Trim().TrimEnd('/') + "/area"
                    : "";
            if (url.Length == 0) { Warn("Service area: no checker address configured — help options stay hidden."); return; }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The radius is at least 1 mile plus a margin that is never negative: miles 0 and
            // margin 5 give 6, miles 10 and margin -3 give 10.
            var miles = Math.Max(1d, cfg.ServiceAreaMiles) + Math.Max(0d, cfg.ServiceAreaIpMarginMiles);
            // Uses "&" if the URL already has a query, and invariant culture so decimals always
            // use a dot.
            var q = url + (url.Contains('?') ? "&" : "?")
                    + "lat=" + cfg.ServiceAreaLat.ToString(inv) + "&lon=" + cfg.ServiceAreaLon.ToString(inv)
                    + "&miles=" + miles.ToString(inv);
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, q);
            if (!string.IsNullOrWhiteSpace(cfg.CheckEndpointToken))
                req.Headers.TryAddWithoutValidation("X-ScamCheckPro-Token", cfg.CheckEndpointToken);
            using var resp = Http.Send(req);
            // A failed response leaves the previous status in place.
            if (!resp.IsSuccessStatusCode) { Warn($"Service area check HTTP {(int)resp.StatusCode}."); return; }
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStream());
            var root = doc.RootElement;
            // Only a JSON literal true counts; a missing property, "true" as a string, or 1 all
            // read as false. When known is false the answer is Unknown whatever near says.
            var known = root.TryGetProperty("known", out var kv) && kv.ValueKind == JsonValueKind.True;
            var near = root.TryGetProperty("near", out var nv) && nv.ValueKind == JsonValueKind.True;
            var after = known ? (near ? AreaStatus.Inside : AreaStatus.Outside) : AreaStatus.Unknown;
            lock (Gate) { _status = after; _checkedUtc = DateTime.UtcNow; }
            // Runs after the lock is released; Save takes its own snapshot.
            Save();
            Info("Service area check: " + after + ".");
            // Raised outside the lock, and handler exceptions are swallowed so they are not logged
            // as a failed check.
            if (after != before) { try { Changed?.Invoke(); } catch { } }
        }
        catch (Exception ex) { Error("Service area check: " + ex.Message); }
    }

    static void Save()
    {
        try
        {
            Saved snap;
            lock (Gate) snap = new Saved { Status = _status.ToString(), CheckedUtc = _checkedUtc.ToString("o") };
            // Without elevation nothing is written, so the answer lasts only for this process.
            if (!ProcInfo.IsElevated()) return;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(snap));
        }
        catch { }
    }

    /// <summary>
    /// Stores the status as its enum name and the check time as a round-trip "o" string.
    /// </summary>
    sealed class Saved
    {
        public string Status { get; set; } = "Unknown";
        public string CheckedUtc { get; set; } = "";
    }
}
