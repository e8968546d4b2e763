/*
 * Wraps Windows process, file-version and window queries in small helpers that mostly report
 * failure as null, 0, -1, false, an empty string or an empty list. Process helpers open handles
 * with limited query access and close them in finally blocks. File helpers read version resources
 * to build text for matching names. Window helpers enumerate top-level windows and keep only
 * visible, uncloaked, reasonably sized ones, recording owner pid, bounds, topmost flag and title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ScamCheckPro;

internal static class ProcInfo
{
    /// <summary>
    /// The one access right used for every OpenProcess here; it is enough for the image-name and
    /// basic-information queries.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(int pid, out int session);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr h, int cls, ref PROCESS_BASIC_INFORMATION pbi, int len, out int ret);

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        /// <summary>
        /// Fields follow the native layout in order and are all pointer-sized, so Marshal.SizeOf
        /// matches on 32- and 64-bit; only InheritedFromUniqueProcessId is read.
        /// </summary>
        public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] private static extern int DwmGetInt(IntPtr h, int attr, out int v, int size);

    private delegate bool EnumProc(IntPtr h, IntPtr l);

    /// <summary>Full image path of a pid, or null.</summary>
    public static string? ImagePath(int pid)
    {
        // Pids 0 and 4 are the idle and System processes on Windows, which have no image file;
        // negative pids are rejected too.
        if (pid <= 4) return null;
        IntPtr h;
        // Where kernel32 is missing (Mono on Linux) the call throws, and there is no path to give.
        try { h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid); } catch { return null; }
        if (h == IntPtr.Zero) return null;
        try
        {
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, so ToString(0, size) cuts the result to the path itself.
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The image path of a process, retried briefly because a process launched moments before
    /// a query can present no path. Null means the path is unavailable.</summary>
    public static string? ImagePathWithRetry(int pid)
    {
        // At most three tries 60 ms apart, so a path that never appears costs about 180 ms before
        // null is returned.
        for (int i = 0; i < 3; i++)
        {
            var path = ImagePath(pid);
            if (!string.IsNullOrEmpty(path)) return path;
            Thread.Sleep(60);
        }
        return null;
    }

    public static bool IsElevated()
    {
        // Any failure reading the current identity is reported as not elevated.
        try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>The Windows session a process belongs to, or -1 if it cannot be read.</summary>
    public static int SessionOf(int pid) => ProcessIdToSessionId(pid, out var session) ? session : -1;

    /// <summary>Parent pid via NtQueryInformationProcess, 0 if unavailable.</summary>
    public static int ParentOf(int pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return 0;
        try
        {
            var pbi = new PROCESS_BASIC_INFORMATION();
            // Information class 0 is basic process information and status 0 is success; any other
            // status gives 0 as the parent.
            int status = NtQueryInformationProcess(h, 0, ref pbi, Marshal.SizeOf(pbi), out _);
            return status == 0 ? (int)pbi.InheritedFromUniqueProcessId : 0;
        }
        catch { return 0; }
        finally { CloseHandle(h); }
    }

    /// <summary>Description+company+product text for brand-matching. Lower-cased.</summary>
    public static string Describe(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        try
        {
            if (!File.Exists(path)) return "";
            var fvi = FileVersionInfo.GetVersionInfo(path);
            // Only non-blank fields are joined with spaces; a description "Remote Helper" with
            // product "Helper" and nothing else gives "remote helper helper".
            return string.Join(" ", new[] { fvi.FileDescription, fvi.CompanyName, fvi.ProductName, fvi.OriginalFilename }
                .Where(s => !string.IsNullOrWhiteSpace(s))).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>FileVersionInfo.CompanyName as stored in the file, or empty.</summary>
    public static string Company(string? path)
    {
        // Unlike Describe, the company name keeps its original case.
        try { return (!string.IsNullOrEmpty(path) && File.Exists(path)) ? (FileVersionInfo.GetVersionInfo(path).CompanyName ?? "") : ""; }
        catch { return ""; }
    }

    public static string NormalizeName(string? s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        // Lower-casing first means "Notepad.EXE " becomes "notepad"; only one trailing .exe is
        // removed.
        if (s.EndsWith(".exe")) s = s[..^4];
        return s;
    }

    public static bool IsUnder(string? path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            // The folder may contain environment variables; the appended backslash keeps C:\Tools
            // from matching C:\ToolsExtra\a.exe. The path itself is not expanded.
            var dir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder)).TrimEnd('\\') + "\\";
            return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public readonly record struct WinInfo(IntPtr Hwnd, int Pid, Rectangle Bounds, bool TopMost, string Title);

    public static List<WinInfo> VisibleWindows()
    {
        var res = new List<WinInfo>();
        try
        {
            EnumWindows((h, _) =>
            {
                try
                {
                    if (!IsWindowVisible(h)) return true;
                    // Attribute 14 is the DWM cloaked state; cloaked windows are skipped, and if
                    // the query fails the window is kept.
                    if (DwmGetInt(h, 14, out int cloaked, 4) == 0 && cloaked != 0) return true;
                    // Windows whose rectangle can't be read, or that are under 40 by 20 pixels,
                    // are skipped.
                    if (!Native.GetWindowRect(h, out var r) || r.Width < 40 || r.Height < 20) return true;
                    // Index -20 reads the extended style, and bit 0x8 there marks a topmost
                    // window.
                    bool top = (Native.GetWindowLongPtr(h, -20).ToInt64() & 0x8L) != 0;
                    res.Add(new WinInfo(h, Native.GetProcessId(h), Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom), top, Native.GetWindowTitle(h)));
                }
                catch { }
                // Returning true keeps enumeration going even when one window threw.
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return res;
    }

    /// <summary>
    /// Several windows of one process collapse into a single pid.
    /// </summary>
    public static HashSet<int> PidsWithVisibleWindows() =>
        VisibleWindows().Select(w => w.Pid).ToHashSet();
}
