using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScamCheckPro;

/// <summary>
/// Remote-access programs someone deliberately installed because their own software supplier asked
/// them to, as described in the configuration.
/// </summary>
internal static class SanctionedSupport
{
    /// <summary>The folder of a configured launch path (when it is not a URL), plus every configured
    /// support folder.</summary>
    public static IEnumerable<string> Folders(AppConfig cfg)
    {
        // Collected first, then de-duplicated on return.
        var folders = new List<string>();
        try
        {
            // A value containing "://" is a URL and gives no folder.
            if (!string.IsNullOrWhiteSpace(cfg.RemoteSupportLaunchUrl) &&
                !cfg.RemoteSupportLaunchUrl!.Contains("://"))
            {
                var dir = Path.GetDirectoryName(cfg.RemoteSupportLaunchUrl);
                // Folders of 3 characters or fewer are dropped. A launcher at "C:\x.exe" gives
                // "C:\" and would otherwise sanction the whole drive.
                if (dir != null && dir.Length > 3) folders.Add(dir);
            }
        }
        catch { /* a malformed path must never fail the check */ }
        // A null list is allowed, and blank entries are dropped.
        if (cfg.RemoteSupportFolders != null)
            folders.AddRange(cfg.RemoteSupportFolders.Where(f => !string.IsNullOrWhiteSpace(f)));
        return folders.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Does the name match one of the configured support process names (case-insensitive,
    /// normalized)?</summary>
    public static bool NameMatches(AppConfig cfg, string name)
    {
        var n = ProcInfo.NormalizeName(name);
        // An empty normalized name never matches, so a blank configured entry can't match a blank
        // name.
        return n.Length > 0 && (cfg.RemoteSupportProcessNames ?? new List<string>()).Any(x => ProcInfo.NormalizeName(x) == n);
    }

    /// <summary>A file under one of the sanctioned folders, or a file whose name matches one of the
    /// configured process names AND whose valid signature's signer contains the configured
    /// publisher.</summary>
    public static bool IsTrustedFile(AppConfig cfg, string? name, string? path)
    {
        // Without a path nothing is trusted, even when the name matches.
        if (string.IsNullOrEmpty(path)) return false;
        // A file under a sanctioned folder needs no signature.
        if (Folders(cfg).Any(f => ProcInfo.IsUnder(path!, f))) return true;
        // The name rule only applies with a publisher configured. A matching name alone is never
        // enough.
        if (NameMatches(cfg, name!) && !string.IsNullOrWhiteSpace(cfg.RemoteSupportPublisher))
        {
            var sig = Signature.Check(path);
            // The signature must be valid, and the signer only has to contain the publisher,
            // case-insensitively.
            return sig.IsValid && sig.Signer.Contains(cfg.RemoteSupportPublisher, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>A process whose own file is trusted, or whose parent process's file is trusted.</summary>
    public static bool IsTrustedProcess(AppConfig cfg, int pid, string? name, string? path, int parentPid = -1)
    {
        if (IsTrustedFile(cfg, name, path)) return true;
        try
        {
            // A caller that already knows the parent passes it to skip the lookup; -1 means query
            // it.
            var parent = parentPid >= 0 ? parentPid : ProcInfo.ParentOf(pid);
            // Parent ids 0 to 4 are the Windows idle and System processes and are skipped. So is a
            // process reported as its own parent.
            if (parent > 4 && parent != pid)
            {
                var parentPath = ProcInfo.ImagePath(parent);
                // The parent's name comes from its image file name, so the name and signature rule
                // can apply to it too. Only one level up is checked.
                if (parentPath != null && IsTrustedFile(cfg, Path.GetFileNameWithoutExtension(parentPath), parentPath)) return true;
            }
        }
        catch { /* a failed process query must never fail the check */ }
        return false;
    }
}
