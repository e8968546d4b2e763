/*
 * Tests the remote-control features end to end: the installed-tool scan and its report, the review
 * window's Ignore button, the remote-connections HTML report, the allow list and the live-session
 * warning, plus the log parsers directly. Inputs are built the way the program would find them: an
 * uninstall key in the registry, AnyDesk and RustDesk logs in the roaming folder, and renamed
 * copies of /bin/sleep as running tools. Window tests run on their own STA thread, with a WinForms
 * timer driving the window, and catch any exception so it can be asserted after Join. The tests
 * share the saved ignore list, so several reset it with Disallow or Allow before they start.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace ScamCheckPro.Tests;

/// <summary>
/// Remote-control tools: the scan and its review window, the remote-connections report, the allow
/// list and the live-session warning. Inputs are made the way the issue says: an uninstall entry
/// in Mono's emulated registry, tool logs in the folders the gatherer reads, renamed processes.
/// </summary>
public class RemoteTests
{
    /// <summary>
    /// Writes an uninstall entry that the scanner sees as an installed remote-access tool; nothing
    /// deletes the key, so it stays for later tests too.
    /// </summary>
    private static void InstallAnyDesk()
    {
        using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AnyDesk");
        k.SetValue("DisplayName", "AnyDesk");
        k.SetValue("Publisher", "AnyDesk Software GmbH");
        k.SetValue("UninstallString", "\"C:\\Program Files (x86)\\AnyDesk\\AnyDesk.exe\" --uninstall");
    }

    [Fact]
    public void ScanReportListsAnInstalledToolAndCountsIt()
    {
        InstallAnyDesk();
        // What Program.cs's --scan branch does: scan, write the report, exit with the count.
        var found = RemoteToolScanner.Scan(AppConfig.Load());
        // Log.Dir may not exist yet in a fresh scratch folder, so it is created before the report
        // is written.
        Directory.CreateDirectory(Log.Dir);
        File.WriteAllText(Path.Combine(Log.Dir, "scan-report.txt"), RemoteToolScanner.BuildReport(found), Encoding.ASCII);

        // Capping the count at 100, as the exit code would be, leaves a single AnyDesk finding at
        // 1.
        Assert.Equal(1, Math.Min(found.Count, 100));
        var report = File.ReadAllText(Path.Combine(Log.Dir, "scan-report.txt"));
        Assert.Contains("AnyDesk   [Remote-access tool]", report);
        Assert.Contains("- AnyDesk  (Installed program)", report);
    }

    [Fact]
    public void ReviewWindowIgnoreWritesTheKeywordAndReportsAChange()
    {
        InstallAnyDesk();
        // Clears any saved "anydesk" keyword so the row starts out not ignored and the click
        // counts as a real change.
        IgnoreStore.Disallow(new[] { "anydesk" });
        bool changed = false, sawIgnored = false;
        Exception? error = null;
        // The exception is captured and asserted after Join, so a failure on this thread shows up
        // as a failed test rather than escaping the thread.
        var ui = new Thread(() =>
        {
            try
            {
                // Ninety seconds gives a window that never reaches the ignored state a way to
                // close instead of hanging the test.
                var deadline = DateTime.UtcNow.AddSeconds(90);
                // This timer ticks on this thread's message loop, so it may touch the window that
                // ShowInteractive opens; it starts before that window exists and polls every 200
                // ms.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (_, _) =>
                {
                    var form = Application.OpenForms.OfType<ScanResultsForm>().FirstOrDefault();
                    if (form == null) return;
                    // All walks nested containers, so buttons inside panels are found too.
                    var buttons = All(form).OfType<BrandButton>().ToList();
                    // Once the row shows as ignored, the window has redrawn from the saved list.
                    if (buttons.Any(b => b.Text == "Stop ignoring")) { sawIgnored = true; timer.Stop(); form.Close(); return; }
                    // Ignore is clicked on each tick until a tick finds Stop ignoring.
                    buttons.FirstOrDefault(b => b.Text == "Ignore")?.PerformClick();
                    if (DateTime.UtcNow > deadline) { timer.Stop(); form.Close(); }
                };
                timer.Start();
                // This blocks until the window closes; the test expects true because Ignore
                // changed the saved list.
                changed = ScanResultsForm.ShowInteractive(AppConfig.Load(), false);
                timer.Dispose();
            }
            catch (Exception ex) { error = ex; }
        });
        // WinForms windows must run on a single-threaded apartment thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();

        Assert.Null(error);
        Assert.True(sawIgnored);
        Assert.True(changed);
        // The keyword is saved in lowercase.
        Assert.Contains("anydesk", IgnoreStore.Load());
    }

    /// <summary>
    /// Depth-first: each control is yielded before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));

    [Fact]
    public void ReportNamesTheSessionItsTimeAndLengthAndTheOneToolFormLeavesOthersOut()
    {
        // The previous test saved "anydesk"; removing it keeps AnyDesk in the report.
        IgnoreStore.Disallow(new[] { "anydesk" });
        // Two days back keeps the sessions recent; the format matches the date field in both logs.
        var day = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd");
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        Directory.CreateDirectory(Path.Combine(roaming, "AnyDesk"));
        // The accept line at 10:00:02 starts the session, and the stop at 10:45:02 ends it 45
        // minutes later; ID 103314564 appears grouped as 103 314 564.
        File.WriteAllText(Path.Combine(roaming, "AnyDesk", "ad.trace"),
            $"   info {day} 10:00:01.100       gsvc   4596   5156   app.backend_session - Accept request from 103314564.\n" +
            $"   info {day} 10:00:02.200       gsvc   4596   5156   app.backend_session - Accepting the connect request!\n" +
            $"   info {day} 10:00:03.300       gsvc   4596   5156   anynet.relay_conn - Logged in from 203.0.113.9:5000 on relay 1\n" +
            $"   info {day} 10:45:02.400       gsvc   4596   5156   app.session - Session stopped.\n");
        // The RustDesk server log holds one connection, opened at 12:00 and closed at 12:05.
        Directory.CreateDirectory(Path.Combine(roaming, "RustDesk", "log", "server"));
        File.WriteAllText(Path.Combine(roaming, "RustDesk", "log", "server", "rustdesk_rCURRENT.log"),
            $"[{day} 12:00:00.000 +00:00] INFO src/server/connection.rs Connection opened from 198.51.100.7:21118\n" +
            $"[{day} 12:05:00.000 +00:00] INFO src/server/connection.rs Connection closed\n");
        // A visit to the tool's site after the session, which the protection blocked: the
        // person's own traces count too.
        BlockHistory.Add("website", "anydesk.com", "a browser tried to open it");

        // What Program.cs's --remote-report branch does, with and without the tool argument.
        var cfg = AppConfig.Load();
        var hist = RemoteHistoryGather.Gather(cfg, Path.Combine(Log.Dir, "remote-logs"));
        // A null tool puts every tool in the report; the returned path is remote-connections.html
        // in the user folder.
        var all = RemoteHistoryGather.WriteReport(cfg, hist, null);
        Assert.Equal(Path.Combine(Log.UserDir, "remote-connections.html"), all);
        var html = File.ReadAllText(all!);
        // The expected start is the "Accepting" line at 10:00:02, taken as UTC; it is formatted
        // with ActivityText.When and HTML-encoded, since the page is checked for the encoded text.
        var start = DateTime.SpecifyKind(DateTime.Parse(day + " 10:00:02"), DateTimeKind.Utc);
        Assert.Contains("<h2>AnyDesk</h2>", html);
        Assert.Contains(System.Net.WebUtility.HtmlEncode(ActivityText.When(start)), html);
        // From 10:00:02.200 to 10:45:02.400 is 45 minutes and 0.2 seconds, shown as 45 minutes.
        Assert.Contains("Connected for <b>45 minutes</b>", html);
        Assert.Contains("From AnyDesk ID 103 314 564", html);
        Assert.Contains("a remote-control program (AnyDesk)", html);
        Assert.Contains("<h2>RustDesk</h2>", html);

        // The "anydesk" argument limits the report to that tool and writes it to the given path,
        // so the word RustDesk must not appear at all.
        var one = RemoteHistoryGather.WriteReport(cfg, hist, "anydesk", Path.Combine(Log.UserDir, "one.html"));
        var only = File.ReadAllText(one!);
        Assert.Contains("<h2>AnyDesk</h2>", only);
        Assert.DoesNotContain("RustDesk", only);
    }

    [Fact]
    public void AllowThenUnallowRoundTripsAndIsHonouredByTheToolCheck()
    {
        // The --allow-tool / --unallow-tool argument, split as Program.cs splits it.
        var tokens = "UltraViewer| |rustdesk ".Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The split dropped the blank token and trimmed " rustdesk", so two keywords are saved,
        // lowercase, in the JSON file.
        IgnoreStore.Allow(tokens);
        var json = File.ReadAllText(IgnoreStore.FilePath);
        Assert.Contains("\"ultraviewer\"", json);
        Assert.Contains("\"rustdesk\"", json);
        // By process name through the catalogue, and by a keyword in the file's details.
        Assert.True(IgnoreStore.IsIgnoredTool(IgnoreStore.Load(), "ultraviewer_desktop", null));
        // "helper" is not a known process name, so the match comes from the details text
        // containing RustDesk.
        Assert.True(IgnoreStore.IsIgnoredTool(IgnoreStore.Load(), "helper", "RustDesk remote desktop"));

        // Disallow with the same tokens removes both keywords, so neither check matches
        // afterwards.
        IgnoreStore.Disallow(tokens);
        Assert.False(IgnoreStore.IsIgnoredTool(IgnoreStore.Load(), "ultraviewer_desktop", null));
        Assert.False(IgnoreStore.IsIgnoredTool(IgnoreStore.Load(), "helper", "RustDesk remote desktop"));
    }

    [Fact]
    public void AnAllowedToolRaisesNoLiveWarningWhileAnotherStillDoes()
    {
        // The finally block removes this keyword again, so later tests don't inherit it.
        IgnoreStore.Allow(new[] { "teamviewer" });
        var bin = Path.Combine(Scratch.Root, "bin");
        Directory.CreateDirectory(bin);
        var procs = new List<Process>();
        var raised = new List<string>();
        Exception? error = null;
        try
        {
            foreach (var name in new[] { "teamviewer_desktop", "quickassist" })
            {
                var exe = Path.Combine(bin, name);
                // Copies of sleep running under tool names put those names in the process list;
                // 120 seconds outlasts the watch, and the finally block kills them.
                File.Copy("/bin/sleep", exe, true);
                procs.Add(Process.Start(new ProcessStartInfo(exe, "120") { UseShellExecute = false })!);
            }
            var ui = new Thread(() =>
            {
                try
                {
                    // The invisible host owns the message loop that the watch and the timer run
                    // on.
                    using var host = new Form { ShowInTaskbar = false, Opacity = 0 };
                    using var watch = new RemoteSessionWatch(AppConfig.Load(), host);
                    DateTime? dismissedAt = null;
                    // Tool names are recorded under a lock; only Quick Assist's warning is
                    // dismissed.
                    watch.WarningRaised += s =>
                    {
                        lock (raised) raised.Add(s.Tool);
                        // The other tool's warning is put aside, so an allowed one would come next.
                        if (s.Tool == "Quick Assist") { dismissedAt = DateTime.UtcNow; watch.Dismiss(s); }
                    };
                    // Closes the host 8 seconds after the dismissal, or after 30 seconds, which
                    // ends Application.Run.
                    var timer = new System.Windows.Forms.Timer { Interval = 250 };
                    var deadline = DateTime.UtcNow.AddSeconds(30);
                    timer.Tick += (_, _) =>
                    {
                        // Three more checks (2.5 s apart) after the dismissal, or the deadline.
                        if (dismissedAt is { } d && DateTime.UtcNow - d > TimeSpan.FromSeconds(8) || DateTime.UtcNow > deadline)
                        { timer.Stop(); host.Close(); }
                    };
                    timer.Start();
                    Application.Run(host);
                }
                catch (Exception ex) { error = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
        }
        finally
        {
            // Kill can throw if a process has already exited; that is swallowed so every process
            // is still disposed and the allow entry is removed.
            foreach (var p in procs) { try { p.Kill(); } catch { } p.Dispose(); }
            IgnoreStore.Disallow(new[] { "teamviewer" });
        }

        Assert.Null(error);
        Assert.Contains("Quick Assist", raised);
        // The allowed keyword "teamviewer" matches the teamviewer_desktop process, so its warning
        // never fires.
        Assert.DoesNotContain("TeamViewer", raised);
    }

    [Fact]
    public void ParsersPairEachStartWithItsOwnEnd()
    {
        var t0 = new DateTime(2026, 7, 11, 10, 0, 0, DateTimeKind.Utc);
        // Keys keep two overlapping sessions apart; a repeat start within a minute is the same
        // session; an end with nothing open on its key is dropped.
        var paired = RemoteHistory.Pair("X", "test", new[]
        {
            (t0, RemoteHistory.Ev.Start, "a", "first", "", ""),
            (t0.AddSeconds(30), RemoteHistory.Ev.Start, "a", "again", "", ""),
            (t0.AddMinutes(5), RemoteHistory.Ev.Start, "b", "second", "", ""),
            (t0.AddMinutes(30), RemoteHistory.Ev.End, "a", "", "", ""),
            (t0.AddMinutes(40), RemoteHistory.Ev.End, "c", "", "", ""),
            (t0.AddMinutes(50), RemoteHistory.Ev.End, "b", "", "", ""),
        });
        // Two sessions remain: "again" at 30 seconds merges into "first", and the end on key "c"
        // has no open start.
        Assert.Equal(2, paired.Count);
        // "first" runs from t0 to 30 minutes; "second" runs from 5 to 50 minutes, 45 minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), paired.Single(s => s.Who == "first").Length);
        Assert.Equal(TimeSpan.FromMinutes(45), paired.Single(s => s.Who == "second").Length);

        // AnyDesk: start lines within three minutes are one connection; the end closes it.
        var ad = RemoteHistory.ParseAnyDeskTrace(
            "   info 2026-07-11 10:00:00.0  gsvc 1 2 x - Accepting the connect request!\n" +
            "   info 2026-07-11 10:02:00.0  gsvc 1 2 x - Logged in from 203.0.113.9:5000 on relay\n" +
            "   info 2026-07-11 10:20:00.0  gsvc 1 2 x - Session closed\n" +
            "   info 2026-07-11 11:00:00.0  gsvc 1 2 x - Incoming session request\n");
        // The lines at 10:00 and 10:02 are one connection and the close at 10:20 gives 20 minutes;
        // the request at 11:00 starts a second connection with no end.
        Assert.Equal(2, ad.Count);
        Assert.Equal(TimeSpan.FromMinutes(20), ad[0].Length);
        // The address comes from the "Logged in from" line, without its port.
        Assert.Equal("203.0.113.9", ad[0].From);
        Assert.Null(ad[1].EndUtc);

        // RustDesk: a close ends the connection opened last, with the log's offset applied.
        var rd = RemoteHistory.ParseRustDesk(
            "[2026-07-11 05:00:00.000 +01:00] Connection opened from 198.51.100.7:21118\n" +
            "[2026-07-11 05:10:00.000 +01:00] Connection opened from 198.51.100.8:21118\n" +
            "[2026-07-11 05:15:00.000 +01:00] Connection closed\n");
        // 05:00 at +01:00 is 04:00 UTC; this first connection stays open because the close went to
        // the one opened last.
        Assert.Equal(new DateTime(2026, 7, 11, 4, 0, 0), rd[0].StartUtc);
        Assert.Null(rd[0].EndUtc);
        // The second connection runs from 05:10 to 05:15, 5 minutes.
        Assert.Equal(TimeSpan.FromMinutes(5), rd[1].Length);
    }
}
