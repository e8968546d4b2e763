using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScamCheckPro
{
    internal sealed partial class TrayContext : ApplicationContext
    {
        /// <summary>
        /// The tray icon lives for the whole process and is disposed near the end of Dispose, after
        /// every module that can still raise a balloon through it.
        /// </summary>
        private readonly NotifyIcon _tray;
        // Invisible host form: owns UI marshaling and anchors the full-screen overlay.
        private readonly Form _ui;
        /// <summary>
        /// One shared instance for the life of the tray. Reloads copy fields into it and never
        /// replace it, so lambdas that captured _cfg always see current values.
        /// </summary>
        private readonly AppConfig _cfg;

        private ProcessGuard _process;
        private FullscreenGuard _fullscreen;
        private EmailGuard _email;
        private UpdateService _update;
        private LicenseService _license;
        private BlockPageServer _blockServer;
        private StoreGuard _store;
        private ExtensionWatch _extWatch;
        private BlockedSiteWatch _siteWatch;
        private System.Threading.Timer _reportRetry;
        private NetworkAddressChangedEventHandler _dnsReapply;
        // Throttles the tray "blocked" balloon + alert. Keyed per host: one bad
        // site visit loads dozens of URLs back-to-back and each is blocked, so
        // this collapses that storm into a single notification per target.
        private readonly BlockDedupe _blockDedupe = new BlockDedupe();
        private FloatingCheckButton _checkButton;
        private RemoteSessionWatch _session;
        private PaymentGuard _payment;
        private ClipboardGuard _clipboard;
        private HangWatch _hangWatch;
        private InstallWatch _install;
        private TamperWatch _tamper;
        private GuardianAlerts _guardian;
        private FileSystemWatcher _allowWatch;
        private FileSystemWatcher _protWatch;
        private System.Threading.Timer _remoteTimer;
        private FileSystemWatcher _pinWatch;
        private FileSystemWatcher _licWatch;
        private System.Threading.Timer _areaTimer;
        private System.Threading.Timer _manualTimer;
        // True while the protection modules are running. Protection now runs
        // whenever we are NOT lapsed, including the unactivated-install state
        // (Enforcing but no key yet), so it cannot be inferred from IsLapsed.
        private bool _protectionOn;
        private System.Windows.Forms.Timer _protReloadTimer;
        // Re-prompts a key-less install until it activates (paid model, no anonymous grace).
        private System.Threading.Timer _activationTimer;
        private bool _activationOpen;
        private TrayLink _link;
        private System.Windows.Forms.Timer _allowReloadTimer;

        public TrayContext()
        {
            _cfg = AppConfig.Load();

            // Opacity 0 and no taskbar button keep this form out of sight. It is never shown on
            // purpose; it exists to provide a window handle.
            _ui = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized, FormBorderStyle = FormBorderStyle.FixedToolWindow, Opacity = 0 };
            // Forces the handle now. OnUi and Notify drop any work while IsHandleCreated is false,
            // so without this every early BeginInvoke from a watcher or timer would be lost.
            _ = _ui.Handle;

            try { _hangWatch = new HangWatch(); } catch (Exception ex) { Log.Error("hang watch start: " + ex.Message); }

            _ui.Load += (_, _) => _ui.Visible = false;

            _tray = new NotifyIcon
            {
                Icon = BrandUi.LoadIcon() ?? SystemIcons.Shield,
                Text = "BelleZa Scam Check Pro — protection is on",
                Visible = true,
                ContextMenuStrip = BuildMenu()
            };
            // Clicking the tray shield opens the app home (activation now happens
            // there). We keep the menu on right-click only, so a left-click always
            // opens the home window.
            _tray.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) OpenHome(0); };

            // Must run before the licence checks at the end of the constructor, because _license
            // is only created inside StartModules.
            StartModules();
            EnsureCheckButton();

            // How was the last session ended? Exit turns protection off and wrote a
            // flag; a crash left it to the watchdog. Anything else means someone
            // stopped protection without asking, usually from Task Manager, and that
            // is exactly what a scammer tells a person to do.
            var startReason = AutoStart.TakeStartReason();
            // TakeStartReason returns the reason once. "closed" is recorded as a risk signal;
            // "crash" is only logged; any other value, including null, is ignored.
            if (startReason == "closed")
            {
                RiskSignals.Record(
                    "BelleZa Scam Check Pro had been closed without using Exit (for example from Task Manager) and was restarted automatically",
                    serious: false, alertFamily: true, routine: false);
            }
            else if (startReason == "crash")
            {
                // The watchdog restart is enough here. Mentioning it only added noise.
                Log.Warn("Restarted by the watchdog after an error.");
            }

            // Keep the at-logon auto-start registration pointed at the current exe/version.
            // This is a 'schtasks' process spawn and does not belong on the UI thread,
            // where it could briefly stall startup if Windows is slow to respond.
            System.Threading.Tasks.Task.Run(() =>
            {
                // schtasks and the checker-ID lookup both run on the thread pool, so they must not
                // touch any WinForms object directly.
                AutoStart.EnsureCurrent();
                // Fetch this computer's checker ID for 'copy your checker ID'. Quiet on purpose (cached).
                CheckerKey.Ensure(_cfg);
            });

            // Reload the allow list whenever ignored.json is written, created or removed.
            try
            {
                // FileSystemWatcher throws when its folder does not exist, so the folder is
                // created before any watcher is built.
                Directory.CreateDirectory(Log.Dir);

                _allowWatch = new FileSystemWatcher(Log.Dir, "ignored.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                // Watcher events arrive on pool threads. The debounce uses a WinForms timer, which
                // has to be created and started on the UI thread, so every event goes through OnUi
                // first.
                FileSystemEventHandler onAllow = (_, _) => OnUi(DebouncedAllowReload);
                _allowWatch.Changed += onAllow;
                _allowWatch.Created += onAllow;
                _allowWatch.Deleted += onAllow;

                // Settings switches written by the local "Open" window.
                _protWatch = new FileSystemWatcher(Log.Dir, "protections.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                FileSystemEventHandler onProt = (_, _) => OnUi(DebouncedProtectionReload);
                _protWatch.Changed += onProt;
                _protWatch.Created += onProt;
                _protWatch.Deleted += onProt;
                // Catches saves that replace protections.json by renaming a temporary file over
                // it. The NotifyFilter above includes FileName, so those renames are reported.
                _protWatch.Renamed += (_, _) => OnUi(DebouncedProtectionReload);

                _pinWatch = new FileSystemWatcher(Log.Dir, "pin.json")
                {
                    NotifyFilter = NotifyFilters.FileName,
                    EnableRaisingEvents = true
                };
                // Runs on the watcher's pool thread, not the UI thread, so it must only call code
                // that needs no UI.
                _pinWatch.Deleted += (_, _) =>
                {
                    try
                    {
                        string ev = PinActions.TakeEvent();
                        // A "reset" is recorded as a warning without the remote-PC flag. Every
                        // other PIN event is recorded as a non-warning with the flag set.
                        bool risky = ev == "reset";
                        RiskSignals.Record(PinText.EventText(ev), risky, true, !risky);
                    }
                    catch (Exception ex) { Log.Error("pin watch: " + ex.Message); }
                };
            }
            catch (Exception ex) { Log.Error("allow-list watcher: " + ex.Message); }

            // Keep "who to call for help" current. Read it once now (off the UI
            // thread), then hourly: the coverage button has to see a change the
            // same day, not next Tuesday.
            System.Threading.Tasks.Task.Run(() => ServiceArea.Refresh(_cfg));
            // The first tick is at one hour because the Task.Run above already did the startup
            // read. The timer is kept in a field so it stays referenced and keeps firing.
            _areaTimer = new System.Threading.Timer(
                _ => ServiceArea.Refresh(_cfg), null,
                TimeSpan.FromHours(1), TimeSpan.FromHours(1));

            // Nudge the tech, once a day at most, to do their manual checks. The whole
            // point of them is that nothing automated can look for them, so a check that
            // someone only does when prompted still gets done. Off the UI thread from
            // the start, like the file watchers above.
            _manualTimer = new System.Threading.Timer(_ =>
            {
                try
                {
                    // This runs on every tick, first at +2 minutes and then every 6 hours, before
                    // the ShouldNudge gate. ShouldNudge only controls the balloon below.
                    GuardianAlerts.SendManualReminder(_cfg);
                    if (!ManualChecks.ShouldNudge()) return;
                    OnUi(() =>
                    {
                        try
                        {
                            // Wrapped in its own try because it runs later on the UI thread,
                            // outside the outer catch.
                            _tray.ShowBalloonTip(8000, "BelleZa Scam Check Pro",
                                "Time for your manual checks: a few things to look over by hand. Open BelleZa Scam Check Pro and click Manual checks.",
                                ToolTipIcon.Info);
                        }
                        catch { }
                    });
                }
                catch (Exception ex) { Log.Error("manual reminder: " + ex.Message); }
            }, null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(6));

            // Windows parks a new tray icon under the overflow arrow, so after a
            // fresh install the shield looks missing until someone finds the '^'
            // and drags it out. Tidy it onto the taskbar ourselves.
            Task.Delay(5000).ContinueWith(_ => TrayIconPromoter.Promote());
            // A second attempt one minute in. Both continuations run on the thread pool, and their
            // results are discarded, so nothing is marshalled to the UI.
            Task.Delay(60000).ContinueWith(_ => TrayIconPromoter.Promote());

            // A brand-new install has no activation code yet. It is treated as
            // paywalled (not anonymously protected) from the first minute, so prompt
            // for the code and keep prompting until it activates.
            if (_license?.NeedsCode == true)
            {
                // NeedsCode is tested before IsLapsed, so a key-less install gets the activation
                // prompt rather than the renewal notice. If _license is null, both tests are false
                // and the "running" balloon below is shown.
                _tray.Text = "BelleZa Scam Check Pro — needs activation";
                StartActivationReminders();
            }
            else if (_license?.IsLapsed == true)
            {
                // A lapsed install (was activated, subscription now expired): give the
                // technician a clear on-screen cue too, not just the tray icon and tooltip.
                OnUi(() => { try { if (_cfg.EnableBlockNotices) new LicenseNotice(_cfg).Show(); } catch { } });
                _tray.Text = _cfg.BusinessName + " — protection paused (subscription)";
            }
            else
            {
                // Shown only when the install is neither missing a code nor lapsed.
                _tray.ShowBalloonTip(4000, "BelleZa Scam Check Pro",
                    "Protection is running. Remote-scam tools, fake full-screen alerts, and scam emails are being watched.",
                    ToolTipIcon.Info);
            }
        }

        // Start everything the subscription gates. Called unless the install is
        // already lapsed at launch (then OnLicenseRestored starts it on reset).
        private void StartModules()
        {
            // The updater must be up BEFORE protection starts, so the recovery path
            // for corrupt local files is live for the whole startup window.
            // StartProtection() retains its own idempotency guard, so other call sites are unaffected.

            // Start the self-update service.
            // Raises LocalFilesUpdated when a machine-config bundle has been
            // applied in place; the tray handler reloads rules live.
            try
            {
                // Created before StartProtection, so the update path is already live if a
                // protection module fails during startup.
                _update = new UpdateService(_cfg);
                // LocalFilesUpdated is raised off the UI thread; ReloadLocalConfig touches forms
                // and the tray, so it is marshalled.
                _update.LocalFilesUpdated += (_, _) => OnUi(ReloadLocalConfig);
                // 'AppPackageStaged' fires on a background Task not OnUi
                // like the other events because TriggerAppUpdate re-dispatches to UI itself
                _update.AppPackageStaged += (_, dir) =>
                {
                    // UpdateSelfTest.Runs blocks while it test-runs the staged build, so it stays
                    // on this pool task. Only the decision is passed to the UI thread.
                    Task.Delay(1500).ContinueWith(_ =>
                    {
                        string why;
                        bool runs = UpdateSelfTest.Runs(dir, out why);
                        OnUi(() => TriggerAppUpdate(dir, runs, why));
                    });
                };
                // What 'Check for updates now' reports: 0 update available, 1 unknown,
                // 2 on the latest, 3 server unreachable, 4 not configured, 5 nothing published.
                TrayLink.UpdateCheck = force =>
                {
                    // Runs synchronously on the caller's thread. When _update is null, r is null
                    // and the result falls through to 1 (unknown). So does any result not listed
                    // here.
                    var r = _update?.CheckBlocking(force);
                    if (r == UpdateService.UpdateCheckResult.UpdateAvailable) return 0;
                    if (r == UpdateService.UpdateCheckResult.UpToDate) return 2;
                    if (r == UpdateService.UpdateCheckResult.Unreachable) return 3;
                    if (r == UpdateService.UpdateCheckResult.NotConfigured) return 4;
                    if (r == UpdateService.UpdateCheckResult.NothingPublished) return 5;
                    return 1;
                };
            }
            catch (Exception ex) { Log.Error("UpdateService start: " + ex.Message); }

            // The RUN NOW path on the remote-scam history report.
            TrayLink.RemoteHistoryGather = () => RemoteHistoryGather.GatherAndSave(_cfg);
            // Remote PIN actions ride their own small file so the command never waits
            // on the connection and never fails because it is offline.
            TrayLink.PinRequest = verb =>
            {
                // The action is queued to the UI thread, and 0 is returned at once. 0 means the
                // request was accepted, not that it finished.
                OnUi(() => { try { PinActions.Run(_cfg, verb); } catch (Exception ex) { Log.Error("pin " + verb + ": " + ex.Message); } });
                return 0;
            };

            try
            {
                // If construction throws, _license stays null. The IsLapsed != true test below
                // then starts protection anyway, and every later _license?. check reads as "not
                // lapsed" and "no code needed".
                _license = new LicenseService(_cfg);
                // Both licence events are raised off the UI thread; the handlers change tray text
                // and show forms, so they are marshalled.
                _license.Lapsed += () => OnUi(OnLicenseLapsed);
                _license.Restored += () => OnUi(OnLicenseRestored);
            }
            catch (Exception ex) { Log.Error("LicenseService init: " + ex.Message); }

            // Anonymous usage (not lapsed): protection on at install.
            if (_license?.IsLapsed != true) StartProtection();

            // Now that the start decision is made, begin subscription polling.
            try { _license?.Start(); } catch (Exception ex) { Log.Error("LicenseService start: " + ex.Message); }

            // Poll the per-PC console (once at +30s, then every 6h).
            StartConsoleLink();

            // Start the techs-only window link after the console link is up.
            try { _link = new TrayLink(); _link.Start(); }
            catch (Exception ex) { Log.Error("tray link start: " + ex.Message); }

            // Keep the report queue moving while this sits in the tray.
            try
            {
                // First flush at +40 s, then every 15 minutes. System.Threading.Timer does not
                // wait for a callback that is still running, so FlushQueue must tolerate
                // overlapping calls if one flush outlasts the period.
                _reportRetry = new System.Threading.Timer(_ =>
                {
                    try { Reporter.FlushQueue(_cfg); }
                    catch (Exception ex) { Log.Error("report flush: " + ex.Message); }
                }, null, TimeSpan.FromSeconds(40), TimeSpan.FromMinutes(15));
            }
            catch (Exception ex) { Log.Error("report retry timer: " + ex.Message); }
        }

        // Brings up every protection (the remote-blocking set, overlays, email, DNS, guards).
        // Also called when a lapsed install is reactivated (see OnLicenseRestored).
        private void StartProtection()
        {
            // Idempotent (not a subscription gate): a new code can arrive while the
            // technician is already activated, and a second ProcessGuard would drop the
            // first one's IFEO block list.
            if (_protectionOn) return;
            // The flag is set before any module starts. A repeat call returns early even if a
            // module below fails to start.
            _protectionOn = true;
            // Remote blocking starts first, so _process exists before TamperWatch is built.
            // TamperWatch's rebuild lambda reads _process when it is called, not when it is
            // created.
            StartRemoteBlocking();
            // One signature engine shared by the overlay detector and the
            // inbox monitor, compiled from the bundled JSON right now.
            var scamRules = ScamRuleEngine.Load();
            StartFullscreen(scamRules);
            StartEmail(scamRules);
            StartSession();
            StartPayment();
            StartClickFix();
            StartInstallWatch();
            StartTamperWatch();
            // There is no switch for family alerts; the object is created whenever protection
            // starts. RestartModule has no case for it, so it lasts until StopProtection.
            try { _guardian = new GuardianAlerts(_cfg); }
            catch (Exception ex) { Log.Error("GuardianAlerts start: " + ex.Message); }
            // DNS comes last, after every module that can raise a block notice is up.
            StartDns();
        }

        // Bring up the remote-blocking set: the program guard, the site blockers,
        // the password-store guard and the browser add-on watch.
        private void StartRemoteBlocking()
        {
            try
            {
                // Notify shows plain balloons. The second callback routes a blocked program
                // through the deduplicated block notice.
                _process = new ProcessGuard(_cfg, Notify, name => ShowBlockNotice("app", name));
                _process.Start();
            }
            catch (Exception ex) { Log.Error("ProcessGuard start: " + ex.Message); }

            try
            {
                // Site blocker: local block page + hosts.
                if (_cfg.EnableHostsBlocking)
                {
                    // The local block page is only served when hosts blocking is on, because it is
                    // what the hosts entries lead to.
                    _blockServer = new BlockPageServer(_cfg, host => ShowBlockNotice("site", host));
                    _blockServer.Start();
                }

                // Typed URL blocker.
                if (_cfg.EnableUrlBlocking && _cfg.EnableIfeo)
                {
                    // The wanted-list lambda reloads IgnoreStore on every call, so allow-list
                    // edits reach this watcher without rebuilding it.
                    _siteWatch = new BlockedSiteWatch(_cfg,
                        () => UrlBlock.Wanted(_cfg, IgnoreStore.Load()),
                        host => ShowBlockNotice("site", host));
                }
            }
            catch (Exception ex) { Log.Error("BlockPageServer start: " + ex.Message); }

            try
            {
                // SSH / password-store guard.
                if (_cfg.EnableStoreGuard && _cfg.EnableIfeo)
                {
                    // The password-store guard, like the URL blocker and the add-on watch, also
                    // needs the IFEO switch.
                    _store = new StoreGuard(_cfg, name => ShowBlockNotice("store", name));
                    _store.Start();
                }
            }
            catch (Exception ex) { Log.Error("StoreGuard start: " + ex.Message); }

            try
            {
                // Browser extension auto-disable: a bad add-on is switched off,
                // with the on-screen notice and a local block record.
                if (_cfg.EnableExtensionAutoBlock && _cfg.EnableIfeo)
                {
                    // The callback can arrive off the UI thread. Everything it does, including the
                    // balloon, is marshalled through OnUi.
                    _extWatch = new ExtensionWatch(_cfg, (name, why) =>
                    {
                        OnUi(() =>
                        {
                            try
                            {
                                BlockHistory.Add("add-on", name, why);
                                RiskSignals.Record("Blocked a risky new browser add-on: " + name + " (" + why + ")", serious: false, alertFamily: true, routine: false);
                                _tray.ShowBalloonTip(6000,
                                    _cfg.BusinessName + " blocked a browser add-on",
                                    name + " was turned off: " + why + ". You can allow it again on the Flagged programs tab.",
                                    ToolTipIcon.Warning);
                            }
                            catch (Exception ex) { Log.Error("extension notice: " + ex.Message); }
                        });
                    });
                    _extWatch.Start();
                }
            }
            catch (Exception ex) { Log.Error("ExtensionWatch start: " + ex.Message); }
        }

        // Bring up the fullscreen overlay detector. Sharing one engine with the
        // email guard means the inbox monitor can reuse the popup-alert language.
        private void StartFullscreen(ScamRuleEngine engine)
        {
            // The fullscreen guard is given _ui so its overlay has a UI-thread owner window.
            try { if (_cfg.EnableFullscreenGuard) _fullscreen = new FullscreenGuard(_cfg, _ui, engine); }
            catch (Exception ex) { Log.Error("FullscreenGuard start: " + ex.Message); }
        }

        // Bring up the email monitor. Shares the engine for the same reason as
        // StartFullscreen.
        private void StartEmail(ScamRuleEngine engine)
        {
            try { if (_cfg.EnableEmailGuard) { _email = new EmailGuard(_cfg, engine, _ui); _email.Start(); } }
            catch (Exception ex) { Log.Error("EmailGuard start: " + ex.Message); }
        }

        // Bring up the remote session watch.
        private void StartSession()
        {
            try
            {
                if (_cfg.EnableRemoteSessionWarning)
                {
                    _session = new RemoteSessionWatch(_cfg, _ui);
                    _session.WarningRaised += OnSessionWarning;
                }
            }
            catch (Exception ex) { Log.Error("RemoteSessionWatch start: " + ex.Message); }
        }

        // Bring up the gift-card and wire-transfer payment wall.
        private void StartPayment()
        {
            // EnablePaymentCircuitBreaker=false is the kill switch.
            CheckService.RiskNow = CheckRisk;
            try
            {
                if (_cfg.EnablePaymentCircuitBreaker)
                {
                    _payment = new PaymentGuard(_cfg, _ui,
                        session: () => (_session?.RiskySessionActive == true, _session?.RiskyTool ?? ""),
                        disconnect: () => _session?.DisconnectCurrent());
                    _payment.Start();
                }
            }
            catch (Exception ex) { Log.Error("PaymentGuard start: " + ex.Message); }
        }

        // Bring up the clipboard watch: fake "press Windows+R" / paste-a-command prompts.
        private void StartClickFix()
        {
            try
            {
                if (_cfg.EnableClickFixGuard) _clipboard = new ClipboardGuard(_cfg, _ui);
            }
            catch (Exception ex) { Log.Error("ClipboardGuard start: " + ex.Message); }
        }

        // Bring up the install-time alert. Must exist before StartTamperWatch.
        private void StartInstallWatch()
        {
            try
            {
                if (_cfg.EnableInstallWatch)
                    _install = new InstallWatch(_cfg, _ui) { OpenGetHelp = OpenGetHelp };
            }
            catch (Exception ex) { Log.Error("InstallWatch start: " + ex.Message); }
        }

        // Bring up the "did a scammer turn your protection off?" watch.
        private void StartTamperWatch()
        {
            try
            {
                if (_cfg.EnableTamperWatch)
                    _tamper = new TamperWatch(_cfg, _ui, reapplyBlocks: () => _process?.ReapplyStaticBlocks())
                    { OpenGetHelp = OpenGetHelp };
            }
            catch (Exception ex) { Log.Error("TamperWatch start: " + ex.Message); }
        }

        private void StartDns()
        {
            if (!_cfg.EnableProtectiveDns) return;
            // Point the adapters at the filter now, and again whenever the network
            // changes (docking, Wi-Fi, VPN) so the new interface is filtered too.
            // Apply runs on the thread pool so changing adapter settings never stalls the UI
            // thread.
            _ = Task.Run(() => ProtectiveDns.Apply(_cfg));
            // The network-change hook is added only once. Without this check, each module restart
            // would add another handler, and each address change would apply DNS several times.
            if (_dnsReapply == null)
            {
                _dnsReapply = (_, _) =>
                {
                    _ = Task.Run(() =>
                    {
                        // The switch and the protection flag are read when the event fires. A
                        // change that arrives just after a stop does not point the adapters back
                        // at the filter. Errors are swallowed because this task has no observer.
                        try { if (_protectionOn && _cfg.EnableProtectiveDns) ProtectiveDns.Apply(_cfg); }
                        catch { }
                    });
                };
                try
                {
                    // NetworkAddressChanged is raised on a pool thread, which is why the handler
                    // only queues work.
                    NetworkChange.NetworkAddressChanged += _dnsReapply;
                }
                catch (Exception ex) { Log.Error("DNS net-change hook: " + ex.Message); }
            }
        }

        private void StopDns(bool restore)
        {
            if (_dnsReapply != null)
            {
                // Removes the same delegate instance that was added. _dnsReapply is cleared so a
                // later StartDns hooks the event again.
                try { NetworkChange.NetworkAddressChanged -= _dnsReapply; } catch { }
                _dnsReapply = null;
            }
            // StopProtection passes false and does its own Restore, only when blocks are removed.
            // RestartModule passes true only when the DNS switch is now off.
            if (restore)
            {
                _ = Task.Run(() =>
                {
                    try { ProtectiveDns.Restore(); }
                    catch (Exception ex) { Log.Error("DNS restore: " + ex.Message); }
                });
            }
        }

        /// Sets one on/off switch from the Protection tab, then applies it.
        /// Turning one OFF is confirmed; turning it ON needs no confirmation.
        private bool SetProtectionFromHome(string key, bool on)
        {
            // The floating button is exempt from the PIN, in both directions. Turning any other
            // protection off needs the PIN; turning one on never asks.
            if (!on && key != "button" && !TechPin.Ask(_cfg, "turn off a protection")) return false;
            bool changed = ProtectionSettings.Save(key, on);
            // ClearHidden runs only when the button switch actually moved to on, so a user's
            // earlier Hide does not keep it off screen.
            if (changed && key == "button" && on) FloatingCheckButton.ClearHidden();
            // Applies the change at once. The protections.json watcher then fires its debounced
            // reload, which finds no difference because _cfg already holds the new flags.
            ApplyProtectionChoices(false);
            return changed;
        }

        // Coalesces the watcher callback flurry when protections.json changes,
        // which can be half a dozen write events for a single save.
        private void DebouncedProtectionReload()
        {
            // Created lazily. This method is only reached through OnUi, so the WinForms timer is
            // created on the UI thread.
            _protReloadTimer ??= new System.Windows.Forms.Timer { Interval = 600 };
            // Stop then Start restarts the 600 ms window. Writes at 0, 100 and 250 ms produce a
            // single apply at about 850 ms.
            _protReloadTimer.Stop();
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times this runs.
            _protReloadTimer.Tick -= ProtReloadTick;
            _protReloadTimer.Tick += ProtReloadTick;
            _protReloadTimer.Start();
        }

        private void ProtReloadTick(object sender, EventArgs e)
        {
            _protReloadTimer?.Stop();
            ApplyProtectionChoices(false);
        }

        /// The single place protections.json changes turn into running code.
        /// Reads the file, works out which switches actually moved, and restarts
        /// the matching module when protection is running.
        /// fromServer: the change came down from the console. Quieter than a
        /// change somebody made on this computer.
        private void ApplyProtectionChoices(bool fromServer)
        {
            AppConfig fresh;
            // If the file cannot be read, nothing changes. _cfg keeps its old flags and no module
            // is restarted.
            try { fresh = AppConfig.Load(); }
            catch (Exception ex) { Log.Error("apply switches: " + ex.Message); return; }

            // The difference is taken against _cfg before CopyFlags below, which overwrites those
            // flags.
            var changed = ProtectionSettings.Changed(_cfg, fresh);

            // Turning a protection off on this computer is logged for the
            // technician. A move arriving from the management console was
            // decided somewhere safe, so it is not.
            if (!fromServer)
            {
                foreach (var k in changed)
                {
                    // Only on-to-off moves are recorded. Turning a protection on, or moving the
                    // button switch, is not.
                    if (k != "button" &&
                        ProtectionSettings.IsOn(_cfg, k) && !ProtectionSettings.IsOn(fresh, k))
                    {
                        RiskSignals.Record(
                            "A protection was turned off on this computer: " + ProtectionSettings.Title(k),
                            serious: false, alertFamily: true, routine: true);
                    }
                }
            }

            // Must run before RestartModule. The restarted modules and the DNS case read their
            // switches from _cfg.
            ProtectionSettings.CopyFlags(fresh, _cfg);

            if (changed.Count > 0)
            {
                Log.Info("Protection switches changed: " + string.Join(", ", changed));

                // While protection is stopped, the flags are still copied, so the next
                // StartProtection starts with the new choices.
                if (_protectionOn)
                {
                    foreach (var k in changed) RestartModule(k);
                }
            }

            // The floating button has to appear or disappear the same instant the
            // switch moves, including for every technician already signed in.
            SyncCheckButton();
        }

        /// Brings one module down and back up again so its new switch setting
        /// takes effect.
        private void RestartModule(string key)
        {
            try
            {
                // A key with no case here, such as "button", restarts nothing.
                switch (key)
                {
                    case "remote":
                    case "crypto":
                    case "ssh":
                        // The whole remote-blocking set shares these switches, so it
                        // comes down together and its blocks are cleared first.
                        try { _store?.Dispose(); } catch { }
                        _store = null;
                        try { _extWatch?.Dispose(); } catch { }
                        _extWatch = null;
                        try { _blockServer?.Dispose(); } catch { }
                        _blockServer = null;
                        try { _siteWatch?.Dispose(); } catch { }
                        _siteWatch = null;
                        try { _process?.Dispose(); } catch { }
                        _process = null;
                        try
                        {
                            // Every IFEO block is cleared and every service restored before the
                            // set is rebuilt, so the new ProcessGuard starts from the current
                            // switches rather than from old entries.
                            ProcessGuard.RemoveAllIfeoBlocks();
                            ProcessGuard.RestoreAllServices();
                        }
                        catch (Exception ex) { Log.Error("block refresh: " + ex.Message); }

                        // With IFEO off, the add-on and URL blocks are also removed, because the
                        // watchers that would manage them are not restarted.
                        if (!_cfg.EnableIfeo)
                        {
                            try
                            {
                                ProcessGuard.RemoveAllIfeoBlocks();
                                ExtensionBlock.RemoveAll();
                                UrlBlock.RemoveAll();
                                ProcessGuard.RestoreAllServices();
                            }
                            catch (Exception ex) { Log.Error("IFEO cleanup: " + ex.Message); }
                        }
                        if (!_cfg.EnableHostsBlocking)
                        {
                            try { ProcessGuard.RemoveHostsBlocks(); }
                            catch (Exception ex) { Log.Error("hosts cleanup: " + ex.Message); }
                        }

                        // StartRemoteBlocking reads the switches already updated in _cfg, so only
                        // the parts still switched on come back.
                        StartRemoteBlocking();
                        break;
                    case "session":
                        try { _session?.Dispose(); } catch { }
                        _session = null;
                        StartSession();
                        break;
                    case "payment":
                        try { _payment?.Dispose(); } catch { }
                        _payment = null;
                        StartPayment();
                        break;
                    case "popups":
                        try { _fullscreen?.Dispose(); } catch { }
                        _fullscreen = null;
                        // A fresh engine also picks up any newly deployed signatures.
                        StartFullscreen(ScamRuleEngine.Load());
                        break;
                    case "email":
                        try { _email?.Dispose(); } catch { }
                        _email = null;
                        StartEmail(ScamRuleEngine.Load());
                        break;
                    case "dns":
                        // Restore the adapters first when this is what is being turned
                        // off, or 127.0.0.1 stays set and every web page stops loading.
                        StopDns(restore: !_cfg.EnableProtectiveDns);
                        StartDns();
                        break;
                    case "clickfix":
                        try { _clipboard?.Dispose(); } catch { }
                        _clipboard = null;
                        StartClickFix();
                        break;
                    case "install":
                        try { _install?.Dispose(); } catch { }
                        _install = null;
                        StartInstallWatch();
                        break;
                    case "tamper":
                        try { _tamper?.Dispose(); } catch { }
                        _tamper = null;
                        StartTamperWatch();
                        break;
                }
            }
            catch (Exception ex) { Log.Error("restart " + key + ": " + ex.Message); }
        }

        private void StopProtection(bool removeBlocks)
        {
            // A second stop does nothing. Without this guard, OnLicenseLapsed and the subscription
            // check could both remove blocks twice.
            if (!_protectionOn) return;
            _protectionOn = false;
            try { _store?.Dispose(); } catch { }
            _store = null;
            try { _extWatch?.Dispose(); } catch { }
            _extWatch = null;
            try { _blockServer?.Dispose(); } catch { }
            _blockServer = null;
            try { _siteWatch?.Dispose(); } catch { }
            _siteWatch = null;
            try { _session?.Dispose(); } catch { }
            _session = null;
            try { _payment?.Dispose(); } catch { }
            _payment = null;
            try { _clipboard?.Dispose(); } catch { }
            _clipboard = null;
            try { _install?.Dispose(); } catch { }
            _install = null;
            try { _tamper?.Dispose(); } catch { }
            _tamper = null;
            try { _guardian?.Dispose(); } catch { }
            _guardian = null;
            try { _email?.Dispose(); } catch { }
            _email = null;
            try { _fullscreen?.Dispose(); } catch { }
            _fullscreen = null;
            try { _process?.Dispose(); } catch { }
            _process = null;
            // The restore flag is always false here. Adapters are only put back below, together
            // with the other blocks.
            StopDns(restore: false);
            // Only a lapse removes the blocks. _hangWatch, _update, _license, _link and the check
            // button are not part of protection and keep running.
            if (removeBlocks)
            {
                try
                {
                    ProcessGuard.RemoveAllIfeoBlocks();
                    ProcessGuard.RemoveHostsBlocks();
                    ExtensionBlock.RemoveAll();
                    UrlBlock.RemoveAll();
                    ProcessGuard.RestoreAllServices();
                }
                catch (Exception ex) { Log.Error("StopProtection cleanup: " + ex.Message); }
                try { ProtectiveDns.Restore(); }
                catch (Exception ex) { Log.Error("StopProtection DNS restore: " + ex.Message); }
            }
        }

        private void OnLicenseLapsed()
        {
            Log.Warn("Subscription lapsed — pausing protection and removing blocks.");
            StopProtection(removeBlocks: true);
            // A paywalled install that was never activated reads differently from a
            // lapsed (was-activated) one: it's a prompt to enter the code, not a bill.
            if (_license?.NeedsCode == true)
            {
                _tray.Text = "BelleZa Scam Check Pro — needs activation";
                StartActivationReminders();
                return;
            }
            _tray.Text = _cfg.BusinessName + " — protection paused (subscription)";
            // Clear on-screen cue (plus the tray icon/tooltip) so it's obvious protection
            // has stopped and why. Remote access itself is not touched.
            try { if (_cfg.EnableBlockNotices) new LicenseNotice(_cfg).Show(); } catch (Exception ex) { Log.Error("LicenseNotice: " + ex.Message); }
            _tray.ShowBalloonTip(8000, _cfg.BusinessName + " protection paused",
                ServiceArea.Local(_cfg)
                    ? "Your subscription is past due. Call to renew and protection turns back on."
                    : "Your subscription is past due. Renew it and protection turns back on.",
                ToolTipIcon.Warning);
        }

        /// A fresh install with no activation code yet: keep nudging until entered.
        private void StartActivationReminders()
        {
            // Only one reminder timer ever exists. Repeated lapses do not stack timers;
            // OnLicenseRestored disposes it.
            if (_activationTimer != null) return;
            // First prompt at 4 s, then every 15 minutes. The tick runs on a pool thread and only
            // queues PromptActivation.
            _activationTimer = new System.Threading.Timer(_ => OnUi(PromptActivation),
                null, TimeSpan.FromSeconds(4), TimeSpan.FromMinutes(15));
        }

        // Only while the code is still missing, and one at a time.
        private void PromptActivation()
        {
            // The code dialog runs a message loop while it is open, so a queued tick could run
            // this again. _activationOpen, shared with EnterCodeFromMenu, stops a second dialog.
            if (_activationOpen || _license?.NeedsCode != true) return;
            _activationOpen = true;
            try
            {
                _tray.ShowBalloonTip(5000, "BelleZa Scam Check Pro",
                    "Sign in to turn protection on.", ToolTipIcon.Info);

                // Only a stored code is passed on. Cancelling the dialog leaves NeedsCode true, so
                // the next tick prompts again.
                if (ProCodeActions.Run(_cfg, first: true)) TakeInNewCode();
            }
            catch (Exception ex) { Log.Error("activation prompt: " + ex.Message); }
            finally { _activationOpen = false; }
        }

        private void OnLicenseRestored()
        {
            Log.Info("Subscription active — resuming protection.");
            // Stops the reminders before protection restarts, so no prompt appears after
            // activation.
            try { _activationTimer?.Dispose(); _activationTimer = null; } catch { }
            // Bring protection back up for a lapsed install that reactivates (or a
            // brand-new install that just took the code). StartProtection is idempotent,
            // so a fresh install coming through here a second time won't double up.
            StartProtection();
            _tray.Text = "BelleZa Scam Check Pro — protection is on";
            _tray.ShowBalloonTip(5000, _cfg.BusinessName ?? "",
                "Subscription active — protection is back on.", ToolTipIcon.Info);
        }

        private void OpenScanDialog()
        {
            OnUi(() =>
            {
                try
                {
                    // Unified scan: lists what was found and removes what is chosen.
                    if (ScanResultsForm.ShowInteractive(_cfg))
                    {
                        // Only a confirmed change reloads the ignores.
                        _process?.ReloadIgnores();
                        _blockServer?.UpdateDomains(_cfg);
                        _tray.ShowBalloonTip(4000, "BelleZa Scam Check Pro",
                            "Your ignore list was updated.", ToolTipIcon.Info);
                    }
                }
                catch (Exception ex) { Log.Error("OpenScanDialog: " + ex.Message); }
            });
        }

        // Explicit, user-invoked "are there any new builds?" check. The background
        // CheckNow already runs every hour; this just surfaces the result honestly.
        // Must never block the UI thread on a network call, so the lookup runs on a
        // background task and the only part marshalled back is the MessageBox
        // itself -- don't move the Task.Run inside the OnUi lambda or the blocking
        // call lands on the UI thread anyway.
        private void CheckUpdatesInteractive()
        {
            if (_update == null) return;
            Task.Run(() =>
            {
                // PeekUpdate makes the network call on this pool task. Only the message box goes
                // to the UI thread.
                var (code, message) = _update.PeekUpdate();
                OnUi(() =>
                {
                    MessageBox.Show(message, _cfg.BusinessName + " — Check for updates",
                        MessageBoxButtons.OK,
                        code == UpdateService.UpdateCheckResult.Unreachable ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    if (code == UpdateService.UpdateCheckResult.UpdateAvailable || code == UpdateService.UpdateCheckResult.UpToDate)
                        _update.CheckNow();
                });
            });
        }

        // Re-check the subscription now and say so. 'CheckNowDescribe' makes a network
        // call, so it runs on a background task for the same reason as
        // CheckUpdatesInteractive above.
        private void CheckSubscriptionInteractive()
        {
            if (_license == null) return;
            Task.Run(() =>
            {
                string message = _license.CheckNowDescribe();
                OnUi(() =>
                {
                    MessageBox.Show(message,
                        _cfg.BusinessName + " — Subscription", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // If the check just sorted out a lapse (or a restore), act on it now
                    // rather than waiting for the 6-hourly poll.
                    if (_license.IsLapsed && _protectionOn) OnLicenseLapsed();
                    else if (!_license.IsLapsed && !_protectionOn) OnLicenseRestored();
                });
            });
        }

        private void OnUi(Action a)
        {
            // Work is dropped silently when there is no handle, either before it is created or
            // after _ui is disposed. BeginInvoke queues the action without waiting, and only
            // posting it is guarded here.
            try { if (_ui.IsHandleCreated) _ui.BeginInvoke(a); } catch { }
        }

        // A blocked website that somebody wants to open anyway. Undoing a block
        // asks for the technician's PIN first. A remote/crypto/spy block is never
        // offered an override at all.
        private bool AllowSiteAnyway(string host)
        {
            try
            {
                var t = ToolCatalog.ToolOfDomain(host);
                // Refused categories are rejected before any PIN prompt, so the PIN cannot unlock
                // them.
                if (t != null && !BlockWording.AllowsOpenAnyway(t.Category))
                {
                    Log.Warn("Refused 'open it anyway' for a remote / crypto / spy site: " + host);
                    return false;
                }
                if (!TechPin.Ask(_cfg, "open a blocked website")) return false;

                // The allow entry is stored as AllowedSites.Token(host), not the raw host.
                IgnoreStore.Allow(new string[] { AllowedSites.Token(host) });
                BlockHistory.Add("website", host, "allowed by the person (open it anyway)");
                RiskSignals.Record("Allowed a blocked website: " + host, serious: false, alertFamily: true, routine: true);

                // All three site blockers are refreshed. The URL block rewrite runs on the thread
                // pool because it reloads the store and touches the system.
                _process?.ReloadIgnores();
                _blockServer?.UpdateDomains(_cfg);
                _ = Task.Run(() => UrlBlock.Apply(_cfg, IgnoreStore.Load()));
                return true;
            }
            catch (Exception ex) { Log.Error("allow site: " + ex.Message); return false; }
        }

        private void ShowBlockNotice(string kind, string subject)
        {
            OnUi(() =>
            {
                // One notice, alert and balloon per target until its window is closed.
                if (!_blockDedupe.ShouldShow(kind, subject, DateTime.UtcNow)) return;
                try
                {
                    if (_cfg.EnableBlockNotices)
                    {
                        var form = new BlockNotice(kind, subject, _cfg, AllowSiteAnyway);
                        // The entry is released only when the form closes, so a notice that is
                        // still open keeps suppressing that target.
                        form.FormClosed += (_, _) => _blockDedupe.Closed(kind, subject);
                        form.Show();
                    }
                    else _blockDedupe.Closed(kind, subject);

                    var words = BlockWording.For(kind, subject);
                    RiskSignals.Record(words.Alert, serious: true, alertFamily: true, routine: false);
                    _tray.ShowBalloonTip(6000,
                        _cfg.BusinessName + " blocked " + words.What,
                        subject + " was blocked. If someone told you to open it, hang up.",
                        ToolTipIcon.Warning);
                }
                catch (Exception ex) { _blockDedupe.Closed(kind, subject); Log.Error("ShowBlockNotice: " + ex.Message); }
            });
        }
    }
}
