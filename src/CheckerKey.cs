using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScamCheckPro
{
    /// <summary>
    /// This computer's own checker key - the credential it asks the checking server with.
    ///
    /// The server hands each computer its own key when asked (<c>POST /enroll</c>), identified by the key the installer
    /// gave out. The key is kept in the shared folder when written by an elevated process, otherwise in the user's own
    /// folder; both are looked in.
    /// </summary>
    internal static class CheckerKey
    {
        /// <summary>
        /// The same file name in both folders. Stored tries the shared copy first.
        /// </summary>
        static string SharedFile => Path.Combine(Log.Dir, "checker-key.txt");
        static string UserFile   => Path.Combine(Log.UserDir, "checker-key.txt");

        // 8-40 characters, a dot, 20-100 characters.
        static readonly Regex PcKey = new(@"^[a-z0-9]{8,40}\.[A-Za-z0-9_-]{20,100}$", RegexOptions.Compiled);

        /// <summary>
        /// Surrounding whitespace is allowed. The key has exactly one dot: 8–40 lowercase letters
        /// or digits, then 20–100 letters, digits, "_" or "-".
        /// </summary>
        internal static bool IsPcKey(string? t) => !string.IsNullOrWhiteSpace(t) && PcKey.IsMatch(t.Trim());

        /// <summary>The key itself - what the installer handed out if that is already a per-computer key, else the stored one, else what was given.</summary>
        public static string? Token(AppConfig cfg)
        {
            string given = (cfg.CheckEndpointToken ?? "").Trim();
            // A per-computer key from the installer wins over anything issued afterwards.
            if (IsPcKey(given)) return given;
            // With nothing stored, the given value is returned even when it is not a per-computer
            // key or is empty.
            return Stored() ?? given;
        }

        /// <summary>The part before the dot - the per-device identity. Null if there is no per-computer key.</summary>
        public static string? Id(AppConfig cfg)
        {
            string? t = Token(cfg);
            // Neither half of the pattern allows a dot, so the first dot is the only one.
            return IsPcKey(t) ? t![..t!.IndexOf('.')] : null;
        }

        static string? Stored()
        {
            foreach (string f in new[] { SharedFile, UserFile })
            {
                // A file that is unreadable or holds anything else is skipped, and the shared copy
                // wins when both are valid.
                try { if (!File.Exists(f)) continue; string t = File.ReadAllText(f).Trim(); if (IsPcKey(t)) return t; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Make sure this computer has its own key, asking the server if it does not (at most once every ten minutes unless
        /// forced). Returns whether there is one now - and if there is not, the given key is used instead.
        /// </summary>
        public static bool Ensure(AppConfig cfg, bool force = false)                  // force: ask again without waiting
        {
            if (string.IsNullOrWhiteSpace(cfg.CheckEndpointUrl)) return false;

            // Without force, any stored key counts as enough.
            if (!force && Stored() != null) return true;

            string given = (cfg.CheckEndpointToken ?? "").Trim();
            // True only when the given key is itself a per-computer key.
            if (given.Length == 0 || IsPcKey(given)) return IsPcKey(given);   // nothing to enroll with, or already a per-computer key

            lock (Gate)
            {
                // The time is recorded before the request, so a failed or slow request still
                // starts the ten minutes. Force skips the wait but still records the time.
                if (!force && DateTime.UtcNow - _lastTry < TimeSpan.FromMinutes(10)) return false;
                _lastTry = DateTime.UtcNow;
            }

            try
            {
                // The trailing slash is trimmed, so a URL with or without one gives a single
                // "/enroll".
                using var req = new HttpRequestMessage(HttpMethod.Post, cfg.CheckEndpointUrl!.Trim().TrimEnd('/') + "/enroll");
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");   // empty object: identified by the header
                req.Headers.TryAddWithoutValidation("X-ScamCheckPro-Token", given);

                using var rsp = Http.Send(req);
                if (!rsp.IsSuccessStatusCode) { Log.Info($"Checker key: not issued (HTTP {(int)rsp.StatusCode})."); return false; }

                using var doc = JsonDocument.Parse(rsp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // A "key" that is not a string makes GetString throw, which ends in the catch
                // below. A JSON null gives "".
                string key = doc.RootElement.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                if (!IsPcKey(key)) return false;

                // A failed save is only logged, so true is still returned even though no key may
                // be stored.
                Save(key);
                // Only the part before the dot is logged.
                Log.Info($"Checker key issued for this computer (ID {key[..key.IndexOf('.')]}).");
                return true;
            }
            catch (Exception ex) { Log.Error("checker key: " + ex.Message); return false; }
        }

        /// <summary>
        /// Drop the stored key and clear the wait between tries, so the next <see cref="Ensure"/> asks for a new one at once.
        /// </summary>
        public static void Forget()
        {
            foreach (string f in new[] { SharedFile, UserFile })
                try { if (File.Exists(f)) File.Delete(f); } catch { }

            // MinValue lets the next Ensure skip the ten-minute wait.
            lock (Gate) _lastTry = DateTime.MinValue;
        }

        static void Save(string key)
        {
            // An elevated process writes the shared copy; otherwise the user's own.
            string file = ProcInfo.IsElevated() ? SharedFile : UserFile;
            // Overwrites any key already in that file.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, key); }
            catch (Exception ex) { Log.Error("checker key save: " + ex.Message); }
        }

        static readonly object Gate = new();
        static DateTime       _lastTry = DateTime.MinValue;

        /// <summary>
        /// One shared client. Its 10 s timeout bounds each enroll attempt and surfaces as an
        /// exception caught in Ensure.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    }
}
