using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// The copy-and-paste trick guard. Fake "prove you're human" or "fix this error" pages put a
/// command on the clipboard and ask the person to press Windows+R (or open PowerShell) and paste
/// it. When a web page outside CommandSafeSites puts a hidden command there, the guard swaps it
/// for a harmless note and says why; with EnableCommandCaution, a plain command copied from such a
/// page gets a caution. It watches the clipboard through WinForms on the UI thread, so it works
/// wherever WinForms' clipboard does. Every copied text is handed on through TextCopied.
/// </summary>
internal sealed class ClipboardGuard : IDisposable
{
    /// <summary>Each text copied: the text and the clipboard owner's window (zero when unknown).</summary>
    public static event Action<string, nint>? TextCopied;

    AppConfig _cfg;
    readonly Form _ui;
    readonly System.Threading.Timer _timer;
    int _queued;
    uint _seq;
    string _last = "";
    Form? _open;
    string? _testText;
    Action<string>? _testReport;

    // A command that runs programs, as the first thing in the text (a quoted full path allowed).
    static readonly Regex Command = new(
        @"^\s*[""']?(?:[a-z]:\\[^""'\r\n]*\\)?(?:powershell|pwsh|cmd|mshta|msiexec|rundll32|regsvr32|certutil|bitsadmin|wscript|cscript|curl|conhost|iex|iwr|irm)(?:\.exe)?(?=[""'\s]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // What gives a copied command away as a trick: encoded or hidden, fetching from the internet,
    // or with a comment tacked on to fill the Run box with something harmless-looking.
    static readonly Regex Hidden = new(
        @"\s-(?:e|ec|enc|encodedcommand)\s+[a-z0-9+/=]{12,}|\s-w(?:indowstyle)?\s+h(?:idden)?\b|\b(?:iex|invoke-expression|downloadstring|downloadfile|invoke-webrequest|iwr|irm|invoke-restmethod|frombase64string)\b|https?://|--headless|\s#\s*\S",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static readonly Regex SourceUrl = new(@"^SourceURL:(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] static extern IntPtr GetClipboardOwner();

    /// <summary>Starts watching at once; call on the UI thread. The clipboard is read on ui's thread.</summary>
    public ClipboardGuard(AppConfig cfg, Form ui)
    {
        _cfg = cfg; _ui = ui;
        // What is on the clipboard already was not copied while the guard watched.
        _seq = Sequence();
        try { var (text, page) = Read(); _last = text + "\n" + page; } catch { }
        _timer = new System.Threading.Timer(_ =>
        {
            // One look at a time is queued to the UI thread, however slow it is.
            if (Interlocked.Exchange(ref _queued, 1) == 1) return;
            try { _ui.BeginInvoke(new Action(Poll)); }
            catch { Interlocked.Exchange(ref _queued, 0); }
        }, null, 400, 400);
    }

    public void ReloadConfig(AppConfig cfg) => _cfg = cfg;

    /// <summary>Copies a harmless hidden command the way a web page does and reports whether the
    /// guard stopped it. The report may come from a worker thread.</summary>
    public void SelfTest(Action<string> report)
    {
        var cmd = "powershell -NoProfile -EncodedCommand "
                  + Convert.ToBase64String(Encoding.Unicode.GetBytes("Write-Output 'copy-and-paste guard test'"));
        _testText = cmd; _testReport = report;
        try { Put(cmd, "https://guard-test.invalid/"); }
        catch (Exception ex) { _testText = null; report("The test couldn't use the clipboard: " + ex.Message); return; }
        System.Threading.Timer? wait = null;
        wait = new System.Threading.Timer(_ =>
        {
            wait?.Dispose();
            if (Interlocked.Exchange(ref _testText, null) == null) return;
            report("The copy-and-paste guard did NOT stop the test command within 5 seconds. Check that the guard is switched on.");
        }, null, 5000, Timeout.Infinite);
    }

    /// <summary>Puts text on the clipboard with the HTML part a browser adds, which names the page.</summary>
    static void Put(string text, string page)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        data.SetData(DataFormats.Html, "Version:0.9\r\nSourceURL:" + page + "\r\n<html><body>" + System.Net.WebUtility.HtmlEncode(text) + "</body></html>");
        Clipboard.SetDataObject(data, true);
    }

    static uint Sequence() { try { return GetClipboardSequenceNumber(); } catch { return 0; } }
    static nint Owner() { try { return GetClipboardOwner(); } catch { return 0; } }

    /// <summary>The text on the clipboard, and the page it was copied from when the clipboard names one.</summary>
    static (string text, string page) Read()
    {
        var data = Clipboard.GetDataObject();
        if (data == null) return ("", "");
        var text = data.GetData(DataFormats.UnicodeText) as string ?? data.GetData(DataFormats.Text) as string ?? "";
        var html = data.GetDataPresent(DataFormats.Html) ? data.GetData(DataFormats.Html) as string : null;
        var m = SourceUrl.Match(html ?? "");
        return (text, m.Success ? m.Groups[1].Value : "");
    }

    void Poll()
    {
        Interlocked.Exchange(ref _queued, 0);
        try
        {
            // Windows numbers each clipboard change; elsewhere a change is a different text or page.
            var seq = Sequence();
            if (seq != 0 && seq == _seq) return;
            _seq = seq;
            var (text, page) = Read();
            bool fresh = seq != 0 || text + "\n" + page != _last;
            _last = text + "\n" + page;
            if (!fresh || text.Trim().Length == 0) return;
            var owner = Owner();
            try { TextCopied?.Invoke(text, owner); }
            catch (Exception ex) { Log.Error("text copied handler: " + ex.Message); }
            Judge(text, page, owner);
        }
        catch (Exception ex) { Log.Error("clipboard guard: " + ex.Message); }
    }

    void Judge(string text, string page, nint owner)
    {
        if (!Command.IsMatch(text)) return;
        bool hidden = Hidden.IsMatch(text);
        if (!hidden && !_cfg.EnableCommandCaution) return;
        // The page it came from: named by the clipboard, else the browser it was copied in.
        if (page.Length == 0)
        {
            nint w = owner != 0 ? owner : Native.GetForegroundWindow();
            if (w == 0 || !EmailGuard.Browsers.Contains(Native.GetProcessName(w).ToLowerInvariant())) return;
            page = ScreenCapture.ReadUrl(w);
        }
        var host = ClickThrough.Parse(page)?.Host ?? "";
        if (host.StartsWith("www.")) host = host[4..];
        if (host.Length > 0 && (_cfg.CommandSafeSites ?? new()).Any(s =>
                s.Trim().ToLowerInvariant() is { Length: > 0 } safe && (host == safe || host.EndsWith("." + safe))))
        {
            Log.Info("Copy-and-paste guard: a command copied from " + host + " (a safe site) was let through.");
            return;
        }
        if (!hidden) { Show(false, host); return; }

        var note = "(" + ServiceArea.Biz(_cfg) + " stopped this: a web page tried to get you to paste a hidden command into Windows. Don't paste what it asks you to.)";
        Clipboard.SetText(note);
        _seq = Sequence(); _last = note + "\n";
        Log.Warn("Copy-and-paste guard: stopped a hidden command copied from " + (host.Length > 0 ? host : "a web page") + ".");
        if (Interlocked.Exchange(ref _testText, null) == text)
        {
            _testReport?.Invoke("The copy-and-paste guard is working: it stopped the test command and put a harmless note on the clipboard instead.");
            return;
        }
        RiskSignals.Record("A web page tried to get a hidden command pasted into Windows" + (host.Length > 0 ? " (" + host + ")" : ""), serious: true);
        Show(true, host);
    }

    void Show(bool stopped, string host)
    {
        try
        {
            if (_open is { IsDisposed: false }) _open.Close();
            var f = new Form
            {
                Text = ServiceArea.Biz(_cfg) + " — Copy-and-paste trick",
                StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true, TopMost = true,
            };
            var spec = new NoticeSpec
            {
                HeaderTitle = stopped ? "We stopped a copy-and-paste trick" : "That's a command for Windows",
                HeaderSub = ServiceArea.Biz(_cfg),
                DangerHeader = stopped,
                BadgeRing = stopped ? BrandColors.DangerBg : BrandColors.WarnBg,
                BadgeGlyph = stopped ? BrandColors.Danger : BrandColors.Warn, BadgeSymbol = "!",
                Headline = stopped ? "Don't paste anything this page asks you to" : "Only paste it if you trust where it came from",
                Subject = host.Length > 0 ? host : null,
                Body = stopped
                    ? "A web page put a hidden command on your clipboard. Pages like this ask you to press the Windows key + R, or open PowerShell, and paste it. The command then installs a scam program. We replaced it with a harmless note.\n\nClose that page. No real website asks you to paste a command to prove you're human or to fix an error."
                    : "You copied a command that runs programs on this computer. Scam pages and callers ask people to paste commands like this into Windows.\n\nIf a page or a caller told you to paste it, don't.",
                Phone = ServiceArea.CallLine(_cfg, "Not sure? Call"),
            };
            spec.Buttons.Add(("OK", BrandButton.Kind.Primary, () => f.Close()));
            Notice.Build(f, spec);
            _open = f;
            f.Show();
        }
        catch (Exception ex) { Log.Error("copy-and-paste notice: " + ex.Message); }
    }

    public void Dispose()
    {
        try { _timer.Dispose(); } catch { }
        try { _open?.Dispose(); } catch { }
    }
}
