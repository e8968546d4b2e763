using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ScamCheckPro;

/// <summary>
/// The local web server that works together with the hosts-file block. Blocking websites two
/// ways at once:
///
///  - The hosts file (Hosts.cs) makes the query fail in the first place, so the browser never
///    opens a connection and the tool never hears about it. That alone left nothing on screen —
///    and left browsers on their own "This web page isn't available" screen.
///
///  - This server closes the hole the hosts file can't reach: browsers with their own DNS-over-
///    HTTPS (Firefox does by default) resolve names through Mozilla's servers and ignore the
///    hosts file entirely. With the hosts file pointing at this machine instead, those browsers
///    connect here, and here we can identify the site (SNI for HTTPS, Host header for HTTP) and
///    show the same notice a local program gets.
///
/// Deliberately NOT done: serving a fake page for the site's own content. The blocked sites are
/// other companies' real sites (AnyDesk, TeamViewer...) — impersonating them to customers would
/// be the wrong thing for a security product to do.
/// </summary>
internal sealed class BlockPageServer : System.IDisposable
{
    private readonly AppConfig _cfg;
    private readonly System.Action<string> _onBlockedSite;
    private readonly HashSet<string> _domains;
    private TcpListener? _http;
    private TcpListener? _https;
    private volatile bool _running;
    private string? _logoDataUri;
    private readonly Dictionary<string, System.DateTime> _lastNotified = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public BlockPageServer(AppConfig cfg, System.Action<string> onBlockedSite)
    {
        _cfg = cfg;
        _onBlockedSite = onBlockedSite;
        // The set is built once here. UpdateDomains later empties and refills it in place.
        _domains = BuildDomainSet(cfg);
    }

    public void UpdateDomains(AppConfig cfg)
    {
        // Clearing and refilling happen under one lock, so IsBlocked sees either the old set or
        // the new one, never a partly filled set.
        lock (_gate) { _domains.Clear(); foreach (string d in BuildDomainSet(cfg)) _domains.Add(d); }
    }

    /// <summary>
    /// Each blocked domain is expanded through HostVariants. The set ignores case, so any casing a
    /// client sends still matches.
    /// </summary>
    private static HashSet<string> BuildDomainSet(AppConfig cfg)
    {
        // Everything that gets DNS-blocked needs its notice, minus your own "I know this site" picks.
        var ignored = IgnoreStore.Load();
        var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (string dom in ToolCatalog.BlockedDomains(cfg, ignored))
            foreach (string v in ToolCatalog.HostVariants(dom))
                set.Add(v);
        return set;
    }

    public void Start()
    {
        // This is set before the listeners start so each accept loop's while check passes on its
        // first pass.
        _running = true;
        StartListener(ref _http, 80, HandleHttp);
        StartListener(ref _https, 443, HandleHttps);
    }

    private void StartListener(ref TcpListener? listener, int port, System.Action<Socket> handler)
    {
        try
        {
            // The server binds to loopback only, so only connections made from this machine reach
            // it.
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            listener = l;
            // Each port has its own accept loop. If one port fails to bind, the other keeps
            // working.
            Task.Run(() => AcceptLoop(l, handler));
            Log.Info($"Block-page server listening on 127.0.0.1:{port}.");
        }
        catch (System.Exception ex)
        {
            // 80/443 are often taken. The hosts file still does its job without us; only the
            // on-screen notice is lost for that protocol.
            Log.Warn($"Block-page server could not bind port {port}: {ex.Message} " +
                     "(site blocking still works, just without the on-screen notice for that protocol).");
        }
    }

    private void AcceptLoop(TcpListener l, System.Action<Socket> handler)
    {
        while (_running)
        {
            Socket s;
            try { s = l.AcceptSocket(); }
            catch { break; }
            Task.Run(() =>
            {
                try
                {
                    // A client that connects and sends nothing times out after 3 seconds. The
                    // timeout surfaces as an exception, which the catch logs.
                    s.ReceiveTimeout = 3000;
                    handler(s);
                }
                catch (System.Exception ex) { Log.Error("block server handler: " + ex.Message); }
                finally { try { s.Close(); } catch { } }
            });
        }
    }

    private void HandleHttp(Socket s)
    {
        var buf = new byte[8192];
        // Only one read is made. The Host header must arrive within the first 8192 bytes, or host
        // is "" and no reply is sent.
        int n = s.Receive(buf);
        if (n <= 0) return;
        string host = ReadHostHeader(Encoding.ASCII.GetString(buf, 0, n));
        // Hosts not in the set get the connection closed with no response.
        if (!IsBlocked(host)) return;

        string page = BuildBlockPage(host);
        byte[] body = Encoding.UTF8.GetBytes(page);
        var header = new StringBuilder();
        header.Append("HTTP/1.1 200 OK\r\n");
        header.Append("Content-Type: text/html; charset=utf-8\r\n");
        // Content-Length counts UTF-8 bytes, not characters. The page holds non-ASCII text such as
        // the em dash, so the two differ.
        header.Append($"Content-Length: {body.Length}\r\n");
        header.Append("Cache-Control: no-store\r\n");
        header.Append("Connection: close\r\n\r\n");
        s.Send(Encoding.ASCII.GetBytes(header.ToString()));
        s.Send(body);
        // The notice is raised after the page has gone out, so a slow callback can't hold up the
        // browser.
        Notify(host);
    }

    private static string ReadHostHeader(string req)
    {
        foreach (string line in req.Split('\n'))
            if (line.StartsWith("Host:", System.StringComparison.OrdinalIgnoreCase))
                return line[5..].Trim().Split(':')[0].Trim().ToLowerInvariant();
        // A request with no Host line yields "", which IsBlocked treats as not blocked.
        return "";
    }

    private void HandleHttps(Socket s)
    {
        // The very first bytes of a TLS connection are the plain-text ClientHello, which
        // carries the site name (SNI). That's all this port ever sees.
        var buf = new byte[4096];
        int n = s.Receive(buf);
        if (n <= 0) return;
        string host = ParseSni(buf, n);
        if (!IsBlocked(host)) return;
        // Nothing is sent back on this port, so the handshake never completes. The browser shows
        // its own error, and the on-screen notice comes from Notify.
        Notify(host);
    }

    /// <summary>Pull the server_name out of a TLS ClientHello (RFC 6066); "" if it's anything else.</summary>
    private static string ParseSni(byte[] b, int len)
    {
        // An out-of-range index caused by a bad length lands in the catch below, which returns "".
        try
        {
            int p = 0;
            // Byte 22 is the handshake record type. The 5-byte record header is then skipped,
            // followed by 1 ClientHello type byte and a 3-byte length.
            if (len < 5 || b[p] != 22) return ""; p += 5;      // record header, handshake type
            if (p >= len || b[p] != 1) return ""; p += 4;      // ClientHello, length
            // This skips 2 bytes of client version and 32 bytes of random.
            p += 2 + 32;                                       // version + random
            if (p >= len) return "";
            int sid = b[p]; p += 1 + sid;                      // session id
            if (p + 2 > len) return "";
            int cs = (b[p] << 8) | b[p + 1]; p += 2 + cs;      // cipher suites
            if (p >= len) return "";
            int cm = b[p]; p += 1 + cm;                        // compression
            if (p + 2 > len) return "";
            int ext = (b[p] << 8) | b[p + 1]; p += 2;
            // The extension walk is capped at the bytes received. If server_name lies beyond the
            // first 4096 bytes, the result is "".
            int end = System.Math.Min(len, p + ext);
            while (p + 4 <= end)
            {
                int type = (b[p] << 8) | b[p + 1];
                int l = (b[p + 2] << 8) | b[p + 3]; p += 4;
                if (type == 0)                                 // server_name
                {
                    // After the 2-byte list length come a 1-byte name type and a 2-byte name
                    // length. Only the first name in the list is read.
                    int q = p + 2;                             // skip list length
                    if (q + 3 > end) return "";
                    int nameLen = (b[q + 1] << 8) | b[q + 2]; q += 3;
                    if (q + nameLen > end) return "";
                    return Encoding.ASCII.GetString(b, q, nameLen).ToLowerInvariant();
                }
                p += l;
            }
        }
        catch { }
        return "";
    }

    private bool IsBlocked(string host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        lock (_gate) return _domains.Contains(host);
    }

    private void Notify(string host)
    {
        lock (_gate)
        {
            if (_lastNotified.TryGetValue(host, out var when) &&
                (System.DateTime.UtcNow - when).TotalSeconds < 8) return;
            _lastNotified[host] = System.DateTime.UtcNow;
        }
        Log.Warn("Blocked website visit: " + host);
        BlockHistory.Add("website", host, "a program or browser tried to open it");
        // Callback exceptions are logged here so they never reach the connection handler.
        try { _onBlockedSite(host); } catch (System.Exception ex) { Log.Error("notify site: " + ex.Message); }
    }

    private string BuildBlockPage(string host)
    {
        string biz = string.IsNullOrWhiteSpace(_cfg.BusinessName)
            ? "BelleZa Techs" : _cfg.BusinessName;
        string logo = LogoDataUri();
        // An empty data URI falls back to the business name as HTML-encoded text.
        string logoTag = logo.Length > 0
            ? $"<img src=\"{logo}\" alt=\"{HtmlEncode(biz)}\" style=\"max-width:230px;height:auto;margin-bottom:8px\">"
            : "<div style=\"font-size:26px;font-weight:800;color:#0E5A82\">" + HtmlEncode(biz) + "</div>";

        return
$@"<!doctype html><html lang=""en""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>{HtmlEncode(biz)} — Blocked</title></head>
<body style=""margin:0;font-family:Segoe UI,Arial,sans-serif;background:#eef4f8;color:#1B2733"">
  <div style=""max-width:620px;margin:6vh auto;background:#fff;border-radius:14px;
              box-shadow:0 10px 40px rgba(14,90,130,.18);overflow:hidden"">
    <div style=""text-align:center;padding:26px 24px 6px"">{logoTag}</div>
    <div style=""background:#0E5A82;color:#fff;text-align:center;font-size:24px;font-weight:800;padding:14px"">
      Blocked for your protection
    </div>
    <div style=""text-align:center;font-family:Consolas,monospace;font-size:18px;font-weight:700;
                background:#0E5A82;color:#9fe3ff;padding:0 14px 14px"">{HtmlEncode(host)}</div>
    <div style=""padding:24px 30px;font-size:17px;line-height:1.5"">
      <p>You tried to open <b>{HtmlEncode(host)}</b>.</p>
      <p>This is a <b>remote-control website</b>. Scammers direct people here to take over their
         computer and steal money.</p>
      <p>{HtmlEncode(biz)} blocked it. If someone on the phone, in an email, or in a pop-up told you to
         visit it, that is a <b>scam — hang up</b>. You did nothing wrong.</p>
      <div style=""margin-top:22px;text-align:center;background:#29B4E2;color:#fff;border-radius:10px;
                  padding:16px;font-size:19px;font-weight:800"">
        {HtmlEncode(ServiceArea.CallLine(_cfg, "Need real help? Call"))}
      </div>
    </div>
  </div>
</body></html>";
    }

    private string LogoDataUri()
    {
        // The first result is cached, and that includes "" when the file is missing. A logo added
        // later is not picked up while this instance runs.
        if (_logoDataUri != null) return _logoDataUri;
        try
        {
            string p = System.IO.Path.Combine(System.AppContext.BaseDirectory, "logo.png");
            _logoDataUri = System.IO.File.Exists(p)
                ? "data:image/png;base64," + System.Convert.ToBase64String(System.IO.File.ReadAllBytes(p))
                : "";
        }
        catch { _logoDataUri = ""; }
        return _logoDataUri;
    }

    private static string HtmlEncode(string s) => System.Net.WebUtility.HtmlEncode(s);

    public void Dispose()
    {
        // _running is cleared before Stop so each accept loop exits when AcceptSocket throws.
        _running = false;
        try { _http?.Stop(); } catch { }
        try { _https?.Stop(); } catch { }
    }
}
