namespace ScamCheckPro;

/// <summary>
/// What happened on this computer around the remote connections, in ActivityText's words: the
/// Windows records it knows how to word (Machine) and the signed-in person's own traces (User).
/// The report's writer calls both inside its one outer try, so each source catches its own
/// failures and an unreadable one never loses the rest.
/// </summary>
internal static class ActivityGather
{
    // How many records are read from each Windows log, newest first.
    private const int PerChannel = 2000;

    /// <summary>
    /// The logs and event ids ActivityText.FromEvent has words for; the channel names also pick
    /// its branch (security, system, application, Defender, firewall, PowerShell, tasks).
    /// </summary>
    private static readonly (string Channel, int[] Ids)[] Channels =
    {
        ("Security", new[] { 1102, 4720, 4722, 4724, 4732, 4698 }),
        ("System", new[] { 104, 7045, 7040 }),
        ("Application", new[] { 1033, 11707, 1034, 11724 }),
        ("Microsoft-Windows-Windows Defender/Operational", new[] { 1116, 1117, 5001, 5007, 5010, 5012, 5013 }),
        ("Microsoft-Windows-Windows Firewall With Advanced Security/Firewall", new[] { 2003, 2004, 2071, 2097 }),
        ("Microsoft-Windows-PowerShell/Operational", new[] { 4104 }),
        ("Microsoft-Windows-TaskScheduler/Operational", new[] { 106 }),
    };

    /// <summary>The Windows records since fromUtc, worded, with the copies one record leaves in two logs dropped.</summary>
    public static List<Activity> Machine(DateTime fromUtc, Func<string, string?> prettyOf)
    {
        var list = new List<Activity>();
        foreach (var (channel, ids) in Channels)
        {
            // The reading sits in its own method: where the event-log types can't be loaded, that
            // failure is thrown here, in this try, and not in the report's caller.
            try { ReadChannel(list, channel, ids, fromUtc, prettyOf); }
            catch (Exception ex) { Log.Warn("activity (" + channel + "): " + ex.Message); }
        }
        return ActivityText.Dedupe(list);
    }

    private static void ReadChannel(List<Activity> list, string channel, int[] ids, DateTime fromUtc, Func<string, string?> prettyOf)
    {
        var xpath = "*[System[(" + string.Join(" or ", ids.Select(i => "EventID=" + i)) + ") and " + RemoteHistoryGather.SinceUtc(fromUtc) + "]]";
        foreach (var (rec, t) in RemoteHistoryGather.Query(channel, xpath, PerChannel))
        {
            try
            {
                var a = ActivityText.FromEvent(t, channel, rec.Id, RemoteHistoryGather.Describe(rec), prettyOf);
                if (a != null) list.Add(a);
            }
            catch { }
            finally { rec.Dispose(); }
        }
    }

    /// <summary>
    /// The signed-in person's own traces since fromUtc: downloads, recently opened files, new
    /// files on the desktop and in Documents, start-up entries, and what this program blocked.
    /// </summary>
    public static IEnumerable<Activity> User(DateTime fromUtc, Func<string, string?> prettyOf)
    {
        var list = new List<Activity>();
        void Part(string what, Action read)
        {
            try { read(); }
            catch (Exception ex) { Log.Warn("activity (" + what + "): " + ex.Message); }
        }
        Part("downloads", () => Files(list, "download", KnownFolders.Downloads(), fromUtc, prettyOf));
        Part("recent files", () => Opened(list, fromUtc, prettyOf));
        Part("new files", () =>
        {
            foreach (var sf in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments })
                Files(list, "newfile", Environment.GetFolderPath(sf), fromUtc, prettyOf);
        });
        Part("start-up", () => StartUp(list, fromUtc, prettyOf));
        Part("blocks", () => Blocks(list, fromUtc, prettyOf));
        return list;
    }

    // The files a folder gained since fromUtc (top level only), by the time each was made here.
    private static void Files(List<Activity> list, string kind, string dir, DateTime fromUtc, Func<string, string?> prettyOf)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
        {
            var t = f.CreationTimeUtc;
            // Hidden and system files (desktop.ini and the like) are Windows' own, not the person's.
            if (t < fromUtc || (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
            var (level, point) = ActivityText.File(kind, f.FullName, prettyOf);
            list.Add(new Activity(t, kind, f.Name, f.FullName, level, point));
        }
    }

    // Windows keeps a shortcut per opened file in the Recent folder and rewrites it on each opening.
    private static void Opened(List<Activity> list, DateTime fromUtc, Func<string, string?> prettyOf)
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        foreach (var lnk in new DirectoryInfo(dir).EnumerateFiles("*.lnk"))
        {
            var t = lnk.LastWriteTimeUtc;
            if (t < fromUtc) continue;
            var target = LnkFile.Read(lnk.FullName)?.Target ?? "";
            if (target.Length == 0) continue;
            var (level, point) = ActivityText.File("opened", target, prettyOf);
            list.Add(new Activity(t, "opened", Path.GetFileName(target.TrimEnd('\\')), target, level, point));
        }
    }

    // Shortcuts and programs put in the person's or everyone's Startup folder since fromUtc.
    private static void StartUp(List<Activity> list, DateTime fromUtc, Func<string, string?> prettyOf)
    {
        foreach (var sf in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
        {
            var dir = Environment.GetFolderPath(sf);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
            {
                var t = f.CreationTimeUtc;
                if (t < fromUtc || f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                var runs = f.Extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) ? LnkFile.Read(f.FullName)?.Target ?? f.FullName : f.FullName;
                string? tool = prettyOf(f.Name + " " + runs);
                list.Add(new Activity(t, "startup", "Set to start with Windows: " + Path.GetFileNameWithoutExtension(f.Name), runs,
                    tool != null ? 2 : 1, tool != null ? "belongs to " + tool : ""));
            }
        }
    }

    // What this program blocked: a blocked website is a visit, worded like any other; the rest
    // are its own blocks.
    private static void Blocks(List<Activity> list, DateTime fromUtc, Func<string, string?> prettyOf)
    {
        foreach (var e in BlockHistory.Load())
        {
            var t = e.At.ToUniversalTime();
            if (t < fromUtc) continue;
            if (e.Kind == "website")
            {
                var url = "https://" + e.What + "/";
                var (level, point) = ActivityText.Web(url, "");
                list.Add(new Activity(t, "web", e.What + " (blocked: " + e.How + ")", url, level, point));
                continue;
            }
            string? tool = prettyOf(e.What);
            var title = e.Kind switch
            {
                "program" => "Stopped a program: ",
                "service" => "Stopped a background service: ",
                "store" => "Microsoft Store: ",
                "add-on" => "Blocked a browser add-on: ",
                _ => "Blocked: ",
            } + e.What;
            list.Add(new Activity(t, "scp", title, e.How, tool != null ? 2 : 1, tool != null ? "belongs to " + tool : ""));
        }
    }
}
