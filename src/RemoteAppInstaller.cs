using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ScamCheckPro;

/// <summary>
/// Installs the remote support app: downloads its MSI over https into the
/// user's local app data, checks that what came down is an installer (and its
/// signature when the config asks for it), and hands it to the Windows
/// installer.
/// </summary>
internal static class RemoteAppInstaller
{
    /// <summary>
    /// When set, this replaces the local app data download folder completely.
    /// </summary>
    internal static string? FolderOverride;
    internal static string Folder => FolderOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScamCheckPro", "Download");

    /// <summary>Already installed? True when the configured launch path points at an existing file.</summary>
    public static bool IsInstalled(AppConfig cfg)
    {
        try
        {
            // Launch values containing "://" are treated as addresses and are not checked on disk,
            // so they never count as installed.
            var launchPath = cfg.RemoteSupportLaunchUrl ?? "";
            if (launchPath.Length > 0 && !launchPath.Contains("://"))
            {
                if (File.Exists(launchPath)) return true;
                // Also look for the same folder and file under each Program Files folder.
                var f = Path.GetFileName(launchPath);
                // Only the last folder name and the file name are reused. For example, a path
                // ending in "\Tool\tool.exe" is also looked for as
                // "<ProgramFiles(x86)>\Tool\tool.exe".
                foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)") })
                {
                    if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(f)) continue;
                    var parent = Path.GetFileName(Path.GetDirectoryName(launchPath) ?? "");
                    if (parent.Length > 0 && File.Exists(Path.Combine(root, parent, f))) return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>Only https to drasanex.com or one of its subdomains, no userinfo.</summary>
    public static bool UrlAllowed(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Anything other than https, or an address carrying a user name or password, is refused.
        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) return false;
        var h = uri.Host.ToLowerInvariant();
        // The leading dot in the suffix means a host that only ends in the same letters, with no
        // dot before them, doesn't pass.
        return h == "drasanex.com" || h.EndsWith(".drasanex.com");
    }

    /// <summary>What a downloaded MSI starts with: OLE compound-file header.</summary>
    public static bool LooksLikeMsi(byte[] head)
    {
        // Arrays shorter than 8 bytes return false instead of throwing.
        return head.Length >= 8
            && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0
            && head[4] == 0xA1 && head[5] == 0xB1 && head[6] == 0x1A && head[7] == 0xE1;
    }

    /// <summary>
    /// One client is shared by all downloads rather than created per call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Downloads the MSI to AppData, checks what came down is an installer (and
    /// its digital signature when the config asks for it), and returns its path,
    /// or null with a sentence for the person. A non-installer or unsigned file
    /// is deleted, never left to run.
    /// </summary>
    public static async Task<(string? msiPath, string error)> DownloadAsync(AppConfig cfg)
    {
        try
        {
            if (!UrlAllowed(cfg.RemoteSupportDownloadUrl))
                return (null, "The download address isn't set up correctly on this computer.");
            Directory.CreateDirectory(Folder);
            var name = string.IsNullOrWhiteSpace(cfg.RemoteSupportInstallerName)
                ? "BrimeTec-Setup.msi" : Path.GetFileName(cfg.RemoteSupportInstallerName);
            var file = Path.Combine(Folder, name);
            // An older copy is removed first so a failed download doesn't leave a previous file
            // behind.
            try { if (File.Exists(file)) File.Delete(file); } catch { }

            // Reading headers first lets the status, the final address and the size be checked
            // before any body is stored.
            using (var resp = await Http.GetAsync(cfg.RemoteSupportDownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resp.IsSuccessStatusCode)
                    return (null, "The download didn't start (the server said " + (int)resp.StatusCode + ").");
                // This rechecks the address after redirects, so a redirect off the allowed domain
                // is refused.
                if (!UrlAllowed(resp.RequestMessage?.RequestUri?.ToString()))
                    return (null, "The download was sent somewhere unexpected, so it was stopped.");
                var len = resp.Content.Headers.ContentLength;
                // The ceiling applies only when the server states a length.
                if (len.HasValue && len.Value > 300_000_000)  // 300 MB sanity ceiling
                    return (null, "The file was much bigger than expected, so it was stopped.");
                using var net = await resp.Content.ReadAsStreamAsync();
                using var fs = File.Create(file);
                await net.CopyToAsync(fs);
            }

            var size = new FileInfo(file).Length;
            var head = new byte[8];
            using (var fs = File.OpenRead(file)) _ = fs.Read(head, 0, 8);
            // Files under 100,000 bytes are refused as well as files without the header.
            if (size < 100_000 || !LooksLikeMsi(head))
            {
                try { File.Delete(file); } catch { }
                return (null, "What was downloaded wasn't an installer, so it wasn't run.");
            }
            // The signature is checked only when the config asks for it.
            if (cfg.RemoteSupportRequireSignature)
            {
                var sig = Signature.Check(file);
                if (!sig.IsValid)
                {
                    Log.Warn("Remote app installer has no valid signature (" + sig.State + "); not run.");
                    try { File.Delete(file); } catch { }
                    return (null, "The installer's digital signature couldn't be checked, so it wasn't run.");
                }
            }
            // An empty error string means success.
            return (file, "");
        }
        catch (Exception ex)
        {
            Log.Error("remote app download: " + ex.Message);
            return (null, "The download didn't finish. Check that you're online and try again.");
        }
    }

    /// <summary>Runs the MSI with the Windows installer (msiexec /i file) and waits for it to finish.</summary>
    public static async Task RunInstallerAsync(string msi)
    {
        try
        {
            // The path is quoted so folders with spaces reach msiexec as one argument.
            var psi = new ProcessStartInfo("msiexec.exe", "/i \"" + msi + "\"") { UseShellExecute = true };
            using var p = Process.Start(psi);
            // Start can return null, and then nothing is awaited. Errors are only logged, so the
            // caller can't tell whether the install finished.
            if (p != null) await p.WaitForExitAsync();
        }
        catch (Exception ex) { Log.Error("remote app install: " + ex.Message); }
    }
}
