/*
 * Runs one screen check at a time and opens its report window. When activation is still needed it
 * runs activation instead and captures nothing. Otherwise it closes any earlier report, hides the
 * floating button while waiting and capturing, and opens a CheckForm with the snapshot, which is
 * null when no window qualified.
 */
using System;
using System.Threading.Tasks;

namespace ScamCheckPro;

/// <summary>
/// Capture the target window and open the check report window for it.
/// </summary>
internal static class ScreenCheck
{
    /// <summary>
    /// Latest report window, cleared on close only if it is still the same form.
    /// </summary>
    static CheckForm? _open;
    /// <summary>
    /// Set before the first await, so a second call during the delay or capture returns
    /// immediately; reset in finally.
    /// </summary>
    static bool _busy;

    public static async void Start(AppConfig cfg, FloatingCheckButton button, int settleMs)
    {
        if (_busy) return;
        if (LicenseService.NeedsActivation(cfg))
        {
            try { ProCodeActions.Run(cfg, first: true); }
            catch (Exception ex) { Log.Error("check activation: " + ex.Message); }
            return;
        }

        _busy = true;
        try
        {
            // Close any prior full-panel window so a new capture isn't stale.
            if (_open is { IsDisposed: false })
            {
                try { _open.Close(); } catch { }
                _open = null;
                // A window was just closed, so the wait becomes at least 250 ms.
                settleMs = Math.Max(settleMs, 250);
            }

            // Hide the floating brand disc for the snapshot frame only.
            button?.SetCaptureHidden(true);
            // The wait is never shorter than 90 ms.
            await Task.Delay(Math.Max(90, settleMs));
            ScreenSnapshot? snap = null;
            try
            {
                var h = ScreenCapture.FindTarget();
                snap = h != IntPtr.Zero ? ScreenCapture.Take(h) : null;
            }
            catch (Exception ex) { Log.Error("screen check capture: " + ex.Message); }
            finally { button?.SetCaptureHidden(false); }

            var form = new CheckForm(cfg, snap, startWithPaste: false);
            _open = form;
            form.FormClosed += (_, __) => { if (ReferenceEquals(_open, form)) _open = null; };
            form.Show();
            // TopMost is raised to bring the form forward, then reset through BeginInvoke so it
            // does not stay above other windows.
            form.TopMost = true;
            form.Activate();
            form.BeginInvoke(new System.Action(() => { try { form.TopMost = false; } catch { } }));
        }
        catch (Exception ex)
        {
            Log.Error("screen check: " + ex);
            try { button?.SetCaptureHidden(false); } catch { }
        }
        finally { _busy = false; }
    }
}
