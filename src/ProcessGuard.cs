using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;

namespace ScamCheckPro
{
    /// <summary>Blocks remote-support tools two ways: kills them the instant they start (WMI Win32_ProcessStartTrace event subscription) and makes them impossible to launch at all (Image File Execution Options "Debugger" trick). Also routes their domains to localhost in the hosts file and stops their services.</summary>
    internal sealed class ProcessGuard : IDisposable
    {
        private static readonly string WindowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        private readonly Action<string, string> _notify;
        private readonly Action<string> _onToolBlocked;   // called with the name of a tool that was stopped
        private const string IfeoRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
        private ManagementEventWatcher? _watcher;
        private AppConfig _cfg;                       // reloadable
        private HashSet<string> _blockedNames;        // normalized, reloadable
        private HashSet<string> _ignores;             // allowlisted tools
        private readonly HashSet<int> _allowedLogged = new();
        private readonly Dictionary<string, string> _details = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _toldAt = new(StringComparer.OrdinalIgnoreCase);
        private System.Threading.Timer? _sweepTimer;
        private int _sweepBusy;   // guarded with Interlocked; stops the periodic sweep overlapping itself
        private static readonly object ServicesGate = new();   // serializes load-modify-save of blocked-services.json

        public ProcessGuard(AppConfig cfg, Action<string, string> notify, Action<string> onToolBlocked)
        {
            _cfg = cfg;
            _notify = notify;
            _onToolBlocked = onToolBlocked;
            _blockedNames = new HashSet<string>(_cfg.BlockedProcessNames.Select(NormalizeName), StringComparer.OrdinalIgnoreCase);
            _ignores = IgnoreStore.Load();
        }

        public void Start()
        {
            _ignores = IgnoreStore.Load();
            if (_cfg.EnableIfeo) { ApplyIfeoBlocks(); }
            if (_cfg.EnableHostsBlocking) { ApplyHostsBlocks(); }
            if (_cfg.EnableProcessBlocking)
            {
                StartProcessWatcher();
                StartSweep();
            }
        }

        /// <summary>Re-writes blocks even if protection is already on (heals a half-applied state or hand-edited registry/hosts).</summary>
        public void ReapplyStaticBlocks()
        {
            _ignores = IgnoreStore.Load();
            if (_cfg.EnableIfeo) { RemoveAllIfeoBlocks(); ApplyIfeoBlocks(); }
            if (_cfg.EnableHostsBlocking) { ApplyHostsBlocks(); }
            _notify("On Spot Scam Check Pro", "Protection re-applied.");
        }

        /// <summary>Reloads the ignore list and re-applies static blocks so allowlisted tools are not hosts-blocked, IFEO-blocked, or killed by the sweep.</summary>
        public void ReloadIgnores()
        {
            _ignores = IgnoreStore.Load();
            if (_cfg.EnableIfeo) { RemoveAllIfeoBlocks(); ApplyIfeoBlocks(); }
            if (_cfg.EnableHostsBlocking) { ApplyHostsBlocks(); }
            System.Threading.Tasks.Task.Run(() => { try { SyncServices(); SweepNow(); } catch (Exception ex) { Log.Error("sweep after allow: " + ex.Message); } });
            Log.Info($"ProcessGuard reloaded ignore list ({_ignores.Count} entries).");
        }

        public void ReloadConfig(AppConfig cfg)
        {
            _cfg = cfg;
            _ignores = IgnoreStore.Load();
            _blockedNames = new HashSet<string>(_cfg.BlockedProcessNames.Select(NormalizeName), StringComparer.OrdinalIgnoreCase);
            if (_cfg.EnableIfeo) { RemoveAllIfeoBlocks(); ApplyIfeoBlocks(); }
            if (_cfg.EnableHostsBlocking) { ApplyHostsBlocks(); }
            System.Threading.Tasks.Task.Run(() => { try { SyncServices(); SweepNow(); } catch (Exception ex) { Log.Error("sweep after reload: " + ex.Message); } });
            Log.Info("ProcessGuard reloaded from updated config.");
        }

        private void ApplyIfeoBlocks()
        {
            string ourExe = Environment.ProcessPath ?? System.Windows.Forms.Application.ExecutablePath;
            int count = 0;
            foreach (string rawName in _cfg.BlockedProcessNames)
            {
                string key = NormalizeName(rawName);
                if (IgnoreStore.IsIgnoredTool(_ignores, key, null)) { continue; }   // a tool you explicitly allowed is never IFEO-blocked
                if (SanctionedSupport.NameMatches(_cfg, key)) { continue; }         // its configured support client is never IFEO-blocked
                string exeName = key + ".exe";
                if (IfeoPolicy.Skip(_cfg.IfeoSkipNames, key))
                {
                    RemoveOurIfeo(exeName);   // on the skip list: left runnable (the live watcher still stops it)
                    continue;
                }
                try
                {
                    using var ifeoKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(IfeoRoot + @"\" + exeName);
                    ifeoKey.SetValue("Debugger", $"\"{ourExe}\" --blocked \"{rawName}\"", Microsoft.Win32.RegistryValueKind.String);
                    ifeoKey.SetValue("ScamCheckPro", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    count++;
                }
                catch (Exception ex) { Log.Error("IFEO " + exeName + ": " + ex.Message); }
            }
            Log.Info($"Applied IFEO blocks for {count} names ({_ignores.Count} ignore entries).");
            System.Threading.Tasks.Task.Run(() => ExtensionBlock.Apply(_cfg, _ignores));
        }

        /// <summary>Removes our IFEO entry for one exe in both registry views, leaving entries we don't own alone.</summary>
        private static void RemoveOurIfeo(string exeName)
        {
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                    using var ifeo = hklm.OpenSubKey(IfeoRoot, writable: true);
                    if (ifeo is null) { continue; }
                    bool ours;
                    using (var key = ifeo.OpenSubKey(exeName)) { ours = key?.GetValue("ScamCheckPro") is not null; }
                    if (ours)
                    {
                        ifeo.DeleteSubKeyTree(exeName, throwOnMissingSubKey: false);
                        Log.Info("IFEO " + exeName + ": removed (on the skip list; the live watcher still stops it).");
                    }
                }
                catch (Exception ex) { Log.Error("IFEO remove " + exeName + ": " + ex.Message); }
            }
        }

        public static void RemoveAllIfeoBlocks()
        {
            try
            {
                using var ifeo = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IfeoRoot, writable: true);
                if (ifeo is null) { return; }
                foreach (string sub in ifeo.GetSubKeyNames())
                {
                    try
                    {
                        using var key = ifeo.OpenSubKey(sub);
                        if (key?.GetValue("ScamCheckPro") is not null)
                        {
                            ifeo.DeleteSubKeyTree(sub);   // only nodes we own
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log.Error("RemoveAllIfeoBlocks: " + ex.Message); }
        }

        private const string HostsBegin = "# ScamCheckPro-BEGIN (do not edit this block by hand)";
        private const string HostsEnd = "# ScamCheckPro-END";

        private void ApplyHostsBlocks()
        {
            try
            {
                string hosts = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                string content = System.IO.File.Exists(hosts) ? System.IO.File.ReadAllText(hosts) : "";
                var sb = new System.Text.StringBuilder(StripBlock(content).TrimEnd());
                sb.AppendLine();
                sb.AppendLine(HostsBegin);
                int count = 0;
                var appended = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // shared across tools so a domain is only routed once
                foreach (string key in ToolCatalog.BlockedDomains(_cfg, _ignores))
                {
                    bool wrote = false;
                    foreach (string variant in ToolCatalog.HostVariants(key))
                    {
                        if (appended.Add(variant))
                        {
                            sb.AppendLine($"127.0.0.1 {variant}");
                            wrote = true;
                        }
                    }
                    if (wrote) { count++; }
                }
                sb.AppendLine(HostsEnd);
                System.IO.File.WriteAllText(hosts, sb.ToString());
                FlushDns();
                Log.Info($"Applied hosts blocks for {count} domains ({appended.Count} names).");
                System.Threading.Tasks.Task.Run(() => UrlBlock.Apply(_cfg, _ignores));
            }
            catch (Exception ex) { Log.Error("hosts block: " + ex.Message); }
        }

        public static void RemoveHostsBlocks()
        {
            try
            {
                string hosts = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                if (System.IO.File.Exists(hosts))
                {
                    System.IO.File.WriteAllText(hosts, StripBlock(System.IO.File.ReadAllText(hosts)).TrimEnd() + Environment.NewLine);
                }
                FlushDns();
            }
            catch (Exception ex) { Log.Error("RemoveHostsBlocks: " + ex.Message); }

            try { UrlBlock.RemoveAll(); }
            catch (Exception ex) { Log.Error("RemoveUrlBlocks: " + ex.Message); }
        }

        private static string StripBlock(string text)
        {
            int start = text.IndexOf(HostsBegin, StringComparison.Ordinal);
            if (start < 0) { return text; }
            int end = text.IndexOf(HostsEnd, start, StringComparison.Ordinal);
            if (end < 0) { return text.Substring(0, start); }
            end += HostsEnd.Length;
            return text.Remove(start, end - start);
        }

        private static void FlushDns()
        {
            try
            {
                var psi = new ProcessStartInfo("ipconfig", "/flushdns") { CreateNoWindow = true, UseShellExecute = false };
                Process.Start(psi)?.WaitForExit(3000);
            }
            catch { }
        }

        private void StartProcessWatcher()
        {
            try
            {
                _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                _watcher.EventArrived += OnProcessStarted;
                _watcher.Start();
                Log.Info("WMI process watcher started.");
            }
            catch (Exception ex)
            {
                Log.Error("process watcher failed: " + ex.Message);
                _notify("On Spot Scam Check Pro", "Live process monitoring could not start (see log).");
            }
        }

        private void OnProcessStarted(object? sender, EventArrivedEventArgs e)
        {
            try
            {
                string name = e.NewEvent["ProcessName"]?.ToString() ?? "";
                int pid = Convert.ToInt32(e.NewEvent["ProcessID"]);
                int ppid = -1;
                try { ppid = Convert.ToInt32(e.NewEvent["ParentProcessID"]); } catch { }
                if (!ShouldBlock(pid, name, ppid, retry: true, out string path, out bool nameMatch)) { return; }
                KillProcess(pid, name);
                BlockHistory.Add("program", name, "stopped as it started");
                Log.Warn($"Killed {name} (pid {pid}) match={(nameMatch ? "name" : "publisher")} path={path}.");
                try { _onToolBlocked.Invoke(name); } catch (Exception hx) { Log.Error("onToolBlocked: " + hx.Message); }
            }
            catch (Exception ex) { Log.Error("OnProcessStarted: " + ex.Message); }
        }

        /// <summary>One gate for start-trace kills and sweep kills: blocked by name or by a blocked-keyword publisher on its file, but never the sanctioned support client you installed yourself (a child launched by that client is trusted too), and never a tool you allow-listed.</summary>
        private bool ShouldBlock(int pid, string raw, int ppid, bool retry, out string path, out bool nameMatch)
        {
            string key = NormalizeName(raw);
            nameMatch = _blockedNames.Contains(key);
            path = nameMatch && retry ? ProcInfo.ImagePathWithRetry(pid) : ProcInfo.ImagePath(pid);
            string details = DetailsOf(path);
            bool keywordMatch = !nameMatch && details.Length > 0
                && _cfg.BlockedPublisherKeywords.Any(k => details.Contains(k.ToLowerInvariant()));
            if (!nameMatch && !keywordMatch) { return false; }
            if (SanctionedSupport.IsTrustedProcess(_cfg, pid, key, path, ppid))
            {
                Log.Info($"Allowed {raw} (pid {pid}): {_cfg.RemoteSupportName} support tool.");
                return false;
            }
            if (IgnoreStore.IsIgnoredTool(_ignores, key, details))
            {
                bool first;
                lock (_allowedLogged) { if (_allowedLogged.Count > 5000) { _allowedLogged.Clear(); } first = _allowedLogged.Add(pid); }
                if (first) { Log.Info($"Ignored (allowlisted) process allowed to run: {raw} (pid {pid})."); }
                return false;
            }
            return true;
        }

        private void StartSweep()
        {
            if (!_cfg.EnableServiceSweep) { return; }
            try
            {
                _sweepTimer?.Dispose();
                _sweepTimer = new System.Threading.Timer(_ => SweepNow(), null,
                    TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));
            }
            catch (Exception ex) { Log.Error("sweep start: " + ex.Message); }
        }

        /// <summary>Cached path->description lookup, shared by the process sweep, the service sweep and the process watcher so ignore/keyword checks cost one native description read per binary.</summary>
        private string DetailsOf(string path)
        {
            if (string.IsNullOrEmpty(path)) { return ""; }
            lock (_details)
            {
                if (_details.TryGetValue(path, out string? d)) { return d; }
                string fresh = "";
                try { fresh = ProcInfo.Describe(path); } catch { }
                if (_details.Count > 2000) { _details.Clear(); }
                return _details[path] = fresh;
            }
        }

        /// <summary>Periodic sweep for remote-support tools that started BEFORE this run (the start-trace watcher only sees new ones): stops+disables matching services, then kills matching processes.</summary>
        internal void SweepNow()
        {
            if (!_cfg.EnableProcessBlocking || !_cfg.EnableServiceSweep) { return; }
            if (Interlocked.Exchange(ref _sweepBusy, 1) == 1) { return; }   // the timer never overlaps a sweep already in flight
            try
            {
                SweepServices();   // services first, so a self-healing tool can't respawn between the kill and its service dying
                SweepProcesses();
            }
            catch (Exception ex) { Log.Error("sweep: " + ex.Message); }
            finally { Volatile.Write(ref _sweepBusy, 0); }
        }

        /// <summary>Kills running blocked processes: blocked by NAME or publisher keyword, never sanctioned support, never ignore-allowlisted.</summary>
        private void SweepProcesses()
        {
            int killed = 0;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    int pid = p.Id;
                    if (pid <= 4 || pid == Environment.ProcessId) { continue; }
                    string raw = p.ProcessName;
                    string key = NormalizeName(raw);
                    string? path = null;
                    if (!_blockedNames.Contains(key))   // keyword-only candidates need a path outside the Windows folder
                    {
                        path = ProcInfo.ImagePath(pid);
                        if (string.IsNullOrEmpty(path) || path.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase)) { continue; }   // keep the skip cheap
                    }
                    if (!ShouldBlock(pid, raw, -1, retry: false, out string pathFound, out bool nameMatch)) { continue; }
                    KillProcess(pid, raw);
                    killed++;
                    BlockHistory.Add("program", raw, "found running and stopped");
                    Log.Warn($"Sweep stopped {raw} (pid {pid}) match={(nameMatch ? "name" : "publisher")} path={pathFound}.");
                    TellOnce(raw);
                }
                catch { }   // the process exited between enumeration and inspection
                finally { p.Dispose(); }
            }
            if (killed > 0) { Log.Info($"Sweep stopped {killed} blocked program(s)."); }
        }

        /// <summary>Reports a stopped product at most once an hour, so repeated sweeps don't flood the user.</summary>
        private void TellOnce(string name)
        {
            string product = NormalizeName(RemoteTools.VendorOf(name) ?? ToolCatalog.ProductOfProcess(name) ?? name);
            lock (_toldAt)
            {
                if (_toldAt.TryGetValue(product, out var last) && DateTime.UtcNow - last < TimeSpan.FromHours(1)) { return; }
                _toldAt[product] = DateTime.UtcNow;
            }
            try { _onToolBlocked.Invoke(name); } catch (Exception ex) { Log.Error("onToolBlocked: " + ex.Message); }
        }

        // ---- services ----

        private sealed class DisabledService { public string Name { get; set; } = ""; public string Exe { get; set; } = ""; public string Mode { get; set; } = "auto"; }

        private static string ServicesFile => System.IO.Path.Combine(Log.Dir, "blocked-services.json");

        private static List<DisabledService> LoadServices()
        {
            try { if (System.IO.File.Exists(ServicesFile)) { return System.Text.Json.JsonSerializer.Deserialize<List<DisabledService>>(System.IO.File.ReadAllText(ServicesFile)) ?? new(); } }
            catch { }
            return new();
        }

        private static void SaveServices(List<DisabledService> list)
        {
            try { System.IO.Directory.CreateDirectory(Log.Dir); System.IO.File.WriteAllText(ServicesFile, System.Text.Json.JsonSerializer.Serialize(list)); }
            catch (Exception ex) { Log.Error("blocked services save: " + ex.Message); }
        }

        private static string ScArg(string wmiStartMode) => (wmiStartMode ?? "").ToLowerInvariant() switch
        {
            "manual" => "demand",
            "disabled" => "disabled",
            "boot" => "boot",
            "system" => "system",
            _ => "auto",
        };

        /// <summary>True when a saved service entry only holds values that are safe to hand to sc.exe.</summary>
        private static bool IsSafeForSc(DisabledService svc)
        {
            string name = svc.Name ?? "";
            if (name.Length == 0 || name.Any(c => !char.IsLetterOrDigit(c) && c != ' ' && c != '$' && c != '(' && c != ')' && c != '-' && c != '.' && c != '_')) { return false; }
            return svc.Mode is "auto" or "demand" or "disabled" or "boot" or "system";
        }

        private bool ServiceIsBlocked(string exe)
        {
            if (string.IsNullOrEmpty(exe)) { return false; }
            string stem = NormalizeName(System.IO.Path.GetFileNameWithoutExtension(exe));
            if (stem is "svchost" or "services" or "lsass" or "spoolsv" or "msiexec") { return false; }   // never treat core Windows hosts as targets (stem is a lower-cased key, so ordinal)
            if (exe.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase)) { return false; }
            if (SanctionedSupport.IsTrustedFile(_cfg, stem, exe)) { return false; }                        // the client and its bundled helpers
            bool nameMatch = _blockedNames.Contains(stem);
            string details = nameMatch ? "" : DetailsOf(exe);
            bool keywordMatch = !nameMatch && details.Length > 0
                && _cfg.BlockedPublisherKeywords.Any(k => details.Contains(k.ToLowerInvariant()));
            if (!nameMatch && !keywordMatch) { return false; }
            return !IgnoreStore.IsIgnoredTool(_ignores, stem, details);    // an ignore-listed service is never touched
        }

        /// <summary>Disables and stops blocked-tool services, remembering each service's original start mode so Restore can put it back.</summary>
        private void SweepServices()
        {
            var found = new List<(string Name, string Exe, string State, string Mode)>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, PathName, State, StartMode FROM Win32_Service");
                foreach (ManagementObject mo in searcher.Get())
                {
                    string exe = RemoteToolScanner.ServiceExe(mo["PathName"]?.ToString() ?? "");
                    if (exe.Length == 0 || !ServiceIsBlocked(exe)) { continue; }
                    found.Add(((mo["Name"]?.ToString() ?? ""), exe, mo["State"]?.ToString() ?? "", mo["StartMode"]?.ToString() ?? ""));
                }
            }
            catch (Exception ex) { Log.Error("sweep services scan: " + ex.Message); return; }
            foreach (var svc in found)
            {
                try
                {
                    if (svc.Name.Length == 0 || svc.Name.Any(c => !char.IsLetterOrDigit(c) && c != ' ' && c != '$' && c != '(' && c != ')' && c != '-' && c != '.' && c != '_'))
                    {
                        continue;   // the sc.exe service name must stay a single plain argument
                    }
                    // A list-write failure may NOT skip the sc.exe commands (the disable still matters when the disk is full); it is logged instead.
                    if (!svc.Mode.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                    {
                        lock (ServicesGate)
                        {
                            var list = LoadServices();
                            if (!list.Any(x => x.Name.Equals(svc.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                list.Add(new DisabledService { Name = svc.Name, Exe = svc.Exe, Mode = ScArg(svc.Mode) });
                                SaveServices(list);
                            }
                        }
                        RunSc($"config \"{svc.Name}\" start= disabled");
                    }
                    if (svc.State.Equals("Running", StringComparison.OrdinalIgnoreCase) || svc.State.Equals("StartPending", StringComparison.OrdinalIgnoreCase))
                    {
                        RunSc($"stop \"{svc.Name}\"");   // "stop" NOT "delete": the toggle has to restore it losslessly
                        BlockHistory.Add("service", svc.Name, "background service stopped and turned off");
                        Log.Warn($"Sweep stopped service {svc.Name} ({svc.Exe}).");
                        TellOnce(System.IO.Path.GetFileNameWithoutExtension(svc.Exe));
                    }
                }
                catch (Exception ex) { Log.Error("sweep service " + svc.Name + ": " + ex.Message); }
            }
        }

        internal void SyncServices()
        {
            lock (ServicesGate)
            {
                var list = LoadServices();
                if (list.Count == 0) { return; }
                var keep = new List<DisabledService>();
                foreach (var svc in list)
                {
                    bool hadExe = System.IO.File.Exists(svc.Exe);
                    if (hadExe && ServiceIsBlocked(svc.Exe)) { keep.Add(svc); }
                    else
                    {
                        if (hadExe && IsSafeForSc(svc)) { RunSc($"config \"{svc.Name}\" start= {svc.Mode}"); }
                        Log.Info($"Service {svc.Name} put back to '{svc.Mode}' (no longer blocked).");
                    }
                }
                SaveServices(keep);
            }
        }

        /// <summary>Puts every blocked service back to the start mode it had before we touched it (called by Restore protection).</summary>
        public static void RestoreAllServices()
        {
            lock (ServicesGate)
            {
                try
                {
                    foreach (var svc in LoadServices()) { if (IsSafeForSc(svc)) { RunSc($"config \"{svc.Name}\" start= {svc.Mode}"); } }
                    SaveServices(new());
                }
                catch (Exception ex) { Log.Error("restore services: " + ex.Message); }
            }
        }

        private static void RunSc(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("sc.exe", args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(psi);
                p?.WaitForExit(8000);
            }
            catch (Exception ex) { Log.Error("sc " + args + ": " + ex.Message); }
        }

        private static void KillProcess(int pid, string name)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                p.Kill(entireProcessTree: true);   // also takes down helpers it spawned
            }
            catch (Exception ex) { Log.Error("kill " + name + ": " + ex.Message); }
        }

        private static string NormalizeName(string s)
        {
            s = s.Trim().ToLowerInvariant();
            return s.EndsWith(".exe") ? s[..^4] : s;
        }

        public void Dispose()
        {
            try { _watcher?.Stop(); _watcher?.Dispose(); } catch { }
            try { _sweepTimer?.Dispose(); } catch { }
        }
    }
}
