/*
 * Finds the current user's Downloads folder through the Windows shell, and uses the profile's
 * Downloads subfolder when the shell call fails or throws.
 */
using System.Runtime.InteropServices;

namespace ScamCheckPro;

internal static class KnownFolders
{
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, nint token, out nint path);

    /// <summary>The user's Downloads folder, falling back to the profile's "Downloads" subfolder.</summary>
    public static string Downloads()
    {
        try
        {
            // A zero result is S_OK; the shell allocates the string, and the finally frees it with
            // FreeCoTaskMem even if the conversion throws.
            if (SHGetKnownFolderPath(DownloadsId, 0u, IntPtr.Zero, out var raw) == 0)
            {
                try { return Marshal.PtrToStringUni(raw) ?? ""; }
                finally { Marshal.FreeCoTaskMem(raw); }
            }
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
