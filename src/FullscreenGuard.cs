/*
 * Watches the front window on a 1.2-second timer and gives two ways out of a browser page that
 * fills the screen: a global hotkey that minimizes the front window, and an optional automatic
 * escape when the page's text reads as a scam. Both paths end in EscapeNow, which minimizes the
 * window and posts an EscapeOverlay dialog onto the UI form's thread. _busyEscaping pauses ticks
 * while that dialog is open, and _handledHash stops the same page from being escaped twice in a
 * row. When the hint option is on, a HintBanner is shown while a fullscreen browser is in front
 * and hidden otherwise.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ScamCheckPro;

/// <summary>
/// • Panic hotkey: always works — minimizes the front window → safe escape flow.
/// • OPTIONAL auto-escape: when a borderless-fullscreen browser displays what looks like a scam
///   (fake "call Microsoft" page, "your PC is blocked", etc.), walk the user out automatically.
///   Controlled by the "AutoEscapeFullscreenScam" setting.
/// • Optional hint banner while a browser is in borderless fullscreen.
/// </summary>
sealed class FullscreenGuard : IDisposable
{
    /// <summary>
    /// Used both to register the hotkey and to filter WM_HOTKEY in HotkeyWindow, so the two must
    /// stay the same value.
    /// </summary>
    private const int HotkeyId = 177;
    /// <summary>
    /// Matched against the foreground process name after it is lowercased, so entries must be
    /// lowercase.
    /// </summary>
    private static readonly string[] Browsers = { "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi", "iexplore" };

    private AppConfig _cfg;
    private ScamRuleEngine _engine;
    private readonly NativeWindow _hotkeyWin;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Form _ui;
    private HintBanner? _hint;
    /// <summary>
    /// Set and cleared inside the BeginInvoke delegate; Tick runs on the same UI thread and still
    /// fires during the modal loop of ShowDialog, where this flag makes it return early.
    /// </summary>
    private bool _busyEscaping;
    /// <summary>
    /// Empty means no page has been escaped automatically since a fullscreen browser was last in
    /// front.
    /// </summary>
    private string _handledHash = "";

    public FullscreenGuard(AppConfig cfg, Form uiHost, ScamRuleEngine engine)
    {
        _cfg = cfg;
        _engine = engine;
        _ui = uiHost;

        // Register panic hotkey on the UI form's window.
        var (mod, vk) = ParseHotkey(_cfg.PanicHotkey);
        // Hooks the UI form's existing handle rather than making a new window, so WM_HOTKEY posted
        // to that handle reaches EscapeNow.
        _hotkeyWin = new HotkeyWindow(_ui.Handle, EscapeNow);
        // A failed registration is only logged; the timer-based features still work without the
        // hotkey.
        if (!Native.RegisterHotKey(_ui.Handle, HotkeyId, mod, vk))
            Log.Warn($"Could not register panic hotkey '{_cfg.PanicHotkey}'.");
        else
            Log.Info($"Panic hotkey registered: {_cfg.PanicHotkey}");

        _timer = new System.Windows.Forms.Timer { Interval = 1200 };
        _timer.Tick += (_, _) => Tick();
        // The timer starts only if one option was on at construction; ReloadConfig swaps settings
        // and engine without starting or stopping it.
        if (_cfg.AutoEscapeFullscreenScam || _cfg.EnableProactiveFullscreenHint) _timer.Start();
    }

    public void ReloadConfig(AppConfig cfg, ScamRuleEngine engine) { _cfg = cfg; _engine = engine; }

    public void EscapeNow() => EscapeNow(auto: false);

    private void EscapeNow(bool auto)
    {
        try
        {
            var fg = Native.GetForegroundWindow();
            var procName = Native.GetProcessName(fg).ToLowerInvariant();
            bool isBrowser = Browsers.Contains(procName);

            // Minimize the fullscreen window so the user sees their desktop immediately.
            Native.ShowWindow(fg, Native.SW_MINIMIZE);
            Log.Info($"Escape used. front='{procName}'.");

            // Zero for any non-browser window, which makes EscapeOverlay leave out its "close the
            // browser" button; the window is still minimized either way.
            int pid = isBrowser ? Native.GetProcessId(fg) : 0;
            ShowOverlay(pid, auto);
        }
        catch (Exception e) { Log.Error("EscapeNow: " + e.Message); }
    }

    private void ShowOverlay(int browserPid, bool auto)
    {
        // BeginInvoke needs a created handle; without one the overlay is skipped and nothing is
        // queued.
        if (!_ui.IsHandleCreated) return;
        _ui.BeginInvoke(() =>
        {
            _busyEscaping = true;
            try
            {
                using var overlay = new EscapeOverlay(_cfg, browserPid, auto);
                overlay.ShowDialog();
            }
            catch (Exception e) { Log.Error("overlay: " + e.Message); }
            finally { _busyEscaping = false; }
        });
    }

    private void Tick()
    {
        if (_busyEscaping) return;
        try
        {
            var fg = Native.GetForegroundWindow();
            var procName = Native.GetProcessName(fg).ToLowerInvariant();
            bool browserFullscreen = Browsers.Contains(procName) && Native.IsBorderlessFullscreen(fg);

            if (!browserFullscreen)
            {
                _hint?.HideBanner();
                // Clearing here means that if the same scam page fills the screen again later, it
                // is escaped again.
                _handledHash = "";
                return;
            }

            if (_cfg.AutoEscapeFullscreenScam && LooksLikeScamLocker(fg, out string hash))
            {
                // Returning here also skips the hint banner while that same page stays in front.
                if (hash == _handledHash) return;
                _handledHash = hash;
                Log.Warn($"Auto-escaping full-screen scam locker in '{procName}'.");
                RiskSignals.Record("A fake virus warning took over the screen (closed automatically)", serious: true, alertFamily: true, routine: false);
                EscapeNow(auto: true);
                return;
            }

            if (_cfg.EnableProactiveFullscreenHint)
            {
                _hint ??= new HintBanner(_cfg);
                _hint.ShowNear();
            }
        }
        catch (Exception e) { Log.Error("FullscreenGuard tick: " + e.Message); }
    }

    private bool LooksLikeScamLocker(nint hwnd, out string hash)
    {
        hash = "";
        try
        {
            string text = EmailGuard.ExtractViaUia(hwnd);
            // Page text comes from UI Automation first; OCR text is appended only when that gives
            // under 80 characters, and an OCR failure is ignored. Anything under 20 characters in
            // total is treated as not a scam.
            if (text.Length < 80) { try { text += "\n" + EmailGuard.ExtractViaOcr(hwnd); } catch { } }
            if (text.Length < 20) return false;

            var v = _engine.Evaluate(text);
            // For example, "Your PC has been blocked" matches through "your pc" followed within 30
            // characters by "blocked".
            bool phoneScare = Regex.IsMatch(text, @"do not (restart|turn off|shut ?down|close)|your (computer|pc|access).{0,30}(blocked|locked|disabled|suspended)|call .{0,20}(microsoft|apple|windows|support|technician)", RegexOptions.IgnoreCase);
            bool looks = v.IsScam(_cfg.ScamScoreThreshold) || v.PageScore >= 6 || phoneScare;
            // Only letters and digits are hashed, so two reads of the same page that differ in
            // spacing or punctuation give the same hash.
            if (looks)
                hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(new string(text.Where(char.IsLetterOrDigit).ToArray()))));
            return looks;
        }
        catch (Exception e) { Log.Error("LooksLikeScamLocker: " + e.Message); return false; }
    }

    /// <summary>
    /// Splits on '+'; each modifier word ORs in its flag and any other token parsed as a Keys name
    /// sets the key, the last one winning. "Ctrl+Alt+Delete" gives Control|Alt with Keys.Delete; a
    /// token that isn't a Keys name is ignored.
    /// </summary>
    private static (uint mod, uint vk) ParseHotkey(string spec)
    {
        uint mod = 0, vk = 0x58; // 'X'
        try
        {
            foreach (var part in spec.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                switch (part.ToLowerInvariant())
                {
                    case "ctrl" or "control": mod |= Native.MOD_CONTROL; break;
                    case "alt": mod |= Native.MOD_ALT; break;
                    case "shift": mod |= Native.MOD_SHIFT; break;
                    case "win": mod |= Native.MOD_WIN; break;
                    default:
                        if (Enum.TryParse<Keys>(part, true, out var key)) vk = (uint)key;
                        break;
                }
            }
        }
        catch { }
        // With no modifier named, Ctrl+Alt is used, so "F12" alone registers as Ctrl+Alt+F12.
        if (mod == 0) mod = Native.MOD_CONTROL | Native.MOD_ALT;
        return (mod, vk);
    }

    public void Dispose()
    {
        // Each step has its own try, so one failing does not stop the rest from being released.
        try { Native.UnregisterHotKey(_ui.Handle, HotkeyId); } catch { }
        try { _timer.Dispose(); } catch { }
        try { _hotkeyWin.ReleaseHandle(); } catch { }
        try { _hint?.Dispose(); } catch { }
    }

    private sealed class HotkeyWindow : NativeWindow
    {
        private readonly Action _onHotkey;
        public HotkeyWindow(nint handle, Action onHotkey) { _onHotkey = onHotkey; AssignHandle(handle); }
        protected override void WndProc(ref Message m)
        {
            // base.WndProc is always called so the form still receives every message, the hotkey
            // included.
            if (m.Msg == Native.WM_HOTKEY && (int)m.WParam == HotkeyId) _onHotkey();
            base.WndProc(ref m);
        }
    }
}
