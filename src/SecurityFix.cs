using System.Diagnostics;

namespace ScamCheckPro;

/// <summary>
/// Turns Windows Firewall or Defender's real-time protection back on (the Device settings tab's
/// fix, --fix-security and the tray link's fix-security verb).
/// </summary>
internal static class SecurityFix
{
    /// <summary>
    /// Asks for the fix from wherever this runs: in-process when elevated, else the running tray,
    /// else a one-time elevated run. Null when the setting is on afterwards, else what to tell.
    /// </summary>
    public static string? TurnOn(string what)
    {
        int code = SelfProcess.IsAdministrator() ? ApplyCode(what)
            : TrayLink.TryRoute("--fix-security " + what, out int rc) ? rc
            : SelfProcess.RunAndWaitCode("", "--fix-security " + what, runAs: true);
        if (code == 0) return null;
        return code < 0 ? "It couldn't be turned on without administrator permission."
            : "It's still off. Open Windows Security to turn it on, or ask your technician.";
    }

    /// <summary>The elevated side: 0 when the setting is on afterwards, 1 when it is still off, 2 for an unknown name.</summary>
    public static int ApplyCode(string what)
    {
        switch (what)
        {
            case "firewall":
                Run("netsh", "advfirewall set allprofiles state on");
                return DeviceHealth.FirewallsOn() ? 0 : 1;
            case "antivirus":
                Run("powershell", "-NoProfile -NonInteractive -Command \"Set-MpPreference -DisableRealtimeMonitoring $false\"");
                return DeviceHealth.AntivirusOn() ? 0 : 1;
            default:
                return 2;
        }
    }

    private static void Run(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true });
            if (p != null && !p.WaitForExit(60_000)) Log.Warn("fix-security: " + exe + " is still running");
            Log.Info("fix-security: " + exe + " " + args + " -> " + (p?.HasExited == true ? p.ExitCode.ToString() : "?"));
        }
        catch (Exception ex) { Log.Error("fix-security " + exe + ": " + ex.Message); }
    }
}
