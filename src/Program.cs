using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Security.Principal;

namespace ScamCheckPro;

internal static class Program
{
    internal const string MutexName = "ScamCheckPro_SingleInstance_9F2C7A";

    /// <summary>
    /// Only processes in this process's own session are considered, and screen-share-only
    /// indicators are ignored. The first match wins, and null means none was found or listing
    /// failed.
    /// </summary>
    private static string? LiveRemoteSession(AppConfig cfg)
    {
        try
        {
            var mine = Process.GetCurrentProcess().SessionId;
            foreach (var p in Process.GetProcesses())
            {
                // Each Process is disposed even when the loop returns early from inside it.
                // Per-process errors, such as access denied, just skip that process.
                using (p)
                {
                    try
                    {
                        if (p.SessionId != mine) continue;
                        var ind = RemoteTools.LiveIndicator(p.ProcessName, cfg.RemoteSessionIndicators);
                        if (ind != null && !ind.ScreenShareOnly)
                            return "Someone is connected to this computer right now (" + ind.Tool + ")";
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // This returns before logging or config load. Exit code 42 is the only result.
        if (args.Length == 1 && args[0].Equals("--update-selftest", StringComparison.OrdinalIgnoreCase))
            Environment.Exit(UpdateSelfTest.ExitCode);

        if (args.Length >= 1 && args[0].Equals("--blocked", StringComparison.OrdinalIgnoreCase))
        {
            var prog = args.Length >= 2 ? args[1] : "That program";
            Log.Init();
            ApplicationConfiguration.Initialize();
            Application.Run(new BlockNotice("app", prog, AppConfig.Load(), null));
            return;
        }

        if (args.Length >= 1 && args[0].Equals("--apply-update", StringComparison.OrdinalIgnoreCase))
        { ApplyUpdate(args); return; }       // runs elevated

        if (args.Length >= 1 && args[0].Equals("--install-task", StringComparison.OrdinalIgnoreCase))
        { Log.Init(); SecureStore.Harden(); AutoStart.Install(); return; }

        if (args.Length >= 1 && args[0].Equals("--pause-watchdog", StringComparison.OrdinalIgnoreCase))
        { Log.Init(); AutoStart.PauseForInstall(); return; }

        if (args.Length >= 1 && args[0].Equals("--watchdog", StringComparison.OrdinalIgnoreCase))
        { Log.Init(); AutoStart.Watchdog(); return; }

        // ---- --pin <verb>: the tray menu's provider-PIN actions, run elevated and exiting
        // with a code. ----
        if (args.Length >= 2 && args[0].Equals("--pin", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden(); ApplicationConfiguration.Initialize();
            var verb = args[1].ToLowerInvariant();
            // The verb must be on the allow-list and the process must be elevated. Otherwise it
            // exits 1 without running anything.
            if (!PinActions.Verbs.Contains(verb) || !SelfProcess.IsAdministrator())
                Environment.Exit(1);
            try { PinActions.Run(AppConfig.Load(), verb); }
            catch (Exception ex) { Log.Error("--pin " + verb + ": " + ex.Message); Environment.Exit(1); }
            Environment.Exit(0);
        }

        // Confirm the technician PIN: 0 = correct, 1 = wrong, 3 = could not check.
        // Used by the uninstaller.
        if (args.Length >= 1 && args[0].Equals("--verify-pin", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init();
            ApplicationConfiguration.Initialize();
            int code;
            // A PIN dialog that throws exits 3, so the caller can tell "could not check" from a
            // wrong PIN.
            try { code = TechPin.Ask(AppConfig.Load(), "uninstall On Spot Scam Check Pro") ? 0 : 1; }
            catch (Exception ex) { Log.Error("--verify-pin: " + ex.Message); code = 3; }
            Environment.Exit(code);
        }

        // Release tools: make update signing keys or sign a file. Both exit without doing anything else.
        if (args.Length >= 2 && args[0].Equals("--gen-update-keys", StringComparison.OrdinalIgnoreCase))
            Environment.Exit(ReleaseTools.GenerateKeys(args[1]));
        if (args.Length >= 3 && args[0].Equals("--sign-file", StringComparison.OrdinalIgnoreCase))
            Environment.Exit(ReleaseTools.SignFile(args[1], args[2]));

        // Apply a settings file and write the outcome to a status file.
        if (args.Length >= 3 && args[0].Equals("--apply-settings", StringComparison.OrdinalIgnoreCase))
        {
            try { Environment.Exit(ReleaseTools.ApplySettings(args[1], args[2])); }
            catch (Exception ex) { ReleaseTools.WriteFailure(args[2], "ERROR " + ex.GetType().Name + ": " + ex.Message); Environment.Exit(1); }
        }

        if (args.Length >= 1 && args[0].Equals("--remove-task", StringComparison.OrdinalIgnoreCase))
        { Log.Init(); AutoStart.Remove(); return; }

        // Uninstaller's cleanup step (elevated, silent): send the alert, remove every block,
        // restore services and DNS, and clear what is left behind.
        if (args.Length >= 1 && args[0].Equals("--cleanup", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            // The alert goes out before any block is removed. Each later try stands alone, so DNS
            // restore and leftover cleanup still run if block removal throws. Within the
            // block-removal try, however, one throw skips the calls after it.
            GuardianAlerts.SendNow(AppConfig.Load(), "On Spot Scam Check Pro was uninstalled " +
                "from this computer, so it's no longer protected", 8000);
            try { ProcessGuard.RemoveAllIfeoBlocks(); ProcessGuard.RemoveHostsBlocks(); ExtensionBlock.RemoveAll(); UrlBlock.RemoveAll(); ProcessGuard.RestoreAllServices(); }
            catch (Exception ex) { Log.Error("cleanup: " + ex.Message); }
            try { ProtectiveDns.Restore(); } catch (Exception ex) { Log.Error("cleanup DNS restore: " + ex.Message); }
            try { LeftoverCleanup.Run(AppConfig.Load()); }
            catch (Exception ex) { Log.Error("cleanup leftovers: " + ex.Message); }
            return;
        }

        // Give this computer's device place on the plan back.
        if (args.Length >= 1 && args[0].Equals("--deactivate", StringComparison.OrdinalIgnoreCase))
        { Log.Init(); SecureStore.Harden(); Environment.Exit(Deactivate()); }

        // Save a key to config and (unless --keep-if-bad) validate it now. Returns a code.
        if (args.Length >= 2 && args[0].Equals("--set-key", StringComparison.OrdinalIgnoreCase))
        { Log.Init(); SecureStore.Harden(); Environment.Exit(SetKeyAndValidate(args[1], keepIfBad: args.Length > 2 && args[2] == "--keep-if-bad")); }

        // Background scan (elevated, silent except exit code): findings -> report; exit =count.
        if (args.Length >= 1 && args[0].Equals("--scan", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            int found = 0;
            try
            {
                // If the report write fails after a successful scan, the exit code still reflects
                // the findings count.
                var f = RemoteToolScanner.Scan(AppConfig.Load());
                found = f.Count;
                Directory.CreateDirectory(Log.Dir);
                File.WriteAllText(Path.Combine(Log.Dir, "scan-report.txt"), RemoteToolScanner.BuildReport(f), Encoding.ASCII);
            }
            catch (Exception ex) { Log.Error("scan: " + ex.Message); }
            // Exit code is capped at 100: 250 findings exit 100, and any failure before the count
            // is known exits 0.
            Environment.Exit(Math.Min(found, 100));
        }

        // Interactive review window with a per-row Uninstall (elevated). Exit code 10 when it reports a change.
        if (args.Length >= 1 && args[0].Equals("--scan-ui", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            ApplicationConfiguration.Initialize();
            Environment.Exit(ScanResultsForm.ShowInteractive(AppConfig.Load(), false) ? 10 : 0);
        }

        // Standalone manual check (no tray). 'paste' opens the clipboard form immediately.
        if (args.Length >= 1 && args[0].Equals("--check", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init();
            ApplicationConfiguration.Initialize();
            var cfg = AppConfig.Load();
            // Without activation, the activation flow is shown instead of the check window.
            if (LicenseService.NeedsActivation(cfg))
            {
                ProCodeActions.Run(cfg, true);
                return;
            }
            CheckService.RiskNow = () => LiveRemoteSession(cfg);
            if (args.Length >= 2 && args[1].Equals("paste", StringComparison.OrdinalIgnoreCase))
            { Application.Run(new CheckForm(cfg, null, startWithPaste: true)); return; }

            Thread.Sleep(300);           // let the user's browser come to the front
            ScreenSnapshot? shot = null;
            try
            {
                var target = ScreenCapture.FindTarget();
                if (target != IntPtr.Zero) shot = ScreenCapture.Take(target);
            }
            catch (Exception ex) { Log.Error("--check capture: " + ex.Message); }
            Application.Run(new CheckForm(cfg, shot, startWithPaste: false));
            return;
        }

        // Allow / un-allow keeping a remote-control tool on this PC (allowing asks for the
        // technician PIN). Tokens are separated by `|`.
        if (args.Length >= 2 && (args[0].Equals("--allow-tool", StringComparison.OrdinalIgnoreCase)
                              || args[0].Equals("--unallow-tool", StringComparison.OrdinalIgnoreCase)))
        {
            Log.Init(); SecureStore.Harden();
            // "a| |b " splits to "a" and "b". Empty and blank tokens are dropped. Un-allowing asks
            // for no PIN.
            var tokens = args[1].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (args[0].Equals("--allow-tool", StringComparison.OrdinalIgnoreCase))
            {
                ApplicationConfiguration.Initialize();
                if (!TechPin.Ask(AppConfig.Load(), "allow a remote-control program")) Environment.Exit(1);
                IgnoreStore.Allow(tokens);
            }
            else IgnoreStore.Disallow(tokens);
            return;
        }

        // Turn a protection on or off (admin + technician PIN; off is what leaves a computer exposed).
        if (args.Length >= 3 && args[0].Equals("--set-protection", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            // Only "on", "1" and "true" mean on. Any other word, including a typo, counts as off
            // and so asks for the PIN unless the key is "button".
            bool on = args[2].Equals("on", StringComparison.OrdinalIgnoreCase)
                   || args[2] == "1" || args[2].Equals("true", StringComparison.OrdinalIgnoreCase);
            // Turning a protection off asks for the technician PIN; stopping the
            // button is the one allowed without it.
            if (!on && !args[1].Equals("button", StringComparison.OrdinalIgnoreCase))
            {
                ApplicationConfiguration.Initialize();
                if (!TechPin.Ask(AppConfig.Load(), "turn off a protection")) Environment.Exit(1);
            }
            bool ok = ProtectionSettings.Save(args[1], on);
            // An explicit "on" puts the button back, including a hide chosen from the
            // button's own menu.
            if (ok && on && args[1].Equals("button", StringComparison.OrdinalIgnoreCase))
                FloatingCheckButton.ClearHidden();
            Environment.Exit(ok ? 0 : 1);
        }

        // Remove the programs flagged in a scan. Exit 0 if at least one was removed.
        if (args.Length >= 2 && args[0].Equals("--remove-program", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            var removed = ProgramRemoval.RemoveFlagged(AppConfig.Load(), args.Skip(1));
            Environment.Exit(removed.Count > 0 ? 0 : 1);
        }

        // Manage who the alert emails are sent to (admin).
        if (args.Length >= 3 && args[0].Equals("--alert-email", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            bool ok;
            // "who" needs four arguments. Any subcommand other than "who" or "add" is treated as a
            // removal.
            if (args[1].Equals("who", StringComparison.OrdinalIgnoreCase))
                ok = args.Length >= 4 && AlertEmails.SaveWhoLocal(args[2], args[3]);
            else if (args[1].Equals("add", StringComparison.OrdinalIgnoreCase))
            {
                // An optional note travels with the address.
                if (args.Length >= 5) AlertEmails.SaveWhoLocal(args[3], args[4]);
                ok = AlertEmails.AddLocal(args[2]) == AlertEmails.AddResult.Added;
            }
            else ok = AlertEmails.RemoveLocal(args[2]);
            Environment.Exit(ok ? 0 : 1);
        }

        // Collect the remote-access history and write a report from it.
        if (args.Length >= 1 && args[0].Equals("--remote-report", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init();
            var rcfg = AppConfig.Load();
            // Elevated runs write to Log.Dir, others to the per-user folder.
            var rfile = RemoteHistoryGather.Gather(rcfg, Path.Combine(
                SelfProcess.IsAdministrator() ? Log.Dir : Log.UserDir, "remote-logs"));
            Environment.Exit(RemoteHistoryGather.WriteReport(rcfg, rfile,
                args.Length >= 2 ? args[1] : null) != null ? 0 : 1);
        }

        // Fully close a browser (every process, including background ones that keep it alive),
        // so the next launch is a fresh window. Exit 0 = closed.
        if (args.Length >= 2 && args[0].Equals("--close-browser", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init();
            var b = args[1].ToLowerInvariant();
            // Only these three process names are accepted. Anything else exits 2 without closing
            // anything.
            if (b != "msedge" && b != "chrome" && b != "brave") Environment.Exit(2);
            Environment.Exit(BrowserRestart.CloseCompletely(b, 5000) == 0 ? 0 : 1);
        }

        // Open a page in the user's browser. Exit 0 = opened.
        if (args.Length >= 4 && args[0].Equals("--open-page", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init();
            // "-" stands for an empty second value, since an empty argument cannot be passed
            // reliably.
            Environment.Exit(ShellLaunch.OpenBrowserPage(args[1], args[2] == "-" ? "" : args[2], args[3]) ? 0 : 1);
        }

        // Change a Security Sweep setting (admin).
        if (args.Length >= 2 && args[0].Equals("--fix-security", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            Environment.Exit(SecurityFix.ApplyCode(args[1].ToLowerInvariant()));
        }

        // Block or unblock a browser extension by ID. Exit 0 = it was applied.
        if (args.Length >= 3 && args[0].Equals("--block-extension", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            bool block = args[2].Equals("on", StringComparison.OrdinalIgnoreCase);
            Environment.Exit(ExtensionBlock.SetUserBlock(
                AppConfig.Load(), args[1], args.Length > 3 ? args[3] : args[1], block) ? 0 : 1);
        }

        // Turn off a program set to start with Windows (admin). Turning one back ON asks for
        // the technician's PIN first; turning one off doesn't.
        if (args.Length >= 2 && args[0].Equals("--startup-off", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            // Only entries still enabled can match, so an ID that is already off exits 1.
            var e = StartupScan.Entries().FirstOrDefault(x => x.Id.Equals(args[1], StringComparison.OrdinalIgnoreCase) && !x.Disabled);
            Environment.Exit(e != null && StartupControl.TurnOff(e).StartsWith("Done") ? 0 : 1);
        }
        if (args.Length >= 2 && args[0].Equals("--startup-on", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); SecureStore.Harden();
            ApplicationConfiguration.Initialize();
            if (!TechPin.Ask(AppConfig.Load(), "let a program start with Windows again")) Environment.Exit(1);
            StartupControl.TurnOn(args[1]); return;
        }

        // Standalone home window (no tray).
        if (args.Length >= 1 && args[0].Equals("--home", StringComparison.OrdinalIgnoreCase))
        { int tab; RunHomeStandalone(args.Length >= 2 && int.TryParse(args[1], out tab) ? tab : 0); return; }

        // Standalone Scam-Prevention window.
        if (args.Length >= 1 && args[0].Equals("--scam-now", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(); ApplicationConfiguration.Initialize(); ScamNowForm.RunStandalone(AppConfig.Load()); return;
        }

        // A switch given too few arguments matches none of the cases above and falls through to
        // here, starting or opening the tray app. initiallyOwned is true, and "first" is false
        // only when another process already holds the name.
        var mutex = new Mutex(true, MutexName, out bool first);
        // Where a named mutex is not shared between processes (Mono), the running tray's link answers.
        if (!first || SelfProcess.TrayRunning())
        {
            // Protection is already running: open the home window instead.
            mutex.Dispose();
            RunHomeStandalone();
            return;
        }

        // Until the elevated copy takes the name, nothing holds it, so a second launch in that gap
        // can also become first.
        if (!IsAdministrator())
        {
            // Hand our mutex back BEFORE asking for elevation, so the elevated
            // instance can take it.
            try { mutex.ReleaseMutex(); } catch { }
            mutex.Dispose();
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath ?? Application.ExecutablePath,   // currently-running copy (install folder)
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
            catch { /* user cancelled the elevation prompt */ }
            return;
        }

        // Keep `mutex` referenced until exit so the single-instance lock is held while the app runs.
        System.GC.KeepAlive(mutex);

        Log.Init();
        Log.Info("ScamCheckPro starting (elevated).");
        SecureStore.Harden();
        // The crash flag holds the UTC time of the last unhandled exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error("UNHANDLED: " + (e.ExceptionObject as Exception)?.ToString());
            try { File.WriteAllText(AutoStart.CrashFlag, DateTime.UtcNow.ToString("o")); } catch { }
        };
        Application.ThreadException += (_, e) => Log.Error("THREAD: " + e.Exception);

        // Clear what a failed update install left behind.
        UpdateFailures.CleanAside(AppContext.BaseDirectory);

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
        System.GC.KeepAlive(mutex);
        mutex.Dispose();
        Environment.Exit(0);
    }

    // True when a real protection tray process is running right now.
    internal static bool TrayRunning() => SelfProcess.TrayRunning();

    // Open the home window with its actions wired.
    private static void RunHomeStandalone(int tab = 0)
    {
        Log.Init();
        ApplicationConfiguration.Initialize();
        var cfg = AppConfig.Load();
        // Fire and forget: the window opens without waiting for this refresh.
        _ = Task.Run(() => ServiceArea.Refresh(cfg));
        string exe = Environment.ProcessPath ?? Application.ExecutablePath;   // currently-running copy (install folder)
        var actions = new HomeActions
        {
            ProtectionOn = TrayRunning,
            ReviewPrograms = () => RunSelfAndWait(exe, "--scan-ui", elevated: true),
            AllowTool = (tokens, allow) =>
            {
                var a = (allow ? "--allow-tool" : "--unallow-tool") + " \"" + string.Join("|", tokens) + "\"";
                // When not elevated, the elevated child's exit code is not read. Success is judged
                // by reloading the allow store and checking every token now has the wanted state.
                if (IsAdministrator())
                {
                    // Elevated already — do it in-process instead of a UAC round-trip.
                    if (allow && !TechPin.Ask(cfg, "allow a remote-control program")) return false;
                    if (allow) IgnoreStore.Allow(tokens); else IgnoreStore.Disallow(tokens);
                    return true;
                }
                RunSelfAndWait(exe, a, elevated: true);
                var now = IgnoreStore.Load();
                return tokens.All(t => IgnoreStore.IsIgnored(now, t) == allow);
            },
            TurnOnProtection = () => StartProtectionApp(exe),
            SetProtection = (key, on) =>
            {
                if (IsAdministrator())
                {
                    // As the tray asks: turning a protection off needs the PIN, the button is exempt.
                    if (!on && key != "button" && !TechPin.Ask(cfg, "turn off a protection")) return false;
                    bool ok = ProtectionSettings.Save(key, on);
                    if (ok && on && key == "button") FloatingCheckButton.ClearHidden();
                    return ok;
                }
                RunSelfAndWait(exe, "--set-protection " + key + " " + (on ? "on" : "off"), elevated: true);
                var s = ProtectionSettings.Load();
                // As with AllowTool, the outcome is read back from saved settings. Turning the
                // button on also requires the user-hidden flag to be gone.
                bool good = s.TryGetValue(key, out var v) && v == on;
                if (good && on && key == "button") good = !FloatingCheckButton.UserHid();
                return good;
            },
            OpenGetHelp = cfg.ShowHelpOptions ? (Action)(() => { using var f = new GetHelpForm(cfg); f.ShowDialog(); }) : null,
            CanFix = IsAdministrator(),
        };
        var home = new HomeForm(cfg, actions);
        home.SelectTab(tab);
        Application.Run(home);
    }

    // Bring up the full protection app as its own process.
    private static void StartProtectionApp(string exe)
    {
        // The watchdog owns the fresh start when it can.
        if (AutoStart.RunNow()) return;

        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("start protection: " + ex.Message); }
    }

    // Run "<exe> <arg>" to completion, elevated via UAC when asked.
    internal static void RunSelfAndWait(string exe, string arg, bool elevated)
        => SelfProcess.RunAndWait(exe, arg, elevated);

    private static bool IsAdministrator() => SelfProcess.IsAdministrator();

    // Give this computer's device place on the plan back (--deactivate). Releases the key
    // for this device when possible, clears the saved key and the cached activation, and
    // asks the tray to re-check. Returns 0 when the place was freed, 3 when the server
    // wasn't reached, 1 when something failed.
    internal static int Deactivate()
    {
        try
        {
            var cfg = AppConfig.Load();
            string? key = ProCodes.Normalize(cfg.LicenseKey);
            // With no usable key, or when codes are unavailable, there is nothing to release, so
            // this counts as released and returns 0.
            bool released = key == null || !ProCodes.Available(cfg)
                || ProCodes.Release(cfg, key, ProCodes.DeviceId());

            string cfgPath = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (File.Exists(cfgPath))
            {
                // Only LicenseKey is blanked, and other settings are kept. Invalid JSON throws
                // into the outer catch, so the result is 1 even if the server release succeeded.
                if (JsonNode.Parse(File.ReadAllText(cfgPath)) is JsonObject o)
                {
                    o["LicenseKey"] = "";
                    File.WriteAllText(cfgPath, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
            }
            try { File.Delete(Path.Combine(Log.Dir, "license.dat")); } catch { }
            try
            {
                Directory.CreateDirectory(Log.Dir);
                // The flag's contents are just a timestamp; its write is what matters to the tray.
                File.WriteAllText(Path.Combine(Log.Dir, "license-poke.flag"), DateTime.UtcNow.ToString("o"));
            }
            catch { }
            Log.Info("deactivated this PC" + (released ? " (place on the plan given back)." : " (server not reached; place not freed)."));
            return released ? 0 : 3;
        }
        catch (Exception ex) { Log.Error("deactivate: " + ex.Message); return 1; }
    }

    // Save `key` to config after validating it. Returns the code the GUI reads:
    // 0 = active, 2 = not a valid code, 3 = could not reach the server, 4 = wrong device,
    // 5 = plan full, 6 = unknown, 1 = failed. keepIfBad leaves the config alone when the
    // given key isn't active.
    internal static int SetKeyAndValidate(string key, bool keepIfBad = false)
    {
        try
        {
            var cfg = AppConfig.Load();
            var r = LicenseService.ValidateKeyOnce(cfg, key);
            // Any result not listed maps to 3, the same as unreachable.
            int code = r switch
            {
                LicenseCheck.Active => 0,
                LicenseCheck.Inactive => 2,
                LicenseCheck.Unreachable => 3,
                LicenseCheck.WrongDevice => 4,
                LicenseCheck.Full => 5,
                LicenseCheck.Unknown => 6,
                _ => 3,
            };
            // Only the first four characters are logged: "ABCD-1234" logs as "ABCD…", and a key of
            // four or fewer characters logs only "…".
            Log.Info($"set-key '{(key.Length > 4 ? key[..4] + "…" : "…")}': {r}");

            // Without keepIfBad, an invalid key is still saved and EnforceLicense is still turned
            // on.
            if (keepIfBad && code != 0) return code;

            string cfgPath = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (File.Exists(cfgPath))
            {
                if (JsonNode.Parse(File.ReadAllText(cfgPath)) is JsonObject o)
                {
                    // Store the key in its formatted form when it is a recognised code.
                    var norm = ProCodes.Normalize(key);
                    o["LicenseKey"] = norm != null && ProCodes.Available(cfg) ? ProCodes.Format(norm) : key;
                    o["EnforceLicense"] = true;
                    File.WriteAllText(cfgPath, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
            }
            // Wake the tray now so an activated code lifts its freeze right away.
            try
            {
                Directory.CreateDirectory(Log.Dir);
                File.WriteAllText(Path.Combine(Log.Dir, "license-poke.flag"), DateTime.UtcNow.ToString("o"));
            }
            catch { }
            return code;
        }
        catch (Exception ex) { Log.Error("set-key: " + ex.Message); return 1; }
    }

    // ---- secure in-place update ----
    // Runs elevated. Wait for the running protection app (<parent pid>) to exit, copy the
    // staged release into the install folder, then start it again. config.json and
    // scam-rules.json stay as they are when present. On any failure the app is still started.
    private static void ApplyUpdate(string[] args)
    {
        string launcher = "";
        try
        {
            Log.Init();
            string staging = args.Length > 1 ? args[1] : "";
            string dir = args.Length > 2 ? args[2] : "";
            int parentPid = args.Length > 3 && int.TryParse(args[3], out var p) ? p : 0;
            if (staging.Length == 0 || dir.Length == 0) return;
            // Last gate before anything replaces a file: both ends must be the app's own paths.
            if (!UpdateGuard.IsTrustedStaging(staging, Path.Combine(Log.Dir, "staging"))
                || !UpdateGuard.IsTrustedInstall(dir, UpdateGuard.ProgramFilesRoots()))
            {
                Log.Warn($"update: refused (staging '{staging}' or install '{dir}' isn't one of ours).");
                return;
            }
            staging = Path.GetFullPath(staging).TrimEnd('\\'); dir = Path.GetFullPath(dir).TrimEnd('\\');
            Log.Info($"update: installing from {staging} into {dir}.");

            // This re-launches itself elevated with the normalised paths and the same parent pid.
            // This copy returns before setting the launcher, so only the elevated copy restarts
            // the app.
            if (!IsAdministrator())
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Environment.ProcessPath,
                        UseShellExecute = true,
                        Verb = "runas",
                        Arguments = $"--apply-update \"{staging}\" \"{dir}\" {parentPid}",
                    });
                }
                catch { /* UAC cancelled — leave the current copy running */ }
                return;
            }
            // The launcher is set only past the trust, argument and elevation checks. Every
            // earlier return leaves it empty, so the finally block restarts nothing for a refused
            // or incomplete request.
            launcher = Path.Combine(dir, "ScamCheckPro.exe");

            // Wait for the copy that started the update to exit before overwriting its files.
            // parentPid is 0 when there is nothing to wait for.
            if (parentPid != 0)
            {
                try
                {
                    using var parent = Process.GetProcessById(parentPid);
                    // If the parent does not close, it is killed only when its main module lies
                    // inside the install folder. Otherwise the copy goes ahead with that process
                    // still running.
                    if (!parent.WaitForExit(30_000))
                    {
                        // Still running after 30s: stop it, but only when it runs from
                        // this install folder.
                        string? mainPath = null; try { mainPath = parent.MainModule?.FileName; } catch { }
                        if (mainPath != null && Path.GetFullPath(mainPath).StartsWith(dir + "\\",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Warn($"update: the running copy (pid {parentPid}) didn't close within 30 seconds; stopping it.");
                            parent.Kill();
                            parent.WaitForExit(10_000);
                        }
                    }
                }
                catch { /* already exited */ }
            }
            Thread.Sleep(1000);   // let file handles release
            // The version is the staging folder's first segment under the staging root: the exe
            // may have been staged in a subfolder of the version's folder.
            string version = UpdateSelfTest.VersionOf(staging, Path.Combine(Log.Dir, "staging"));
            int fails = CopyDirectory(staging, dir);
            // Only a full copy whose program file carries the release's version counts as installed.
            if (fails == 0 && SameAppVersion(staging, dir))
            {
                Log.Info("update: files copied to install folder.");
                UpdateFailures.Clear();
                InstalledVersion.Set(version);
            }
            else
            {
                Log.Warn($"update: {fails} file(s) couldn't be replaced, so v{version} isn't fully installed. " +
                         "The app will try again later.");
                UpdateFailures.Record(version);
            }
            return;
        }
        catch (Exception ex) { Log.Error("ApplyUpdate: " + ex.Message);
            // The trailing backslash is trimmed first. Path.GetFileName on "...\staging\name\"
            // returns an empty string.
            try { if (args.Length > 1) UpdateFailures.Record(Path.GetFileName(args[1].TrimEnd('\\'))); } catch { } }
        finally
        {
            if (launcher.Length > 0 && File.Exists(launcher))
            {
                try
                {
                    // With UseShellExecute false, the restarted app inherits this elevated
                    // process's token rather than going through UAC again.
                    Process.Start(new ProcessStartInfo(launcher)
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcher) });
                    Log.Info("update: protection started again.");
                }
                catch (Exception ex) { Log.Error("update: couldn't start protection again (the watchdog will): " + ex.Message); }
            }
        }
    }

    // True when the freshly copied program is the version the release claims to be: the
    // two files carry matching file versions.
    private static bool SameAppVersion(string staging, string install)
    {
        try
        {
            string a = Path.Combine(staging, "ScamCheckPro.exe"), b = Path.Combine(install, "ScamCheckPro.exe");
            // A missing program file on either side counts as a match.
            if (!File.Exists(a) || !File.Exists(b)) return true;   // nothing to compare against
            return FileVersionInfo.GetVersionInfo(a).FileVersion == FileVersionInfo.GetVersionInfo(b).FileVersion;
        }
        catch { return true; }   // can't compare, don't flag
    }

    // One file into place. Normally a plain overwrite; when that is refused (a file
    // still in use) the old copy is moved aside and the new one copied into the free name.
    private static bool CopyOne(string file, string target)
    {
        // This makes four attempts, 500 ms apart, so one file can hold the update for about 1.5 s
        // plus copy time. A failure is logged only on the last attempt.
        for (int t = 0; t < 4; t++)
        {
            try { File.Copy(file, target, overwrite: true); return true; }
            catch (Exception first) when (File.Exists(target))
            {
                // The tick count makes the aside name unique across attempts and runs. A
                // moved-aside file stays in the folder.
                string aside = target + "." + DateTime.UtcNow.Ticks + ".old-update";
                try
                {
                    File.Move(target, aside);                 // busy files can be renamed, not overwritten
                    // overwrite is false because the name was just freed. If anything takes it in
                    // between, the copy fails instead of replacing it.
                    try { File.Copy(file, target, overwrite: false); }
                    catch { try { File.Move(aside, target); } catch { } throw; }   // copy still failed — put the old file back
                    return true;
                }
                catch (Exception second)
                {
                    if (t == 3) { Log.Error($"copy {Path.GetFileName(target)}: {first.Message} / {second.Message}"); return false; }
                }
            }
            catch (Exception ex)
            {
                if (t == 3) { Log.Error("copy " + Path.GetFileName(target) + ": " + ex.Message); return false; }
            }
            Thread.Sleep(500);
        }
        return false;
    }

    // Copies the release into its install folder without removing anything else in it.
    // The two user files keep their places only when they already exist there.
    private static int CopyDirectory(string source, string dest)
    {
        // How many files couldn't be put in place.
        int fails = 0;
        var userFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "config.json", "scam-rules.json",
        };
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(source, file);
            string target = Path.Combine(dest, rel);
            // Files are matched by name alone. A "config.json" in any subfolder is also kept when
            // it already exists, while a missing one is copied from the release.
            if (userFiles.Contains(Path.GetFileName(rel)) && File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!CopyOne(file, target)) fails++;
        }
        return fails;
    }
}
