using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ScamCheckPro;

/// <summary>
/// Lets a customer send their technician a copy of the remote-connections report and the remote
/// tools' log files, gzipped and uploaded to the help server. Only offered to local customers with
/// an activated plan code.
/// </summary>
internal static class RemoteShare
{
    /// <summary>
    /// At most 12 log files are sent, and the report plus logs may take at most 14 MB once gzipped.
    /// </summary>
    public const int MaxLogs = 12;
    public const long MaxTotal = 14 * 1024 * 1024; // compressed bytes of report plus logs

    /// <summary>
    /// Whether sharing is offered on this computer.
    /// </summary>
    public static bool Available(AppConfig cfg) =>
        ServiceArea.Local(cfg) && ProCodes.Available(cfg) && !LicenseService.NeedsActivation(cfg) && ProCodes.Normalize(cfg.LicenseKey) is not null;

    /// <summary>
    /// A small JSON summary of the remote tools found, sent alongside the report.
    /// </summary>
    internal static string Summary(IEnumerable<ToolHistory> tools, int worth, string version, bool partial) =>
        JsonSerializer.Serialize(new
        {
            tools = tools.Select(t => new
            {
                tool = t.Tool,
                lines = RemoteHistory.Latest(t, RemoteHistory.ShowPerTool).Select(RemoteHistory.ShortLine).ToList(),
                refused = t.Sessions.Count(s => s.Refused),
            }).ToList(),
            worth,
            version,
            partial,
        });

    /// <summary>How many findings a report carries: the <c>&lt;li&gt;</c> items inside each
    /// <c>worry</c> block of the report's markup.</summary>
    internal static int CountWorth(string html) =>
        html.Split("<div class=\"worry\">").Skip(1).Sum(b =>
        {
            var end = b.IndexOf("</div>", StringComparison.Ordinal);
            var inner = end >= 0 ? b[..end] : b;
            // Each "<li>" is 4 characters, so the length removed divided by 4 is the item count.
            // For example, "<li>a</li><li>b</li>" loses 8 characters, giving 2. A block with no
            // closing div is counted to the end of the text.
            return (inner.Length - inner.Replace("<li>", "").Length) / 4;
        });

    private static void AddField(MultipartFormDataContent form, HttpContent content, string name, string? fileName = null)
    {
        // The name and filename are quoted here, so any quote characters in them must be replaced
        // before this call.
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"" + name + "\"",
            FileName = fileName is null ? null : "\"" + fileName + "\"",
        };
        form.Add(content);
    }

    /// <summary>Compresses for upload. SmallestSize because a scan report is mostly install and file
    /// paths, which is exactly what gzip is good at; the extra CPU is nothing against the network.</summary>
    internal static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The gzip stream is disposed before ToArray so its footer is written. leaveOpen keeps the
        // memory stream readable.
        using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>Builds the remote-connections report, then sends the plan code, a summary, the
    /// report and the tools' log tails to the help server. Returns false with a plain message if
    /// anything stops it.</summary>
    public static (bool Ok, string Message) Send(AppConfig cfg, RemoteHistoryFile hist)
    {
        var code = ProCodes.Normalize(cfg.LicenseKey);
        if (code is null) return (false, "This computer isn't signed in to a plan, so the report can't be sent.");
        try
        {
            var report = Path.Combine(Log.UserDir, "share", "remote-connections.html");
            if (RemoteHistoryGather.WriteReport(cfg, hist, null, report) is null)
                return (false, "The report couldn't be made. Please call us instead.");
            var html = File.ReadAllText(report);
            var gzReport = Gzip(Encoding.UTF8.GetBytes(html));
            // The size budget starts with the compressed report, so the logs get whatever remains
            // of MaxTotal.
            long size = gzReport.Length;

            var logs = new List<(string name, byte[] data)>();
            foreach (var t in hist.Tools)
                foreach (var path in t.Logs)
                {
                    // This break leaves only the inner loop, but every later tool meets the same
                    // check at once.
                    if (logs.Count >= MaxLogs) break;
                    try
                    {
                        if (!File.Exists(path)) continue;
                        var tail = Gzip(Encoding.UTF8.GetBytes(RemoteHistoryGather.Tail(path)));
                        // Using continue rather than break lets a smaller log further on still
                        // fit.
                        if (size + tail.Length > MaxTotal) continue; // a log that would go over the cap is skipped
                        size += tail.Length;
                        logs.Add(($"{t.Tool} - {Path.GetFileName(path)}", tail));
                    }
                    catch { /* one unreadable log is not a reason to lose the others */ }
                }

            var who = AlertEmails.LoadWho();
            using var form = new MultipartFormDataContent();
            void Field(string name, string value) => AddField(form, new StringContent(value, Encoding.UTF8), name);
            Field("code", code); Field("device", ProCodes.DeviceId());
            // Both a name and a computer are needed. Otherwise the field is sent empty.
            Field("who", who is { Name.Length: > 0, Computer.Length: > 0 } ? who.Name + " - " + who.Computer : "");
            Field("deviceName", Environment.MachineName);
            // A report gathered without elevation is flagged as partial.
            Field("summary", Summary(hist.Tools, CountWorth(html), UpdateService.CurrentVersion.ToString(3), !hist.Elevated));
            var rep = new ByteArrayContent(gzReport);
            rep.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
            AddField(form, rep, "report", "remote-connections.html");
            foreach (var (name, d) in logs)
            {
                var c = new ByteArrayContent(d);
                c.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
                AddField(form, c, "log", name.Replace("\"", "'"));
            }

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // A trailing slash is trimmed from the configured URL so the path never gets a double
            // slash.
            using var resp = http.PostAsync(cfg.HelpServerUrl.Trim().TrimEnd('/') + "/api/share/upload", form).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Log.Info($"Shared the remote connections report with Northwind Computer Care: HTTP {(int)resp.StatusCode} ({size / 1024:N0} KB, {logs.Count} log file(s)).");
            if (resp.IsSuccessStatusCode) return (true, "Sent. Northwind Computer Care's technicians can see it now and will get in touch.");
            var err = "";
            // A body that is not JSON or has no "error" leaves err empty, and the fixed message is
            // used.
            try { err = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString() ?? ""; } catch { }
            return resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound
                ? (false, "The server didn't accept this computer (its plan may have ended). Please call us instead.")
                : resp.StatusCode is HttpStatusCode.RequestEntityTooLarge or (HttpStatusCode)429
                    ? (false, err.Length > 0 ? err : "That's more than can be sent right now. Please call us instead.")
                    : (false, "It couldn't be sent. Make sure this computer is online and try again, or call us.");
        }
        catch (Exception ex) { Log.Warn($"share remote report: {ex.Message}"); return (false, "It couldn't be sent. Make sure this computer is online and try again, or call us."); }
    }
}
