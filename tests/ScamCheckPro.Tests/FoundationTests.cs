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
}
