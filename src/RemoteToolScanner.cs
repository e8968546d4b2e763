using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ScamCheckPro;

// Finds remote-access software that is ALREADY installed on this computer, plus whatever the
// list flags as outright unwanted programs (PUPs). It looks at three things: the Add/Remove
// Programs registry (where real installers register themselves), the running programs, and the
// Windows services.
//
// Deliberately it only *detects* — it never uninstalls anything. Remote-access software has
// legitimate uses, so deleting it blind would be worse than the problem. What it gives the owner
// is the evidence needed to make a decision.
//
// Everything goes through WinRules.IsLegit() first, so genuine Microsoft software is never reported.
static class RemoteToolScanner
{
    private const string RemoteCat = "Remote-access tool";
    private const string PupCat    = "Unwanted program (PUP)";

    // =================================================================
    //  SCAN
    // =================================================================

    public static List<Finding> Scan(AppConfig cfg)
    {
        // Keywords are lower-cased so they match the lower-cased haystacks below.
        var remote = cfg.BlockedPublisherKeywords.Select(k => k.ToLowerInvariant()).ToList();
        // A missing unwanted-program list counts as empty.
        var puas   = (cfg.PupKeywords ?? new List<string>()).Select(k => k.ToLowerInvariant()).ToList();
        var blockedProc = new HashSet<string>(cfg.BlockedProcessNames.Select(NormalizeName),
                            StringComparer.OrdinalIgnoreCase);
        var found = new List<Finding>();
        var seen  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) Installed programs — the registry is authoritative: this is what Add/Remove Programs
        //    lists, i.e. exactly what the user would find and have to uninstall.
        try
        {
            foreach (var (name, publisher, _) in InstalledPrograms())
            {
                var hay = (name + " " + publisher).ToLowerInvariant();
                if (WinRules.IsLegit(hay)) continue;                 // genuine Microsoft software — never report
                var kw  = AnyOf(hay, remote);
                // A program matching both lists is reported once, as remote-access; the
                // unwanted-program keywords are only tried when no remote keyword matched.
                var pkw = kw == null ? AnyOf(hay, puas) : null;
                if (kw != null)
                    Add(found, seen, CategoryOf(kw, name), GroupOf(kw, publisher, name),
                        TokenOf(kw, publisher, name), "Installed program", name, "", hay);
                else if (pkw != null)
                    Add(found, seen, PupCat, GroupOf(pkw, publisher, name),
                        TokenOf(pkw, publisher, name), "Installed program", name, "", hay);
            }
        }
        catch (Exception ex) { Log.Error("scan installed: " + ex.Message); }

        // 2) Running processes — catches a tool that was launched without ever being installed.
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    var name = NormalizeName(p.ProcessName);
                    var path = ProcInfo.ImagePath(p.Id);
                    // The sanctioned-tool check runs before any keyword test, so an allowed
                    // support tool is skipped even if its name matches a remote keyword.
                    if (SanctionedSupport.IsTrustedFile(cfg, name, path)) continue; // sanctioned support tool
                    var company = ProcInfo.Company(path);
                    var hay2    = name + " " + ProcInfo.Describe(path);
                    if (WinRules.IsLegit(hay2)) continue;            // genuine Microsoft software — never report
                    var bad     = blockedProc.Contains(name);
                    var pkw     = AnyOf(hay2, puas);
                    // A process on the blocked-name list is reported even when no keyword or
                    // vendor is found. The vendor lookup by process name only runs when
                    // BlockRemote is set.
                    var remoteKeyword = AnyOf(hay2, remote) ?? (bad && cfg.BlockRemote ? RemoteTools.VendorOf(name) : null);
                    if (bad || remoteKeyword != null)
                        Add(found, seen, CategoryOf(remoteKeyword, name), GroupOf(remoteKeyword, company, p.ProcessName),
                            TokenOf(remoteKeyword, company, p.ProcessName), "Running now", p.ProcessName, "", "");
                    else if (pkw != null)
                        Add(found, seen, PupCat, GroupOf(pkw, company, p.ProcessName),
                            TokenOf(pkw, company, p.ProcessName), "Running now", p.ProcessName, "", "");
                }
                catch { /* process exited, or access denied to a protected one */ }
                finally { p.Dispose(); }     // Process.GetProcesses hands back handles; don't leak them
            }
        }
        catch (Exception ex) { Log.Error("scan processes: " + ex.Message); }

        // 3) Windows services — a remote-access tool often runs as a service even when its window
        //    isn't open.
        try
        {
            using var q = new ManagementObjectSearcher("SELECT Name, DisplayName, PathName, State FROM Win32_Service");
            foreach (ManagementObject s in q.Get())
            {
                var svcName  = s["Name"]?.ToString() ?? "";
                var disp     = s["DisplayName"]?.ToString() ?? "";
                var path     = s["PathName"]?.ToString() ?? "";
                var state    = s["State"]?.ToString() ?? "";
                var hay3     = (svcName + " " + disp + " " + path).ToLowerInvariant();
                // A service with a blank display name is listed under its service name.
                var label    = string.IsNullOrWhiteSpace(disp) ? svcName : disp;
                var svcExe   = ServiceExe(path);
                // A service whose executable path could not be parsed skips the sanctioned check
                // and still goes through keyword matching.
                if (svcExe.Length > 0 && SanctionedSupport.IsTrustedFile(cfg,
                        Path.GetFileNameWithoutExtension(svcExe), svcExe)) continue; // sanctioned service
                var rkw      = AnyOf(hay3, remote);
                var pkw      = rkw == null ? AnyOf(hay3, puas) : null;
                if (rkw != null)
                    Add(found, seen, CategoryOf(rkw, Path.GetFileNameWithoutExtension(svcExe)),
                        GroupOf(rkw, disp, label), TokenOf(rkw, disp, label), "Service", label, state, "");
                else if (pkw != null)
                    Add(found, seen, PupCat, GroupOf(pkw, disp, label),
                        TokenOf(pkw, disp, label), "Service", label, state, "");
            }
        }
        catch (Exception ex) { Log.Error("scan services: " + ex.Message); }

        return found;
    }

    // Which bucket a finding belongs in: a remote-access keyword, another blocked keyword or a
    // known vendor makes it a remote-access tool; everything else is an unwanted program.
    private static string CategoryOf(string? keyword, string programName)
    {
        // A blocked or vendor keyword makes it remote-access; otherwise the program's own name
        // decides.
        if (keyword != null && (RemoteTools.IsRemoteKeyword(keyword)
                                || RemoteTools.IsOtherBlockedKeyword(keyword)
                                || RemoteTools.VendorOf(keyword) != null)) return RemoteCat;
        // Otherwise fall back to the program's own name.
        if (RemoteTools.VendorOf(programName) != null) return RemoteCat;
        if (RemoteTools.IsOtherBlockedKeyword(ToolCatalog.ProductOfProcess(programName))) return RemoteCat;
        return PupCat;
    }

    public static string BuildReport(List<Finding> findings)
    {
        if (findings.Count == 0)
            return "No remote-access tools or known unwanted programs were found already installed on this PC.";
        var rat  = findings.Count(f => f.Category == RemoteCat);
        // Every finding that is not remote-access carries the unwanted-program category, so a
        // subtraction gives that count.
        var pups = findings.Count - rat;
        // Groups holding any remote-access finding come first, then the rest, each part sorted by
        // name ignoring case.
        var groups = findings.GroupBy(f => f.Group).OrderBy(g => g.Any(f => f.Category == RemoteCat) ? 0 : 1)
                             .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        var sb = new StringBuilder();
        sb.AppendLine($"Found {findings.Count} item(s) across {groups.Count} program(s) to review " +
                      $"({rat} remote-access, {pups} unwanted):");
        sb.AppendLine();
        foreach (var g in groups)
        {
            // A group is labelled remote-access if any one of its findings is, even when the
            // others are unwanted programs.
            var cat = g.Any(f => f.Category == RemoteCat) ? RemoteCat : PupCat;
            sb.AppendLine($"{g.Key}   [{cat}]");
            // Kinds sort alphabetically: Installed program, Running now, Service.
            foreach (var f in g.OrderBy(f => f.Kind))
            {
                var d = f.Kind + (string.IsNullOrWhiteSpace(f.Detail) ? "" : ": " + f.Detail);
                sb.AppendLine($"    - {f.Name}  ({d})");
            }
            sb.AppendLine();
        }
        sb.AppendLine("These were only detected, not removed. Remote-access tools can be a sign");
        sb.AppendLine("someone had control of this PC; unwanted programs (PUPs) are safe to uninstall.");
        return sb.ToString();
    }

    // =================================================================
    //  Installed programs
    // =================================================================

    // Keeps printable ASCII, turns curly quotes and dashes into their plain forms, and drops
    // everything else.
    internal static string Ascii(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Only characters 32 to 126 are kept, so tabs and newlines are dropped and plain
            // spaces are the only whitespace left to collapse.
            if (c is >= ' ' and < (char)127) sb.Append(c);
            else if (c is '\u2018' or '\u2019') sb.Append('\'');
            else if (c is '\u201C' or '\u201D') sb.Append('"');
            else if (c is '\u2013' or '\u2014') sb.Append('-');
        }
        // Collapse runs of whitespace into a single space.
        return Regex.Replace(sb.ToString(), @"\s{2,}", " ").Trim();
    }

    // Upper-cases the first letter of every word.
    private static string TitleCase(string s) =>
        string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                          .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    // Strips legal-entity words from a publisher name so the report reads TeamViewer, AnyDesk, ...
    private static string CleanVendor(string s)
    {
        s = Ascii(s);
        foreach (var tail in new[] {" Inc.", " Inc", " LLC", " L.L.C.", " Ltd.", " Ltd", " Corporation",
                                    " Corp.", " Corp", " GmbH", " Co.", " Software", " Technologies"})
            if (s.EndsWith(tail, StringComparison.OrdinalIgnoreCase)) s = s[..^tail.Length];
        return s.Trim().TrimEnd(',', '.');
    }

    /// <summary>
    /// This drops the per-user flag for callers that only need name, publisher and uninstall
    /// string.
    /// </summary>
    internal static IEnumerable<(string name, string publisher, string uninstall)>
        InstalledPrograms() =>
        InstalledProgramsFrom()
            .Select(p => (p.name, p.publisher, p.uninstall));

    internal static IEnumerable<(string name, string publisher, string uninstall, bool perUser)>
        InstalledProgramsFrom()
    {
        // HKLM is read in both its 64-bit and WOW6432Node views to catch 32-bit installers; the
        // HKCU root covers only the current user's per-user installs.
        var roots = new (RegistryKey hive, string path, bool perUser)[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",                false),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",    false),
            (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",                true),
        };
        foreach (var (hive, path, perUser) in roots)
        {
            RegistryKey? root = null;
            // A root that is missing or cannot be opened is skipped, and the other roots are still
            // read.
            try { root = hive.OpenSubKey(path); } catch { }
            if (root == null) continue;
            using (root)
            {
                foreach (var sub in root.GetSubKeyNames())
                {
                    string name = "", pub = "", unin = "";
                    try
                    {
                        using var k = root.OpenSubKey(sub);
                        name = k?.GetValue("DisplayName") as string ?? "";
                        pub  = k?.GetValue("Publisher") as string ?? "";
                        unin = k?.GetValue("UninstallString") as string ?? "";
                    }
                    catch { }
                    // Subkeys that could not be read, or have no DisplayName, are left out; these
                    // are typically updates and components.
                    if (name.Length > 0)
                        yield return (name, pub, unin, perUser);
                }
            }
        }
    }

    // A service's PathName is usually wrapped in quotes and followed by switches:
    //   "C:\Program Files\TeamViewer\TeamViewer_Service.exe" -silent
    internal static string ServiceExe(string pathName)
    {
        if (string.IsNullOrWhiteSpace(pathName)) return "";
        // Variables such as %SystemRoot% are expanded before parsing, so the result is a usable
        // file path.
        var p = Environment.ExpandEnvironmentVariables(pathName.Trim());
        if (p.StartsWith("\""))
        {
            // An unclosed quote gives -1 and a bare pair of quotes gives 1; both fall back to
            // trimming the quotes.
            int end = p.IndexOf('"', 1);
            return end > 1 ? p.Substring(1, end - 1) : p.Trim('"');
        }
        // Cutting after the first ".exe" keeps an unquoted path with spaces whole: C:\Program
        // Files\X\svc.exe -k becomes C:\Program Files\X\svc.exe. Without ".exe", the first
        // space-separated word is taken.
        int e = p.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return e > 0 ? p[..(e + 4)] : p.Split(' ')[0];
    }

    private static string NormalizeName(string s)
    {
        s = s.Trim().ToLowerInvariant();
        if (s.EndsWith(".exe")) s = s[..^4];
        return s;
    }

    // Clean vendor names for the report, keyed by the matched keyword.
    private static readonly Dictionary<string, string> Pretty = new(StringComparer.OrdinalIgnoreCase)
    {
        ["teamviewer"] = "TeamViewer",
        ["anydesk"] = "AnyDesk",
        ["logmein"] = "LogMeIn",
        ["goto technologies"] = "GoTo",
        ["gotoassist"] = "GoToAssist",
        ["screenconnect"] = "ScreenConnect",
        ["connectwise"] = "ConnectWise",
        ["ultraviewer"] = "UltraViewer",
        ["splashtop"] = "Splashtop",
        ["supremo"] = "Supremo",
        ["nanosystems"] = "Supremo",
        ["rustdesk"] = "RustDesk",
        ["ammyy"] = "Ammyy Admin",
        ["remote utilities"] = "Remote Utilities",
        ["famatech"] = "Famatech",
        ["radmin"] = "Radmin",
        ["dameware"] = "DameWare",
        ["aeroadmin"] = "AeroAdmin",
        ["showmypc"] = "ShowMyPC",
        ["litemanager"] = "LiteManager",
        ["chrome remote desktop"] = "Chrome Remote Desktop",
        ["realvnc"] = "RealVNC",
        ["tightvnc"] = "TightVNC",
        ["ultravnc"] = "UltraVNC",
        ["dwservice"] = "DWService",
        ["zoho"] = "Zoho Assist",
        // PUPs (extra keywords) get a clean name too.
        ["onelaunch"] = "OneLaunch",
        ["wave browser"] = "Wave Browser",
        ["wavesor"] = "Wave Browser",
        ["blazer browser"] = "Blazer",
        ["polarity"] = "Polarity",
        ["shift browser"] = "Shift",
        ["carbonate"] = "Carbonate Browser",
        ["searchprotect"] = "Search Protect",
        ["search protect"] = "Search Protect",
        ["safe finder"] = "Safe Finder",
        ["safefinder"] = "Safe Finder",
        ["search encrypt"] = "Search Encrypt",
        ["snap.do"] = "Snap.do",
        ["hao123"] = "hao123",
        ["webnavigator"] = "WebNavigator Browser",
        ["web navigator browser"] = "WebNavigator Browser",
        ["browserair"] = "BrowserAir",
        ["tortuga browser"] = "Tortuga Browser",
        ["avast secure browser"] = "Avast Secure Browser",
        ["avg secure browser"] = "AVG Secure Browser",
        ["ccleaner browser"] = "CCleaner Browser",
        ["norton private browser"] = "Norton Private Browser",
        ["mcafee webadvisor"] = "McAfee WebAdvisor",
        ["pdf pro browser"] = "PDF Pro Browser",
        ["istartsurf"] = "iStartSurf",
        ["mystart"] = "MyStart",
        ["searchnu"] = "SearchNu",
        ["pdfast"] = "PDFast",
        ["qword"] = "Qword Browser",
        ["olcinium"] = "Olcinium Browser",
        ["chedot"] = "Chedot Browser",
        ["palikan"] = "Palikan Browser",
    };

    internal static string? AnyOf(string hay, List<string> kws)
    {
        string? best = null;
        foreach (var k in kws)
            if (hay.Contains(k) && (best == null || k.Length > best.Length)) best = k;
        return best;
    }

    // Adds one row per kind and name.
    private static void Add(List<Finding> found, HashSet<string> seen, string category, string group, string token, string kind,
                            string name, string detail, string hay = "")
    {
        // A name can be empty — a registry subkey whose DisplayName read back blank. An empty row
        // in the report reads as a bug, so it is dropped.
        name = Ascii(name);
        if (string.IsNullOrWhiteSpace(name)) return;
        // The key is kind plus name, ignoring case. The same program installed and running gives
        // two rows, but a name listed under two uninstall roots gives one.
        if (!seen.Add(kind + "|" + name)) return;
        found.Add(new Finding
        {
            Category = category,
            Group    = group,
            Keyword  = (token ?? "").ToLowerInvariant(),
            Kind     = kind,
            Name     = name,
            Detail   = Ascii(detail),
            Reason   = category != RemoteCat ? (WinRules.ReasonFor(hay) ?? "") : "",
        });
    }

    // The program a finding is about — its publisher/vendor name. Keyed by what actually matched,
    // so a match is never reported under an unrelated publisher.
    internal static string GroupOf(string? keyword, string company, string name)
    {
        // With no keyword, which only happens for a process flagged by name alone, the group falls
        // back to the vendor from the name, then the cleaned company, then the cleaned name.
        if (keyword == null)
        {
            var v = RemoteTools.VendorOf(name);
            if (v != null) return RemoteTools.Pretty(v);
            var clean = CleanVendor(company);
            return clean.Length > 0 ? clean : CleanVendor(name);
        }
        // Lookup order: the WinRules product label, then this file's Pretty table, then the full
        // catalog for keywords that are not remote keywords, then the remote-tools name.
        var product = WinRules.Label(keyword);
        if (product != null) return product;
        if (Pretty.TryGetValue(keyword, out var known)) return known;
        if (!RemoteTools.IsRemoteKeyword(keyword))
        {
            var allBlocked = ToolCatalog.Pretty(keyword);
            if (allBlocked != null) return allBlocked;
        }
        return RemoteTools.Pretty(keyword);
    }

    // The key for the matched program: the keyword, else the vendor, else the normalized name.
    internal static string TokenOf(string? keyword, string company, string name)
    {
        // Same fallback order as GroupOf, but the result is a lower-case key rather than a display
        // name.
        if (!string.IsNullOrEmpty(keyword)) return keyword;
        var vendor = RemoteTools.VendorOf(name);
        if (vendor != null) return vendor;
        return NormalizeName(name);
    }

    internal sealed class Finding
    {
        public string Category = "";
        public string Group = "";       // vendor name used to fold multiple installs into one entry
        public string Keyword = "";     // the keyword that matched, lower-cased
        public string Kind = "";        // Installed program / Running now / Service
        public string Name = "";
        public string Detail = "";
        public string Reason = "";
    }
}
