using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>
/// Malware persistence hunt: looks for the programs that try to hide and come back.
///
/// Where a scam/malware program can start itself:
///   1. Run key / RunOnce (and the policy Run keys) — started by Windows at every boot or sign-in
///   2. Startup folder (per user and for everyone)
///   3. Scheduled tasks — we read the task definition ourselves (COM); tasks under \Microsoft\ are skipped
///   4. Services (automatic or manual start)
///   5. Winlogon Shell/Userinit — malware rewrites these so it runs when anyone signs in
///   6. Active Setup "StubPath" — runs once per user profile
///   7. AppInit_DLLs — loads a DLL into every program started
///
/// Flag only on REAL evidence. A Microsoft-signed program or a genuine Windows file is never touched.
/// Everything else is scored on what it is DOING (temp folder, encoded command, hidden window,
/// disguised name), and only an unsigned program is flagged for where it lives.
///
/// Items switched off in StartupApproved (the switch Task Manager uses) are listed as disabled.
/// </summary>
internal static class StartupScan
{
    /// <summary>
    /// Subkeys used under this path are Run, Run32 and StartupFolder, each in HKCU or HKLM.
    /// </summary>
    internal const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>Winlogon and AppInit are handled outside the run-key list because their values are
    /// a whole LINE of programs, not one.</summary>
    internal const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    internal const string AppInitKey  = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";

    /// <summary>
    /// Every thing that starts a program, in the same order we check it — NOTHING judged.
    /// <para>
    /// Kept apart from Scan() so the full, unfiltered list can be had: Scan() only keeps what it
    /// reports and stops at 40 items.
    /// </para>
    /// <para>
    /// One source failing still yields the rest — the per-source try/catch below preserves that.
    /// </para>
    /// </summary>
    internal static List<StartEntry> Entries()
    {
        var all = new List<StartEntry>();
        void add(string what, System.Func<IEnumerable<StartEntry>> f)
        {
            // The sources are lazy iterators, so their registry and COM work runs inside AddRange.
            // That keeps each source's failure inside this try.
            try { all.AddRange(f()); } catch (System.Exception ex) { Log.Error("startup " + what + ": " + ex.Message); }
        }
        add("run keys",      RunKeys);
        add("folders",       StartupFolders);
        add("tasks",         ScheduledTasks);
        add("services",      Services);
        add("winlogon",      Winlogon);
        add("active setup",  ActiveSetup);
        add("appinit",       AppInit);

        // Entries we switched off ourselves are listed from our own record, so they stay visible
        // and manageable — once, unless a source above already yielded the same id.
        var seen = new HashSet<string>(System.Linq.Enumerable.Select(all, e => e.Id),
                                       System.StringComparer.OrdinalIgnoreCase);
        foreach (var off in StartupControl.TurnedOff())
            if (!seen.Contains(off.Id))
                all.Add(new StartEntry(off.Name, off.Command, off.Source, off.Id, Disabled: true));

        return all;
    }

    /// <summary>Name, command and source of every entry that is still switched on.</summary>
    internal static List<(string Name, string Command, string Source)> RawEntries()
        => Entries().Where(e => !e.Disabled).Select(e => (e.Name, e.Command, e.Source)).ToList();

    /// <summary>Friendly label for a file, with the file-description fallback — exposed so other
    /// code uses the SAME naming as a scan instead of growing its own.</summary>
    internal static string DisplayNameFor(string name, string exe) => DisplayName(name, exe);

    /// <summary>
    /// Judges every live entry and returns at most 40 reportable items. Disabled entries appear
    /// only when we switched them off.
    /// </summary>
    public static List<StartupItem> Scan(AppConfig cfg)
    {
        var entries = Entries();
        var ignored = IgnoreStore.Load();
        var found = new List<StartupItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each VirusTotal lookup is a network call, so it gets a small budget. It is only spent on
        // Attention items: three or more detections lift one to Problem.
        int vtBudget = 4;
        foreach (var e in entries)
        {
            string name = e.Name, cmd = e.Command, where = e.Source;
            try
            {
                if (e.Disabled)
                {   // Off already — but ONLY if WE turned it off. A disabled entry another tool
                    // wrote is none of our business: that is someone's own change to their own machine.
                    if (StartupControl.IsTurnedOffByUs(e.Id))
                    {
                        // Environment variables are expanded before the program path is taken, so
                        // the label and key match those of a live entry.
                        string ex = ExeFromCommand(System.Environment.ExpandEnvironmentVariables(cmd ?? ""));
                        found.Add(new StartupItem(DisplayName(name, ex),
                            "Turned off by Scam Check Pro — it no longer starts with Windows.",
                            Health.Unknown, true, where + (ex.Length > 0 ? ": " + ex : ""), cmd ?? "", e.Id.ToLowerInvariant(),
                            null, e.Id, TurnedOff: true, Source: where));
                    }
                    // Disabled entries are never judged, whether or not they are reported.
                    continue;
                }

                var judged = JudgeEntry(cfg, e, out string exe);
                if (judged == null) continue;
                var (health, why, killKw) = judged.Value;

                // Network lookups happen only for Attention items, with an API key set and a file
                // that exists.
                if (health == Health.Attention && vtBudget > 0
                    && !string.IsNullOrWhiteSpace(cfg.VirusTotalApiKey) && File.Exists(exe))
                {
                    // The budget is spent before the call, so a lookup that fails or times out
                    // still uses one of the four.
                    vtBudget--;
                    int? hits = VirusTotalDetections(cfg.VirusTotalApiKey, exe);
                    // When the lookup fails, hits is null and the comparison is false, so the
                    // health stays Attention.
                    if (hits >= 3) { health = Health.Problem; why += $" {hits} antivirus programs say it's harmful."; }
                }

                string disp = DisplayName(name, exe);
                // The dedupe key is the resolved program path, or the whole command when no path
                // was found or the program is a script host. A later entry for the same program
                // from another source is dropped, even if its wording differs.
                string key = (exe.Length > 0 && !ScriptHosts.Contains(Path.GetFileNameWithoutExtension(exe)) ? exe : cmd).ToLowerInvariant();
                if (!seen.Add(key)) continue;   // same program as an entry we already listed

                // Blocked tools are matched against the ignore list by tool name and keyword.
                // Everything else is matched by display name or bare file name, both lowercased.
                bool skip = killKw != null
                    ? IgnoreStore.IsIgnoredTool(ignored, Path.GetFileNameWithoutExtension(exe), killKw + " " + disp)
                    : IgnoreStore.IsIgnored(ignored, disp.ToLowerInvariant()) ||
                      (exe.Length > 0 && IgnoreStore.IsIgnored(ignored, Path.GetFileName(exe).ToLowerInvariant()));

                found.Add(new StartupItem(disp, why, health, skip,
                                          where + (exe.Length > 0 ? ": " + exe : ""), cmd, key,
                                          killKw, e.Id, false, Source: where));
            }
            catch (System.Exception ex) { Log.Error("startup judge: " + ex.Message); }

            // Keep the report readable — a pile of 40 startup items gets ignored.
            if (found.Count >= 40) break;
        }
        return found;
    }

    // ------------------------------------------------------------------- judging

    /// <summary>
    /// Decides whether one start entry is worth reporting, and how seriously.
    /// Returns null for everything that belongs to Windows or a signed vendor.
    /// killKeyword is set only for remote-control software and other blocked tools.
    /// </summary>
    internal static System.ValueTuple<Health, string, string?>? JudgeEntry(AppConfig cfg, StartEntry e, out string exe)
    {
        // exe is assigned before any return, so callers always get a non-null string.
        exe = "";

        // ---- WINLOGON ------------------------------------------------------
        // Winlogon decides what runs when you sign in. Only values that differ from the Windows
        // default are listed (see Winlogon()), so every one of them is a problem.
        if (e.Id.StartsWith("winlogon|", System.StringComparison.OrdinalIgnoreCase))
        {
            // Winlogon values can hold a comma-separated list. Only the first program becomes exe,
            // which is used for the label and the dedupe key.
            exe = ExeFromCommand(System.Environment.ExpandEnvironmentVariables(
                                 e.Command.Split(',')[0].Trim()));
            return (Health.Problem,
                    "Changes what Windows runs when you sign in — malware does this to start itself every time.",
                    null);
        }

        // ---- AppInit_DLLs ---------------------------------------------------
        // Loads a DLL into EVERY process as it starts — a long-standing way malware and adware weave
        // themselves into each application you open. Signed DLLs only draw attention; anything else
        // is a problem.
        if (e.Id.StartsWith("appinit|", System.StringComparison.OrdinalIgnoreCase))
        {
            // Entries may be separated by commas, spaces or semicolons. Quotes are stripped and
            // environment variables expanded for each one.
            var dlls = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(e.Command.Split(new[] { ',', ' ', ';' },
                                 System.StringSplitOptions.RemoveEmptyEntries), d => System.Environment.ExpandEnvironmentVariables(d.Trim('"'))));
            exe = dlls.FirstOrDefault() ?? "";
            // Attention needs at least one DLL and a valid signature on every one of them. A
            // single unsigned DLL makes the whole entry a Problem.
            return (dlls.Count > 0 && System.Linq.Enumerable.All(dlls, d => Signature.Check(d).IsValid)
                        ? Health.Attention : Health.Problem,
                    "Loads extra code into every program you open — a trick used by malware and some adware.",
                    null);
        }

        return Judge(cfg, e.Name, e.Command, out exe);
    }

    internal static System.ValueTuple<Health, string, string?>? Judge(AppConfig cfg, string name, string command, out string exe)
    {
        string raw = System.Environment.ExpandEnvironmentVariables(command ?? "").Trim();
        exe = ExeFromCommand(raw);
        string file = exe.Length > 0 ? Path.GetFileName(exe) : "";
        string base0 = Path.GetFileNameWithoutExtension(file);
        // When no executable path could be found, the first word is tried with ".exe" removed, so
        // "cmd.exe /c ..." still counts as a host.
        bool host = ScriptHosts.Contains(base0) ||
                    (exe.Length == 0 && ScriptHosts.Contains(raw.Split(' ')[0].Replace(".exe", "")));
        if (host)
        {
            if (DangerousArgs.IsMatch(raw))
                return (Health.Problem, "Runs a hidden command every time Windows starts — a common trick of malware and scammers.", null);

            // A script sitting in a temp or profile folder, run by the host at every logon.
            var sm = ScriptFile.Match(raw);
            if (sm.Success)
            {
                string sp = sm.Groups[1].Value;
                if (InTempOrDownloads(sp))
                    return (Health.Problem,
                            "Runs a script from a temporary or Downloads folder every time Windows starts.", null);
                if (InUserProfile(sp) && !Signature.Check(sp).IsValid)
                    return (Health.Attention,
                            "Runs a script from a hidden folder in your user account when Windows starts.", null);
            }
            // base0 starting with "p" limits this to powershell and pwsh among the script hosts.
            if (HiddenWindow.IsMatch(raw) && base0.StartsWith("p", System.StringComparison.OrdinalIgnoreCase))
                return (Health.Attention, "Runs a hidden PowerShell window when Windows starts. Worth having a technician look.", null);
            // A host command is never passed on to the signature and location checks below.
            return null;   // an ordinary script host launching a visible program is normal
        }
        if (exe.Length == 0 || !File.Exists(exe)) return null;

        // A genuine Microsoft Store package is left alone; another genuine package skips the signature check.
        var pkg = StorePackage.FromPath(exe);
        bool store = pkg.HasValue && StorePackage.Genuine(exe, pkg.Value);
        if (store && StorePackage.IsMicrosoft(pkg.Value)) return null;

        // A genuine package is given an Unsigned result without being checked. The store return
        // further down ends judging before that result is ever read.
        var sig = store ? new Signature.Result(Signature.State.Unsigned, "") : Signature.Check(exe);
        // A valid Microsoft signature ends judging before the impostor-name check, so a
        // Microsoft-signed copy outside the Windows folder is not flagged.
        if (sig.IsValid && IsMicrosoft(sig.Signer)) return null;

        // A Windows system file name outside the Windows folder is an impostor.
        if (SystemNames.Contains(file) && !IsWindowsFile(exe))
            return (Health.Problem, "Pretends to be a Windows system file, but it isn't in the Windows folder.", null);

        if (DisguisedName.IsMatch(file))
            return (Health.Problem, "Has a disguised name — it looks like a document but it's really a program.", null);

        string hay = (name + " " + exe + " " + ProcInfo.Describe(exe)).ToLowerInvariant();

        // Remote-control software the customer has approved for their own support is left alone.
        if (SanctionedSupport.IsTrustedFile(cfg, base0, exe))
            return null;

        string? vendor = cfg.BlockedPublisherKeywords.Select(k => k.ToLowerInvariant())
            .FirstOrDefault(k => RemoteTools.IsRemoteKeyword(k) && hay.Contains(k));

        // A remote-control program that starts with Windows is one of a scammer's favourite foot-holds.
        if ((cfg.BlockRemote ? RemoteTools.VendorOf(base0) : null) is string v) vendor = v;
        if (vendor != null)
            return (Health.Problem,
                    "A remote-control program set to start with Windows. Scammers use these to get back in.",
                    vendor);

        // Anything else the configuration blocks. Matching is literal keyword containment.
        var blocked = cfg.BlockedPublisherKeywords.Select(k => k.ToLowerInvariant())
            .FirstOrDefault(k => RemoteTools.IsOtherBlockedKeyword(k) && hay.Contains(k));
        if (blocked != null)
            return (Health.Problem,
                    "A " + ToolCatalog.Noun(ToolCatalog.CategoryOf(blocked)) + " program set to start with Windows. It is blocked from running.",
                    blocked);

        // Junk/PUP apps: their own tray programs and updaters. We only warn, never kill.
        if ((cfg.PupKeywords ?? new List<string>()).Any(k => hay.Contains(k.ToLowerInvariant())))
            return (Health.Attention,
                    "Junk software that starts with Windows — it can show ads, change your browser, or slow things down.",
                    null);

        // A file inside the Windows folder that nothing above flagged is left alone.
        if (IsWindowsFile(exe)) return null;

        // Signed by a known publisher (but not Microsoft) and not junk → fine.
        if (store) return null;        // signed sandboxed package — left alone, wherever it lives
        if (sig.IsValid) return null;

        // Only reached when the signature is not valid. A broken signature outranks every location
        // check.
        if (sig.State == Signature.State.Invalid)
            return (Health.Problem, "Its digital signature is broken or forged, so we can't tell who really made it.", null);

        // Unsigned, from a temp/Downloads/user location → the strongest unsigned signal.
        if (InTempOrDownloads(exe))
            return (Health.Problem, "An unknown, unsigned program starting from a temporary or Downloads folder.", null);

        // ProgramData\Microsoft is excluded, so only third-party folders under ProgramData draw
        // attention.
        if (InUserProfile(exe) || IsUnderProgramDataRoot(exe))
            return (Health.Attention, "An unknown, unsigned program starting from a hidden folder. Legitimate software is usually signed.", null);

        return null;   // unknown + unsigned + in a normal place → left alone
    }

    // ------------------------------------------------------------------ sources

    internal static Microsoft.Win32.RegistryKey Hive(string hive)
        => hive == "HKCU" ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine;

    internal static bool ApprovedOff(string hive, string list, string valueName)
    {
        try
        {
            using var k = Hive(hive).OpenSubKey(Approved + "\\" + list);
            // A value counts as switched off only when it is a byte array whose first byte has its
            // lowest bit set. A missing key, a missing value, a non-binary value or any read error
            // counts as on.
            return k?.GetValue(valueName) is byte[] b && b.Length > 0 && (b[0] & 1) == 1;
        }
        catch { return false; }
    }

    private static IEnumerable<StartEntry> RunKeys()
    {
        (string Hive, string Path, string Lbl, string? Approved)[] lists = {
            ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",    "Starts with Windows", "Run"),
            ("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Starts with Windows", "Run32"),
            ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",    "Starts when you sign in", "Run"),
            ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce","Starts with Windows (once)", null),
            ("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce","Starts with Windows (once)", null),
            ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce","Starts when you sign in (once)", null),
            ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run","Forced to start by a policy", null),
            ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run","Forced to start by a policy", null),
        };
        foreach (var (hive, path, label, approved) in lists)
        {
            RegistryKey? k = null;
            try { k = Hive(hive).OpenSubKey(path); } catch { }
            using var _ = k;
            if (k == null) continue;
            foreach (var name in k.GetValueNames())
            {
                // The key's unnamed default value is skipped.
                if (name.Length == 0) continue;
                string cmd = k.GetValue(name) as string ?? "";
                if (cmd.Length == 0) continue;
                // Only the Run lists have a StartupApproved name. RunOnce and policy entries are
                // never reported as switched off.
                bool off = approved != null && ApprovedOff(hive, approved, name);
                // The id keeps hive, key path and value name, so the same value name under
                // different Run keys stays distinct.
                yield return new StartEntry(name, cmd, label, $"reg|{hive}\\{path}|{name}", off);
            }
        }
    }

    private static IEnumerable<StartEntry> StartupFolders()
    {
        var dirs = new (string Path, string Hive)[] {
            (System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "HKCU"),
            (System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartup), "HKLM"),
        };

        // WScript.Shell resolves .lnk targets — if it's missing we still report the shortcut itself.
        dynamic? shell = null;
        // If WScript.Shell can't be created, shell stays null and shortcuts are reported as the
        // .lnk file itself.
        try { var t = System.Type.GetTypeFromProgID("WScript.Shell"); if (t != null) shell = System.Activator.CreateInstance(t); } catch { }
        foreach (var (dir, hive) in dirs.Where(d => !string.IsNullOrEmpty(d.Path) && Directory.Exists(d.Path)))
        {
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                // .ini files in a startup folder are not programs and are skipped.
                if (ext == ".ini") continue;

                string cmd = "\"" + file + "\"";
                if (ext == ".lnk" && shell != null)
                {
                    try
                    {
                        dynamic lnk = shell.CreateShortcut(file);
                        string target = (string)lnk.TargetPath;
                        string args = (string)lnk.Arguments;
                        // A shortcut with no file target keeps the quoted .lnk path as its
                        // command, so it is still listed.
                        if (!string.IsNullOrWhiteSpace(target)) cmd = $"\"{target}\" {args}";
                    }
                    catch { }
                }

                // StartupApproved is keyed by the file name with its extension. The per-user
                // folder uses HKCU and the all-users folder uses HKLM.
                bool off = ApprovedOff(hive, "StartupFolder", System.IO.Path.GetFileName(file));
                yield return new StartEntry(Path.GetFileNameWithoutExtension(file), cmd,
                    "Startup folder", $"folder|{hive}|{file}", off);
            }
        }
    }

    private static IEnumerable<StartEntry> ScheduledTasks()
    {
        var found = new List<StartEntry>();
        try
        {
            var t = System.Type.GetTypeFromProgID("Schedule.Service");
            if (t == null) return found;
            dynamic svc = System.Activator.CreateInstance(t)!;
            // Late binding to the Task Scheduler COM service.
            svc.Connect();
            Walk(svc.GetFolder("\\"), found, 0);
        }
        catch (System.Exception ex) { Log.Error("tasks: " + ex.Message); }
        return found;
    }

    // Walk every folder under \ and read each task's first program action. A logon task that launches
    // something out of a user folder is the whole attack — and those almost never sit under \Microsoft\.
    private static void Walk(dynamic folder, List<StartEntry> list, int depth)
    {
        // Bounds both recursion depth and total work. Once more than 400 entries are collected, no
        // further folders are read.
        if (depth > 6 || list.Count > 400) return;

        string thisPath = "";
        try { thisPath = (string)folder.Path; } catch { }
        // A folder whose path starts with \Microsoft is skipped along with everything below it,
        // because the return comes before GetFolders.
        if (thisPath.StartsWith("\\Microsoft", System.StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            // Flag 1 asks the Task Scheduler to include hidden tasks in the enumeration.
            foreach (dynamic task in (System.Collections.IEnumerable)folder.GetTasks(1))
            {
                try
                {
                    bool enabled = (bool)task.Enabled;
                    string tname = (string)task.Name;
                    string tpath;
                    // Falls back to building the path from the folder when the task's own Path
                    // can't be read.
                    try { tpath = (string)task.Path; } catch { tpath = thisPath.TrimEnd('\\') + "\\" + tname; }
                    // Tasks this program created itself are never listed.
                    if (tpath.StartsWith("\\ScamCheckPro", System.StringComparison.OrdinalIgnoreCase)) continue;

                    foreach (dynamic act in (System.Collections.IEnumerable)task.Definition.Actions)
                    {
                        // Type 0 is the exec action. Other action types have no Path to read.
                        if ((int)act.Type != 0) continue;   // only exec actions carry a command line
                        string aexec = (string)act.Path ?? "";
                        string aargs = "";
                        try { aargs = (string)act.Arguments ?? ""; } catch { }
                        if (aexec.Length == 0) continue;

                        // An unquoted path with spaces is quoted here so that ExeFromCommand takes
                        // its quoted branch and doesn't split the path at the first space.
                        string exec = aexec.Contains(' ') && !aexec.StartsWith("\"") ? "\"" + aexec + "\"" : aexec;
                        // A disabled task is still listed, marked Disabled, and Scan never judges
                        // it.
                        list.Add(new StartEntry(tname, (exec + " " + aargs).Trim(), "Scheduled task", "task|" + tpath, !enabled));
                        break;   // one entry per task is enough
                    }
                }
                catch { }
            }
        }
        catch { }
        try
        {
            foreach (dynamic child in (System.Collections.IEnumerable)folder.GetFolders(0))
                Walk(child, list, depth + 1);
        }
        catch { }
    }

    private static IEnumerable<StartEntry> Services()
    {
        var found = new List<StartEntry>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT DisplayName, Name, PathName, StartMode FROM Win32_Service");
            foreach (System.Management.ManagementObject s in searcher.Get())
            {
                string path = s["PathName"]?.ToString() ?? "";
                string mode = s["StartMode"]?.ToString() ?? "";
                string svcName = s["Name"]?.ToString() ?? "";
                if (path.Length == 0 || svcName.Length == 0) continue;
                // Services whose binary lives in the Windows folder are dropped before the start
                // mode is looked at.
                if (IsWindowsFile(RemoteToolScanner.ServiceExe(path))) continue;

                // "Disabled" services are skipped — unless WE switched one off, so it stays listed
                // as switched off by us.
                string key = "svc|" + svcName;
                // A disabled service is kept only when we switched it off, so it stays visible for
                // turning back on.
                bool wasOff = mode.Equals("Disabled", System.StringComparison.OrdinalIgnoreCase);
                if (wasOff && !StartupControl.IsTurnedOffByUs(key)) continue;
                // Anything other than Auto or Manual is skipped, such as Boot and System drivers.
                if (!wasOff && !mode.Equals("Auto", System.StringComparison.OrdinalIgnoreCase)
                            && !mode.Equals("Manual", System.StringComparison.OrdinalIgnoreCase)) continue;
                string where = mode.Equals("Manual", System.StringComparison.OrdinalIgnoreCase)
                    ? "Background service (starts when needed)" : "Background service";
                found.Add(new StartEntry(s["DisplayName"]?.ToString() ?? svcName, path, where, key, wasOff));
            }
        }
        catch (System.Exception ex) { Log.Error("services: " + ex.Message); }
        return found;
    }

    // ------------------------------------------------------------------- winlogon / appinit

    /// <summary>
    /// The Windows defaults for Winlogon, used to tell a changed value from the stock one.
    /// Shell and Userinit are the two values malware actually rewrites.
    /// </summary>
    internal static bool IsDefaultWinlogon(string value, string name)
    {
        string v = System.Environment.ExpandEnvironmentVariables(value ?? "")
                                     .Trim().TrimEnd(',').Trim().Trim('"').ToLowerInvariant();
        if (name.Equals("Shell", System.StringComparison.OrdinalIgnoreCase))
            return v == "explorer.exe" || v == "explorer"
                   || v == System.IO.Path.Combine(WindowsDir, "explorer.exe").ToLowerInvariant();

        string sys32 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLowerInvariant();
        return v == System.IO.Path.Combine(sys32, "userinit.exe")
               || v == "userinit.exe" || v == "userinit";
    }

    /// <summary>
    /// Winlogon Shell / Userinit. Flagged ONLY when the value is something other than the Windows
    /// default — detection content, not execution; nothing here is opened, started or parsed further.
    /// </summary>
    private static IEnumerable<StartEntry> Winlogon()
    {
        foreach (var hive in new[] { "HKLM", "HKCU" })
        {
            RegistryKey? k = null;
            try { k = Hive(hive).OpenSubKey(WinlogonKey); } catch { }
            using var _ = k;
            if (k == null) continue;

            // HKCU can hold its own Shell, which wins over HKLM at the next logon — a quieter place
            // for malware: it survives the HKLM copy being cleaned up.
            foreach (var name in hive == "HKLM" ? new[] { "Shell", "Userinit" } : new[] { "Shell" })
            {
                string value = k.GetValue(name) as string ?? "";
                if (value.Trim().Length == 0 || IsDefaultWinlogon(value, name)) continue;

                yield return new StartEntry("Windows sign-in (" + name + ")", value,
                    "Windows sign-in setting", $"winlogon|{hive}|{name}");
            }
        }
    }

    /// <summary>
    /// HKLM\SOFTWARE\Microsoft\Active Setup\Installed Components — a "StubPath" is run once for every
    /// user profile at that user's first logon.
    ///
    /// A component with IsInstalled = 0 will not run and is skipped — unless we switched it off
    /// ourselves: then it stays listed, switched off.
    /// </summary>
    private static IEnumerable<StartEntry> ActiveSetup()
    {
        var found = new List<StartEntry>();
        foreach (var keyPath in new[] {
                     @"SOFTWARE\Microsoft\Active Setup\Installed Components",
                     @"SOFTWARE\WOW6432Node\Microsoft\Active Setup\Installed Components" })
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
            if (root == null) continue;

            foreach (var name in root.GetSubKeyNames())
            {
                try
                {
                    using var k = root.OpenSubKey(name);
                    string? stub = k?.GetValue("StubPath") as string;
                    if (stub == null || stub.Trim().Length == 0) continue;

                    // Only an integer 0 marks a component as not installed. A missing or
                    // non-integer IsInstalled counts as installed.
                    bool installed = k!.GetValue("IsInstalled") is not int i || i != 0;
                    string id = $"activesetup|{keyPath}\\{name}";
                    if (!installed && !StartupControl.IsTurnedOffByUs(id)) continue;

                    // Label order: the key's default value, then ComponentID, then the key name,
                    // which is usually a GUID.
                    string label = k.GetValue(null) as string ?? k.GetValue("ComponentID") as string ?? name;
                    found.Add(new StartEntry(label, stub, "Runs at each person's first sign-in", id, Disabled: !installed));
                }
                catch { }
            }
        }
        return found;
    }

    /// <summary>
    /// HKLM\..\Windows\AppInit_DLLs — a DLL listed there is loaded into every process that loads
    /// user32.dll, which is effectively all of them, while LoadAppInit_DLLs is non-zero.
    /// Listed only while it is still live, or while we were the ones who switched it off.
    /// </summary>
    private static IEnumerable<StartEntry> AppInit()
    {
        foreach (var keyPath in new[] { AppInitKey,
                     @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Windows" })
        {
            RegistryKey? k = null;
            try { k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath); } catch { }
            using var _ = k;
            if (k == null) continue;

            string dlls = k.GetValue("AppInit_DLLs") as string ?? "";
            // AppInit is live only when LoadAppInit_DLLs is a non-zero integer. A missing or
            // string value counts as off.
            bool live = k.GetValue("LoadAppInit_DLLs") is int l && l != 0;

            string id = "appinit|" + keyPath;
            // An empty DLL list is never listed, even when we switched it off.
            if (dlls.Trim().Length == 0) continue;
            if (!live && !StartupControl.IsTurnedOffByUs(id)) continue;

            yield return new StartEntry("Loaded into every program (AppInit)", dlls,
                "Windows setting", id, Disabled: !live);
        }
    }

    // ------------------------------------------------------------------ helpers

    internal static string ExeFromCommand(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.Length == 0) return "";

        if (cmd.StartsWith("\""))
        {
            int close = cmd.IndexOf('"', 1);
            // close > 1 means the quotes hold at least one character. A command opening with an
            // empty "" pair falls back to stripping quotes from both ends of the whole line.
            return Resolve(close > 1 ? cmd.Substring(1, close - 1) : cmd.Trim('"'));
        }

        // Cuts at the first ".exe". "C:\Program Files\App\app.exe /silent" gives "C:\Program
        // Files\App\app.exe", but only if that file exists.
        int exe = cmd.IndexOf(".exe", System.StringComparison.OrdinalIgnoreCase);
        if (exe > 0)
        {
            string head = cmd.Substring(0, exe + 4);
            if (File.Exists(head)) return head;
        }

        // An unquoted path with spaces inside it is the classic malware hiding place:
        //     C:\Users\Owner\AppData\Local\Some Name\helper.exe /run
        // and there was no quote to find. Prefer the longest run that actually exists, so the
        // program gets judged on where it REALLY lives.
        var words = cmd.Split(' ');
        // Tries the longest prefix first. For "C:\Tools\My App\run -x" it tries "C:\Tools\My
        // App\run -x", then "C:\Tools\My App\run" and "C:\Tools\My App\run.exe", and so on down to
        // "C:\Tools\My".
        for (int n = words.Length; n >= 1; n--)
        {
            var cand = string.Join(" ", words.Take(n));
            if (File.Exists(cand)) return cand;
            if (File.Exists(cand + ".exe")) return cand + ".exe";
        }
        return Resolve(words[0]);
    }

    private static string Resolve(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return "";
        if (Path.IsPathRooted(p)) return p;
        // Many Run-key entries are just "SecurityHealth.exe" — that lives in System32.
        string sys = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
        string cand = p.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase) ? p : p + ".exe";
        string inSys = Path.Combine(sys, cand);
        // A bare name not found in System32 comes back unchanged, so it still works as a dedupe
        // key and display fallback.
        return File.Exists(inSys) ? inSys : p;
    }

    /// <summary>
    /// Exact signer names only, ignoring case. Any other Microsoft subject falls through to the
    /// normal checks.
    /// </summary>
    private static bool IsMicrosoft(string signer)
        => signer.Equals("Microsoft Corporation", System.StringComparison.OrdinalIgnoreCase)
        || signer.Equals("Microsoft Windows", System.StringComparison.OrdinalIgnoreCase)
        || signer.Equals("Microsoft Windows Publisher", System.StringComparison.OrdinalIgnoreCase);

    private static string WindowsDir => System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);

    private static bool IsWindowsFile(string path) => ProcInfo.IsUnder(path, WindowsDir)
        && !ProcInfo.IsUnder(path, Path.Combine(WindowsDir, "Temp"));

    /// <summary>
    /// The substring checks also catch Temp and Downloads folders of other user profiles, not just
    /// the current one.
    /// </summary>
    private static bool InTempOrDownloads(string path)
    {
        string temp = Path.GetTempPath();
        string profile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        return ProcInfo.IsUnder(path, temp)
            || ProcInfo.IsUnder(path, Path.Combine(profile, "Downloads"))
            || ProcInfo.IsUnder(path, Path.Combine(WindowsDir, "Temp"))
            || path.Contains($"\\AppData\\Local\\Temp\\", System.StringComparison.OrdinalIgnoreCase)
            || path.Contains($"\\Downloads\\", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any path containing \Users\ counts, unless it is under either Program Files folder.
    /// </summary>
    private static bool InUserProfile(string path)
        => path.Contains($"\\Users\\", System.StringComparison.OrdinalIgnoreCase)
        && !ProcInfo.IsUnder(path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles))
        && !ProcInfo.IsUnder(path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86));

    private static bool IsUnderProgramDataRoot(string path)
        => ProcInfo.IsUnder(path, System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData))
        && !ProcInfo.IsUnder(path, Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Microsoft"));

    private static string DisplayName(string name, string exe)
    {
        string fileDesc = "";
        try
        {
            if (exe.Length > 0 && File.Exists(exe))
                fileDesc = FileVersionInfo.GetVersionInfo(exe).FileDescription ?? "";
        }
        catch { }

        // Registry entries are often empty or just GUIDs — name those by what the file says it is.
        string nm = (name ?? "").Trim();
        // An empty name or one starting with "{" is replaced by the file description, or failing
        // that the bare file name.
        if (nm.Length == 0 || nm.StartsWith("{")) nm = fileDesc.Length > 0 ? fileDesc : Path.GetFileNameWithoutExtension(exe);
        // Names longer than 60 characters are cut to 60 plus an ellipsis.
        return nm.Length > 60 ? nm.Substring(0, 60) + "…" : nm;
    }

    // ---------------------------------------------------------------- VirusTotal

    /// <summary>How many antivirus engines call this file malware. Null when it can't be checked.
    /// Only ever used to CONFIRM a finding, never to initiate one.</summary>
    private static int? VirusTotalDetections(string apiKey, string path)
    {
        string hash;
        try
        {
            var fi = new FileInfo(path);
            // Files over 200,000,000 bytes are not hashed and give null.
            if (fi.Length > 200_000_000) return null;   // a multi-hundred-MB media suite isn't worth hashing
            using (var fs = File.OpenRead(path))
                hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch { return null; }

        // A short timeout, so a few lookups against an unreachable host can't stall the scan.
        try
        {
            // Six seconds per lookup with a budget of four caps the network waiting per scan at 4
            // × 6 = 24 seconds.
            using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(6) };
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                "https://www.virustotal.com/api/v3/files/" + hash);
            req.Headers.Add("x-apikey", apiKey);
            using var res = http.Send(req);
            // Any non-success status, such as a hash the service has never seen, gives null rather
            // than zero detections.
            if (!res.IsSuccessStatusCode) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(res.Content.ReadAsStream());
            // If any property on this path is missing, an exception is thrown and caught below, so
            // a reply in an unexpected shape also yields null.
            return doc.RootElement.GetProperty("data").GetProperty("attributes")
                     .GetProperty("last_analysis_stats").GetProperty("malicious").GetInt32();
        }
        catch (System.Exception ex) { Log.Error("virustotal: " + ex.Message); return null; }
    }

    // ------------------------------------------------------------------ data

    private static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    { "powershell", "pwsh", "cmd", "wscript", "cscript", "mshta", "rundll32", "regsvr32", "conhost", "forfiles" };

    private static readonly System.Text.RegularExpressions.Regex DangerousArgs = new(
        @"-e(nc|ncodedcommand)?\s+[a-z0-9+/=]{20,}"
        + @"|frombase64string|downloadstring|downloadfile|invoke-webrequest|\biwr\b"
        + @"|invoke-expression|\biex\b|start-bitstransfer|net\.webclient|bitsadmin"
        + @"|certutil.*-urlcache|mshta(\.exe)?""?\s+""?(https?|javascript|vbscript):"
        + @"|javascript:|vbscript:|scrobj\.dll|/i:https?://|https?://\S+\.(ps1|vbs|js|hta|exe|dll|bat|cmd)\b"
        + @"|curl\s+.*\|\s*(sh|cmd|powershell)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    // powershell -w h  /  -windowstyle hidden
    private static readonly System.Text.RegularExpressions.Regex HiddenWindow = new(
        @"-w(indowstyle)?\s+h(idden)?\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    // A script file named in a host command line — the payload the host actually runs.
    private static readonly System.Text.RegularExpressions.Regex ScriptFile = new(
        @"([a-z]:\\[^""<>|*?\r\n]+?\.(ps1|vbs|vbe|js|jse|wsf|hta|bat|cmd|dll))",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    // Real Windows binaries that malware names itself after.
    private static readonly HashSet<string> SystemNames = new(StringComparer.OrdinalIgnoreCase)
    { "svchost.exe", "csrss.exe", "lsass.exe", "winlogon.exe", "services.exe", "smss.exe",
      "explorer.exe", "rundll32.exe", "taskhostw.exe", "dllhost.exe", "conhost.exe",
      "spoolsv.exe", "wininit.exe", "dwm.exe", "sihost.exe", "runtimebroker.exe", "searchindexer.exe" };

    // invoice.pdf.exe / photo.jpg.scr — two extensions, the second one executable.
    private static readonly System.Text.RegularExpressions.Regex DisguisedName = new(
        @"\.(pdf|docx?|xlsx?|pptx?|jpe?g|png|gif|txt|rtf|zip|mp3|mp4)\.(exe|scr|com|pif|bat|cmd|js|vbs)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Same hives, paths, labels and StartupApproved names as the list inside RunKeys.
    /// </summary>
    internal static readonly (string Hive, string Path, string Label, string? Approved)[] RunLists = {
        ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",    "Starts with Windows", "Run"),
        ("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Starts with Windows", "Run32"),
        ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",    "Starts when you sign in", "Run"),
        ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce","Starts with Windows (once)", null),
        ("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce","Starts with Windows (once)", null),
        ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce","Starts when you sign in (once)", null),
        ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run","Forced to start by a policy", null),
        ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run","Forced to start by a policy", null),
    };
}
