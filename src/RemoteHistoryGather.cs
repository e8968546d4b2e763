using System.Text;
using System.Text.Json;
using System.Diagnostics.Eventing.Reader;

namespace ScamCheckPro;

/// <summary>
/// Finds the sessions remote support tools recorded on this computer: a fixed list of log files
/// per tool plus the Windows logs. Needs no network, and the tools don't have to be installed.
/// </summary>
internal static class RemoteHistoryGather
{
    private const long LogTail = 4L * 1024 * 1024;        // what we keep of a big log
    private static readonly TimeSpan MachineDays = TimeSpan.FromDays(90);   // Windows logs reach back this far

    public static string SavePath => Path.Combine(Log.Dir, "remote-history.json");

    /// What the health check screen shows. When this process isn't elevated it first asks the
    /// tray link to run the gather and uses that saved gather if it is fresh; otherwise it
    /// gathers here.
    public static RemoteHistoryFile? Get(AppConfig cfg)
    {
        try
        {
            // The tray's gather is used only when it reports 0 and its saved file is under five
            // minutes old. Otherwise the gather runs here.
            if (!SelfProcess.IsAdministrator() && TrayLink.TryRoute("--remote-history gather", out int rc) && rc == 0)
            {
                var shared = Load();
                if (shared != null && DateTime.UtcNow - shared.GatheredUtc < TimeSpan.FromMinutes(5))
                    return shared;
            }
        }
        catch (Exception ex) { Log.Warn("remote history (protection app): " + ex.Message); }
        // Log copies go under Log.Dir when elevated and under Log.UserDir when not.
        return Gather(cfg, Path.Combine(SelfProcess.IsAdministrator() ? Log.Dir : Log.UserDir, "remote-logs"));
    }

    /// Gather and save to the shared folder.
    public static int GatherAndSave(AppConfig cfg)
    {
        try
        {
            var hist = Gather(cfg, Path.Combine(Log.Dir, "remote-logs"));
            Directory.CreateDirectory(Log.Dir);
            string path = SavePath;
            // The result is written to a .tmp file and then moved over the old file, so Load sees
            // either the previous file or the complete new one.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(hist));
            File.Move(path + ".tmp", path, true);
            Log.Info($"Remote history gathered: {hist.Tools.Count} tool(s), {hist.Tools.Sum(t => t.Sessions.Count)} session(s), {hist.Machine.Count} Windows record(s).");
            return 0;
        }
        catch (Exception ex) { Log.Error("remote history save: " + ex.Message); return 1; }
    }

    public static RemoteHistoryFile? Load()
    {
        // A failed read or parse returns null, the same as no file.
        try { return File.Exists(SavePath) ? JsonSerializer.Deserialize<RemoteHistoryFile>(File.ReadAllText(SavePath)) : null; }
        catch { return null; }
    }

    /// Gather everything. logCopyDir is where copies of the logs get put (for the report's links).
    public static RemoteHistoryFile Gather(AppConfig cfg, string logCopyDir)
    {
        bool admin = SelfProcess.IsAdministrator();
        var tools = new List<ToolHistory>();
        var matcher = new ToolMatcher(cfg, IgnoreStore.Load());

        // If this fails, tools stays empty, so the Windows records are skipped as well (see 76).
        try { tools = Tools(cfg, logCopyDir, admin); }
        catch (Exception ex) { Log.Error("remote history: " + ex.Message); }

        var machine = new List<Activity>();
        var cutoff = DateTime.UtcNow - MachineDays;
        // The Windows records are read from 90 days back, or from one day before the earliest
        // start among each tool's RemoteHistory.Latest(t, RemoteHistory.ShowPerTool) sessions if that is more recent.
        // Example: with those starts 10, 20 and 30 days ago, the cutoff is 31 days ago. With no
        // sessions the default is now, and the cutoff becomes one day ago.
        var earliest = tools.SelectMany(t => RemoteHistory.Latest(t, RemoteHistory.ShowPerTool)).Select(s => s.StartUtc).DefaultIfEmpty(DateTime.UtcNow).Min();
        if (earliest > cutoff) cutoff = earliest.AddDays(-1);
        // Windows records are read only when some tool has at least one session.
        if (tools.Any(t => t.Sessions.Count > 0))
        {
            try { machine = ActivityGather.Machine(cutoff, matcher.PrettyOf); }
            catch (Exception ex) { Log.Error("remote history (Windows records): " + ex.Message); }
        }
        return new RemoteHistoryFile(DateTime.UtcNow, admin, tools, machine, cutoff);
    }

    /// Write the connections page and return its path (null if it couldn't be written).
    public static string? WriteReport(AppConfig cfg, RemoteHistoryFile hist, string? onlyTool, string? outPath = null)
    {
        try
        {
            // A null onlyTool shows every tool. The name match ignores case.
            var shown = hist.Tools.Where(t => onlyTool == null || t.Tool.Equals(onlyTool, StringComparison.OrdinalIgnoreCase)).ToList();
            var newest = shown.SelectMany(t => RemoteHistory.Latest(t, RemoteHistory.ShowPerTool)).Select(s => s.StartUtc).ToList();

            // Re-read this machine's records when the saved ones are missing or start too late,
            // and add the user's own records from the same point on.
            var matcher = new ToolMatcher(cfg, IgnoreStore.Load());
            var machine = new List<Activity>(hist.Machine);
            if (newest.Count > 0)
            {
                var from = newest.Min().AddMinutes(-2);
                if (from < DateTime.UtcNow - MachineDays) from = DateTime.UtcNow - MachineDays;
                // Saved records are reused only when they reach back to from. A MachineSinceUtc
                // later than from means they start too late, so they are read again.
                if (hist.Machine.Count == 0 || hist.MachineSinceUtc > from)
                    machine = ActivityGather.Machine(from, matcher.PrettyOf);
                // The user's records are added whether the machine records were reused or read
                // again.
                machine.AddRange(ActivityGather.User(from, matcher.PrettyOf));
            }

            // Capitalises the first character of the CallUs text. An empty text throws, and the
            // catch below then returns null.
            string helpText = ServiceArea.Local(cfg)
                ? $"Not sure what to do? {char.ToUpperInvariant(ServiceArea.CallUs(cfg)[0])}{ServiceArea.CallUs(cfg)[1..]}."
                : "Not sure what to do? Ask a family member or someone you trust to look at this page with you.";
            string html = SessionReport.Build(shown, machine, new SessionReport.Options("On Spot Scam Check Pro", helpText, !hist.Elevated, DateTime.UtcNow, onlyTool));
            var path = outPath ?? Path.Combine(Log.UserDir, "remote-connections.html");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF-8 without a byte-order mark.
            File.WriteAllText(path, html, new UTF8Encoding(false));
            Log.Info($"Remote connections page written ({shown.Count} tool(s), {machine.Count} record(s)): {path}");
            return path;
        }
        catch (Exception ex) { Log.Error("remote report: " + ex.Message); return null; }
    }

    // ── per-tool data ─────────────────────────────────────────────────

    private static List<ToolHistory> Tools(AppConfig cfg, string copyDir, bool admin)
    {
        var tools = new List<ToolHistory>();
        var roaming = RoamingFolders(admin);
        var programs = ProgramFolders();
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var journal = Journal();
        // Prefetch shows whether a tool has run at all — even when its log has been cleared.
        var runs = admin ? Prefetch.RunTimes(ToolCatalog.All.Where(t => t.Category == "remote").SelectMany(t => t.Procs).Where(p => !RemoteTools.IsViewerName(p)))
                         : new Dictionary<string, List<DateTime>>();

        // Copies from an earlier gather are removed first so they can't appear as current logs. A
        // failure here is ignored.
        try { if (Directory.Exists(copyDir)) Directory.Delete(copyDir, true); } catch { }

        foreach (var t in ToolCatalog.All.Where(t => t.Category == "remote"))
        {
            var logs = new List<string>();
            var sessions = new List<RemoteSession>();
            try
            {
                switch (t.Product)
                {
                    case "anydesk":
                        // Each user's folder, the machine-wide one and the system profile's: the
                        // .trace files name who connected, connection_trace.txt lists the connections.
                        var adLogs = roaming.Select(r => Path.Combine(r, "AnyDesk"))
                            .Append(Path.Combine(common, "AnyDesk"))
                            .Append(Path.Combine(windows, @"SysWOW64\config\systemprofile\AppData\Roaming\AnyDesk"))
                            .Append(Path.Combine(windows, @"System32\config\systemprofile\AppData\Roaming\AnyDesk"))
                            .SelectMany(d => Files(d, "*.trace", "connection_trace.txt").Concat(Files(Path.Combine(d, "Logs"), "*.trace", "connection_trace.txt")))
                            .Distinct().ToList();
                        logs.AddRange(adLogs);
                        var traces = adLogs.Where(f => f.EndsWith(".trace", StringComparison.OrdinalIgnoreCase))
                            .SelectMany(f => RemoteHistory.ParseAnyDeskTrace(Tail(f))).ToList();
                        var connections = adLogs.Where(f => f.EndsWith("connection_trace.txt", StringComparison.OrdinalIgnoreCase))
                            .SelectMany(f => RemoteHistory.ParseAnyDeskConnectionTrace(Tail(f))).ToList();
                        sessions = RemoteHistory.MergeAnyDesk(traces, connections);
                        break;

                    case "teamviewer":
                        // The machine-wide folder under Program Files, each user's roaming folder
                        // and the temp folders.
                        var tvLogs = programs.Select(p => Path.Combine(p, "TeamViewer"))
                            .Concat(roaming.Select(r => Path.Combine(r, "TeamViewer")))
                            .Concat(TempFolders(admin).Select(p => Path.Combine(p, "TeamViewer")))
                            .SelectMany(d => Files(d, "Connections_incoming.txt", "Connections.txt", "TeamViewer*_Logfile*.log"))
                            .Distinct().ToList();
                        logs.AddRange(tvLogs);
                        sessions = tvLogs.Where(f => Path.GetFileName(f).Equals("Connections_incoming.txt", StringComparison.OrdinalIgnoreCase))
                            .SelectMany(f => RemoteHistory.ParseTeamViewerIncoming(Tail(f))).ToList();
                        foreach (var f in tvLogs.Where(f => f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)))
                            RemoteHistory.AddTeamViewerLog(sessions, Tail(f), null);
                        break;

                    case "rustdesk":
                        // RustDesk's log folders: each user's and the service's.
                        var rLogs = roaming.Select(r => Path.Combine(r, "RustDesk", "log"))
                            .Append(Path.Combine(windows, @"ServiceProfiles\LocalService\AppData\Roaming\RustDesk\log"))
                            .SelectMany(d => FilesDeep(d, "*.log", 2))
                            .Distinct().ToList();
                        logs.AddRange(rLogs);
                        sessions = rLogs.SelectMany(f => RemoteHistory.ParseRustDesk(Tail(f))).ToList();
                        break;

                    case "screenconnect":
                        sessions = ScreenConnectEvents(out string? scLog, copyDir);
                        if (scLog != null) logs.Add(scLog);
                        break;

                    default:
                        logs.AddRange(GenericLogs(t, programs.Append(common)));
                        break;
                }
            }
            catch (Exception ex) { Log.Warn($"remote history {t.Pretty}: {ex.Message}"); }

            // Journal entries match on either the catalog's name or RemoteTools.Pretty of the
            // product.
            var extra = journal.Where(j => j.Tool.Equals(t.Pretty, StringComparison.OrdinalIgnoreCase) || RemoteTools.Pretty(t.Product).Equals(j.Tool, StringComparison.OrdinalIgnoreCase)).ToList();
            sessions = RemoteHistory.Combine(sessions, extra);

            // Prefetch run times for any of the tool's process names, without duplicates, newest
            // first. When not elevated the dictionary is empty, so this list is too.
            var runsUtc = t.Procs.SelectMany(p => runs.TryGetValue(p, out var r) ? r : []).Distinct().OrderByDescending(x => x).ToList();
            // A tool is left out only when it has no session, no run time and no log file.
            if (sessions.Count == 0 && runsUtc.Count == 0 && logs.Count == 0) continue;

            var copied = CopyLogs(t.Pretty, logs, copyDir);
            tools.Add(new ToolHistory(t.Pretty, t.Product, sessions.Take(20).ToList(), copied, runsUtc));
        }

        try
        {
            var rdp = RdpSessions();
            if (rdp.Count > 0) tools.Add(new ToolHistory("Windows Remote Desktop", "rdp", rdp.Take(20).ToList(), new List<string>(), new List<DateTime>()));
        }
        catch (Exception ex) { Log.Warn("remote history (Remote Desktop): " + ex.Message); }

        // Tools are sorted by their latest session start or run time. A tool with only logs sorts
        // last through DateTime.MinValue.
        return tools.OrderByDescending(t => t.Sessions.Select(s => s.StartUtc).Concat(t.RunsUtc).DefaultIfEmpty(DateTime.MinValue).Max()).ToList();
    }

    // ── Remote Desktop ────────────────────────────────────────────────

    /// Remote Desktop logons (from another address) and their logoffs and disconnects, from the
    /// Local Session Manager's log.
    private static List<RemoteSession> RdpSessions()
    {
        var markers = new List<(DateTime T, RemoteHistory.Ev Kind, string With, string User, string Address, string Outcome)>();
        // Events 21 and 25 open a session and 23 and 24 close it. Up to 2000 events from the last
        // 90 days are read, newest first.
        foreach (var (rec, t) in Query("Microsoft-Windows-TerminalServices-LocalSessionManager/Operational", "*[System[(EventID=21 or EventID=23 or EventID=24 or EventID=25) and " + Since(MachineDays) + "]]", 2000))
        {
            try
            {
                var props = rec.Properties;
                string user = props.Count > 0 ? props[0].Value?.ToString() ?? "" : "";
                string session = props.Count > 1 ? props[1].Value?.ToString() ?? "" : "";
                string address = props.Count > 2 ? props[2].Value?.ToString() ?? "" : "";
                // An empty address or LOCAL is a logon at the console. Only remote logons start a
                // session, but every logoff or disconnect is kept as an end.
                bool remote = address.Length > 0 && !address.Equals("LOCAL", StringComparison.OrdinalIgnoreCase);
                int id = rec.Id;
                if ((id == 21 || id == 25) && remote)
                    markers.Add((t, RemoteHistory.Ev.Start, session, "Windows account " + user, address, ""));
                else if (id == 23 || id == 24)
                    markers.Add((t, RemoteHistory.Ev.End, session, "", "", ""));
            }
            catch { }
            finally { rec.Dispose(); }
        }
        return RemoteHistory.Pair("Windows Remote Desktop", "Windows' Remote Desktop records", markers).OrderByDescending(s => s.StartUtc).ToList();
    }

    // ── ScreenConnect ─────────────────────────────────────────────────

    /// ScreenConnect's events in the Windows Application log, from every provider whose name
    /// contains ScreenConnect. The events read are also written out as a text file in copyDir.
    private static List<RemoteSession> ScreenConnectEvents(out string? logCopy, string copyDir)
    {
        logCopy = null;
        var markers = new List<(DateTime T, RemoteHistory.Ev Kind, string With, string User, string Address, string Outcome)>();
        var sb = new StringBuilder();

        string since = Since(MachineDays);
        List<string> names = [];
        try { names = EventLogSession.GlobalSession.GetProviderNames().Where(p => p.Contains("ScreenConnect", StringComparison.OrdinalIgnoreCase)).ToList(); }
        catch { }

        foreach (string provider in names.Take(5))
        {
            // Single quotes are removed from the provider name so it can't end the XPath string
            // literal. At most five providers are read, with up to 1000 events each.
            foreach (var (rec, t) in Query("Application", $"*[System[Provider[@Name='{provider.Replace("'", "")}'] and {since}]]", 1000))
            {
                try
                {
                    string text = Describe(rec);
                    // Line breaks are flattened so each event stays on one line in the copy.
                    sb.AppendLine(t.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + text.Replace("\r", " ").Replace("\n", " "));

                    // Each event is classified on what its text says.
                    if (text.Contains("Disconnected", StringComparison.OrdinalIgnoreCase))
                    {
                        markers.Add((t, RemoteHistory.Ev.End, "", "", "", ""));
                    }
                    else if (text.Contains("Connected", StringComparison.OrdinalIgnoreCase))
                    {
                        // The text before " Connected" is taken as who connected, clipped to 80
                        // characters. When it is absent or at the very start, the user is left
                        // empty.
                        int at = text.IndexOf(" Connected", StringComparison.OrdinalIgnoreCase);
                        markers.Add((t, RemoteHistory.Ev.Start, "", at > 0 ? RemoteHistory.Clip(text[..at], 80) : "", "", ""));
                    }
                    else if (text.Contains("Transferred files", StringComparison.OrdinalIgnoreCase))
                    {
                        markers.Add((t, RemoteHistory.Ev.Note, "", "", "", "File transfer: " + text));
                    }
                    else if (text.Contains("Executed command", StringComparison.OrdinalIgnoreCase) || text.Contains("Ran ", StringComparison.OrdinalIgnoreCase))
                    {
                        markers.Add((t, RemoteHistory.Ev.Note, "", "", "", "Command run on this computer: " + text));
                    }
                }
                catch { }
                finally { rec.Dispose(); }
            }
        }

        if (sb.Length > 0)
        {
            try
            {
                string dir = Path.Combine(copyDir, "ScreenConnect");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "ScreenConnect events from the Windows Application log.txt");
                File.WriteAllText(path, sb.ToString());
                logCopy = path;
            }
            catch { logCopy = null; }
        }
        return RemoteHistory.Pair("ScreenConnect", "Windows' Application log (ScreenConnect)", markers).OrderByDescending(s => s.StartUtc).ToList();
    }

    // ── this program's own session journal ────────────────────────────

    private static string JournalPath => Path.Combine(Log.Dir, "remote-sessions.jsonl");

    private static List<RemoteSession> Journal()
    {
        try { return File.Exists(JournalPath) ? RemoteHistory.ParseJournal(File.ReadAllLines(JournalPath)) : []; }
        catch { return []; }
    }

    private static readonly object JGate = new();
    private static string? _jTool;
    private static string _jKind = "";
    private static DateTime _jStart;

    /// Called with the connection tool currently in use on this computer (null = none).
    public static void NoteSession(string? tool, string kind = "")
    {
        try
        {
            lock (JGate)
            {
                // Only a change of tool writes anything. A new kind with the same tool is not
                // recorded.
                if (tool == _jTool) return;                       // the common case: nothing changed
                // The open session is closed with an end of now before the next one opens. Each
                // session leaves two lines: one with no end when it starts, and one with the end
                // when it stops.
                if (_jTool != null) Write(new RemoteHistory.JournalLine(_jTool, _jKind, _jStart, DateTime.UtcNow));
                _jTool = tool;
                if (tool != null) { _jKind = kind; _jStart = DateTime.UtcNow; Write(new RemoteHistory.JournalLine(tool, _jKind, _jStart, null)); }
            }
        }
        catch { }
    }

    /// Close the open session record at shutdown (its end is otherwise never written).
    public static void FlushJournal() => NoteSession(null);

    private static void Write(RemoteHistory.JournalLine line)
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            File.AppendAllText(JournalPath, JsonSerializer.Serialize(line) + "\n");
            var lines = File.ReadAllLines(JournalPath);
            // The journal is cut back to its last 500 lines once it passes 600, so the rewrite
            // happens about once per hundred writes rather than on every write.
            if (lines.Length > 600) File.WriteAllLines(JournalPath, lines.Skip(lines.Length - 500));
        }
        catch { }
    }

    // ── places to look ────────────────────────────────────────────────

    private static List<string> RoamingFolders(bool admin)
    {
        var list = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) };
        if (admin)
        {
            try
            {
                // The folder holding the current user's profile, or C:\Users when it has no
                // parent.
                foreach (var dir in Directory.GetDirectories(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "C:\\Users"))
                {
                    string name = Path.GetFileName(dir);
                    // Public, Default* and All Users are shared profiles, not people's own.
                    if (name.Equals("Public", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Default", StringComparison.OrdinalIgnoreCase) || name.Equals("All Users", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(Path.Combine(dir, "AppData\\Roaming"));
                }
            }
            catch { }
        }
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// Each user's local temp folder plus this process's own temp folder.
    private static List<string> TempFolders(bool admin) =>
        RoamingFolders(admin).Select(r => Path.Combine(Path.GetDirectoryName(r) ?? r, "Local\\Temp")).Append(Path.GetTempPath()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static List<string> ProgramFolders()
    {
        var list = new List<string>();
        foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string p = Environment.GetFolderPath(sf);
            if (p.Length > 0 && !list.Contains(p, StringComparer.OrdinalIgnoreCase)) list.Add(p);
        }
        return list;
    }

    private static IEnumerable<string> Files(string dir, params string[] patterns)
    {
        if (!Directory.Exists(dir)) yield break;
        foreach (var pattern in patterns)
        {
            string[] files;
            try { files = Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly); }
            catch { continue; }
            foreach (var f in files) yield return f;
        }
    }

    private static IEnumerable<string> FilesDeep(string dir, string pattern, int depth)
    {
        if (!Directory.Exists(dir)) return [];
        var res = new List<string>();
        void Walk(string d, int left)
        {
            try { res.AddRange(Directory.GetFiles(d, pattern)); } catch { }
            if (left <= 0) return;
            try { foreach (var sub in Directory.GetDirectories(d)) Walk(sub, left - 1); } catch { }
        }
        Walk(dir, depth);
        // Keeps the 30 most recently written files. A file whose time can't be read sorts last.
        return res.OrderByDescending(f => { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; } }).Take(30);
    }

    /// Other remote tools: find their log folders by the product's own name in Program Files /
    /// Program Files (x86) and ProgramData, and copy whatever text logs they keep there.
    private static IEnumerable<string> GenericLogs(ToolCatalog.Tool t, IEnumerable<string> roots)
    {
        var res = new List<string>();
        // Only letters and digits are compared, so "Acme-Desk 7" matches a folder "AcmeDesk7
        // Files". Names shorter than five characters are skipped, because they would match too
        // many unrelated folders.
        string product = new(t.Pretty.Where(char.IsLetterOrDigit).ToArray());
        if (product.Length < 5) return res;
        foreach (var root in roots)
        {
            string[] dirs;
            try { dirs = Directory.GetDirectories(root); }
            catch { continue; }
            foreach (var dir in dirs)
            {
                string name = new(Path.GetFileName(dir).Where(char.IsLetterOrDigit).ToArray());
                if (!name.Contains(product, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var pattern in new[] { "*.log", "*.txt", "*.trace" })
                    res.AddRange(FilesDeep(dir, pattern, 3).Where(f => !Path.GetFileName(f).StartsWith("license", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(f).StartsWith("eula", StringComparison.OrdinalIgnoreCase)));
            }
        }
        // At most ten files per tool are kept. CopyLogs copies at most twelve.
        return res.Distinct(StringComparer.OrdinalIgnoreCase).Take(10);
    }

    /// These logs run to many megabytes; only the last few matter, so that's what's read.
    internal static string Tail(string path)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the tool keep writing to or rotating its log while
            // it is read here. Any failure returns "", which the parsers receive as an empty log.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last LogTail bytes are read. Example: a 10 MB file is read from its 6 MB
            // offset into a 4 MB buffer.
            long start = Math.Max(0, fs.Length - LogTail);
            fs.Seek(start, SeekOrigin.Begin);
            var buf = new byte[fs.Length - start];
            int got = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // file ends.
            while (got < buf.Length) { int n = fs.Read(buf, got, buf.Length - got); if (n <= 0) break; got += n; }
            // Treated as UTF-16 when the bytes start with the FF FE mark, or when bytes 1 and 3
            // are zero, the pattern of plain ASCII text in UTF-16. Otherwise the bytes are read as
            // UTF-8.
            return got >= 2 && ((buf[0] == 0xFF && buf[1] == 0xFE) || (got > 4 && buf[1] == 0 && buf[3] == 0))
                ? Encoding.Unicode.GetString(buf, 0, got)
                : Encoding.UTF8.GetString(buf, 0, got);
        }
        catch { return ""; }
    }

    /// Copy the collected logs into their own folder and return the copies' paths (the
    /// original path where a copy couldn't be made).
    private static List<string> CopyLogs(string tool, List<string> logs, string copyDir)
    {
        var list = new List<string>();
        if (logs.Count == 0) return list;
        string name = string.Concat(tool.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        string dir = Path.Combine(copyDir, name);
        try { Directory.CreateDirectory(dir); }
        catch { return logs; }
        int n = 0;
        foreach (var src in logs.Take(12))
        {
            // The ScreenConnect events file is already written inside copyDir, so it is listed as
            // it is and not copied again.
            if (src.StartsWith(copyDir, StringComparison.OrdinalIgnoreCase)) { list.Add(src); continue; }   // already a copy
            try
            {
                var parent = Path.GetFileName(Path.GetDirectoryName(src)) ?? "";
                string source = Path.GetFileNameWithoutExtension(src);
                // The name is the file's stem plus its folder, and a counter from the second copy
                // on keeps the names apart. Example: a second "x.trace" in "AnyDesk" becomes "x
                // (AnyDesk) 2.txt".
                string copy = source + (parent.Length > 0 ? " (" + parent + ")" : "") + (++n > 1 ? " " + n : "") + ".txt";
                copy = string.Concat(copy.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
                string to = Path.Combine(dir, copy);
                string text = Tail(src);
                // The header shows the source path and the amount kept (4 MB).
                File.WriteAllText(to, $"Copy of {src} (the last {LogTail / 1024 / 1024} MB), made by On Spot Scam Check Pro on {DateTime.Now:yyyy-MM-dd h:mm tt}. Times in AnyDesk and TeamViewer connection lists are in UTC.\r\n\r\n" + text);
                list.Add(to);
            }
            catch { list.Add(src); }
        }
        return list;
    }

    // ── event-log access ──────────────────────────────────────────────

    internal static string Since(TimeSpan back) => "TimeCreated[@SystemTime>='" + (DateTime.UtcNow - back).ToString("yyyy-MM-ddTHH:mm:ss.000Z", System.Globalization.CultureInfo.InvariantCulture) + "']";
    /// <summary>
    /// The given time is converted to UTC before formatting, so local and UTC inputs give the same
    /// filter.
    /// </summary>
    internal static string SinceUtc(DateTime utc) => "TimeCreated[@SystemTime>='" + utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.000Z", System.Globalization.CultureInfo.InvariantCulture) + "']";

    /// Every event in a channel matching an XPath filter, newest first.
    internal static IEnumerable<(EventRecord Rec, DateTime T)> Query(string channel, string xpath, int max)
    {
        EventLogReader? r;
        try { r = new EventLogReader(new EventLogQuery(channel, PathType.LogName, xpath) { ReverseDirection = true }); }
        catch { yield break; }
        using (r)
        {
            // Reading is lazy, and stops after max events, at the log's end or on a read error.
            // The reader is disposed when enumeration ends. Each record must be disposed by the
            // caller.
            for (int i = 0; i < max; i++)
            {
                EventRecord? e;
                try { e = r.ReadEvent(); }
                catch { yield break; }
                if (e == null) yield break;
                // An event with no creation time is given the current time.
                var t = (e.TimeCreated ?? DateTime.Now).ToUniversalTime();
                yield return (e, t);
            }
        }
    }

    /// The event's description, or its raw property values when the description can't be
    /// rendered (its own provider DLL isn't on this machine).
    internal static string Describe(EventRecord e)
    {
        // An empty or whitespace description falls back to the property values joined by " | ".
        try { string msg = e.FormatDescription(); if (!string.IsNullOrWhiteSpace(msg)) return msg; } catch { }
        // A loop, not a lambda: a lambda's cached delegate names EventProperty in the class shared by
        // every lambda here, and where that type is missing (Mono) none of them would load.
        try { var values = new List<string>(); foreach (var p in e.Properties) values.Add(p.Value?.ToString() ?? ""); return string.Join(" | ", values); } catch { return ""; }
    }
}
