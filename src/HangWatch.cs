using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScamCheckPro
{
    /// <summary>
    /// Records when a browser's window stops answering, what screen reads were running in it at that moment, and when it
    /// answers again.
    ///
    /// Only cheap calls are made for each visible top-level window and nothing is sent to it, so even a window frozen for
    /// an hour cannot stall this watcher. Windows' own notion that a window is hung (IsHungAppWindow) is used rather than
    /// an invented threshold.
    /// </summary>
    internal sealed class HangWatch : IDisposable
    {
        private readonly System.Threading.Timer _timer;
        /// <summary>
        /// 1 while a tick is running, 0 otherwise.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Touched only inside Tick, and _busy lets only one Tick run at a time, so it has no lock
        /// of its own.
        /// </summary>
        private readonly Dictionary<IntPtr, (DateTime since, string title, string browser, string reading)> _hung
            = new Dictionary<IntPtr, (DateTime, string, string, string)>();

        private static readonly string[] Browsers = { "chrome", "msedge", "brave", "firefox", "opera", "vivaldi" };

        private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool IsHungAppWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int pid);

        public HangWatch()
        {
            // The first tick comes 10 s after start, then one every 3 s, on thread-pool threads.
            _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(3));
        }

        private void Tick()
        {
            // A tick that fires while the last one is still running returns at once instead of
            // overlapping it.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                var pids = new Dictionary<int, string>();
                foreach (var name in Browsers)
                    foreach (var p in Process.GetProcessesByName(name))
                        using (p) pids[p.Id] = name;

                var now = DateTime.UtcNow;
                var stillHung = new HashSet<IntPtr>();

                // With no browser running, no window is looked at, so every recorded hang is
                // reported as ended below.
                if (pids.Count > 0)
                {
                    EnumWindows((h, _) =>
                    {
                        try
                        {
                            if (!IsWindowVisible(h)) return true;
                            GetWindowThreadProcessId(h, out int pid);
                            if (!pids.TryGetValue(pid, out var browser)) return true;
                            if (!IsHungAppWindow(h)) return true;   // only what Windows itself calls hung

                            stillHung.Add(h);
                            // Logged only on the first tick that sees the window hung. Later ticks
                            // just mark it still hung, so the start time stays that first tick.
                            if (!_hung.ContainsKey(h))
                            {
                                string title = Native.GetWindowTitle(h);
                                string reading = BrowserReads.ReadingNow(pid);
                                _hung[h] = (now, title, browser, reading);
                                Log.Warn(HangText.Started(browser, title, reading));
                            }
                        }
                        catch { }
                        return true;
                    }, IntPtr.Zero);
                }

                // Report the windows that have come back, and how long they took.
                foreach (var gone in _hung.Keys.Where(k => !stillHung.Contains(k)).ToList())
                {
                    // The keys were copied with ToList, so removing entries here is allowed. The
                    // reported length is accurate only to about one tick, 3 s.
                    var rec = _hung[gone];
                    _hung.Remove(gone);
                    Log.Warn(HangText.Ended(rec.browser, now - rec.since));
                }
            }
            catch (Exception ex) { Log.Error("hang watch: " + ex.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        /// <summary>
        /// A tick that is already running may still finish after this.
        /// </summary>
        public void Dispose() { try { _timer.Dispose(); } catch { } }
    }
}
