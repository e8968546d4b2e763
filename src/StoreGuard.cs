/*
 * Watches the foreground window on a timer and, when it is Microsoft Store, reads the text of its
 * edit boxes through UI Automation and kills every WinStore.App process once that text matches a
 * blocked term. The same timer lists installed packages through PowerShell at most every five
 * minutes and removes those whose names match. Matching lists come from ToolCatalog and the ignore
 * list, rebuilt on construction and on ReloadConfig. Each match is recorded in BlockHistory,
 * logged and passed to the onBlocked callback.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows.Automation;

namespace ScamCheckPro;

/// <summary>
/// Closes Microsoft Store when its search box shows a blocked tool, and removes
/// installed Store packages whose name matches a blocked tool.
/// The installed packages are checked every five minutes.
/// </summary>
internal sealed class StoreGuard : IDisposable
{
    private AppConfig _cfg;
    private readonly Action<string> _onBlocked;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Set to 1 atomically in Tick, so a timer callback that fires while an earlier tick still runs
    /// returns at once instead of overlapping it.
    /// </summary>
    private int _busy;
    private DateTime _storeClosedAt = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the first tick scan installed packages right away.
    /// </summary>
    private DateTime _lastPackages = DateTime.MinValue;
    private List<string> _products = new();
    private List<string> _phrases = new();
    private List<string> _packages = new();
    private HashSet<string> _ignores = new();
    /// <summary>
    /// Keyed by package full name, holding when removal was last tried, so each package gets its
    /// own retry time.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastTry =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly TypedSettle _typed = new();

    public StoreGuard(AppConfig cfg, Action<string> onBlocked)
    {
        _cfg = cfg;
        _onBlocked = onBlocked;
        Rebuild();
    }

    public void Start()
    {
        if (!_cfg.EnableStoreGuard) return;
        // The first tick comes after five seconds, then every 1.5 seconds; with EnableStoreGuard
        // off no timer exists and Tick never runs.
        _timer = new System.Threading.Timer(_ => Tick(), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(1500));
    }

    public void ReloadConfig(AppConfig cfg)
    {
        _cfg = cfg;
        Rebuild();
        // Forces the next tick to rescan packages with the new lists instead of waiting up to five
        // minutes.
        _lastPackages = DateTime.MinValue;
    }

    private void Rebuild()
    {
        try
        {
            // If a call throws, lists assigned before it keep their new values and the rest keep
            // their old ones.
            _ignores = IgnoreStore.Load();
            _products = ToolCatalog.StoreProductTerms(_cfg, _ignores);
            _phrases = ToolCatalog.StoreSearchPhrases(_cfg);
            _packages = ToolCatalog.PackageTokens(_cfg, _ignores);
        }
        catch (Exception ex) { Log.Error("store guard lists: " + ex.Message); }
    }

    private void Tick()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var hwnd = Native.GetForegroundWindow();
            if (hwnd != IntPtr.Zero &&
                DateTime.UtcNow - _storeClosedAt > TimeSpan.FromSeconds(4))
            {
                string proc = Native.GetProcessName(hwnd).ToLowerInvariant();
                string title = Native.GetWindowTitle(hwnd);
                if (IsStoreWindow(proc, title))
                {
                    string? hit = FindHit(hwnd);
                    if (hit != null) CloseStore(hit);
                }
            }

            if (DateTime.UtcNow - _lastPackages > TimeSpan.FromMinutes(5))
            {
                // The time is stamped before removal starts, so a failing or slow PowerShell run
                // still waits the full five minutes.
                _lastPackages = DateTime.UtcNow;
                RemoveBlockedPackages();
            }
        }
        catch (Exception ex) { Log.Error("store guard: " + ex.Message); }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>WinStore.App is the Store UI. ApplicationFrameHost can host it too;
    /// then the window title names Microsoft Store.</summary>
    internal static bool IsStoreWindow(string proc, string title)
    {
        proc = (proc ?? "").ToLowerInvariant();
        if (proc == "winstore.app" || proc == "winstore.app.exe") return true;
        return proc.StartsWith("applicationframehost", StringComparison.Ordinal)
            && (title ?? "").Contains("Microsoft Store", StringComparison.OrdinalIgnoreCase);
    }

    private string? FindHit(IntPtr hwnd)
    {
        // Two boxes holding "abc" and "def" give "abc | def".
        string joined = string.Join(" | ", SearchBoxText(hwnd));
        // Only a non-null result from Note is matched against the lists; null means no hit on this
        // tick.
        string? settled = _typed.Note(joined, DateTime.UtcNow);
        return settled == null ? null : ToolCatalog.StoreHit(settled, true, _products, _phrases);
    }

    /// <summary>Text of up to four non-empty edit boxes in the Store window.</summary>
    private static List<string> SearchBoxText(IntPtr hwnd)
    {
        var texts = new List<string>();
        var root = AutomationElement.FromHandle(hwnd);
        if (root == null) return texts;
        var walker = TreeWalker.RawViewWalker;
        var stack = new Stack<AutomationElement>();
        stack.Push(root);
        // One budget is spent both on popped elements and on pushed children, so a very large tree
        // stops after 3500 steps in total.
        int budget = 3500;
        while (stack.Count > 0 && budget-- > 0 && texts.Count < 4)
        {
            AutomationElement el;
            try { el = stack.Pop(); } catch { continue; }
            // Each element's read is guarded on its own, so one element that throws does not end
            // the walk.
            try
            {
                if (el.Current.ControlType == ControlType.Edit &&
                    el.TryGetCurrentPattern(ValuePattern.Pattern, out var p) &&
                    p is ValuePattern vp && !string.IsNullOrWhiteSpace(vp.Current.Value))
                    texts.Add(vp.Current.Value);
            }
            catch { }
            try
            {
                var child = walker.GetFirstChild(el);
                while (child != null && budget-- > 0) { stack.Push(child); child = walker.GetNextSibling(child); }
            }
            catch { }
        }
        return texts;
    }

    private void CloseStore(string hit)
    {
        _storeClosedAt = DateTime.UtcNow;
        // Every WinStore.App process is killed with its child processes; each Process handle is
        // disposed even when Kill fails.
        foreach (var p in Process.GetProcessesByName("WinStore.App"))
        {
            try { p.Kill(entireProcessTree: true); }
            catch (Exception ex) { Log.Error("close store: " + ex.Message); }
            finally { p.Dispose(); }
        }
        BlockHistory.Add("store", hit, "Microsoft Store closed");
        Log.Warn($"Microsoft Store closed: it showed '{hit}'.");
        // A throwing callback is only logged, so it cannot escape into Tick.
        try { _onBlocked(hit); } catch (Exception ex) { Log.Error("store onBlocked: " + ex.Message); }
    }

    /// <summary>
    /// Removes installed Store packages whose name matches a blocked tool.
    /// </summary>
    private void RemoveBlockedPackages()
    {
        if (_packages.Count == 0) return;
        foreach (var (name, fullName) in InstalledPackages())
        {
            if (!ToolCatalog.PackageMatches(name, _packages)) continue;
            // With StoreRetry.Every at six hours, a package that stays installed is retried at
            // most that often.
            if (!StoreRetry.Due(_lastTry, fullName, DateTime.UtcNow)) continue;
            // Recorded before the removal runs, so a failed removal waits until it is due again.
            _lastTry[fullName] = DateTime.UtcNow;
            BlockHistory.Add("store", name, "installed Store app removed");
            Log.Warn($"Removing blocked Microsoft Store app {name} ({fullName}) - no pop-up.");
            RunPowerShell("Remove-AppxPackage -Package '" +
                          fullName.Replace("'", "") + "' -AllUsers", 90_000);
        }
    }

    internal static List<(string Name, string FullName)> InstalledPackages()
    {
        var list = new List<(string, string)>();
        string output = RunPowerShell(
            "Get-AppxPackage -AllUsers | ForEach-Object { $_.Name + '|' + $_.PackageFullName }", 60_000);
        foreach (var line in output.Split('\n'))
        {
            // Trim drops the carriage return of each output line; a line counts only if it splits
            // into exactly two non-empty parts.
            var parts = line.Trim().Split('|');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) continue;
            // Skip full names with characters that could break out of the quoted command.
            if (parts[1].Any(c => c == '\'' || c == ' ' || c == ';' || c == '`' || c == '$')) continue;
            list.Add((parts[0], parts[1]));
        }
        return list;
    }

    private static string RunPowerShell(string command, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"" + command.Replace("\"", "\\\"") + "\"")
            { CreateNoWindow = true, UseShellExecute = false,
              RedirectStandardOutput = true, RedirectStandardError = true };
            using var proc = Process.Start(psi);
            if (proc == null) return "";
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            // Standard error is read as well, so the child does not stall when its error pipe
            // fills.
            _ = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
            }
            // After a kill the output pipe closes, so this returns whatever was written before the
            // timeout.
            return outputTask.GetAwaiter().GetResult();
        }
        catch (Exception ex) { Log.Error("powershell: " + ex.Message); return ""; }
    }

    public void Dispose()
    {
        // Disposing stops further ticks; a tick already running still finishes.
        try { _timer?.Dispose(); } catch { }
    }
}
