using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace ScamCheckPro
{
    internal sealed partial class TrayContext
    {
        // ---- Per-PC console link --------
        // Refreshes from the console once 30 seconds after launch, then every 6 hours.
        // Quiet on no code / no link / no network.

        private void StartConsoleLink()
        {
            try
            {
                // The first refresh comes after 30 s, to keep it out of startup. The timer below
                // starts its own count at 6 hours, so the two never coincide.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(30));
                    RefreshConsoleLink();
                });
                _remoteTimer = new System.Threading.Timer(_ => RefreshConsoleLink(), null,
                    System.TimeSpan.FromHours(6), System.TimeSpan.FromHours(6));

                // The console poke flag: drop it in the logs folder to reload the
                // activation code and subscription settings right now.
                Directory.CreateDirectory(Log.Dir);
                // Only Changed and Created are handled. Deleting the flag file does nothing.
                _licWatch = new FileSystemWatcher(Log.Dir, "license-poke.flag")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                // Copies only the key and the enforcement switch into the shared _cfg, like
                // TakeInNewCode. The Lapsed and Restored events then start or stop protection.
                FileSystemEventHandler poke = (_, _) => OnUi(() =>
                {
                    try
                    {
                        var fresh = AppConfig.Load();
                        _cfg.LicenseKey = fresh.LicenseKey;
                        _cfg.EnforceLicense = fresh.EnforceLicense;
                        _license?.Reload(fresh);
                    }
                    catch (Exception ex) { Log.Error("license poke: " + ex.Message); }
                });
                _licWatch.Changed += poke;
                _licWatch.Created += poke;
            }
            catch (Exception ex) { Log.Error("console link: " + ex.Message); }
        }

        private void RefreshConsoleLink()
        {
            try
            {
                // Pull any fresh business rules / choices straight from the server.
                if (WinRules.Fetch(_cfg))
                    OnUi(ReloadLocalConfig);
                // Reports activated only for an enforced licence that has not lapsed. A null
                // _license reports false.
                bool activated = _license?.Enforcing == true && !_license.IsLapsed;
                PcStats.Run(_cfg, activated);
            }
            catch (Exception ex) { Log.Error("console link refresh: " + ex.Message); }
        }

        // Called on the UI thread after WinRules has pulled fresh rules and
        // choices from this account's server. Reloads them into every live
        // component without restarting, and re-points or restores Protective
        // DNS to match the switch.
        private void ReloadLocalConfig()
        {
            try
            {
                // Modules get a fresh instance here. The shared _cfg only takes the switch flags,
                // through ApplyProtectionChoices below.
                var cfg = AppConfig.Load();
                // One engine for both email and fullscreen, matching StartProtection.
                var rules = ScamRuleEngine.Load();
                _process?.ReloadConfig(cfg);
                _blockServer?.UpdateDomains(cfg);
                _store?.ReloadConfig(cfg);
                _extWatch?.ReloadConfig(cfg);
                _siteWatch?.ReloadConfig(cfg);
                _email?.ReloadConfig(cfg, rules);
                _fullscreen?.ReloadConfig(cfg, rules);
                _session?.ReloadConfig(cfg);
                _payment?.ReloadConfig(cfg);
                _clipboard?.ReloadConfig(cfg);
                _install?.ReloadConfig(cfg);
                _tamper?.ReloadConfig(cfg);
                _guardian?.ReloadConfig(cfg);
                // While protection is stopped, adapters are left alone. Lapse handling has already
                // restored them.
                if (_protectionOn)
                {
                    // Re-point the adapters at the filter only when the switch is
                    // actually on; otherwise put them back, or the PC keeps being
                    // sent to a resolver that is no longer running.
                    if (cfg.EnableProtectiveDns)
                    {
                        // If the DNS switch also moved, RestartModule below applies or restores
                        // DNS again, so Apply and Restore must tolerate being called twice.
                        _ = System.Threading.Tasks.Task.Run(() => ProtectiveDns.Apply(cfg));
                    }
                    else
                    {
                        _ = System.Threading.Tasks.Task.Run(() => ProtectiveDns.Restore());
                    }
                }
                // The protection switches carried by the same refresh: turn modules
                // on or off and restart a changed one now, not at the next reboot.
                ApplyProtectionChoices(fromServer: true);

                // Shown on every successful reload, including updates applied by UpdateService as
                // well as console refreshes.
                _tray.ShowBalloonTip(4000, "BelleZa Scam Check Pro",
                    "Protection lists were updated from your server.", ToolTipIcon.Info);
                Log.Info("Live-reloaded config/rules after server update.");
            }
            catch (Exception ex) { Log.Error("ReloadLocalConfig: " + ex.Message); }
        }

        // Called (on the UI thread) once a whole new version has been downloaded
        // and test-run by 'UpdateService'.
        // That service must not install it itself:
        // only this side knows how to restart cleanly, because the updater
        // overwrites our own exe, which stays locked while it is running.

        private void TriggerAppUpdate(string stagingDir, bool runs, string why)
        {
            try
            {
                // A trailing backslash before the closing quote would escape it. "C:\App\" would
                // reach the launcher as C:\App" plus the next argument.
                var appDir = AppContext.BaseDirectory.TrimEnd('\\');
                var next = System.IO.Path.Combine(stagingDir, "ScamCheckPro.exe");
                // Gives the build a name even when the exe is missing, so that version can still
                // be recorded as failed.
                var label = UpdateSelfTest.VersionOf(stagingDir, System.IO.Path.Combine(Log.Dir, "staging"));

                if (!System.IO.File.Exists(next))
                {
                    Log.Warn("update: v" + label + " has no ScamCheckPro.exe after downloading"
                             + " (antivirus may have removed it).");
                    UpdateFailures.Record(label);
                    return;
                }
                if (!runs)
                {
                    // This version does not start. Installing it anyway would replace
                    // a working copy of the app with one that stopped it working.
                    Log.Warn("update: not installing v" + label + ": " + why
                        + ". Protection stays on; it will try again in a few hours"
                        + " or when someone presses Update now.");
                    UpdateFailures.Record(label);
                    // The folder removed is Log.Dir\staging\<label>, which is not necessarily
                    // stagingDir.
                    try { System.IO.Directory.Delete(System.IO.Path.Combine(Log.Dir, "staging", label), true); } catch { }
                    _tray.ShowBalloonTip(6000, "BelleZa Scam Check Pro",
                        "An update couldn't be installed right now. Protection is still on.",
                        ToolTipIcon.Info);
                    return;
                }

                // The staged copy passed its test run, so this is the build that takes over.
                Log.Info("update: v" + label + " started fine in a test run; closing to install it.");
                _tray.ShowBalloonTip(4000, "BelleZa Scam Check Pro", "Installing an update…", ToolTipIcon.Info);

                // Declare a planned exit *before* the swap-and-relaunch so the
                // taskkill / relaunch window can't be mistaken for an outage.
                AutoStart.PauseForUpdate(label);

                // The staged exe is started directly, with this process's PID, so it can wait for
                // this process to exit before copying over the locked files.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(next)
                {
                    UseShellExecute = false,
                    // Pass the PID of this process so the launcher can wait until
                    // it has exited before copying over the exe.
                    Arguments = $"--apply-update \"{stagingDir}\" \"{appDir}\" {System.Environment.ProcessId}"
                });
                // Hidden first, so no icon is left behind while disposal runs.
                _tray.Visible = false;
                // base.Dispose() calls the virtual Dispose(true), so the override below disposes
                // every module. No blocks are removed during the swap.
                base.Dispose();
                // Ends the message loop. The process then exits and the launcher can copy.
                base.ExitThread();
            }
            catch (Exception ex)
            {
                // The planned-exit mark is removed, so the next start is not treated as a
                // deliberate exit.
                Log.Error("TriggerAppUpdate: " + ex.Message);
                // Update launch failed: the exit is no longer planned.
                try { if (System.IO.File.Exists(AutoStart.ExitedFlag)) System.IO.File.Delete(AutoStart.ExitedFlag); } catch { }
            }
        }

        // ---- UI ---------------------------------------------------------

        private ContextMenuStrip BuildMenu()
        {
            // Items built here keep their default visibility until the first Opening event runs.
            var menu = new ContextMenuStrip();

            // Plain-language labels, no jargon.
            var open = menu.Items.Add("Open BelleZa Scam Check Pro", null, (_, _) => OpenHome(0));
            // Bold marks the item that a left-click also opens.
            open.Font = new Font(open.Font, FontStyle.Bold);

            menu.Items.Add("Is this safe?  —  check an email or website", null, (_, _) => OpenCheck());
            menu.Items.Add("Think you’re being scammed?", null, (_, _) => OpenScamNow());
            var help = menu.Items.Add("Get help from " + ServiceArea.Biz(_cfg), null, (_, _) => OpenGetHelp());
            menu.Items.Add(new ToolStripSeparator());
            // Does nothing when the fullscreen guard is off or protection is paused.
            menu.Items.Add(TrayMenuPlan.EscapeLabel(_cfg.PanicHotkey), null, (_, _) =>
            {
                _fullscreen?.EscapeNow();
            });
            var showBtn = menu.Items.Add("Show the “Is this safe?” button", null, (_, _) => ShowCheckButton());
            var code = menu.Items.Add("Sign in / activate", null, (_, _) => EnterCodeFromMenu());
            // The PIN actions are posted rather than run inside the menu click, so the menu closes
            // before their dialogs appear.
            var pinLock = menu.Items.Add("Lock settings with a PIN…", null, (_, _) =>
                OnUi(() => PinActions.Run(_cfg, "set")));
            var pinChange = menu.Items.Add("Change the PIN…", null, (_, _) =>
                OnUi(() => PinActions.Run(_cfg, "change")));
            var pinRemove = menu.Items.Add("Remove the PIN…", null, (_, _) =>
                OnUi(() => PinActions.Run(_cfg, "remove")));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("About BelleZa Scam Check Pro", null, (_, _) => ShowAbout());
            menu.Items.Add("Exit (turns protection off)", null, (_, _) => ExitApp());   // Deliberately plain at the bottom: an exit stops the protection.

            var techSep = new ToolStripSeparator();
            var techHead = new ToolStripMenuItem("Technician tools") { Enabled = false };
            var techItems = new System.Collections.Generic.List<ToolStripItem> { techSep, techHead };

            // Every technician item goes into techItems, so Opening can show or hide them as one
            // group.
            void techItem(string text, Action act)
                => techItems.Add(new ToolStripMenuItem(text, null, (_, _) => act()));

            techItem("Scan this PC for risky / unwanted software", OpenScanDialog);
            // Does nothing while protection is paused.
            techItem("Re-apply protection", () => _process?.ReapplyStaticBlocks());
            techItem("Check for updates now", CheckUpdatesInteractive);
            techItem("Check the activation code now", CheckSubscriptionInteractive);
            techItem("Open log / settings folder", () => OpenFolder(Log.Dir));
            techItem("Test the copy-and-paste guard", () => OnUi(TestClickFixGuard));
            techItem("Show everything that was blocked", () =>
            {
                var path = BlockHistory.WriteReadable("BelleZa Scam Check Pro");
                if (path != null) ShellLaunch.Open("notepad.exe", "\"" + path + "\"");
            });

            techItem("Show browser freezes (Not Responding)", () =>
            {
                try
                {
                    string[] lines;
                    // FileShare.ReadWrite and Delete let the file be read while the logger still
                    // has it open for writing.
                    using (var fs = new FileStream(Path.Combine(Log.Dir, "log.txt"),
                               FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs))
                    {
                        // Split on '\n'. The '\r' from CRLF endings is trimmed per line when the
                        // report is built.
                        lines = sr.ReadToEnd().Split('\n');
                    }

                    var report = Path.Combine(Log.UserDir, "browser-freezes.txt");
                    Directory.CreateDirectory(Log.UserDir);
                    File.WriteAllText(report, HangText.Report(System.Linq.Enumerable.Select(lines, l => l.TrimEnd('\r')), "BelleZa Scam Check Pro"));
                    ShellLaunch.Open("notepad.exe", "\"" + report + "\"");
                }
                catch (Exception ex) { Log.Error("browser freezes report: " + ex.Message); }
            });

            // ---- Read-pause (temporary; ends on its own) --------------
            var pauseReads = new ToolStripMenuItem("Pause reading web pages for 1 hour (testing)") { };
            // AllPaused is read when the item is clicked. Zero ends an active pause; otherwise a
            // one-hour pause starts.
            pauseReads.Click += (_, _) =>
                BrowserReads.PauseAll(BrowserReads.AllPaused ? System.TimeSpan.Zero : System.TimeSpan.FromHours(1));
            techItems.Add(pauseReads);

            // ---- Saved checks --------------------------------------------------
            var saveChecks = new ToolStripMenuItem("Save what each check reads (turns off after 7 days)") { };
            saveChecks.Click += (_, _) => CheckRecord.Set(!CheckRecord.On);
            techItems.Add(saveChecks);
            techItem("Open the saved checks", () =>
            {
                try { Directory.CreateDirectory(CheckRecord.Folder); OpenFolder(CheckRecord.Folder); }
                catch (Exception ex) { Log.Error("saved checks folder: " + ex.Message); }
            });

            foreach (var t in techItems) menu.Items.Add(t);

            // Recomputed on every open, so the items follow the live licence, PIN, button and
            // service-area state.
            menu.Opening += (_, e) =>
            {
                try
                {
                    var state = TrayMenuPlan.For(
                        inServiceArea: ServiceArea.Local(_cfg),
                        checkButtonOn: _cfg.EnableCheckButton,
                        buttonHiddenByUser: FloatingCheckButton.UserHid(),
                        codesInUse: _cfg.EnforceLicense && ProCodes.Available(_cfg),
                        needsActivation: _license?.NeedsCode == true,
                        shiftHeld: (Control.ModifierKeys & Keys.Shift) == Keys.Shift,
                        pinSet: TechPin.IsSet);
                    help.Visible = state.ShowHelp;
                    showBtn.Visible = state.ShowCheckButton;
                    code.Visible = state.ShowCode;
                    code.Text = state.CodeLabel;
                    foreach (var t in techItems) t.Visible = state.ShowTechnician;
                    // Exactly one of these PIN states shows: Lock when no PIN is set, Change and
                    // Remove when one is.
                    pinLock.Visible = !state.PinSet;
                    pinChange.Visible = state.PinSet;
                    pinRemove.Visible = state.PinSet;
                    saveChecks.Checked = CheckRecord.On;
                    // Read live, never cached: the pause runs to a
                    // time and ends on its own.
                    pauseReads.Checked = BrowserReads.AllPaused;
                    pauseReads.Text = BrowserReads.AllPaused ? "Reading web pages is paused (click to turn back on)" : "Pause reading web pages for 1 hour (testing)";
                }
                catch (Exception ex) { Log.Error("tray menu: " + ex.Message); }
            };

            return menu;
        }

        private void TestClickFixGuard()
        {
            try
            {
                // A blank BusinessName falls back to a fixed name, so the message box always has a
                // title.
                var biz = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "BelleZa Techs" : _cfg.BusinessName;
                // A null guard can mean protection is paused or the switch is off. _protectionOn
                // decides which message is shown.
                if (_clipboard == null)
                {
                    BrandUi.TopMessage(_protectionOn
                            ? "The copy-and-paste trick guard is not running (it is switched off on the Protection tab)."
                            : "Protection is paused, so the copy-and-paste trick guard is not running.",
                        biz, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // SelfTest reports through a callback that may run off the UI thread, so the
                // message box is marshalled.
                _clipboard.SelfTest(msg => OnUi(() =>
                        BrandUi.TopMessage(msg, biz, MessageBoxButtons.OK, MessageBoxIcon.Information)));
            }
            catch (Exception ex) { Log.Error("clickfix self-test: " + ex.Message); }
        }

        private void OpenScamNow()
        {
            OnUi(() =>
            {
                try
                {
                    // Get help is offered only when the help options are switched on.
                    ScamNowForm.ShowNow(_cfg, () => OpenHome(1), _cfg.ShowHelpOptions ? OpenGetHelp : null);
                }
                catch (Exception ex) { Log.Error("scam now: " + ex); }
            });
        }

        // 'Sign in / activate': needs a code
        private void EnterCodeFromMenu()
        {
            // A second Sign in click is ignored while one is open.
            OnUi(() =>
            {
                // The same flag as PromptActivation, so a menu click and a reminder never open two
                // code dialogs.
                if (_activationOpen) return;
                _activationOpen = true;
                try
                {
                    // The code is marked required only while the install still needs one. From the
                    // menu it can otherwise be dismissed.
                    if (ProCodeActions.Run(_cfg, first: _license?.NeedsCode == true)) TakeInNewCode();
                }
                catch (Exception ex) { Log.Error("enter code: " + ex.Message); }
                finally { _activationOpen = false; }
            });
        }

        /// A code was just entered and stored: give the running service the
        /// fresh subscription settings at once rather than after the next
        /// poll, so a lapsed install activates within seconds and a
        /// wrong code is caught straight away.
        private void TakeInNewCode()
        {
            var fresh = AppConfig.Load();
            _cfg.LicenseKey = fresh.LicenseKey;
            _cfg.EnforceLicense = fresh.EnforceLicense;
            // Reload applies the new key. Any lapse or restore comes back through the licence
            // events, not from here.
            _license?.Reload(fresh);
        }

        // Opens/reuses the help/business/protection home window safely on the UI thread.
        private void OpenHome(int tab)
        {
            OnUi(() =>
            {
                try { HomeForm.ShowHome(_cfg, HomeActionsForTray(), tab); }
                catch (Exception ex) { Log.Error("home: " + ex); }
            });
        }

        private HomeActions HomeActionsForTray()
        {
            // Every member is a lambda or method group, so the home window reads live state on
            // each call rather than a copy.
            return new HomeActions
            {
                ProtectionOn       = () => _protectionOn,
                Paused             = () => _license?.IsLapsed == true,
                SubscriptionText   = () => _license?.Enforcing == true ? _license.StatusText : null,
                ReviewPrograms     = ReviewProgramsModal,
                OpenGetHelp        = _cfg.ShowHelpOptions ? OpenGetHelp : null,
                AllowTool          = (tokens, allow) =>
                    {
                        // Only allowing asks for the PIN. Taking a program back off the allow list
                        // does not.
                        if (allow && !TechPin.Ask(_cfg, "allow a remote-control program")) return false;
                        if (allow) IgnoreStore.Allow(tokens);
                        else IgnoreStore.Disallow(tokens);
                        _process?.ReloadIgnores();
                        _blockServer?.UpdateDomains(_cfg);
                        return true;
                    },

                SetProtection      = SetProtectionFromHome,
                CanFix             = true
            };
        }

        // Debounce the allow-list watcher (one save fires several events) before reloading.
        private void DebouncedAllowReload()
        {
            // Same pattern as DebouncedProtectionReload, with a 700 ms window.
            _allowReloadTimer ??= new System.Windows.Forms.Timer { Interval = 700 };
            _allowReloadTimer.Stop();
            _allowReloadTimer.Tick -= AllowReloadTick;
            _allowReloadTimer.Tick += AllowReloadTick;
            _allowReloadTimer.Start();
        }

        private void AllowReloadTick(object sender, EventArgs e)
        {
            _allowReloadTimer?.Stop();
            try
            {
                _process?.ReloadIgnores();
                _blockServer?.UpdateDomains(_cfg);
                Log.Info("Allow list changed — protection updated.");
            }
            catch (Exception ex) { Log.Error("allow reload: " + ex.Message); }
        }

        private void ReviewProgramsModal()
        {
            try
            {
                // Unified scan: review + remove + allow-list in one window.
                if (ScanResultsForm.ShowInteractive(_cfg))
                {
                    _process?.ReloadIgnores();
                    _blockServer?.UpdateDomains(_cfg);
                }
            }
            catch (Exception ex) { Log.Error("ReviewPrograms: " + ex.Message); }
        }

        private void OpenGetHelp()
        {
            OnUi(() =>
            {
                try { using var f = new GetHelpForm(_cfg); f.ShowDialog(); }
                catch (Exception ex) { Log.Error("GetHelp: " + ex.Message); }
            });
        }

        private void OpenCheck()
        {
            OnUi(() => ScreenCheck.Start(_cfg, _checkButton, settleMs: 400));
        }

        private void EnsureCheckButton() => OnUi(SyncCheckButton);

        private FloatingCheckButton CheckButton()
        {
            // A disposed button is replaced rather than reused, because its handle is gone.
            if (_checkButton == null || _checkButton.IsDisposed)
            {
                _checkButton = new FloatingCheckButton(_cfg, _ui);
                _checkButton.OpenApp = () => OpenHome(0);
                _checkButton.Hidden += () =>
                {
                    try
                    {
                        _tray.ShowBalloonTip(7000, "“Is this safe?” button hidden",
                            "To bring it back, right-click the BelleZa Scam Check Pro shield by the clock and choose " +
                            "“Show the ‘Is this safe?’ button”.", ToolTipIcon.Info);
                    }
                    catch { }
                };
            }
            return _checkButton;
        }

        // Makes the button's on-screen state match the switch and the hide flag. Called whenever
        // protections.json changes, so switching it off (or back on) takes effect at once, on
        // this PC and, through the same file, for every technician already signed in.
        private void SyncCheckButton()
        {
            try
            {
                if (!_cfg.EnableCheckButton)
                {
                    _checkButton?.HideQuietly();
                    return;
                }
                // A user's Hide is respected here. Only ShowCheckButton or ClearHidden bring the
                // button back.
                if (FloatingCheckButton.UserHid()) return;

                var b = CheckButton();
                // clearHidden: false, so showing it from a sync is not stored as the user's own
                // choice. ShowCheckButton stores one.
                if (!b.Visible) b.ShowButton(clearHidden: false);
            }
            catch (Exception ex) { Log.Error("check button: " + ex.Message); }
        }

        private void ShowCheckButton()
        {
            OnUi(() =>
            {
                try
                {
                    if (_cfg.EnableCheckButton) CheckButton().ShowButton(clearHidden: true);
                }
                catch (Exception ex) { Log.Error("show check button: " + ex.Message); }
            });
        }

        /// The one plain-language answer that the “Is this safe?” check also
        /// uses: what is on this computer (or that has said something) right now.
        private string CheckRisk()
        {
            // A live risky session takes priority over any recorded signal.
            if (_session?.RiskySessionActive == true)
                return "Someone is connected to this computer right now" + (_session.RiskyTool.Length > 0 ? " (" + _session.RiskyTool + ")" : "");
            // Only signals from the last 45 minutes count. No signal gives null, meaning nothing
            // to report.
            var sig = RiskSignals.Latest(System.TimeSpan.FromMinutes(45));
            if (sig == null) return null;
            // At least 1. A signal 20 s old would give 0, so it reads "1 minute ago", as does one
            // 90 s old.
            int minutes = System.Math.Max(1, (int)(System.DateTime.UtcNow - sig.At).TotalMinutes);
            return "BelleZa Scam Check Pro warned about a possible scam on this computer " + minutes + " minute" + (minutes == 1 ? "" : "s") + " ago";
        }

        private void OnSessionWarning(RemoteSessionWatch.State s)
        {
            try
            {
                // The activity records the check reads are kept whether or not the
                // balloon is shown.
                if (s.Kind == RemoteSessionWatch.Kind.Live || s.Kind == RemoteSessionWatch.Kind.Open)
                    RiskSignals.Record((s.Kind == RemoteSessionWatch.Kind.Live
                            ? "Someone connected to the computer with " + s.Tool
                            : s.Tool + " (a remote-control program) was opened"),
                        serious: true, alertFamily: true, routine: false);
                // A connection stop is noted only for Live warnings. Open warnings are recorded
                // but do not call NoteStop.
                if (s.Kind == RemoteSessionWatch.Kind.Live) PcStats.NoteStop();

                if (s.Kind == RemoteSessionWatch.Kind.Live)
                {
                    // An inbound connection of any kind, scam or family helper — gets the loud alert.
                    _tray.ShowBalloonTip(8000, "Someone is connected to your computer",
                        s.Tool + " is connected. If you didn't expect this, press Disconnect now at the top of the screen.",
                        ToolTipIcon.Warning);
                }
            }
            catch (Exception ex) { Log.Error("OnSessionWarning: " + ex.Message); }
        }

        private void Notify(string title, string message)
        {
            // Same handle check as OnUi, but BeginInvoke is not wrapped in a try, so posting
            // during handle teardown can throw to the caller.
            if (!_ui.IsHandleCreated) return;
            _ui.BeginInvoke(new Action(() =>
            {
                try { _tray.ShowBalloonTip(6000, title, message, ToolTipIcon.Warning); }
                catch { }
            }));
        }

        private static void OpenFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                // The folder is created first, so Explorer never opens on a missing path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Error("open folder: " + ex.Message); }
        }

        private void ShowAbout()
        {
            // Never expose the subscription number here.
            var sub = (_license?.Enforcing == true)
                ? "\n\nSubscription: " + _license!.StatusText + "."
                : "";
            // The DNS line appears only while the switch is on.
            var dns = _cfg.EnableProtectiveDns
                ? "\n\nSafe browsing (DNS filtering): on — " + _cfg.DnsProvider + "."
                : "";
            // The wording depends only on whether CheckEndpointUrl is set, not on whether a check
            // has ever been sent.
            var visual = string.IsNullOrWhiteSpace(_cfg.CheckEndpointUrl)
                ? " “Is this safe?” checks also run entirely on this computer."
                : " When you press “Is this safe?” (and said OK), a picture of the screen is sent securely to "
                    + _cfg.BusinessName + "'s checker to look for scam signs; it isn't kept.";
            // The family note is described only when it is actually configured:
            // with no guardian email on file there is nothing to send.
            var family = GuardianAlerts.Configured(_cfg)
                ? "\n\nFamily alerts: if a scam seems to be happening, a short note (no screenshots) is emailed to "
                    + (string.IsNullOrWhiteSpace(_cfg.GuardianName) ? "your family contact" : _cfg.GuardianName.Trim())
                    + (_cfg.GuardianNotifyShop ? " and " + _cfg.BusinessName : "") + "."
                : "";
            // When CheckerKey.Id returns null, the "is string" pattern fails and the line is left
            // out.
            string[] about =
            {
                "BelleZa Scam Check Pro  v",   UpdateService.CurrentVersion.ToString(3),
                "\n\nProtects against the most common scams:\n",
                "  • Remote-control tools scammers use to take over your PC\n",
                "  • Strangers connecting to your computer (with a Disconnect button)\n",
                "  • Fake full-screen 'virus' alerts and paste-this-command tricks\n",
                "  • Gift card, wire transfer, and Bitcoin payment scams\n",
                "  • Scam emails and phishing websites\n",
                "  • Risky programs, and changes to your security settings\n",
                "\nThe automatic warnings work locally on this computer — email text is read only to warn you.",
                visual,
                dns,
                sub,
                family,
                "\n\nNo protection is perfect. If anyone — by phone, pop-up, or email — pressures you to act fast, install software, or pay with gift cards or crypto, stop and get a second opinion.",
                TechPin.IsSet ? "\n\nSettings locked with a PIN." : "",
                // The technician pastes this into the admin console's "link a computer" box.
                CheckerKey.Id(_cfg) is string checkerId ? "\nChecker ID for this computer: " + checkerId : ""
            };
            MessageBox.Show(string.Concat(about),
                "About BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ExitApp()
        {
            var r = BrandUi.TopMessage(
                "Turn OFF BelleZa Scam Check Pro protection and close it?\n\n" +
                "Scammers often tell people to close their protection. Never do this because " +
                "someone on the phone, in an email, or in a pop-up asked you to.\n\n" +
                "(It starts again the next time you sign in to Windows.)",
                "BelleZa Scam Check Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Anything but Yes, including closing the box, keeps protection running.
            if (r != DialogResult.Yes) return;
            // Typing the PIN is what turns protection off. Without one set, the
            // Yes click above is the whole gate.
            if (!TechPin.Ask(_cfg, "close BelleZa Scam Check Pro")) return;

            // Tell the next process launch that this is a deliberate stop, so the
            // protections do not treat the missing instance as someone turning
            // protection off and announce it on every startup.
            try { File.WriteAllText(AutoStart.ExitedFlag, DateTime.UtcNow.ToString("o")); } catch { }

            Log.Warn("Protection closed by the person (Exit).");
            // Sent before disposal, while the guardian settings and the process are still alive.
            GuardianAlerts.SendNow(_cfg, "BelleZa Scam Check Pro was closed, so protection is off until the computer is restarted", 6000);
            _tray.Visible = false;
            // base.Dispose() runs the override below. ExitThread then ends the message loop.
            base.Dispose();
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The techs-only link is closed first, so no new request arrives while the modules
                // are being disposed.
                try { _link?.Dispose(); } catch { }
                try { _allowWatch?.Dispose(); } catch { }
                try { _protWatch?.Dispose(); } catch { }
                try { _pinWatch?.Dispose(); } catch { }
                try { _protReloadTimer?.Dispose(); } catch { }
                try { _areaTimer?.Dispose(); } catch { }
                try { _remoteTimer?.Dispose(); } catch { }
                try { _licWatch?.Dispose(); } catch { }
                try { _manualTimer?.Dispose(); } catch { }
                try { _allowReloadTimer?.Dispose(); } catch { }
                try { _reportRetry?.Dispose(); } catch { }
                try { _checkButton?.Dispose(); } catch { }
                try { _update?.Dispose(); } catch { }
                try { _license?.Dispose(); } catch { }
                try { _store?.Dispose(); } catch { }
                try { _extWatch?.Dispose(); } catch { }
                try { _blockServer?.Dispose(); } catch { }
                try { _session?.Dispose(); } catch { }
                try { _payment?.Dispose(); } catch { }
                try { _clipboard?.Dispose(); } catch { }
                try { _hangWatch?.Dispose(); } catch { }
                RemoteHistoryGather.FlushJournal();
                try { _install?.Dispose(); } catch { }
                try { _tamper?.Dispose(); } catch { }
                try { _guardian?.Dispose(); } catch { }
                try { _email?.Dispose(); } catch { }
                try { _fullscreen?.Dispose(); } catch { }
                try { _process?.Dispose(); } catch { }
                // _ui goes last. Until then, module teardown can still post through OnUi;
                // afterwards OnUi drops any work.
                try { _tray.Dispose(); } catch { }
                try { _ui.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
