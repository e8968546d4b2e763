using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace ScamCheckPro {
/// <summary>
/// Validation for the update state handed to the admin step, which moves files
/// and launches the new copy. The admin step must distrust it like any other
/// boundary input: accept a new copy ONLY when it is provably a ScamCheckPro
/// copy that sits inside a trusted root.
/// </summary>
internal static class UpdateGuard {
    /// <summary>
    /// Resolves ".." and relative parts and trims trailing separators, so "C:\A\" and "C:\A"
    /// compare alike.
    /// </summary>
    private static string Full(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');
    /// <summary>
    /// Adding a separator stops "C:\Prog" from matching "C:\Program Files". A root is never inside
    /// itself. Case is ignored.
    /// </summary>
    private static bool Inside(string path, string root)
        => Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public static bool IsValidVersion(string? v) {
        // The length is capped before the regex. "1.1.7" and "2.0.0-beta1" pass; "../1" fails
        // because only digits, dots and one suffix are allowed.
        if (string.IsNullOrEmpty(v) || v.Length > 32) return false;
        // e.g. 1.1.7 / 2.0.0-beta1 - a bounded, non-traversal version token only.
        return Regex.IsMatch(v, @"^\d{1,4}(\.\d{1,5}){1,3}(-[A-Za-z0-9]{1,12})?$");
    }

    /// <summary>A staged build under the given stage root.</summary>
    public static bool IsTrustedStaging(string? staging, string? stagingRoot) {
        try {
            if (string.IsNullOrWhiteSpace(staging) || string.IsNullOrWhiteSpace(stagingRoot)) return false;
            // The staged folder must hold ScamCheckPro.exe directly.
            return Inside(staging, stagingRoot) && File.Exists(Path.Combine(Full(staging), "ScamCheckPro.exe"));
        } catch { return false; }
    }

    /// <summary>The current install: exists, carries our payload, and is inside a Program Files root.</summary>
    public static bool IsTrustedInstall(string? install, IEnumerable<string?> programFilesRoots) {
        try {
            if (string.IsNullOrWhiteSpace(install)) return false;
            if (!File.Exists(Path.Combine(Full(install), "ScamCheckPro.exe"))) return false;
            // Blank roots are skipped. Any path exception above rejects the install.
            return programFilesRoots.Any(r => !string.IsNullOrWhiteSpace(r) && Inside(install, r!));
        } catch { return false; }
    }

    /// <summary>Both Program Files roots, for the check above.</summary>
    public static IEnumerable<string?> ProgramFilesRoots() => new[] {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
}
}
