using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ScamCheckPro;

// ------------------------------------------------------------------
// Stopping a program from starting with Windows.
//
// We turn an item off by moving it to the side, not deleting it, so one click
// brings it straight back.
//
//   • Registry entry / startup-folder shortcut (and the per-user equivalents)
//       → its value name is marked disabled in StartupApproved.  The registry entry
//         and the shortcut are left exactly where they are.  A registry entry with
//         no StartupApproved list is removed and its old value kept in the record.
//   • Scheduled task        → schtasks /Change /DISABLE.
//   • Service               → sc config start= disabled (and sc stop), with the
//                             old start type remembered.
//   • Winlogon shell / Userinit → the old value is kept and the hook is put back
//                             to its normal one.
//   • Active Setup, AppInit → the old value is kept and the hook is switched off.
//
// Everything we turned off is listed in its own file, so turning it back on is
// always possible and never relies on guessing what it was.
//
// A program can be running right now and holding the file, so we never say
// “deleted” — we say it won't start again next time.
//
// Without administrator rights the change is made by an elevated copy of this
// program.  Turning an item back on asks for the technician PIN.
// ------------------------------------------------------------------

internal static class StartupControl
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(Log.Dir, "startup-off.json");

    public static List<OffRecord> TurnedOff()
    {
        lock (Gate)
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<List<OffRecord>>(File.ReadAllText(FilePath)) ?? new();
            }
            catch (Exception ex)
            {
                Log.Error("startup-off load: " + ex.Message);
                // Keep a copy of the unreadable file so a later save doesn't lose its records.
                try { File.Copy(FilePath, FilePath + ".bad", true); }
                catch (Exception ex2) { Log.Error("startup-off keep copy: " + ex2.Message); }
            }
        return new List<OffRecord>();
    }

    public static bool IsTurnedOffByUs(string id) => TurnedOff().Any(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    private static void SaveAll(List<OffRecord> list)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    // ------------------------------------------------------------ ids ---------
    internal static (string Kind, string Key, string Sub) Parse(string id)
    {
        // The id is kind|key|sub. The limit of 3 keeps any further '|' inside sub, and missing
        // parts come back as "". For example, "reg|HKCU\Software\Run|A|B" gives ("reg",
        // "HKCU\Software\Run", "A|B").
        var p = (id ?? "").Split('|', 3);
        return (p.Length > 0 ? p[0] : "", p.Length > 1 ? p[1] : "", p.Length > 2 ? p[2] : "");
    }

    private static (RegistryKey Hive, string Path) SplitRegPath(string full)
    {
        // Text before the first backslash is the hive name and the rest is the path. With no
        // backslash, or with one only at position 0, the whole string is passed as the hive and
        // the path is "".
        int i = full.IndexOf('\\');
        return (StartupScan.Hive(i > 0 ? full[..i] : full), i > 0 ? full[(i + 1)..] : "");
    }

    // ------------------------------------------------------------ turn off ----
    public static string TurnOff(StartEntry e)
    {
        try
        {
            var (kind, key, sub) = Parse(e.Id);
            var rec = new OffRecord { Id = e.Id, Name = e.Name, Command = e.Command, Source = e.Source, AtUtc = DateTime.UtcNow.ToString("o") };

            switch (kind)
            {
                case "reg":
                {
                    // The shortcut / registry entry stays exactly where it is.
                    var (hive, path) = SplitRegPath(key);
                    // This needs a backslash in the key. Without one the range throws and the
                    // outer catch reports a generic failure.
                    string hiveName = key[..key.IndexOf('\\')];
                    var run = StartupScan.RunLists.FirstOrDefault(r => r.Hive == hiveName && r.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                    // RunLists holds tuples, so when nothing matches FirstOrDefault gives default
                    // with a null Approved.
                    if (run.Approved != null)
                    {
                        SetApproved(hiveName, run.Approved, sub, enabled: false);
                        // The "approved:" prefix tells TurnOn to flip StartupApproved back. It is
                        // 9 characters, which matches the [9..] slice there.
                        rec.OldValue = "approved:" + run.Approved;
                    }
                    else
                    {
                        // No StartupApproved list for this key.  Moving the value is the only way.
                        using var k = hive.OpenSubKey(path, writable: true) ?? throw new InvalidOperationException("not found");
                        // Kind and value are read before the delete so the record can rebuild the
                        // entry. GetValueKind throws if the value is gone, and that happens before
                        // anything is changed.
                        rec.OldKind = k.GetValueKind(sub).ToString();
                        // Unexpanded text keeps %VARS% as written, so restoring it as ExpandString
                        // gives back the same data.
                        rec.OldValue = k.GetValue(sub, "", RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
                        k.DeleteValue(sub, false);
                    }
                    break;
                }
                case "folder":
                    // The StartupFolder list is keyed by the shortcut's file name, not its full
                    // path.
                    SetApproved(key, "StartupFolder", Path.GetFileName(sub), enabled: false);
                    break;
                case "task":
                    if (Run("schtasks.exe", "/Change", "/TN", key, "/DISABLE") != 0)
                        return "That scheduled task couldn't be turned off.";
                    break;
                case "svc":
                    using (var k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + key))
                    {
                        // A missing Start value is taken as 2, so the record reads, for example,
                        // "2,1" for a delayed automatic start.
                        int was = k?.GetValue("Start") is int i ? i : 2;
                        int wasDelay = k?.GetValue("DelayedAutostart") is int d ? d : 0;
                        rec.OldValue = was + "," + wasDelay;
                        // The start type is changed before the stop. If the config fails, the
                        // method returns here with no record, and the stop result is not checked.
                        if (Run("sc.exe", "config", key, "start=", "disabled") != 0)
                            return "That service couldn't be turned off.";
                        Run("sc.exe", "stop", key);
                    }
                    break;
                case "winlogon":
                {
                    using var k = StartupScan.Hive(key).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", true)
                                  ?? throw new InvalidOperationException("not found");
                    rec.OldValue = k.GetValue(sub) as string ?? "";
                    if (key == "HKCU") k.DeleteValue(sub, false);       // HKCU entry simply isn't inherited any more
                    else k.SetValue(sub, sub.Equals("Shell", StringComparison.OrdinalIgnoreCase)
                        ? "explorer.exe" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "userinit.exe") + ",");
                    break;
                }
                case "activesetup":
                {
                    using var k = Registry.LocalMachine.OpenSubKey(key, true) ?? throw new InvalidOperationException("not found");
                    // An absent value is stored as "", which makes TurnOn delete IsInstalled
                    // instead of writing a number.
                    rec.OldValue = k.GetValue("IsInstalled") is int i ? i.ToString() : "";
                    k.SetValue("IsInstalled", 0, RegistryValueKind.DWord);
                    break;
                }
                case "appinit":
                {
                    using var k = Registry.LocalMachine.OpenSubKey(key, true) ?? throw new InvalidOperationException("not found");
                    // An absent value is stored as "1", so turning it back on writes 1.
                    rec.OldValue = k.GetValue("LoadAppInit_DLLs") is int i ? i.ToString() : "1";
                    k.SetValue("LoadAppInit_DLLs", 0, RegistryValueKind.DWord);
                    break;
                }
                default:
                    return "That can't be turned off automatically.";
            }

            // Record it (and replace any old record for the same thing).
            var all = TurnedOff();
            all.RemoveAll(r => r.Id.Equals(rec.Id, StringComparison.OrdinalIgnoreCase));
            all.Add(rec);
            SaveAll(all);
            Log.Info("Start-up item turned off: " + e.Name + " (" + e.Id + ")");
            return "Done — “" + e.Name + "” won't start with Windows any more. Nothing was deleted: you can turn it back on from the Flagged apps tab.";
        }
        catch (UnauthorizedAccessException) { return "Turning this off needs administrator permission."; }
        catch (Exception ex) { Log.Error("startup off " + e.Id + ": " + ex.Message); return "That couldn't be turned off automatically."; }
    }

    // ------------------------------------------------------------- turn on ----
    public static string TurnOn(string id)
    {
        // If the file fails to load this list is empty, and the item is reported as not turned
        // off.
        var all = TurnedOff();
        var r = all.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (r == null) return "That item isn't turned off.";
        try
        {
            var (kind, key, sub) = Parse(id);
            switch (kind)
            {
                case "reg":
                    if (r.OldValue.StartsWith("approved:"))
                        SetApproved(key[..key.IndexOf('\\')], r.OldValue[9..], sub, enabled: true);
                    else
                    {
                        var (hive, path) = SplitRegPath(key);
                        using var k = hive.CreateSubKey(path, true);
                        // Only ExpandString is kept; every other old kind is written back as
                        // String.
                        var valueKind = Enum.TryParse<RegistryValueKind>(r.OldKind, out var vk) && vk == RegistryValueKind.ExpandString
                            ? RegistryValueKind.ExpandString : RegistryValueKind.String;
                        k.SetValue(sub, r.OldValue, valueKind);
                    }
                    break;
                case "folder":
                    SetApproved(key, "StartupFolder", Path.GetFileName(sub), enabled: true);
                    break;
                case "task":
                    if (Run("schtasks.exe", "/Change", "/TN", key, "/ENABLE") != 0)
                        return "That scheduled task couldn't be turned back on.";
                    break;
                case "svc":
                {
                    var parts = r.OldValue.Split(',');
                    int was = parts.Length > 0 && int.TryParse(parts[0], out var w) ? w : 2;
                    bool wasDelay = parts.Length > 1 && parts[1] == "1";
                    // 2 maps to auto or delayed-auto, 3 to demand, 4 to disabled, and anything
                    // else to auto. The service is configured but not started.
                    string start = was switch { 2 => wasDelay ? "delayed-auto" : "auto", 3 => "demand", 4 => "disabled", _ => "auto" };
                    if (Run("sc.exe", "config", key, "start=", start) != 0)
                        return "That service couldn't be turned back on.";
                    break;
                }
                case "winlogon":
                {
                    using var k = StartupScan.Hive(key).CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", true);
                    // An empty OldValue means there was no value before, so nothing is written.
                    if (r.OldValue.Length > 0) k.SetValue(sub, r.OldValue);
                    break;
                }
                case "activesetup":
                {
                    using var k = Registry.LocalMachine.OpenSubKey(key, true) ?? throw new InvalidOperationException("not found");
                    if (int.TryParse(r.OldValue, out int i)) k.SetValue("IsInstalled", i, RegistryValueKind.DWord);
                    else k.DeleteValue("IsInstalled", false);
                    break;
                }
                case "appinit":
                {
                    using var k = Registry.LocalMachine.OpenSubKey(key, true) ?? throw new InvalidOperationException("not found");
                    k.SetValue("LoadAppInit_DLLs", int.TryParse(r.OldValue, out int i2) ? i2 : 1, RegistryValueKind.DWord);
                    break;
                }
            }
            // The record is dropped only after the restore finished. The early returns keep it so
            // the item can be retried.
            all.Remove(r);
            SaveAll(all);
            Log.Info("Start-up item turned back on: " + r.Name + " (" + id + ")");
            return "“" + r.Name + "” will start with Windows again.";
        }
        catch (UnauthorizedAccessException) { return "Turning this back on needs administrator permission."; }
        catch (Exception ex) { Log.Error("startup on " + id + ": " + ex.Message); return "That couldn't be turned back on automatically."; }
    }

    /// <summary>
    /// The StartupApproved value Task Manager writes: 12 bytes, first byte 2 = enabled, 3 = disabled.
    /// A disabled entry also carries when it was turned off.
    /// </summary>
    internal static byte[] ApprovedBytes(bool enabled, DateTime whenUtc)
    {
        var b = new byte[12];
        // Bytes 1-3 stay zero. When enabled, the whole value after the first byte is zero.
        b[0] = enabled ? (byte)2 : (byte)3;
        // The FILETIME is 8 bytes, filling offsets 4-11.
        if (!enabled) BitConverter.GetBytes(whenUtc.ToFileTimeUtc()).CopyTo(b, 4);
        return b;
    }

    private static void SetApproved(string hive, string list, string valueName, bool enabled)
    {
        // CreateSubKey also makes the list key if it doesn't exist yet.
        using var k = StartupScan.Hive(hive).CreateSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + list, true);
        k.SetValue(valueName, ApprovedBytes(enabled, DateTime.UtcNow), RegistryValueKind.Binary);
    }

    private static int Run(string exe, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // If the process can't start or runs past 20 s, -1 is returned. Callers treat any
            // non-zero value as failure.
            return p == null || !p.WaitForExit(20000) ? -1 : p.ExitCode;
        }
        catch (Exception ex) { Log.Error(exe + ": " + ex.Message); return -1; }
    }

    /// <summary>Quotes one command-line argument so quotes and backslashes in it stay inside it.</summary>
    private static string QuoteArg(string s)
    {
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in s ?? "")
        {
            // Backslashes are only counted here. Their number depends on what follows them.
            if (ch == '\\') { slashes++; continue; }
            // Before a quote, the backslashes are doubled and one more escapes the quote: a\"b
            // becomes a\\\"b.
            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch);
            slashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote isn't escaped: C:\x\ becomes
        // "C:\x\\".
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }

    // ------------------------------------------------------------- from the UI — the change is the point of the tab ----
    public static string TurnOffFromUi(StartEntry e)
    {
        if (ProcInfo.IsElevated()) return TurnOff(e);
        // Success is judged by whether the elevated copy wrote a record to the same file, not by
        // its exit code.
        SelfProcess.RunAndWait(Environment.ProcessPath ?? "", "--startup-off " + QuoteArg(e.Id), true, hidden: true);
        return IsTurnedOffByUs(e.Id)
            ? "Done — “" + e.Name + "” won't start with Windows any more. You can turn it back on from this tab."
            : "It wasn't turned off (Windows' permission wasn't given).";
    }

    public static string TurnOnFromUi(AppConfig cfg, string id)
    {
        if (ProcInfo.IsElevated())
        {
            // In this process the PIN is required before any change is made.
            if (!TechPin.Ask(cfg, "let a program start with Windows again")) return "Nothing was changed.";
            return TurnOn(id);
        }
        SelfProcess.RunAndWait(Environment.ProcessPath ?? "", "--startup-on " + QuoteArg(id), true, hidden: true);
        // Here success means the record is gone after the elevated copy finished.
        return !IsTurnedOffByUs(id) ? "It will start with Windows again." : "Nothing was changed.";
    }

    // ------------------------------------------------------------------ records
    internal sealed class OffRecord
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public string Source { get; set; } = "";
        public string OldValue { get; set; } = "";   // what the value was, for putting it back
        public string OldKind { get; set; } = "";
        public string AtUtc { get; set; } = "";
    }
}
