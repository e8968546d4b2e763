using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace ScamCheckPro
{
    // Keeps the client running:
    //  * At sign-in a task launches the tray app.
    //  * A separate watchdog task wakes every 5 minutes. If the tray is not running it starts it again.
    internal static class AutoStart
    {
        public const string TaskName = "ScamCheckPro";
        public const string WatchdogName = "ScamCheckPro Watchdog";

        // Marker that proves THIS build's tasks are registered — upgrades and repairs fix the task automatically.
        private static string Flag => Path.Combine(Log.Dir, "tasks-v2.flag");

        public static void Install()
        {
            // ProcessPath can be null, so the WinForms path is used as a fallback.
            string exe = Environment.ProcessPath ?? System.Windows.Forms.Application.ExecutablePath;
            string user = CurrentUser();
            // Each task gets the XML form first and falls back on its own, so one refusal does not
            // affect the other task.
            if (!CreateFromXml(TaskName, Xml(exe, "", user, logon: true)))
            {
                // Some endpoints reject a handcrafted XML task; the simple form still works there.
                Log.Warn("Logon task XML refused; using the basic form.");
                // /F overwrites an existing task of the same name, so repeated installs replace
                // rather than fail.
                Run("/Create", "/TN", TaskName, "/TR", "\"" + exe + "\"", "/SC", "ONLOGON",
                    "/RL", "HIGHEST", "/F");
            }
            if (!CreateFromXml(WatchdogName, Xml(exe, "--watchdog", user, logon: false)))
            {
                Log.Warn("Watchdog task XML refused; using the basic form.");
                // The exe is quoted separately from --watchdog so that a path with spaces stays
                // one command.
                Run("/Create", "/TN", WatchdogName, "/TR", "\"" + exe + "\" --watchdog",
                    "/SC", "MINUTE", "/MO", "5", "/RL", "HIGHEST", "/F");
            }
            // The flag is written whatever the fallback exit codes were. The timestamp is never
            // read back.
            try { File.WriteAllText(Flag, DateTime.UtcNow.ToString("o")); } catch { }
            Log.Info("Auto-start and watchdog tasks installed.");
        }

        // Repairs a missing or outdated task.
        public static void EnsureCurrent()
        {
            // Exists treats any non-zero result, including a timeout, as missing, so an unanswered
            // query also triggers a reinstall.
            try
            {
                // Repair when this build's marker is missing OR the watchdog task has been removed.
                if (!File.Exists(Flag) || !Exists(WatchdogName)) Install();
            }
            catch (Exception ex) { Log.Error("auto-start tasks: " + ex.Message); }
        }

        public static void Remove()
        {
            // Exit codes are ignored, so a task that is already gone makes no difference.
            Run("/Delete", "/TN", WatchdogName, "/F");
            Run("/Delete", "/TN", TaskName, "/F");
            try { if (File.Exists(Flag)) File.Delete(Flag); } catch { }
        }

        public static bool RunNow()
        {
            // Fails on a non-zero exit code, on a timeout, or if schtasks could not start.
            return Run("/Run", "/TN", TaskName) == 0;
        }

        // How long a pause flag written before an update keeps the watchdog from restarting protection.
        public static readonly TimeSpan UpdatePause = TimeSpan.FromMinutes(5);
        /// <summary>How long a pause flag written before an install keeps the watchdog from
        /// restarting protection.</summary>
        public static readonly TimeSpan InstallPause = TimeSpan.FromMinutes(30);
        public static string ExitedFlag => Path.Combine(Log.Dir, "exited.flag");
        public static string CrashFlag => Path.Combine(Log.Dir, "crashed.flag");
        public static string RestartedFlag => Path.Combine(Log.Dir, "restarted.flag");

        // Runs when the watchdog task wakes. If the tray is not running, start it.
        // Idempotent—harmless if already running (the single-instance guard ignores the second copy).
        public static void Watchdog()
        {
            try
            {
                // Acts only when elevated; both task forms ask for the highest run level.
                if (!ProcInfo.IsElevated()) return;
                // Checked before the pause flag, so while the tray runs the flag is left
                // untouched.
                if (SelfProcess.TrayRunning()) return;

                // A pause flag left by an update or an install holds the restart until it expires.
                if (File.Exists(ExitedFlag))
                {
                    // An unreadable file leaves "", which FlagHolds treats as the unknown form and
                    // holds.
                    string flag = "";
                    try { flag = File.ReadAllText(ExitedFlag); } catch { }

                    // Flags that cannot say WHEN they were written — "1", a bare timestamp —
                    // always freeze protection: nothing left on the PC can tell them apart.
                    if (FlagHolds(flag, DateTime.UtcNow, out string updateVersion))
                        return; // too recent — something is still settling

                    // Deleted before restarting, so an expired update is recorded only once.
                    try { File.Delete(ExitedFlag); } catch { }
                    if (updateVersion != null)
                    {
                        // The pause outlived the update — record it for the shop.
                        UpdateFailures.Record(updateVersion);
                        Log.Warn("Watchdog: the update to v" + updateVersion + " didn't finish, so protection was still off. Restarting it.");
                    }
                    else
                        Log.Warn("Watchdog: an install that closed protection didn't finish within 30 minutes. Restarting it.");
                }

                // Record why protection is being restarted, for the tray's notification.
                bool crashed = File.Exists(CrashFlag);
                try { if (crashed) File.Delete(CrashFlag); } catch { }
                // Written before the launch so the new tray can report it through TakeStartReason.
                // This write is outside an inner try, so if it throws, this wake skips the
                // restart.
                File.WriteAllText(RestartedFlag, crashed ? "crash" : "closed");

                Log.Warn("Watchdog: protection wasn't running (" + (crashed ? "it had an error" : "it was closed without using Exit") + ") — restarting it.");
                if (!RunNow())
                {
                    // The task can refuse to start if it is disabled; starting the exe directly still works.
                    var psi = new ProcessStartInfo(Environment.ProcessPath ?? System.Windows.Forms.Application.ExecutablePath)
                    { UseShellExecute = false };
                    // The launch is not awaited. The new copy runs under the watchdog's own
                    // account and elevation.
                    using (Process.Start(psi)) { }
                }
            }
            catch (Exception ex) { Log.Error("watchdog: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // Protection-pause flag.
        //   "update|<version>|<time>"  an update-driven restart — pause for UpdatePause
        //   "install|<time>"           another installer — pause for InstallPause
        // A flag in any other form is held.
        public static void PauseForUpdate(string version) =>
            WriteFlag("update|" + version + "|" + DateTime.UtcNow.ToString("o"));

        public static void PauseForInstall() => WriteFlag("install|" + DateTime.UtcNow.ToString("o"));

        private static void WriteFlag(string text)
        {
            // If writing fails, no flag exists and the watchdog restarts protection as usual.
            try { Directory.CreateDirectory(Log.Dir); File.WriteAllText(ExitedFlag, text); }
            catch { }
        }

        /// <summary>Whether protection must still be held off — and, when that hold was an update
        /// that has run out, which version.</summary>
        internal static bool FlagHolds(string text, DateTime nowUtc, out string updateVersion)
        {
            // Example: an update flag written 3 minutes ago holds; at 6 minutes it returns false
            // and sets updateVersion. An install flag holds until 30 minutes. A version containing
            // '|' gives 4 parts and counts as the unknown form.
            updateVersion = null;
            string[] parts = (text ?? "").Trim().Split('|');
            bool update = parts.Length == 3 && parts[0] == "update";
            bool install = parts.Length == 2 && parts[0] == "install";
            if (!update && !install) return true;                    // legacy flag: unknown age

            // The "o" format ends in Z and parses as UTC under RoundtripKind. A time in the future
            // gives a negative difference and keeps holding.
            if (!DateTime.TryParse(parts[parts.Length - 1], null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime started))
                return false;                                        // unreadable time: no hold

            if (nowUtc - started.ToUniversalTime() <
                (update ? UpdatePause : InstallPause))
                return true;                                         // still settling

            // The version is reported only once the pause has run out.
            if (update) updateVersion = parts[1];
            return false;
        }

        // The reason the PREVIOUS run stopped, for the tray's notification. Returns "crash", "closed"
        // (ended without using Exit, e.g. a reboot) or null if there is none recorded.
        public static string TakeStartReason()
        {
            // The reason is read once and then deleted. If the delete throws, the reason is still
            // returned and the file stays to be read again on the next start.
            string reason = null;
            try
            {
                if (File.Exists(RestartedFlag)) { reason = File.ReadAllText(RestartedFlag).Trim(); File.Delete(RestartedFlag); }
                // A start clears a stale pause flag.
                if (File.Exists(ExitedFlag)) File.Delete(ExitedFlag);
            }
            catch { }
            return reason;
        }

        // ------------------------------------------------------------------
        // Helpers. schtasks output is not captured.

        private static bool Exists(string name) => Run("/Query", "/TN", name) == 0;

        private static string CurrentUser()
        {
            try { using (var id = WindowsIdentity.GetCurrent()) return id.Name; }
            catch { return Environment.UserDomainName + "\\" + Environment.UserName; }
        }

        // Builds the task definition as XML, so each task carries its own trigger, restart and
        // time-limit settings.
        internal static string Xml(string exe, string args, string user, bool logon)
        {
            // The 5-minute repetition matches /MO 5 in the fallback. The fixed start boundary lies
            // in the past, so repetition is active as soon as the task is registered.
            string trigger = logon
                ? "<LogonTrigger><Enabled>true</Enabled><UserId>" + Esc(user) + "</UserId></LogonTrigger>"
                : "<TimeTrigger><Repetition><Interval>PT5M</Interval>" +
                  "<StopAtDurationEnd>false</StopAtDurationEnd></Repetition>" +
                  "<StartBoundary>2024-01-01T00:00:00</StartBoundary><Enabled>true</Enabled></TimeTrigger>";
            // The UTF-16 declaration must match the Encoding.Unicode used to write the file in
            // CreateFromXml.
            return
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.2\" " +
                "xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                "  <RegistrationInfo><Author>BrimeTec</Author>" +
                "<Description>" + (logon
                    ? "Starts BelleZa Scam Check Pro protection at sign-in."
                    : "Restarts BelleZa Scam Check Pro protection if it was closed without using Exit.") + "</Description></RegistrationInfo>\r\n" +
                "  <Triggers>" + trigger + "</Triggers>\r\n" +
                "  <Principals><Principal id=\"Author\"><UserId>" + Esc(user) + "</UserId>" +
                "<LogonType>InteractiveToken</LogonType>" +
                "<RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
                "  <Settings>\r\n" +
                "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
                "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
                "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
                "    <AllowHardTerminate>true</AllowHardTerminate>\r\n" +
                // Logon task must NOT replay a missed startup; watchdog must, so an
                // offline PC is restored at the next chance.
                "    <StartWhenAvailable>" + (logon ? "false" : "true") +
                "</StartWhenAvailable>\r\n" +
                "    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n" +
                "    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd>" +
                "<RestartOnIdle>false</RestartOnIdle></IdleSettings>\r\n" +
                "    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
                "    <Enabled>true</Enabled>\r\n" +
                "    <Hidden>false</Hidden>\r\n" +
                "    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n" +
                "    <WakeToRun>false</WakeToRun>\r\n" +
                // The logon task has no time limit; the watchdog run is limited to 5 minutes.
                "    <ExecutionTimeLimit>" + (logon ? "PT0S" : "PT5M") + "</ExecutionTimeLimit>\r\n" +
                "    <Priority>5</Priority>\r\n" +
                "  </Settings>\r\n" +
                "  <Actions Context=\"Author\"><Exec><Command>" + Esc(exe) + "</Command>" +
                (args.Length > 0 ? "<Arguments>" + Esc(args) + "</Arguments>" : "") +
                "</Exec></Actions>\r\n" +
                "</Task>\r\n";
        }

        /// <summary>
        /// Escapes &amp; &lt; &gt; " and '; null becomes "".
        /// </summary>
        private static string Esc(string s) => System.Security.SecurityElement.Escape(s) ?? "";

        private static bool CreateFromXml(string name, string xml)
        {
            // A fresh GUID per call keeps the two task files, and concurrent installs, from
            // overwriting each other. The finally block removes the file either way.
            string tmp = Path.Combine(Log.Dir, "task-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                Directory.CreateDirectory(Log.Dir);
                File.WriteAllText(tmp, xml, System.Text.Encoding.Unicode);
                return Run("/Create", "/TN", name, "/XML", tmp, "/F") == 0;
            }
            catch (Exception ex) { Log.Error("task xml " + name + ": " + ex.Message); return false; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Returns the schtasks exit code, or -1 when it could not start, ran past 15 seconds (it
        /// is left running), or threw.
        /// </summary>
        private static int Run(params string[] schtasksArgs)
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Use ArgumentList so paths with spaces are handled correctly (task names like
                // "ScamCheckPro Watchdog" must not split into separate arguments).
                foreach (string a in schtasksArgs) psi.ArgumentList.Add(a);
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    if (!p.WaitForExit(15000)) return -1;
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { Log.Error("schtasks: " + ex.Message); return -1; }
        }
    }
}
