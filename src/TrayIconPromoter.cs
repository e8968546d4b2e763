using Microsoft.Win32;
using System;
using System.Windows.Forms;
namespace ScamCheckPro {
/// <summary>
/// Windows 11 hides new tray icons in the overflow area (the little ^).
/// Moving an icon by hand there needs THREE drags (^, drag to tray, confirm),
/// because the per-icon "always show" option is blank until it has been toggled
/// once. We toggle it ourselves, so every tech gets a single-click pin.
///
/// It is one DWORD in HKCU and only affects this app's own icon - no other
/// app's behaviour, notifications, or settings are touched.
/// </summary>
internal static class TrayIconPromoter {
    public static void Promote() {
        try {
            // The full path is needed because it is compared, ignoring case, with each icon's
            // recorded ExecutablePath.
            string me = Environment.ProcessPath ?? Application.ExecutablePath;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Control Panel\NotifyIconSettings", true)) {
                // With no settings key there is no icon to promote, so this returns quietly.
                if (key == null) return;
                // Each subkey is one icon ever seen for this user; its
                // ExecutablePath value identifies which app it belongs to.
                foreach (string name in key.GetSubKeyNames()) {
                    using (RegistryKey sub = key.OpenSubKey(name, true)) {
                        string path = sub?.GetValue("ExecutablePath") as string;
                        if (path == null || !string.Equals(path, me, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // An icon that is already promoted is skipped, so the value is never
                        // rewritten and the log line appears only on a real change.
                        if (sub.GetValue("IsPromoted") is int done && done == 1) continue;
                        // Windows 11 sets this same value when the icon is
                        // dragged over once by hand; it is set directly here.
                        sub.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                        Log.Info("Tray icon set to always show.");
                    }
                }
            }
        } catch (Exception ex) {
            // Any failure is logged and swallowed, and the icon simply stays in the overflow area.
            Log.Error("tray promote: " + ex.Message);
        }
    }
}
}
