/*
 * Polls the machine on a background timer and compares each reading with a stored baseline of
 * security settings: antivirus state from WMI Security Center, local user and administrator
 * accounts, the Remote Desktop and UAC registry values, the current user's proxy settings, added
 * hosts file lines, and a count of program-blocking entries that carry this tool's marker. Tick
 * takes a Snapshot, compares it with _base, then merges it into a new _base so each change is
 * reported once. Changes are logged, recorded as risk signals and shown in a single alert form,
 * built on the UI thread through _ui. An alert can offer up to two undo buttons that call the
 * static repair helpers. Dropped program blocks are restored through the reapply callback rather
 * than shown in an alert.
 */
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>Periodically re-checks the defences this tool put in place. If something sets one of
/// them back — antivirus turned off, a new administrator account, Remote Desktop switched on,
/// someone's program blocks removed — it says so in plain language and offers the one-click fix.
/// This is what keeps the computer protected if a technician gets suspicious and switches things off.</summary>
internal sealed class TamperWatch : IDisposable
{
    /// <summary>
    /// Replaced by ReloadConfig and read again at each step of a pass, so the newest settings apply
    /// from the next read on.
    /// </summary>
    private AppConfig _cfg;
    /// <summary>
    /// Form whose BeginInvoke moves alert display from the timer thread onto the UI thread.
    /// </summary>
    private readonly Form _ui;
    /// <summary>
    /// Re-creates the program blocks when their count falls below half the baseline; Tick catches
    /// and logs any exception from it.
    /// </summary>
    private readonly Action _reapplyBlocks;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Last known state; null until the first pass, which only stores a baseline and reports
    /// nothing.
    /// </summary>
    private Snapshot? _base;
    /// <summary>
    /// 0 or 1, swapped atomically so that an overlapping timer callback skips its pass instead of
    /// running a second one.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Pass counter; passes where it is a multiple of five also read the account lists.
    /// </summary>
    private int _tick;
    /// <summary>
    /// The alert currently shown, closed when a newer alert replaces it and disposed with this
    /// object.
    /// </summary>
    private Form? _open;
    /// <summary>
    /// Behind the get-help button, which only appears when this is set and the service area check
    /// passes.
    /// </summary>
    public Action? OpenGetHelp { get; set; }

    public TamperWatch(AppConfig cfg, Form ui, Action reapplyBlocks)
    {
        _cfg = cfg; _ui = ui; _reapplyBlocks = reapplyBlocks;
        // The first pass runs 45 seconds after construction, then every 60 seconds on a
        // thread-pool thread.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(60));
    }

    public void ReloadConfig(AppConfig cfg) => _cfg = cfg;

    private void Tick()
    {
        // A System.Threading.Timer callback can fire again while a slow WMI query is still
        // running; the exchange returns 1 if a pass is in progress, and the finally block resets
        // the flag.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // Checked on every pass, so switching the option off through ReloadConfig pauses
            // checking while the timer keeps running.
            if (!_cfg.EnableTamperWatch) return;
            // With a 60-second period, passes 0, 5, 10 and so on are full, so the baseline pass is
            // full and the account lists refresh about every five minutes.
            bool full = (_tick++ % 5 == 0); // user-list checks ~every 5 minutes
            var now = Take(full);
            if (_base == null) { _base = now; Log.Info("TamperWatch baseline taken."); return; }

            var changes = new List<(string Title, string Detail, string? FixLabel, Action? Fix)>();
            // A null reading never triggers this; only a definite change from true to false does.
            if (_base.AntivirusOn == true && now.AntivirusOn == false)
                changes.Add(("Your antivirus was turned off",
                    "Your computer is no longer protected from viruses. If you didn't do this — or someone on the phone asked you to — " + ServiceArea.CallUsShort(_cfg) + " right away.", null, null));
            // On passes that are not full, Take copies the baseline sets, so no account difference
            // could show.
            if (full)
            {
                foreach (var u in now.Users.Where(u => !_base.Users.Contains(u)))
                    changes.Add(("A new account “" + u + "” was added to this computer",
                        "Scammers sometimes create a hidden account so they can get back in later. If you didn't add it, " + ServiceArea.CallUsShort(_cfg) + ".", null, null));
                // A failed members query, now or in the baseline, is not compared.
                if (!now.AdminsFailed && !_base.AdminsFailed)
                    foreach (var a in now.Admins.Where(a => !_base.Admins.Contains(a)))
                        changes.Add(("“" + a + "” was given full control of this computer",
                            "This account can now change anything on the computer. If you didn't do this, " + ServiceArea.CallUsShort(_cfg) + ".", null, null));
            }
            // The undo writes 1 to fDenyTSConnections, which Take reads as off; if writing HKLM is
            // denied, the button handler shows the call-us message.
            if (!_base.RdpOn && now.RdpOn)
                changes.Add(("Windows Remote Desktop was just turned on",
                    "Microsoft's built-in Remote Desktop feature lets someone with your Windows password sign in from another computer. Scammers turn it on so they can get back in.",
                    "Turn it back off", () => SetDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 1)));
            // Only a change from on to off is reported; the undo sets EnableLUA back to 1.
            if (_base.UacOn && !now.UacOn)
                changes.Add(("Windows security prompts were turned off",
                    "Programs can now make changes without asking you. If you didn't do this, " + ServiceArea.CallUsShort(_cfg) + ".",
                    "Turn them back on", () => SetDword(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1)));
            // Any non-empty proxy string that differs from the baseline is reported, including a
            // switch from one proxy to another; going back to no proxy is not.
            if (now.Proxy.Length > 0 && now.Proxy != _base.Proxy)
                changes.Add(("Your internet settings were changed",
                    "Web traffic is now being sent through another computer (" + now.Proxy + "). Malware does this to spy on banking and passwords.",
                    "Undo this change", ClearProxy));
            // The hosts file is how a hijacked copy of a real site sneaks in.
            var newHosts = now.HostsFailed || _base.HostsFailed ? new List<string>()
                : now.HostsLines.Where(l => !_base.HostsLines.Contains(l)).ToList();
            // If either hosts read failed the list is empty and nothing is reported; the text
            // shows at most five new lines, but the undo removes all of them.
            if (newHosts.Count > 0)
                changes.Add(("Your computer's website address book was changed",
                    "New entries can send a real website's address (like your bank's) to a fake one:\n" + string.Join("\n", newHosts.Take(5)),
                    "Remove the new entries", () => RemoveHostsLines(newHosts)));
            // Integer halving: with a baseline of 10 blocks, a count of 4 triggers (4 < 5) but 5
            // does not; a baseline of zero never triggers.
            if (_cfg.EnableIfeo && _base.OurIfeo > 0 && now.OurIfeo < _base.OurIfeo / 2)
            {
                Log.Warn($"TamperWatch: Brightway Scam Check Pro program blocks dropped from {_base.OurIfeo} to {now.OurIfeo}; re-applying.");
                // A failing reapply is only logged, and the risk signal below is still recorded.
                try { _reapplyBlocks?.Invoke(); } catch (Exception ex) { Log.Error("reapply: " + ex.Message); }
                RiskSignals.Record("Someone removed Brightway Scam Check Pro's program blocks (they were put back)", true, true, false);
                // Keeps the count at the baseline level for the merge below.
                now.OurIfeo = _base.OurIfeo;
            }
            // The baseline is replaced on every tick, so each change is reported once. The next
            // tick compares against the changed state. The user lists are only replaced on full
            // passes, and a failed read of the admins or the hosts file keeps the earlier list.
            _base = new Snapshot
            {
                AntivirusOn = now.AntivirusOn ?? _base.AntivirusOn,
                Users = full ? now.Users : _base.Users,
                Admins = full && !now.AdminsFailed ? now.Admins : _base.Admins,
                AdminsFailed = full ? now.AdminsFailed && _base.AdminsFailed : _base.AdminsFailed,
                RdpOn = now.RdpOn, UacOn = now.UacOn, Proxy = now.Proxy,
                HostsLines = now.HostsFailed ? _base.HostsLines : now.HostsLines,
                HostsFailed = now.HostsFailed && _base.HostsFailed,
                OurIfeo = Math.Max(now.OurIfeo, _base.OurIfeo),
            };
            // The baseline has already been replaced at this point, so an exception while logging
            // or queuing still leaves these changes counted as seen.
            if (changes.Count > 0)
            {
                foreach (var c in changes) { Log.Warn("TamperWatch: " + c.Title); RiskSignals.Record(c.Title, true, true, false); }
                // Tick runs on a thread-pool thread, so the form is built on the UI thread.
                _ui.BeginInvoke(() => Show(changes));
            }
        }
        catch (Exception ex) { Log.Error("TamperWatch: " + ex.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    // ---------- snapshot ----------

    private sealed class Snapshot
    {
        /// <summary>
        /// Null means unknown, and the merge then keeps the previous value.
        /// </summary>
        public bool? AntivirusOn;
        /// <summary>
        /// Case-insensitive, so a name that differs only in case is not reported as new.
        /// </summary>
        public HashSet<string> Users = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Admins = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// UacOn starts true and RdpOn false, so a failed registry read looks like the protected
        /// state and raises no alert.
        /// </summary>
        public bool RdpOn, UacOn = true;
        /// <summary>
        /// Number of program-blocking subkeys that carry this tool's marker value; the merged
        /// baseline keeps the highest count seen.
        /// </summary>
        public int OurIfeo;
        /// <summary>
        /// Empty when neither a manual proxy nor an auto-config script is set.
        /// </summary>
        public string Proxy = "";
        public HashSet<string> HostsLines = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set when the members query or the hosts read throws. In the merge a flag stays set only
        /// while both the baseline and the new reading failed, so a baseline taken during a failure
        /// adopts the first successful reading without alerts and is compared from then on.
        /// </summary>
        public bool AdminsFailed, HostsFailed;
    }

    private Snapshot Take(bool full)
    {
        var s = new Snapshot();
        try
        {
            // Any exception from the WMI query leaves the antivirus state unknown.
            using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT productState FROM AntiVirusProduct");
            bool any = false, on = false;
            foreach (ManagementObject mo in searcher.Get())
            {
                any = true;
                // Takes bits 8 to 15 of productState, with a missing value read as 0; one product
                // whose byte is 0x10 or 0x11 is enough to count as on.
                uint scannerState = (Convert.ToUInt32(mo["productState"] ?? 0u) >> 8) & 0xFF;
                if (scannerState == 0x10 || scannerState == 0x11) on = true;
            }
            // An empty product list gives null rather than false, so it never raises the antivirus
            // alert.
            s.AntivirusOn = any ? on : null;
        }
        catch { s.AntivirusOn = null; }

        // Local user lists can stall when a workstation is offline from its domain, so bound
        // how long the Admins query can block.
        if (full)
        {
            try
            {
                // Disabled accounts are skipped, so enabling an existing disabled account shows up
                // as a new account on the next full pass.
                using var users = new ManagementObjectSearcher("SELECT Name, Disabled FROM Win32_UserAccount WHERE LocalAccount=True");
                foreach (ManagementObject mo in users.Get())
                    if (mo["Disabled"] is not true) s.Users.Add(mo["Name"]?.ToString() ?? "");
            }
            catch { }
            try
            {
                string? admins = null;
                // The group is looked up by the well-known Administrators SID, and its returned
                // name goes into the members query, so the query works whatever the group is
                // called on this machine.
                using (var groups = new ManagementObjectSearcher("SELECT Name FROM Win32_Group WHERE LocalAccount=True AND SID='S-1-5-32-544'"))
                    foreach (ManagementObject mo in groups.Get())
                        admins = mo["Name"]?.ToString();
                if (admins != null)
                {
                    // Lists the group's direct members through Win32_GroupUser; the 10-second
                    // timeout makes a stalled query throw, which marks the admin list as failed
                    // instead of holding up the pass.
                    using var members = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_Group.Domain='{Environment.MachineName}',Name='{admins}'}} " +
                        "WHERE AssocClass=Win32_GroupUser Role=GroupComponent ResultRole=PartComponent")
                    { Options = { Timeout = TimeSpan.FromSeconds(10) } };
                    // Only the Name is kept, so members with the same name from different domains
                    // count as one entry.
                    foreach (ManagementObject mo in members.Get())
                        s.Admins.Add(mo["Name"]?.ToString() ?? "");
                }
            }
            catch { s.AdminsFailed = true; }
        }
        else if (_base != null)
        {
            // Between the full passes the user lists are carried over from the baseline.
            s.Users = _base.Users; s.Admins = _base.Admins;
        }
        try
        {
            using var ts = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            // Only an integer 0 counts as on; a missing key or value counts as off.
            s.RdpOn = ts?.GetValue("fDenyTSConnections") is int f && f == 0;
            using var pol = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            // Only an integer 0 counts as off; a missing or non-integer value counts as on.
            s.UacOn = pol?.GetValue("EnableLUA") is not int lua || lua != 0;
        }
        catch { }
        try
        {
            using var ps = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            // ProxyServer is included only when ProxyEnable is exactly 1, while AutoConfigURL is
            // included whenever it is set.
            int pe = ps?.GetValue("ProxyEnable") is int p && p == 1 ? 1 : 0;
            s.Proxy = (pe == 1 ? (ps?.GetValue("ProxyServer") as string ?? "") : "")
                + " " + (ps?.GetValue("AutoConfigURL") as string ?? "");
            // With server S and script U the result is "S U"; with only U the trim gives "U", and
            // with neither it is empty.
            s.Proxy = s.Proxy.Trim();
        }
        catch { }
        try
        {
            string hosts = HostsPath;
            if (File.Exists(hosts))
            {
                // True between the BEGIN and END marker lines, so entries this tool wrote itself
                // are never treated as new.
                bool mine = false;
                foreach (var raw in File.ReadAllLines(hosts))
                {
                    string t = raw.Trim();
                    if (t.StartsWith("# ScamCheckPro-BEGIN")) { mine = true; continue; }
                    if (t.StartsWith("# ScamCheckPro-END")) { mine = false; continue; }
                    // Blank and comment lines are skipped, and runs of whitespace collapse to one
                    // space, so an entry separated by tabs matches the same entry written with
                    // spaces.
                    if (!mine && t.Length > 0 && !t.StartsWith("#"))
                        s.HostsLines.Add(Regex.Replace(t, @"\s+", " "));
                }
            }
        }
        catch { s.HostsFailed = true; }
        try
        {
            // Counts subkeys that carry this tool's marker value; a subkey that cannot be opened
            // is skipped and not counted.
            using var ifeo = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options");
            if (ifeo != null)
                foreach (string sub in ifeo.GetSubKeyNames())
                    try { using var k = ifeo.OpenSubKey(sub); if (k?.GetValue("ScamCheckPro") != null) s.OurIfeo++; } catch { }
        }
        catch { }
        return s;
    }

    // ---------- the repairs ----------

    private static string HostsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
        "drivers", "etc", "hosts");

    private static void SetDword(RegistryKey root, string path, string name, int value)
    {
        // If access is denied this throws to the button handler, which then shows the call-us
        // message instead of the success message.
        using var k = root.OpenSubKey(path, writable: true);
        k?.SetValue(name, value, RegistryValueKind.DWord);
        Log.Info($"TamperWatch undo: {path}\\{name} = {value}");
    }

    private static void ClearProxy()
    {
        // Turns off the manual proxy and deletes the auto-config script; ProxyServer stays in the
        // registry, but Take ignores it once ProxyEnable is 0.
        using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", writable: true);
        if (k == null) return;
        k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        try { k.DeleteValue("AutoConfigURL", throwOnMissingValue: false); } catch { }
        Log.Info("TamperWatch undo: proxy cleared.");
    }

    private static void RemoveHostsLines(List<string> added)
    {
        string hosts = HostsPath;
        var set = new HashSet<string>(added, StringComparer.OrdinalIgnoreCase);
        // The entries in added are in Take's normalised form, so each file line is normalised the
        // same way before it is compared; a matching line is dropped wherever it appears.
        var kept = File.ReadAllLines(hosts).Where(l => !set.Contains(Regex.Replace(l.Trim(), @"\s+", " "))).ToList();
        // The copy is made before the write and overwritten each time, so it holds the file as it
        // was before the latest removal.
        File.Copy(hosts, hosts + ".scamcheckpro-backup", overwrite: true);
        File.WriteAllLines(hosts, kept);
        Log.Info($"TamperWatch undo: removed {added.Count} hosts line(s).");
    }

    // ---------- the alert ----------

    private void Show(List<(string Title, string Detail, string? FixLabel, Action? Fix)> changes)
    {
        try
        {
            // Closes the previous alert so that only one is open at a time.
            if (_open != null && !_open.IsDisposed) _open.Close();
            string biz = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Brightway Computer Help" : _cfg.BusinessName;
            var f = new Form
            {
                Text = biz + " — Security change",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = true,
            };
            f.TopMost = true;
            // With one change, its title and detail fill the notice; with several, the headline
            // gives the count and the body joins the first four.
            var c = changes[0];
            var spec = new NoticeSpec
            {
                HeaderTitle = "Someone changed your security settings",
                HeaderSub = "Brightway Scam Check Pro  ·  " + biz,
                DangerHeader = true,
                BadgeRing = BrandColors.DangerBg, BadgeGlyph = BrandColors.Danger, BadgeSymbol = "!",
                Headline = changes.Count == 1 ? c.Title : changes.Count + " security settings were changed",
                Body = changes.Count == 1 ? c.Detail
                    : string.Join("\n\n", changes.Take(4).Select(ch => ch.Title + ". " + ch.Detail)),
                Phone = ServiceArea.CallLine(_cfg, "If you didn't do this, call"),
                StackButtons = true,
            };
            // At most two undo buttons, taken from the changes that have one, in the order Tick
            // added them.
            foreach (var ch in changes.Where(x => x.Fix != null && x.FixLabel != null).Take(2))
            {
                // Copied into a local so that each button's closure holds its own change's action.
                var fix = ch.Fix!;
                spec.Buttons.Add((ch.FixLabel!, BrandButton.Kind.Danger, () =>
                {
                    // Success is reported only when the action returns without throwing.
                    try { fix(); BrandUi.TopMessage("Done — that change has been undone.", biz, MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch (Exception ex) { Log.Error("undo: " + ex.Message);
                        BrandUi.TopMessage("That couldn't be undone automatically. Please " + ServiceArea.CallUs(_cfg) + ".", biz, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }));
            }
            if (ServiceArea.Local(_cfg) && OpenGetHelp != null)
                spec.Buttons.Add(("Get help from " + biz, BrandButton.Kind.Secondary, () => { f.Close(); OpenGetHelp(); }));
            // Only closes the alert; the baseline already holds the new state, so the same change
            // is not raised again.
            spec.Buttons.Add(("I made this change myself", BrandButton.Kind.Neutral, f.Close));
            Notice.Build(f, spec);
            // Kept so the next alert or Dispose can close it.
            _open = f;
            f.Show();
        }
        catch (Exception ex) { Log.Error("TamperWatch show: " + ex.Message); }
    }

    public void Dispose()
    {
        // Stops further passes; a pass that is already running can still finish and queue an
        // alert.
        try { _timer.Dispose(); } catch { }
        try { _open?.Dispose(); } catch { }
    }
}
