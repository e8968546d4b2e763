using System.Linq;

namespace ScamCheckPro;

/// <summary>
/// Work out whether an executable is wrapped in a Microsoft Store package.
///
/// The path alone does not prove that. The package full name ends in an
/// _&lt;publisherId&gt;, which is compared with the publisher ids Microsoft uses.
/// </summary>
internal static class StorePackage
{
    /// <summary>Publisher ids Microsoft uses for its own packages.</summary>
    public static readonly HashSet<string> MicrosoftPublisherIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "8wekyb3d8bbwe",
        "cw5n1h2txyewy",
    };

    /// <summary>
    /// Folder is the package directory under WindowsApps; PublisherId is the suffix of
    /// the package full name; Alias is true when the path was seen under
    /// AppData\Local\Microsoft, where files are App execution aliases.
    /// </summary>
    public readonly record struct Info(string Folder, string PublisherId, bool Alias);

    /// <summary>Info when the path sits under a WindowsApps package folder, else null.</summary>
    public static Info? FromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Quotes are trimmed and '/' becomes '\', so "C:/Program Files/WindowsApps/..." matches
        // too.
        string full = path.Trim().Trim('"').Replace('/', '\\');

        // At any depth under a WindowsApps\&lt;package&gt;\ folder.
        int idx = full.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        string rest = full.Substring(idx + "\\WindowsApps\\".Length);
        int end = rest.IndexOf('\\');
        // end <= 0 means nothing follows the package folder, so only files inside it count.
        if (end <= 0) return null;

        string folder = rest.Substring(0, end);
        int us = folder.LastIndexOf('_');
        if (us < 0) return null;

        // The package full name ends in _&lt;publisherId&gt;, and the publisher id is 13
        // ASCII letters or digits. A folder without that shape is not a package full
        // name, so derive no identity from it.
        string pub = folder.Substring(us + 1);
        if (pub.Length != 13 || !pub.All(char.IsAsciiLetterOrDigit)) return null;

        // True for paths like ...\AppData\Local\Microsoft\WindowsApps\<package>\app.exe.
        bool alias = full.Substring(0, idx)
            .EndsWith("\\AppData\\Local\\Microsoft", StringComparison.OrdinalIgnoreCase);

        return new Info(folder, pub.ToLowerInvariant(), alias);
    }

    /// <summary>Belongs to one of Microsoft's own publishers.</summary>
    public static bool IsMicrosoft(Info info) => MicrosoftPublisherIds.Contains(info.PublisherId);

    /// <summary>
    /// Whether the file really is where it claims to be: a package file must lie under
    /// Program Files\WindowsApps, and an alias must be a reparse point under this user's
    /// AppData\Local\Microsoft\WindowsApps.
    /// </summary>
    public static bool Genuine(string path, Info info)
    {
        try
        {
            // GetFullPath resolves ".." segments before the prefix test, so a path that leaves
            // WindowsApps does not match.
            string full = Path.GetFullPath(path.Trim().Trim('"'));
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "WindowsApps") + "\\";

            if (!info.Alias)
                return full.StartsWith(store, StringComparison.OrdinalIgnoreCase);

            string aliases = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps") + "\\";
            if (!full.StartsWith(aliases, StringComparison.OrdinalIgnoreCase)) return false;

            // An alias must be a reparse point, so a plain copied file does not pass.
            var attrs = File.GetAttributes(full);
            return (attrs & FileAttributes.ReparsePoint) != 0;
        }
        catch { return false; }
    }
}
