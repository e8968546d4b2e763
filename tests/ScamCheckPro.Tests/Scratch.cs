using System.Runtime.CompilerServices;

// The tests share the program's data folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ScamCheckPro.Tests.TrayFirst", "ScamCheckPro.Tests")]

namespace ScamCheckPro.Tests;

/// <summary>
/// Points every folder the program writes (its data folders, Mono's registry, HOME) at one scratch
/// folder before any test runs, the way Windows' own ProgramData and LOCALAPPDATA variables do.
/// </summary>
internal static class Scratch
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "scp-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        foreach (var (name, sub) in new[] { ("ProgramData", "ProgramData"), ("LOCALAPPDATA", "LocalAppData"),
                                           ("MONO_REGISTRY_PATH", "registry"), ("HOME", "home"), ("XDG_DATA_HOME", "home/.local/share"),
                                           ("XDG_CONFIG_HOME", "home/.config") })
        {
            var dir = Path.Combine(Root, sub);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable(name, dir);
        }
    }
}

/// <summary>
/// The tray test runs first: under Mono, a tray started after other windows' message loops have
/// run on other threads may never leave its own loop.
/// </summary>
public sealed class TrayFirst : ITestCollectionOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains(nameof(ProgramTests)) ? 0 : 1);
}
