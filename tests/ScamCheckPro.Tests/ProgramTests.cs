/*
 * Copies the build once into a scratch app folder with an empty config and runs the exe under mono
 * as a child process, checking exit codes and the files it writes. Other tests call the program's
 * static helpers directly, and one runs the tray context on the test thread and exits through its
 * menu. InstallWatchTests checks installer recognition by file name and the warning raised when an
 * installer lands in Downloads.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;

namespace ScamCheckPro.Tests;

/// <summary>
/// The program's switches, run as a person or the installer runs them: the built exe under Mono,
/// from a copy of its folder in scratch (so that a switch that writes config.json writes that
/// copy), with the scratch folders that the test run's environment names.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Lazy does the copy once per run, shared by every test. Writing config.json as "{}" replaces
    /// the shipped config, so switches that save start from an empty file.
    /// </summary>
    private static readonly Lazy<string> App = new(() =>
    {
        var dir = Path.Combine(Scratch.Root, "app");
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        File.WriteAllText(Path.Combine(dir, "config.json"), "{}");
        return Path.Combine(dir, "ScamCheckPro.exe");
    });

    private static int Run(params string[] args)
    {
        // Each argument is wrapped in quotes. Returns the exit code and fails after 120 s.
        var psi = new ProcessStartInfo("mono", "\"" + App.Value + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false };
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(120_000), "the program did not finish: " + string.Join(" ", args));
        return p.ExitCode;
    }

    [Fact]
    public void AStagedCopyOfTheBuildPassesItsTestRunAndOneWithoutItsExeIsRefused()
    {
        var staged = Path.GetDirectoryName(App.Value)!;
        Assert.True(UpdateSelfTest.Runs(staged, out var why), why);
        var files = Directory.GetFiles(staged).Select(Path.GetFileName).Where(n => n != "ScamCheckPro.exe").ToList();
        // Missing takes an exists-predicate over file names. With the exe left out, it returns
        // just that name.
        Assert.Equal(new[] { "ScamCheckPro.exe" }, UpdateSelfTest.Missing(files.Contains));
    }

    [Fact]
    public void ApplySettingsTakesRealSettingsIntoTheShippedConfigAndSkipsAMisspeltOne()
    {
        var project = Path.Combine(Scratch.Root, "project-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        // This test starts from the shipped config in the build folder, not the app copy.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "config.json"), Path.Combine(project, "config.json"));
        // The settings file has an App section with two real keys and one misspelt key.
        File.WriteAllText(Path.Combine(project, ReleaseTools.MySettingsFile),
            "{\"App\": {\"ReportUrl\": \"http://localhost:8081/report\", \"HelpServerUrl\": \"https://localhost:8443\", \"ReprotToken\": \"x\"}}");
        var output = Path.Combine(project, "out.json");
        Assert.Equal(0, Run("--apply-settings", project, output));
        var cfg = JsonNode.Parse(File.ReadAllText(output))!;
        Assert.Equal("http://localhost:8081/report", (string?)cfg["ReportUrl"]);
        Assert.Equal("https://localhost:8443", (string?)cfg["HelpServerUrl"]);
        // The misspelt key is dropped, and exactly one line of the result file names it with a
        // spelling hint.
        Assert.Null(cfg["ReprotToken"]);
        var skipped = File.ReadAllLines(Path.Combine(project, ReleaseTools.ResultFile)).Where(l => l.Contains("check the spelling"));
        Assert.Contains("\"ReprotToken\"", Assert.Single(skipped));
    }

    [Fact]
    public void APushedConfigKeepsThisPcsOwnSettingsFromAHandEditedConfig()
    {
        var pushed = System.Text.Encoding.UTF8.GetBytes("{\"BusinessName\": \"Fleet Techs\", \"GuardianEmail\": \"\"}");
        // The local file has a comment and a trailing comma. Its non-empty GuardianEmail wins over
        // the pushed empty one, while BusinessName comes from the pushed file.
        var local = System.Text.Encoding.UTF8.GetBytes("{\n  // added by hand\n  \"GuardianEmail\": \"daughter@example.com\",\n}");
        var merged = JsonNode.Parse(UpdateService.MergePreservingLocal(pushed, local))!;
        Assert.Equal("Fleet Techs", (string?)merged["BusinessName"]);
        Assert.Equal("daughter@example.com", (string?)merged["GuardianEmail"]);
    }

    [Fact]
    public void ReleaseKeysSignAFileThatVerifiesAndATamperedOneDoesNot()
    {
        var dir = Path.Combine(Scratch.Root, "keys-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Run("--gen-update-keys", dir));
        Assert.Equal(2, Run("--gen-update-keys", dir));   // an existing key pair is never replaced
        var file = Path.Combine(dir, "manifest.json");
        File.WriteAllText(file, "{\"AppVersion\":\"9.9.9\"}");
        // Writes the signature next to the file as file + ".sig".
        Assert.Equal(0, Run("--sign-file", file, Path.Combine(dir, "private.pem")));

        var pem = File.ReadAllText(Path.Combine(dir, "public.pem"));
        using (var rsa = System.Security.Cryptography.RSA.Create())
        {
            rsa.ImportFromPem(pem.AsSpan());
            Assert.Equal(3072, rsa.KeySize);
        }
        var sig = File.ReadAllBytes(file + ".sig");
        Assert.True(Crypto.VerifyRsaSha256(File.ReadAllBytes(file), sig, pem));
        // Changing a single character makes the same signature fail.
        Assert.False(Crypto.VerifyRsaSha256(System.Text.Encoding.UTF8.GetBytes("{\"AppVersion\":\"9.9.8\"}"), sig, pem));
        // The config line that the key tool writes holds the same key.
        var line = File.ReadAllText(Path.Combine(dir, "public-key-for-config.txt"));
        // The config line holds the PEM with each newline written as a literal \n; CRLF is
        // normalised first.
        Assert.Contains(pem.Replace("\r\n", "\n").Replace("\n", "\\n"), line);
    }

    [Fact]
    public void TurningAProtectionOffWithNoPinSetSavesIt()
    {
        // No PIN is set in the test environment, so the switch needs none and exits 0.
        Assert.False(TechPin.IsSet);
        Assert.Equal(0, Run("--set-protection", "email", "off"));
        Assert.False(ProtectionSettings.Load()["email"]);
        Assert.Equal(0, Run("--set-protection", "email", "on"));
        Assert.True(ProtectionSettings.Load()["email"]);
    }

    [Fact]
    public void AlertEmailAddThenRemove()
    {
        Assert.Equal(0, Run("--alert-email", "add", "daughter@example.com"));
        Assert.Contains("daughter@example.com", AlertEmails.Addresses());
        // An invalid address gives exit code 1.
        Assert.Equal(1, Run("--alert-email", "add", "not-an-address"));
        Assert.Equal(0, Run("--alert-email", "remove", "daughter@example.com"));
        Assert.DoesNotContain("daughter@example.com", AlertEmails.Addresses());
    }

    [Fact]
    public void SetKeyWithNoCodeServerIsUnreachableAndStillSavesTheKey()
    {
        // Exit code 3 both times. With --keep-if-bad, config.json has no LicenseKey. Without it,
        // the key is written and EnforceLicense is set to true.
        Assert.Equal(3, Run("--set-key", "ABCD-1234", "--keep-if-bad"));
        Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(App.Value)!, "config.json")))!["LicenseKey"]);
        Assert.Equal(3, Run("--set-key", "ABCD-1234"));
        var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(App.Value)!, "config.json")))!;
        Assert.Equal("ABCD-1234", (string?)cfg["LicenseKey"]);
        Assert.True((bool)cfg["EnforceLicense"]!);
    }

    [Fact]
    public void TrayComesUpAndItsMenusExitClosesIt()
    {
        // Deleting the flag first means its presence afterwards proves the exit wrote it.
        File.Delete(AutoStart.ExitedFlag);
        var ctx = new TrayContext();
        // _tray is private and read by reflection to reach the menu's Exit item.
        var tray = (NotifyIcon)typeof(TrayContext).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ctx)!;
        var exit = tray.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith("Exit"));
        bool up = false;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // A Windows Forms timer ticks on this thread every 250 ms, and it keeps ticking inside a
        // modal dialog's loop. That lets a later tick click Yes on the question the Exit click
        // opens.
        var t = new System.Windows.Forms.Timer { Interval = 250 };
        t.Tick += (_, _) =>
        {
            // Up: its link answers, as a second start or the watchdog would ask it.
            if (!up && SelfProcess.TrayRunning()) { up = true; BeginInvokeLater(exit.PerformClick); return; }
            // The "turn protection off?" question is answered Yes.
            var yes = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.Cast<Control>())
                .OfType<Button>().FirstOrDefault(b => b.Visible && b.Text.Replace("&", "") == "Yes");
            // Buttons are searched only one level down in each open form. The & of a mnemonic is
            // removed before the text is compared.
            yes?.PerformClick();
            // After 60 s the loop is ended anyway, and the asserts below fail.
            if (DateTime.UtcNow > deadline) { t.Stop(); ctx.ExitThread(); }
        };
        t.Start();
        // Blocks until the context exits, through the Exit menu or ExitThread.
        Application.Run(ctx);
        t.Dispose();
        Assert.True(up);
        Assert.True(File.Exists(AutoStart.ExitedFlag));
    }

    /// <summary>
    /// A one-shot 50 ms timer stops and disposes itself before running a, so the action never runs
    /// twice.
    /// </summary>
    private static void BeginInvokeLater(Action a)
    {
        var once = new System.Windows.Forms.Timer { Interval = 50 };
        once.Tick += (_, _) => { once.Stop(); once.Dispose(); a(); };
        once.Start();
    }
}

public class InstallWatchTests
{
    [Fact]
    public void ABlockedToolsInstallerIsRecognisedAndOthersAreNot()
    {
        var cfg = AppConfig.Load();
        var none = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A " (1)" download-copy suffix and an .msi installer are both recognised. A non-installer
        // extension gives null, and so does a tool in the allowed set passed as the second
        // argument.
        Assert.Equal("AnyDesk", InstallWatch.ToolOf(cfg, none, "/x/AnyDesk_Setup (1).exe"));
        Assert.Equal("TeamViewer", InstallWatch.ToolOf(cfg, none, "/x/TeamViewer_Setup_x64.msi"));
        Assert.Null(InstallWatch.ToolOf(cfg, none, "/x/holiday-photos.zip"));
        Assert.Null(InstallWatch.ToolOf(cfg, none, "/x/AnyDesk-notes.txt"));   // not an installer
        Assert.Null(InstallWatch.ToolOf(cfg, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "anydesk" }, "/x/AnyDesk.exe"));
    }

    [Fact]
    public void AnInstallerDroppedIntoDownloadsRaisesTheWarning()
    {
        var downloads = KnownFolders.Downloads();
        Directory.CreateDirectory(downloads);
        using var ui = new Form();
        _ = ui.Handle;
        // Makes sure the tool is not allowed, so a warning is expected.
        IgnoreStore.Disallow(new[] { "anydesk" });
        using var watch = new InstallWatch(AppConfig.Load(), ui);
        // A random suffix keeps each run's file name unique.
        var file = Path.Combine(downloads, "anydesk-" + Guid.NewGuid().ToString("N")[..6] + ".exe");
        File.WriteAllText(file, "MZ");
        Form? warning = null;
        var until = DateTime.UtcNow.AddSeconds(20);
        // Polls for up to 20 s, handling messages so the watcher's warning can open on this
        // thread.
        while (warning == null && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(50);
            warning = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("Risky program downloaded"));
        }
        Assert.NotNull(warning);
        // The file is deleted once the warning is found, and the label check follows.
        File.Delete(file);
        Assert.Contains(All(warning!).OfType<Label>(), l => l.Text == "This is the installer for AnyDesk");
        warning!.Close();
    }

    /// <summary>
    /// Same depth-first walk of all descendant controls as in CheckTests.
    /// </summary>
    private static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}
