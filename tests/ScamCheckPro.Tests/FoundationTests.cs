namespace ScamCheckPro.Tests;

public class FoundationTests
{
    [Fact]
    public void LogFoldersFollowTheEnvironmentAndTheLogIsReadableWhileWritten()
    {
        Assert.Equal(Path.Combine(Scratch.Root, "ProgramData", "ScamCheckPro"), Log.Dir);
        Assert.Equal(Path.Combine(Scratch.Root, "LocalAppData", "ScamCheckPro"), Log.UserDir);

        Log.Init();
        Log.Warn("marker-" + nameof(LogFoldersFollowTheEnvironmentAndTheLogIsReadableWhileWritten));
        using var fs = new FileStream(Path.Combine(Log.Dir, "log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Assert.Contains("[WARN] marker-", new StreamReader(fs).ReadToEnd());
    }

    [Fact]
    public void AllowedToolsAreRecognisedByNameCatalogueAndDetails()
    {
        IgnoreStore.Allow(new[] { "AnyDesk" });
        try
        {
            var set = IgnoreStore.Load();
            Assert.True(IgnoreStore.IsIgnoredTool(set, "anydesk", null));
            // Another of the same catalogue tool's names: TeamViewer is not allowed, AnyDesk's product is.
            Assert.False(IgnoreStore.IsIgnoredTool(set, "teamviewer", null));
            Assert.True(IgnoreStore.IsIgnoredTool(set, "ad_helper", "anydesk software gmbh anydesk"));
            Assert.False(IgnoreStore.IsIgnoredTool(set, "ad_helper", "some other publisher"));
        }
        finally { IgnoreStore.Disallow(new[] { "anydesk" }); }
        Assert.False(IgnoreStore.IsIgnoredTool(IgnoreStore.Load(), "anydesk", null));
    }

    [Fact]
    public void SignaturesMadeWithTheReleaseKeysVerifyAndTamperedDataDoesNot()
    {
        var dir = Path.Combine(Scratch.Root, "keys-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, ReleaseTools.GenerateKeys(dir));
        var file = Path.Combine(dir, "manifest.json");
        File.WriteAllText(file, "{\"AppVersion\":\"9.9.9\"}");
        Assert.Equal(0, ReleaseTools.SignFile(file, Path.Combine(dir, "private.pem")));

        var pem = File.ReadAllText(Path.Combine(dir, "public.pem"));
        var sig = File.ReadAllBytes(file + ".sig");
        Assert.True(Crypto.VerifyRsaSha256(File.ReadAllBytes(file), sig, pem));
        Assert.False(Crypto.VerifyRsaSha256(System.Text.Encoding.UTF8.GetBytes("{\"AppVersion\":\"9.9.8\"}"), sig, pem));
    }

    [Fact]
    public void AnElevatedRunIsHandedToTheRunningTrayFirst()
    {
        string? asked = null;
        TrayLink.PinRequest = verb => { asked = verb; return 0; };
        using var link = new TrayLink();
        link.Start();
        Assert.True(SpinWait.SpinUntil(SelfProcess.TrayRunning, 5000));

        // No exe exists at this path: only the tray's answer can do the work.
        SelfProcess.RunAndWait(Path.Combine(Scratch.Root, "missing.exe"), "--pin set", true);
        Assert.Equal("set", asked);
    }
}
