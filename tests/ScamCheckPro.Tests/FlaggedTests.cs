/*
 * Creates real entries: uninstall keys, a Run value, a browser profile and a file in Downloads. It
 * then calls FlaggedApps.Collect, checks the row's group, severity and labels, and runs its Fix,
 * Undo or the allow list before collecting again to see the change. Each test removes what it
 * created in a finally block.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ScamCheckPro.Tests;

/// <summary>The Flagged programs tab: FlaggedApps.Collect's rows and what their buttons change.</summary>
public class FlaggedTests
{
    /// <summary>
    /// The trailing backslash lets a key name be appended directly.
    /// </summary>
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>
    /// Adds an uninstall entry with an empty Publisher, so only the display name can match.
    /// </summary>
    static void Program(string key, string name, string uninstall = "")
    {
        using var k = Registry.LocalMachine.CreateSubKey(Uninstall + key);
        k.SetValue("DisplayName", name);
        k.SetValue("Publisher", "");
        k.SetValue("UninstallString", uninstall);
    }

    static FlagItem Row(AppConfig cfg, string name) => FlaggedApps.Collect(cfg).Single(f => f.Name == name);

    [Fact]
    public void RemoteToolInstalledIsAProgramsRowAndAllowMovesItToAllowed()
    {
        var cfg = AppConfig.Load();
        // The display name maps to a row named after the catalogue tool, while Programs keeps the
        // installed display name.
        Program("scp-test-teamviewer", "TeamViewer Host");
        try
        {
            var row = Row(cfg, "TeamViewer");
            Assert.Equal(FlagGroups.Programs, FlagGroups.Of(row.Kind));
            Assert.Equal(Health.Problem, row.Severity);
            Assert.True(row.IsRemote);
            Assert.False(row.Allowed);
            Assert.Contains("teamviewer", row.Tokens!);
            Assert.Equal(new[] { "TeamViewer Host" }, row.Programs);

            // What the tab's Allow this app does without the tray.
            IgnoreStore.Allow(row.Tokens!);
            // Allow and Disallow take the row's tokens and change Allowed on the next Collect.
            Assert.True(Row(cfg, "TeamViewer").Allowed);
            IgnoreStore.Disallow(row.Tokens!);
            Assert.False(Row(cfg, "TeamViewer").Allowed);
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "scp-test-teamviewer", false); }
    }

    [Fact]
    public void RunKeyEntryStartsWithWindowsAndTurnOffThenUndoSetStartupApproved()
    {
        var cfg = AppConfig.Load();
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        // A hidden command with an encoded argument, which the test expects to be rated a Problem.
        using (var k = Registry.CurrentUser.CreateSubKey(run))
            k.SetValue("ScpTestUpdater", "powershell -w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQA");
        // Returns the first byte of the StartupApproved value, or null if the key or value is
        // missing. The test expects 3 after Turn off and 2 after Undo.
        byte? First() { using var a = Registry.CurrentUser.OpenSubKey(approved); return (a?.GetValue("ScpTestUpdater") as byte[])?[0]; }
        try
        {
            var row = Row(cfg, "ScpTestUpdater");
            Assert.Equal(FlagGroups.StartUp, FlagGroups.Of(row.Kind));
            Assert.Equal(Health.Problem, row.Severity);
            Assert.Equal("Turn off", row.FixLabel);

            Assert.StartsWith("Done", row.Fix!());
            Assert.Equal((byte)3, First());
            var off = Row(cfg, "ScpTestUpdater");
            // Once turned off, the entry stays in the StartUp group with Kind "Turned off", counts
            // as allowed and offers an Undo.
            Assert.Equal("Turned off", off.Kind);
            Assert.Equal(FlagGroups.StartUp, FlagGroups.Of(off.Kind));
            Assert.True(off.Allowed);
            Assert.NotNull(off.UndoLabel);

            off.Undo!();
            // Undo writes 2, and the row is no longer allowed.
            Assert.Equal((byte)2, First());
            Assert.False(Row(cfg, "ScpTestUpdater").Allowed);
        }
        finally
        {
            // CreateSubKey does not throw when the key is missing, and DeleteValue with false
            // ignores a missing value.
            using (var k = Registry.CurrentUser.CreateSubKey(run)) k.DeleteValue("ScpTestUpdater", false);
            using (var a = Registry.CurrentUser.CreateSubKey(approved)) a.DeleteValue("ScpTestUpdater", false);
        }
    }

    [Fact]
    public void JunkExtensionIsAnExtensionsRowAndDisablingItLeavesAnUndo()
    {
        var cfg = AppConfig.Load();
        // 32 letters a–p, the shape of a browser extension id.
        const string id = "abcdefghijklmnopabcdefghijklmnop";
        var dir = Profile(new JsonObject
        {
            ["extensions"] = new JsonObject { ["settings"] = new JsonObject
            {
                [id] = new JsonObject
                {
                    ["location"] = 1, ["from_webstore"] = true, ["state"] = 1,
                    ["manifest"] = new JsonObject { ["name"] = "OneLaunch Search Helper" },
                },
            } },
        });
        try
        {
            // Before blocking, the row name is "<browser> extension: <name>".
            var row = Row(cfg, "Google Chrome extension: OneLaunch Search Helper");
            Assert.Equal(FlagGroups.Extensions, FlagGroups.Of(row.Kind));
            Assert.Equal(Health.Problem, row.Severity);
            Assert.Equal("Disable extension", row.FixLabel);

            // Success means the Fix's message has no "couldn't" and the id is in the user block
            // list.
            Assert.DoesNotContain("couldn't", row.Fix!());
            Assert.True(ExtensionBlock.UserBlocked().ContainsKey(id));
            // After blocking, the original row is gone. A row named only by the extension name
            // takes its place in the Extensions group, marked allowed.
            var rows = FlaggedApps.Collect(cfg);
            Assert.DoesNotContain(rows, f => f.Name == row.Name);
            var off = rows.Single(f => f.Name == "OneLaunch Search Helper");
            Assert.Equal(FlagGroups.Extensions, FlagGroups.Of(off.Kind));
            Assert.True(off.Allowed);

            // Undo removes the id from the block list.
            off.Undo!();
            Assert.False(ExtensionBlock.UserBlocked().ContainsKey(id));
        }
        finally { Directory.Delete(dir, true); ExtensionBlock.SetUserBlock(cfg, id, "", false); }
    }

    /// <summary>A Chrome "Default" profile with these Preferences, where the browser keeps it on Mono.</summary>
    internal static string Profile(JsonObject prefs)
    {
        // Writes Default/Preferences under the local app data browser folder and returns the User
        // Data root, which callers delete whole. Any existing Preferences file is overwritten.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data");
        var dir = Path.Combine(root, "Default");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "Preferences"), prefs.ToJsonString());
        return root;
    }

    [Fact]
    public void InstallerLeftInDownloadsIsAFilesRowThatCanBeDeleted()
    {
        var cfg = AppConfig.Load();
        var dir = KnownFolders.Downloads();
        // Downloads must resolve under the test home, so no real downloads folder is touched.
        Assert.StartsWith("/tmp/scp-tests-home/", dir);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "rustdesk-1.2.3-x86_64.exe");
        // The two bytes MZ, the start of a Windows executable header, in a file named like a
        // remote tool's installer.
        File.WriteAllText(file, "MZ");
        // The photo must not become a Files row: only the installer counts.
        var photo = Path.Combine(dir, "holiday.jpg");
        File.WriteAllText(photo, "");
        try
        {
            var rows = FlaggedApps.Collect(cfg).Where(f => FlagGroups.Of(f.Kind) == FlagGroups.Files).ToList();
            var row = Assert.Single(rows);
            Assert.Equal("rustdesk-1.2.3-x86_64.exe", row.Name);
            Assert.Equal(Health.Problem, row.Severity);

            // Fix deletes the file.
            row.Fix!();
            Assert.False(File.Exists(file));
        }
        finally { File.Delete(file); File.Delete(photo); }
    }

    [Fact]
    public void ProgramRemovalRemovesAProgramWhoseNameCarriesATrademarkSign()
    {
        var cfg = AppConfig.Load();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the repository's stubs/bin first on PATH (':' is the Unix separator), so commands
        // run by the removal are found there first.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Repo, "stubs", "bin")) + ":" + path);
        Program("scp-test-splashtop", "Splashtop™ Streamer");
        // Makes sure an earlier Allow does not mark this tool as allowed.
        IgnoreStore.Disallow(["splashtop"]);
        // Finds the folder that backs this registry key on disk under MONO_REGISTRY_PATH, so the
        // uninstall command can delete it.
        var key = Directory.GetDirectories(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")!, "scp-test-splashtop", SearchOption.AllDirectories).Single();
        // The stand-in uninstaller takes the entry off, as a real one does.
        using (var k = Registry.LocalMachine.CreateSubKey(Uninstall + "scp-test-splashtop"))
            k.SetValue("UninstallString", "rm -r '" + key + "'");
        try
        {
            var names = Row(cfg, "Splashtop").Programs!;
            // The trademark sign is dropped from the listed name.
            Assert.Equal(new[] { "Splashtop Streamer" }, names);
            Assert.Equal(names, ProgramRemoval.StillInstalled(names));

            // RemoveFlagged returns the names it removed. Afterwards StillInstalled finds none of
            // them.
            Assert.Equal(names, ProgramRemoval.RemoveFlagged(cfg, names));
            Assert.Empty(ProgramRemoval.StillInstalled(names));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "scp-test-splashtop", false);
        }
    }

    /// <summary>
    /// Walks up from the test binaries folder to the first folder that contains "stubs".
    /// </summary>
    static string Repo
    {
        get
        {
            var d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d)!;
            return d;
        }
    }

    /// <summary>
    /// Each Kind text that Collect uses belongs to exactly one group.
    /// </summary>
    [Theory]
    [InlineData("Remote-control program", FlagGroups.Programs)]
    [InlineData("Unwanted web browser", FlagGroups.Programs)]
    [InlineData("Unwanted program", FlagGroups.Programs)]
    [InlineData("Starts with Windows", FlagGroups.StartUp)]
    [InlineData("Turned off", FlagGroups.StartUp)]
    [InlineData("Browser extension", FlagGroups.Extensions)]
    [InlineData("Disabled browser extension", FlagGroups.Extensions)]
    [InlineData("Web browser", FlagGroups.BrowserSettings)]
    [InlineData("Left in your downloads folder", FlagGroups.Files)]
    public void CollectsKindsLandInTheirGroups(string kind, string group) => Assert.Equal(group, FlagGroups.Of(kind));
}
