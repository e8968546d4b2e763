using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace ScamCheckPro
{
    /// <summary>
    /// Offering to close and reopen a browser after an extension is switched off. Disabling one takes effect only when the
    /// browser next starts, and browsers run for days, so without this the off switch looked like it did nothing.
    ///
    /// The browser is reopened with --restore-last-session so the user's tabs come back.
    /// </summary>
    internal static class BrowserRestart
    {
        // Paths looked up while a browser was still running, kept so it can be opened again after it is closed.
        private static readonly System.Collections.Generic.Dictionary<string, string> KnownExe = new();

        internal static string Question(string browser)
        {
            return "To finish turning this extension off, " + browser + " needs to close and open again.\n\n"
                 + "Your tabs will come back. Save anything you're typing first.\n\n"
                 + "Restart " + browser + " now?";
        }

        internal static string CloseQuestion(string browser)
        {
            return "To change this, " + browser + " needs to close for a moment. "
                 + "We'll open it again for you and your tabs will come back.\n\n"
                 + "Save anything you're typing first.\n\n"
                 + "Close " + browser + " now?";
        }

        // What to say when copies of the browser are still running; nothing when none are.
        internal static string StillOpen(string browser, int left)
            => left <= 0 ? "" : browser + " couldn't be closed. Restart the computer to finish.";

        // GetProcessesByName hands back a handle on every process it returns; only the count is wanted, so the handles are
        // released here.
        private static int Count(string process)
        {
            var all = Process.GetProcessesByName(process);
            foreach (var p in all) p.Dispose();
            return all.Length;
        }

        /// <summary>
        /// The copies of a browser that own a main window. Each process is refreshed before its window is looked at, and
        /// those without a window are released on the spot.
        /// </summary>
        private static System.Collections.Generic.List<Process> Windowed(string process)
        {
            var windowed = new System.Collections.Generic.List<Process>();
            foreach (var p in Process.GetProcessesByName(process))
            {
                try
                {
                    p.Refresh();
                    // Processes kept here belong to the caller, who must dispose them.
                    if (p.MainWindowHandle != IntPtr.Zero) { windowed.Add(p); continue; }
                }
                catch { }
                // Reached by processes without a window and by ones whose check threw.
                p.Dispose();
            }
            return windowed;
        }

        /// <summary>
        /// Close a browser the way the user would (every window, politely), then make sure none are left.
        /// Returns how many copies are still running, zero meaning gone.
        /// </summary>
        internal static int CloseCompletely(string process, int politeMs = 5000)
        {
            foreach (var p in Windowed(process))
            {
                // CloseMainWindow only asks the window to close and does not wait, so the loop
                // below polls.
                try { p.CloseMainWindow(); } catch { }
                p.Dispose();
            }

            // Checks every 500 ms, so the default 5000 ms allows ten checks. With politeMs 0 the
            // loop is skipped and everything goes straight to being ended.
            for (int waited = 0; waited < politeMs; waited += 500)
            {
                var still = Windowed(process);
                int left = still.Count;
                foreach (var p in still) p.Dispose();
                // Stops waiting once no copy has a window. Windowless copies are left to the pass
                // below.
                if (left == 0) break;
                System.Threading.Thread.Sleep(500);
            }

            // Whatever is still running after the polite close - including processes with no window to close - is ended
            // with its whole process tree, up to three times.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var stragglers = Process.GetProcessesByName(process);
                // Returns as soon as a pass finds nothing running.
                if (stragglers.Length == 0) return 0;

                foreach (var p in stragglers)
                {
                    // entireProcessTree also ends child processes, which may be copies of the same
                    // name.
                    try { p.Kill(entireProcessTree: true); }
                    catch { /* gone already, or protected - the next pass says which */ }
                    p.Dispose();
                }
                System.Threading.Thread.Sleep(800);
            }

            // Counted again after the last 800 ms pause, so copies that ended during it are not
            // reported.
            return Count(process);
        }

        private static string Reopen(string browserName, string exe, string done)
        {
            System.Threading.Thread.Sleep(800);

            // With no path, or a launch that fails, the browser stays closed and the user is told
            // to open it.
            if (exe == null
                || !ShellLaunch.Open(exe, "--restore-last-session", preferNoShellRoute: false))
                return "\n\n" + browserName + " is closed. Open it again to finish.";

            return "\n\n" + done;
        }

        /// <summary>
        /// If the browser is running, offer to close and reopen it, and obey the answer. Returns the words to add to the
        /// existing message, or "" when there is nothing to say.
        /// </summary>
        public static string Offer(string browserName, string process)
        {
            try
            {
                // Not running: nothing is asked and nothing is added to the message.
                if (Count(process) == 0) return "";

                var windowed = Windowed(process);
                int withWindows = windowed.Count;
                foreach (var p in windowed) p.Dispose();

                // Only windowless copies remain. politeMs 0 ends them without waiting.
                if (withWindows == 0)
                {
                    // Background processes with nothing to close and nothing to reopen - ended quietly.
                    int stillLeft = CloseCompletely(process, politeMs: 0);
                    Log.Info($"Ended {browserName}'s background processes after disabling an extension " +
                             $"({(stillLeft == 0 ? "all closed" : stillLeft + " left")}).");
                    return stillLeft == 0 ? "\n\nIt's off now." : "\n\n" + StillOpen(browserName, stillLeft);
                }

                if (MessageBox.Show(Question(browserName), "On Spot Scam Check Pro",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return "\n\nIt turns off the next time " + browserName + " restarts.";

                // The path is looked up while the browser is still running, before it is closed.
                // Reopen treats null as unable to reopen.
                string exe = ShellLaunch.BrowserExe(process);

                int left = CloseCompletely(process);
                // If any copy survives, nothing is reopened.
                if (left > 0) return "\n\n" + StillOpen(browserName, left);

                Log.Info($"Restarted {browserName} after disabling an extension.");

                // Reopen with --restore-last-session so the user's own tabs come back.
                return Reopen(browserName, exe, browserName + " restarted, and the extension is off.");
            }
            catch (System.Exception ex) { Log.Error("browser restart: " + ex.Message); return ""; }
        }

        /// <summary>
        /// Close a running browser so a change takes effect. A browser with windows is closed only after the user agrees;
        /// one with no window is ended quietly. <paramref name="reopen"/> says whether it had windows and should be opened
        /// again. Returns null when nothing was open or it closed, otherwise the words to show.
        /// </summary>
        public static string? EnsureClosed(string browserName, string process, out bool reopen)
        {
            reopen = false;
            // Null here means nothing was running, and reopen stays false.
            if (Count(process) == 0) return null;

            var windowed = Windowed(process);
            int withWindows = windowed.Count;
            foreach (var p in windowed) p.Dispose();

            // A browser with no window at all is ended without asking; one the user can see is closed only if they agree.
            if (withWindows > 0 && System.Windows.Forms.MessageBox.Show(
                    CloseQuestion(browserName), "On Spot Scam Check Pro",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                != System.Windows.Forms.DialogResult.Yes)
                return "Nothing was changed. Press the button again when you're ready.";
            // Set only after the user agreed, or when there was no window to ask about, so a
            // refusal leaves it false.
            reopen = withWindows > 0;

            // The path is looked up while the browser is still running, so ReopenAfter can find it.
            if (reopen)
            {
                string? found = ShellLaunch.BrowserExe(process);
                if (found != null) lock (KnownExe) KnownExe[process] = found;
            }

            // Only a browser with windows gets the polite wait.
            int left = CloseCompletely(process, withWindows > 0 ? 5000 : 0);
            if (left != 0) return StillOpen(browserName, left);
            return null;
        }

        /// <summary>
        /// Wait a moment, then open the browser again with its last session restored.
        /// </summary>
        public static void ReopenAfter(string process)
        {
            try
            {
                System.Threading.Thread.Sleep(800);
                // A missing path or a failed launch is not reported to the caller. Only exceptions
                // are logged.
                string? exe = ShellLaunch.BrowserExe(process);
                if (exe == null) lock (KnownExe) { if (KnownExe.TryGetValue(process, out var saved)) exe = saved; }
                if (exe != null) ShellLaunch.Open(exe, "--restore-last-session", preferNoShellRoute: false);
            }
            catch (System.Exception ex) { Log.Error("browser reopen: " + ex.Message); }
        }
    }
}
