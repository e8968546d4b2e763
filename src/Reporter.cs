using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ScamCheckPro;

/// <summary>
/// The customer-facing "Send for help" flow. Takes a screenshot, gathers the
/// warning details, asks first, and then delivers a ready-to-send report — here,
/// into the business's own inbox via the support Worker. If that can't get through,
/// it falls back to a clear message so nothing is silently lost.
///
/// Plain language only everywhere a customer can see it. No "malware", no "incident",
/// no "scammer" — this is "warning", "for help", "risky page".
/// </summary>
internal static class Reporter
{
    /// <summary>
    /// One shared client for every send; the 60 s timeout bounds each blocking request, including
    /// queued retries.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static void SendInteractive(Form owner, AppConfig cfg, string kind, string subject, IEnumerable<string> reasons)
    {
        // A fixed name stands in when no report address is set, so the question always names a
        // destination.
        var where = string.IsNullOrWhiteSpace(cfg.ReportEmail) ? "BelleZa Techs" : cfg.ReportEmail;
        var answer = MessageBox.Show(owner,
            "This will take a picture of your screen and send it, along with details " +
            "about this warning, to " + where + " so we can help.\n\n" +
            "Do you want to send it now?",
            cfg.BusinessName + " — Send for help", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Anything but Yes returns before the window is hidden or the screen captured, so
        // declining leaves nothing behind.
        if (answer != DialogResult.Yes) return;

        // Hide our window for the shot so we don't just capture the warning itself.
        bool wasVisible = owner.Visible;
        if (wasVisible) owner.Visible = false;

        // Capture, report building and the network send all run off the UI thread. Post blocks
        // until a response or the timeout, and would freeze the form if run here.
        Task.Run(() =>
        {
            // 250 ms gives the desktop time to repaint the area the hidden form covered before the
            // capture.
            Thread.Sleep(250); // let the window actually disappear

            byte[] shot;
            // A failed capture still sends the details with an empty screenshot; Post and Deliver
            // skip the image when the array is empty.
            try { shot = CaptureScreenshotJpeg(); }
            catch (Exception e) { Log.Error("capture: " + e.Message); shot = Array.Empty<byte>(); }

            string info = BuildInfo(cfg, kind, subject, reasons);
            (bool ok, string message) = Deliver(cfg, kind, subject, shot, info);

            // If the form has no handle by now, the result dialog is dropped. The report has
            // already been sent, queued or saved by this point.
            if (owner.IsHandleCreated)
                owner.BeginInvoke(new Action(() =>
                {
                    // Visibility is restored only if this method hid it, so a form that was
                    // already hidden stays hidden.
                    if (wasVisible) { owner.Visible = true; try { Native.KeepOnTop(owner.Handle); } catch { } }
                    MessageBox.Show(owner, message, cfg.BusinessName + " — Send for help",
                        MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }));
        });
    }

    // ---- capture ----

    /// <summary>
    /// Captures the whole desktop as a JPEG and returns the bytes.
    /// </summary>
    private static byte[] CaptureScreenshotJpeg()
    {
        // VirtualScreen spans every monitor. Left and Top can be negative when a monitor sits left
        // of or above the primary, which is why they are the copy source.
        var screen = SystemInformation.VirtualScreen;
        using var bmp = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(screen.Left, screen.Top, 0, 0, screen.Size);

        // Scale down a little so the email isn't huge.
        Bitmap send = bmp;
        Bitmap? resized = null;
        // Only the width is capped, and the height scales by the same factor to keep the shape.
        // For example, 3840×1080 gives a scale of 0.6667 and an image of 2560×720.
        if (screen.Width > 2560)
        {
            double scale = 2560.0 / screen.Width;
            // Math.Max keeps a very thin screen from scaling to a zero-sized bitmap, which would
            // throw.
            int w = Math.Max(1, (int)(screen.Width * scale));
            int h = Math.Max(1, (int)(screen.Height * scale));
            resized = new Bitmap(w, h);
            using var rg = Graphics.FromImage(resized);
            rg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            rg.DrawImage(bmp, 0, 0, w, h);
            send = resized;
        }

        using var ms = new MemoryStream();
        try
        {
            // If no JPEG encoder is registered, First throws and the catch below saves at default
            // quality.
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var encParams = new EncoderParameters(1);
            encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 72L);
            send.Save(ms, jpeg, encParams);
        }
        catch
        {
            send.Save(ms, ImageFormat.Jpeg);
        }
        finally { resized?.Dispose(); }

        // ToArray copies the buffer, so the bytes stay valid after the stream is disposed.
        return ms.ToArray();
    }

    private static string BuildInfo(AppConfig cfg, string kind, string subject, IEnumerable<string> reasons)
    {
        string fgExe = "", fgTitle = "";
        // This runs after our form was hidden, so the foreground window is usually the one the
        // customer was looking at. If the lookup fails, both fields stay blank and the report is
        // still built.
        try { var h = Native.GetForegroundWindow(); fgExe = Native.GetProcessName(h); fgTitle = Native.GetWindowTitle(h); }
        catch { }

        var sb = new StringBuilder();
        sb.AppendLine("BelleZa Scam Check Pro report");
        sb.AppendLine("=================");
        sb.AppendLine($"When:        {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({TimeZoneInfo.Local.StandardName})");
        sb.AppendLine($"Type:        {kind}");
        if (!string.IsNullOrWhiteSpace(subject)) sb.AppendLine($"Subject:     {subject}");
        // A null reasons list is treated as no warning signs, and the line is left out.
        var reasonList = reasons?.ToList() ?? new List<string>();
        if (reasonList.Count > 0) sb.AppendLine($"Warning signs: {string.Join("; ", reasonList)}");
        sb.AppendLine($"Window:      {fgExe}  |  {fgTitle}");
        sb.AppendLine();
        sb.AppendLine($"Business:    {cfg.BusinessName}");
        var person = AlertEmails.PersonName(cfg);
        if (person.Length > 0) sb.AppendLine($"Name:        {person}");
        sb.AppendLine($"Computer:    {AlertEmails.ComputerLabel(cfg)}");
        sb.AppendLine($"App version: {UpdateService.CurrentVersion}");
        try
        {
            // The actual computer name (from Windows), in addition to whatever a
            // family member chose to call it — so support can pick it out of the inbox.
            sb.AppendLine($"Windows name:{Environment.MachineName}  (user {Environment.UserName})");
            sb.AppendLine($"OS:          {Environment.OSVersion}");
        }
        catch { }
        return sb.ToString();
    }

    // ---- delivery ----

    private static (bool ok, string message) Deliver(AppConfig cfg, string kind, string subject, byte[] shot, string info)
    {
        // The word "us" stands in for a missing address in the customer message.
        string where = string.IsNullOrWhiteSpace(cfg.ReportEmail) ? "us" : cfg.ReportEmail;

        // 1) Send straight to the business's inbox via the support Worker.
        if (!string.IsNullOrWhiteSpace(cfg.ReportUrl))
        {
            // Post is called directly, not PostBundle, because QueuedMessage needs Reached and
            // Detail.
            var post = Post(cfg, cfg.ReportUrl, cfg.BusinessName, AlertEmails.Tag(cfg), cfg.ReportEmail,
                            kind, subject, info, shot);
            if (post.Ok)
            {
                Log.Info("report sent to server.");
                return (true, $"Sent to {where}. Thank you — we'll take a look. " +
                              $"If it's urgent, call {cfg.BusinessPhone}.");
            }

            // Never make a customer chase up a failure: keep the report and retry on
            // its own later. Only say "something went wrong" if even that can't happen.
            if (Enqueue(cfg, kind, subject, info, shot))
                return (false, QueuedMessage(cfg, post));
        }

        // 2) Couldn't get through — save it in their own folder and say exactly where.
        try
        {
            // Reached when no ReportUrl is set or the report could not be queued.
            string folder = Path.Combine(Log.UserDir, "Reports",
                "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(folder);
            // With an empty screenshot, only info.txt is written.
            if (shot.Length > 0) File.WriteAllBytes(Path.Combine(folder, "screenshot.jpg"), shot);
            File.WriteAllText(Path.Combine(folder, "info.txt"), info);
            Log.Info("report saved locally: " + folder);
            return (false, $"Saved on this computer:\n\n{folder}\n\n" +
                           $"Please call {cfg.BusinessPhone} — we can collect it when we connect.");
        }
        catch (Exception e)
        {
            Log.Error("report save: " + e.Message);
            return (false, "Sorry, the report couldn't be created. Please call " + cfg.BusinessPhone + " for help.");
        }
    }

    /// <summary>Background report — no screenshot, no dialogs, never blocks the UI. Use for family alerts.</summary>
    ///
    /// <para>
    /// <paramref name="to"/> overrides the destination for this one report. A family alert
    /// aimed at the computer's "Extra alert email" must not go to
    /// <c>cfg.ReportEmail</c> — that's the business owner, who didn't ask for it. See
    /// <see cref="AlertEmails"/>.
    ///
    /// <paramref name="onBody"/> receives the decoded response body on success.
    /// </para>
    public static Task SendSilent(AppConfig cfg, string kind, string subject, string info,
                                  string? to, string? cc,
                                  Action<string>? onBody = null) =>
    Task.Run(() =>
    {
        try
        {
            // With no ReportUrl the alert is only logged, not queued. FlushQueue also returns
            // early in that case, so a queued copy would never be sent.
            if (string.IsNullOrWhiteSpace(cfg.ReportUrl)) { Log.Warn("family alert not sent: ReportUrl is empty."); return; }
            // A blank to falls back to the business address. The chosen destination is also what
            // gets queued on failure.
            var dest = string.IsNullOrWhiteSpace(to) ? cfg.ReportEmail : to;
            if (PostBundle(cfg, cfg.ReportUrl, cfg.BusinessName, AlertEmails.Tag(cfg),
                           dest, kind, subject, info, Array.Empty<byte>(), cc, onBody))
            {
                Log.Info("alert sent: " + kind + " - " + subject);
                return;
            }

            // Never drop a family/safety alert because the network blipped or the
            // Worker hiccupped. Queue it and let FlushQueue retry — same as the
            // customer's "Send for help" path above.
            Enqueue(cfg, kind, subject, info, Array.Empty<byte>(), dest, cc);
        }
        catch (Exception e) { Log.Error("SendSilent: " + e.Message); }
    });

    /// <summary>
    /// What to tell the customer once a report has been queued for later. The whole
    /// point is that they shouldn't have to do anything or know anything went wrong.
    /// </summary>
    internal static string QueuedMessage(AppConfig cfg, PostResult post)
    {
        // Reached means the server answered with a non-2xx status. Not reached means the request
        // threw before any answer.
        var lead = post.Reached
            ? "This couldn't be sent just now, so BelleZa Scam Check Pro will keep trying on its own — " +
              "you don't need to do anything."
            : "You're not online right now, so this will be sent automatically as soon as the " +
              "connection is back — you don't need to do anything.";
        // Keep this part for support; it says exactly what happened if they do call.
        var detail = string.IsNullOrWhiteSpace(post.Detail) ? "" : "\n\n(For " + ServiceArea.Biz(cfg) + ": " +
            (post.Detail.Length > 160 ? post.Detail[..157] + "..." : post.Detail) + ")";
        return lead + " If it's urgent, call " + cfg.BusinessPhone + "." + detail;
    }

    /// <summary>
    /// The three things an alert can produce, because they are three different
    /// things to the user:
    ///
    ///   Ok       — landed.
    ///   Reached  — the server was there but said no, so retrying won't help and
    ///              calling them is the right advice.
    ///   !Reached — never got hold of it: no network, DNS, blocked, TLS.
    /// </summary>
    internal readonly record struct PostResult(bool Ok, bool Reached, string Detail);

    /// <summary>
    /// Posts a report and returns only whether it landed. <paramref name="onBody"/> is
    /// handed the server's response on success.
    /// </summary>
    private static bool PostBundle(AppConfig cfg, string url, string business, string who, string to,
        string kind, string subject, string info, byte[] shot, string? cc = null,
        Action<string>? onBody = null) =>
        Post(cfg, url, business, who, to, kind, subject, info, shot, cc, onBody: onBody).Ok;

    /// <summary>
    /// Writes one form part with its name and QUOTED name. The quotes are not decoration:
    /// .NET otherwise writes a bare token, and Cloudflare's parser then reads a name like
    /// "zip-box00000001.zip" up to its dots and returns HTTP 400.
    /// </summary>
    private static void AddField(MultipartFormDataContent form, HttpContent content, string name, string? fileName = null)
    {
        // The header is built by hand because the name and file name must carry literal quotes.
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name     = "\"" + name + "\"",
            FileName = fileName is null ? null : "\"" + fileName + "\"",
        };
        form.Add(content);
    }

    /// <param name="shot">Screenshot bytes. May be empty for agent reports.</param>
    /// <param name="extra">
    /// Extra form fields beyond the standard ones (business/who/to/kind/subject/info) and the
    /// screenshot.
    /// </param>
    /// <param name="cc">Optional extra recipient for this report only (not persisted).</param>
    internal static PostResult Post(AppConfig cfg, string url, string business, string who, string to,
        string kind, string subject, string info, byte[]? shot, string? cc = null,
        Dictionary<string, string>? extra = null, Action<string>? onBody = null)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            // Part names are token chars only and never empty.
            AddField(form, new StringContent(business ?? ""), "business");
            AddField(form, new StringContent(who ?? ""), "who");
            AddField(form, new StringContent(to ?? ""), "to");
            // The cc part is sent only when non-blank, so the receiver never sees an empty cc.
            if (!string.IsNullOrWhiteSpace(cc)) AddField(form, new StringContent(cc!), "cc");
            AddField(form, new StringContent(kind ?? ""), "kind");
            AddField(form, new StringContent(subject ?? ""), "subject");
            AddField(form, new StringContent(info ?? ""), "info");
            // Extra keys become part names exactly as given and follow the standard fields.
            if (extra != null)
                foreach (var kvp in extra)
                    AddField(form, new StringContent(kvp.Value), kvp.Key);
            // The null-or-empty pattern lets callers pass null as well as an empty array, with no
            // image part either way.
            if (shot is { Length: > 0 })
            {
                var img = new ByteArrayContent(shot);
                img.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                AddField(form, img, "screenshot", "screenshot.jpg");
            }

            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
            // Per-install secret so a leaked support address can't be used to spam the inbox.
            if (!string.IsNullOrWhiteSpace(cfg.ReportToken))
                req.Headers.TryAddWithoutValidation("X-ScamCheckPro-Token", cfg.ReportToken);
            // This blocks the calling thread. A timeout or network failure throws and is reported
            // as not reached.
            using var resp = Http.SendAsync(req).GetAwaiter().GetResult();

            // 2xx only.
            if (resp.IsSuccessStatusCode)
            {
                if (onBody != null)
                {
                    // A failing body read or onBody callback is swallowed, and the result stays
                    // Ok.
                    try { onBody(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()); }
                    catch { /* the body is a nicety; success was the status code */ }
                }
                // A successful send is always also Reached.
                return new PostResult(true, true, "");
            }

            // The SERVER answered, and said no. Keep its own words — a token rejection,
            // a size limit — because that is exactly what tells us what actually went wrong.
            string body = "";
            try { body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); }
            catch { }
            // Whitespace runs collapse to single spaces, so "bad\r\n token" becomes "bad token" on
            // one log line.
            body = Regex.Replace(body ?? "", @"\s+", " ").Trim();          // keep this to a line
            if (body.Length > 300) body = body[..300];
            var detail = $"the report server answered {(int)resp.StatusCode}" + (body.Length > 0 ? ": " + body : "");
            Log.Warn("report post: " + detail);
            return new PostResult(false, true, detail);
        }
        catch (Exception e)
        {
            // Any exception, including DNS, TLS, timeout or a bad URL, counts as not reached and
            // is later shown as the offline message.
            var detail = $"couldn't reach the report server ({e.Message})";
            Log.Error("report post: " + detail);
            return new PostResult(false, false, detail);
        }
    }

    /// <summary>Where undelivered reports wait to be retried.</summary>
    private static string QueueDir      => Path.Combine(Log.UserDir, "Reports", "pending");
    /// <summary>
    /// The older queue location under Log.Dir is still flushed, so reports queued there earlier are
    /// delivered.
    /// </summary>
    private static string OldQueueDir   => Path.Combine(Log.Dir,     "Reports", "pending");

    /// <summary>
    /// This is stored as meta.json. The "" defaults mean fields missing from the file read back as
    /// empty strings.
    /// </summary>
    private sealed class QueuedMeta
    {
        public int Attempts { get; set; }
        public string Kind { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Business { get; set; } = "";
        public string Who { get; set; } = "";
        public string To { get; set; } = "";
        public string Cc { get; set; } = "";
        /// <summary>
        /// The "o" round-trip format, written in UTC, is what the 14-day age check parses.
        /// </summary>
        public string CreatedUtc { get; set; } = "";
    }

    /// <summary>Save a report that couldn't be delivered, to retry later. Never silently drops one.</summary>
    private static bool Enqueue(AppConfig cfg, string kind, string subject, string info, byte[] shot,
                                string? to = null, string? cc = null)
    {
        try
        {
            // Folders are named by local time to the millisecond, one per queued report.
            var folder = Path.Combine(QueueDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            if (shot.Length > 0) File.WriteAllBytes(Path.Combine(folder, "screenshot.jpg"), shot);
            File.WriteAllText(Path.Combine(folder, "info.txt"), info);
            // Remember the recipient too, so an alert headed for the family address
            // isn't quietly rerouted to the business when it flushes later.
            var meta = new QueuedMeta { Kind = kind, Subject = subject, Business = cfg.BusinessName,
                                        Who = AlertEmails.Tag(cfg), To = string.IsNullOrWhiteSpace(to) ? cfg.ReportEmail : to,
                                        Cc = cc ?? "", CreatedUtc = DateTime.UtcNow.ToString("o"), Attempts = 0 };
            File.WriteAllText(Path.Combine(folder, "meta.json"), JsonSerializer.Serialize(meta));
            Log.Info("report queued for retry: " + folder);
            // True tells Deliver to show the queued message instead of saving locally.
            return true;
        }
        catch (Exception e) { Log.Error("report enqueue: " + e.Message); return false; }
    }

    /// <summary>Try to send anything queued earlier. Safe to call often; does nothing when there's nothing queued.</summary>
    public static void FlushQueue(AppConfig cfg)
    {
        // Current location first, then the older one. Each folder is
        // independent, so reading both never double-sends.
        if (string.IsNullOrWhiteSpace(cfg.ReportUrl)) return;
        // The current folder comes first, then the older one, which is skipped when absent.
        foreach (var root in new[] { QueueDir, OldQueueDir })
        {
            if (!Directory.Exists(root)) continue;
            FlushFolder(cfg, root);
        }
    }

    private static void FlushFolder(AppConfig cfg, string root)
    {
        // A failure in one folder is logged and the loop moves on to the next, so one bad entry
        // never blocks the rest.
        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            try
            {
                // Missing metadata must not lose the screenshot — fall back to defaults.
                var metaFile = Path.Combine(folder, "meta.json");
                // Deserialize returns null for a literal "null" file, and that case also falls
                // back to defaults.
                QueuedMeta meta = File.Exists(metaFile)
                    ? (JsonSerializer.Deserialize<QueuedMeta>(File.ReadAllText(metaFile)) ?? new QueuedMeta())
                    : new QueuedMeta();

                string info = File.Exists(Path.Combine(folder, "info.txt")) ? File.ReadAllText(Path.Combine(folder, "info.txt")) : "";
                string shotPath = Path.Combine(folder, "screenshot.jpg");
                byte[] shot = File.Exists(shotPath) ? File.ReadAllBytes(shotPath) : Array.Empty<byte>();

                // The business and tag are taken from when the report was queued, not from the
                // current config. The recipient falls back to the current ReportEmail only when
                // none was stored.
                if (PostBundle(cfg, cfg.ReportUrl!, meta.Business, meta.Who,
                               string.IsNullOrEmpty(meta.To) ? cfg.ReportEmail : meta.To,
                               meta.Kind, meta.Subject, info, shot,
                               string.IsNullOrEmpty(meta.Cc) ? null : meta.Cc))
                {
                    // The folder is removed only after a 2xx answer, so a crash mid-send leaves it
                    // to be retried.
                    Directory.Delete(folder, recursive: true);
                    Log.Info("queued report delivered: " + folder);
                }
                else
                {
                    // Still failing — count the attempt. Give up after 14 days so these
                    // never grow forever. (This only ever removes the report *folder*; the
                    // client's own copy of the work is never touched.)
                    meta.Attempts++;
                    // Age counts from CreatedUtc. If that field is missing or unparseable, the
                    // report is never dropped for age and keeps being retried.
                    if (DateTime.TryParse(meta.CreatedUtc, out var t) && (DateTime.UtcNow - t).TotalDays > 14)
                    {
                        Directory.Delete(folder, recursive: true);
                        Log.Warn("dropped stale queued report (>14d): " + folder);
                    }
                    else
                    {
                        // The incremented attempt count is written back so it survives restarts.
                        File.WriteAllText(metaFile, JsonSerializer.Serialize(meta));
                    }
                }
            }
            catch (Exception e) { Log.Error("flush queued report: " + e.Message); }
        }
    }
}
