using System.Diagnostics;
using System.IO.Pipes;

namespace ScamCheckPro;

/// <summary>Runs of this program's own exe: elevation checks, the tray's presence, and child runs.</summary>
internal static class SelfProcess
{
    public static bool IsAdministrator() => ProcInfo.IsElevated();

    /// <summary>
    /// True when the protection tray is running: its link (TrayLink, which only the tray starts)
    /// answers. Unlike the single-instance mutex, this also works where a named mutex is not shared
    /// between processes (Mono).
    /// </summary>
    public static bool TrayRunning()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", TrayLink.PipeName(), PipeDirection.InOut);
            pipe.Connect(300);
            // An empty frame, which the link refuses with a one-line answer: read it so that the
            // link's side of the call ends normally.
            pipe.Write(new[] { (byte)'\n' }, 0, 1);
            pipe.Flush();
            Task.Run(() => pipe.ReadByte()).Wait(1000);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs this program (an empty exe) or another to completion. An elevated request whose
    /// arguments are one of the tray link's known shapes is handed to the running tray first; the
    /// one-time elevation path is taken only when no tray answers.
    /// </summary>
    public static void RunAndWait(string exe, string args, bool elevated, bool hidden = false)
    {
        if (elevated && TrayLink.TryRoute(args, out _)) return;
        RunAndWaitCode(exe, args, elevated, hidden);
    }

    /// <summary>The child's exit code, or a negative number when it could not run.</summary>
    public static int RunAndWaitCode(string exe, string args, bool runAs, bool hidden = false)
    {
        try
        {
            if (string.IsNullOrEmpty(exe)) exe = Environment.ProcessPath ?? Application.ExecutablePath;
            var psi = new ProcessStartInfo(exe, args ?? "");
            // Asking for elevation needs the shell; an administrator already has it.
            if (runAs && !IsAdministrator()) { psi.UseShellExecute = true; psi.Verb = "runas"; }
            else psi.UseShellExecute = false;
            if (hidden) { psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden; }
            using var p = Process.Start(psi);
            if (p == null) return -1;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            Log.Warn("run " + Path.GetFileName(exe) + " " + args + ": " + ex.Message);
            return -1;
        }
    }
}
