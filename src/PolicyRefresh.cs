using System.Runtime.InteropServices;

namespace ScamCheckPro;

// Browsers read their block policies at startup, so blocks written while a browser
// is already open wouldn't take effect until it restarts. Ask Windows to re-read
// policy on this machine right after we write. RP_FORCE reapplies all policies.
static class PolicyRefresh
{
    private const uint RP_FORCE = 0x1;

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool RefreshPolicyEx(bool bMachine, uint dwOptions);

    public static void Trigger()
    {
        try
        {
            // Both scopes are asked because block policies may sit under either key. A false
            // return isn't checked, so the log line means only that the request was made.
            RefreshPolicyEx(true, RP_FORCE);   // machine policy (HKLM\SOFTWARE\Policies\...)
            RefreshPolicyEx(false, RP_FORCE);  // current-user policy (HKCU\SOFTWARE\Policies\...)
            Log.Info("Asked Windows to refresh policy so browsers re-read their block lists.");
        }
        catch (Exception ex) { Log.Warn("policy refresh: " + ex.Message); }
    }
}
