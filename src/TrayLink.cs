using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ScamCheckPro {
/// <summary>
/// The tray menu is NOT elevated; firewall/SFC/DISM need to be. Rather than run
/// the whole app as admin or run a Windows service we would have to maintain, the
/// elevated instance runs a tiny named-pipe listener and the tray asks it to
/// perform these specific, well-known repairs.
///
/// This is not a way to run arbitrary commands: the server only acts on a
/// closed list of verbs that already exist as tray menu choices. The pipe is
/// ACL'd to this user and denied to network logons.
/// </summary>
internal sealed class TrayLink : IDisposable {
    // Set by the tray instance once the UI is up.
    internal static Func<bool, int>? UpdateCheck;
    // Owner/remove a support code. Carries a PIN, so it travels on the SAME
    // per-user pipe as everything else. No separate port or endpoint is opened.
    internal static Func<string, int>? PinRequest;
    // A drained copy of the history has to be made by the instance that has
    // access to its queue files.
    internal static Func<int>? RemoteHistoryGather;

    /// <summary>
    /// The pipe is part of the security model, so its name embeds the user's
    /// SID: a predictable name would let a co-resident program pre-create the
    /// pipe and own it.
    /// </summary>
    internal static string PipeName() {
        // The client and the server both call this. They meet on one name only when both run under
        // the same user SID.
        try { using var id = WindowsIdentity.GetCurrent();
            return "ScamCheckPro.Cmd." + (id.User?.Value ?? "user"); }
        catch { return "ScamCheckPro.Cmd.user"; }
    }

    /// <summary>
    /// Splits on whitespace outside double quotes. Quotes are removed, not escaped, and an unclosed
    /// quote runs to the end. hadQ keeps a quoted empty argument, so alert-email who "" x gives 4
    /// words. Null gives an empty array.
    /// </summary>
    internal static string[] SplitArgs(string? line) {
        var parts = new System.Collections.Generic.List<string>();
        var cur = new System.Text.StringBuilder();
        bool q = false, hadQ = false; string s = line ?? "";
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (c == '"') { q = !q; hadQ = true; continue; }
            if (char.IsWhiteSpace(c) && !q) { if (hadQ || cur.Length > 0) { parts.Add(cur.ToString()); cur.Clear(); hadQ = false; } continue; }
            cur.Append(c);
        }
        if (hadQ || cur.Length > 0) parts.Add(cur.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// Display labels are 1 to 80 characters with no control characters.
    /// </summary>
    private static bool IsLabel(string s) => s.Length > 0 && s.Length <= 80 && !System.Linq.Enumerable.Any(s, char.IsControl);

    /// <summary>The whole attack surface of this channel. A request is honoured only if it is exactly one of the known shapes - it cannot invent a new one.</summary>
    internal static bool Allowed(string[] a) {
        // A null array, which is what failed JSON produces, or fewer than two words is never a
        // request.
        if (a == null || a.Length < 2) return false;
        // Leading dashes are dropped, so "--pin" equals "pin". Only the verb and the first
        // argument are lowered; addresses and labels keep their case.
        string verb = a[0].TrimStart('-').ToLowerInvariant(), what = a[1].ToLowerInvariant();
        switch (verb) {
            // The repairs the tray menu already offers.
            case "fix-security": return a.Length == 2 && (what == "firewall" || what == "antivirus");
            // The technician's own list. Addresses travel one argument each
            // and are validated; names are display-only.
            case "alert-email":
                if (what == "remove") return a.Length == 3 && AlertEmails.IsValid(a[2]);
                // add takes the address alone (3 words) or the address plus two labels (5 words).
                // 4 words is refused.
                if (what == "add") return (a.Length == 3 || a.Length == 5) && AlertEmails.IsValid(a[2])
                    && (a.Length == 3 || (IsLabel(a[3]) && IsLabel(a[4])));
                if (what == "who") return a.Length == 4 && IsLabel(a[2]) && IsLabel(a[3]);
                return false;
            case "remote-history": return a.Length == 2 && what == "gather";
            // Owner/remove a support code; only the known PIN actions.
            case "pin": return a.Length == 2 && PinActions.Verbs.Contains(what);
            // The same update checks as the user's tray menu, run by the one
            // instance this PC has.
            case "check-update": return a.Length == 2 && (what == "now" || what == "open");
            default: return false;
        }
    }

    internal static int Execute(string[] a) {
        // This re-check means Execute never acts on a shape Allowed has not approved, whoever the
        // caller is.
        if (!Allowed(a)) return 1;
        string verb = a[0].TrimStart('-').ToLowerInvariant(), what = a[1].ToLowerInvariant();
        if (verb == "fix-security") return SecurityFix.ApplyCode(what);
        if (verb == "check-update") {
            // These callbacks stay null until the tray instance sets them. Being unset or throwing
            // both answer 1.
            try { return UpdateCheck?.Invoke(what == "now") ?? 1; } catch { return 1; }
        }
        if (verb == "pin") {
            try { return PinRequest?.Invoke(what) ?? 1; } catch { return 1; }
        }
        if (verb == "remote-history") {
            try { return RemoteHistoryGather?.Invoke() ?? 1; } catch { return 1; }
        }
        // Only alert-email gets this far, because Allowed refuses every other verb.
        if (what == "who") return AlertEmails.SaveWhoLocal(a[2], a[3]) ? 0 : 1;
        // The labels are saved first. The code reflects only whether the address list changed, so
        // re-adding an existing address answers 1.
        if (what == "add") { if (a.Length == 5) AlertEmails.SaveWhoLocal(a[3], a[4]); return AlertEmails.AddLocal(a[2]) == AlertEmails.AddResult.Added ? 0 : 1; }
        return AlertEmails.RemoveLocal(a[2]) ? 0 : 1;
    }

    /// <summary>
    /// Asks the elevated instance to do one of the known-good repairs. Returns
    /// true when this PC has one to ask (in which case nothing should be done
    /// here), false when no elevated instance is running - the caller then
    /// offers the one-time elevation path as before. Waits on the UI thread by
    /// pumping messages: a repair can take a while and the form must not look
    /// hung, but the tray must not do a second one meanwhile either.
    /// </summary>
    internal static bool TryRoute(string? argLine, out int code) {
        // -1 means "no answer" and stays -1 on every false return.
        code = -1;
        try {
            var words = SplitArgs(argLine);
            // Shapes the server would refuse are never sent. False lets the caller use its own
            // elevation path.
            if (!Allowed(words)) return false;

            // Identification lets the server learn who is calling without acting as the caller.
            using var pipe = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut,
                PipeOptions.None, TokenImpersonationLevel.Identification);
            try { pipe.Connect(400); } catch { return false; } // no elevated twin

            // One JSON array per line. JSON keeps spaces and quotes inside each argument, and the
            // newline marks the end of the frame.
            byte[] req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(words) + "\n");
            pipe.Write(req, 0, req.Length);
            pipe.Flush();

            // Window messages must keep moving while the reply is awaited.
            bool onForms = SynchronizationContext.Current is WindowsFormsSynchronizationContext;
            // The reply is read one byte at a time up to the newline. 64 bytes is ample for a
            // decimal code.
            var reply = Task.Run(() => {
                var buf = new byte[64];
                int n = 0;
                while (n < buf.Length) {
                    int k = pipe.Read(buf, n, 1);
                    if (k <= 0 || buf[n] == (byte)'\n') break;
                    n += k;
                }
                return Encoding.ASCII.GetString(buf, 0, n).Trim();
            });
            // A reply later than 120 s counts as no reply.
            var until = DateTime.UtcNow.AddSeconds(120);
            // Outside Windows Forms there is no message loop to pump, so the thread only sleeps
            // between polls.
            while (!reply.IsCompleted && DateTime.UtcNow < until) { if (onForms) Application.DoEvents(); Thread.Sleep(30); }
            if (!reply.IsCompleted) return false;
            // A reply that is not a number counts as no reply.
            if (!int.TryParse(reply.Result, out code)) { code = -1; return false; }
            Log.Info("Asked the protection app to do '" + words[0] + " " + words[1] + "': " + code);
            return true;
        } catch (Exception ex) {
            Log.Warn("tray link client: " + ex.Message);
            return false;
        }
    }

    private readonly CancellationTokenSource _cts = new();
    // True while this process holds at least one instance of the pipe, so later listeners may join it.
    private static bool _holdsName;

    /// <summary>
    /// The loop runs in the background until Dispose cancels it.
    /// </summary>
    public void Start() => Task.Run(Loop);

    private static NamedPipeServerStream Create() {
        // Same-user clients only, and specifically NOT a network logon: pipes
        // have no such default, and the name alone is not an ACL.
        PipeSecurity? sec = new PipeSecurity();
        try {
            using var me = WindowsIdentity.GetCurrent();
            sec.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
            // Only this user is granted access. CreateNewInstance lets this process add the later
            // listeners with the same ACL.
            sec.AddAccessRule(new PipeAccessRule(me.User!,
                PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance,
                System.Security.AccessControl.AccessControlType.Allow));
        } catch (NotImplementedException) {
            // Mono has no Windows accounts or pipe ACLs: its pipe keeps the platform's own access rules.
            sec = null;
        }
        // Allowing the maximum number of instances lets a new listener open while earlier
        // connections are still being served.
        // The first listener must create the name itself; it fails if another process already owns it.
        var p = NamedPipeServerStreamAcl.Create(PipeName(), PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (_holdsName ? PipeOptions.None : PipeOptions.FirstPipeInstance), 0, 0, sec);
        _holdsName = true;
        return p;
    }

    private async Task Loop() {
        while (!_cts.IsCancellationRequested) {
            NamedPipeServerStream? s = null;
            try {
                s = Create();
                await s.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                // Ownership passes to Serve. Clearing s keeps the catch below from disposing a
                // pipe that Serve now owns.
                var mine = s; s = null;
                // Not ours to await: the next instance has to be listening now.
                _ = Task.Run(() => Serve(mine));
            } catch (OperationCanceledException) {
                s?.Dispose(); return;
            } catch (Exception ex) { s?.Dispose(); _holdsName = false;
                Log.Warn("tray link: " + ex.Message);
                // After any other failure there is a 3 s pause before retrying, so a lasting error
                // cannot spin. Cancelling during the pause also ends the loop.
                try { await Task.Delay(3000, _cts.Token).ConfigureAwait(false); } catch { return; } }
        }
    }

    private static void Serve(NamedPipeServerStream s) {
        try {
            using (s) {
                // Bounded frame (one small verb/arg line) with a read timeout so a
                // client that connects and stalls cannot pin a worker thread
                // indefinitely.
                var buf = new byte[4096];
                int n = 0;
                // A full 4096-byte buffer with no newline is still parsed. It normally fails to
                // parse and gets 1.
                if (!Task.Run(() => {
                    while (n < buf.Length) {
                        int k = s.Read(buf, n, 1);
                        if (k <= 0 || buf[n] == (byte)'\n') break;
                        n += k;
                    }
                }).Wait(5000)) return; // no complete frame within 5s: drop this connection
                string[]? words = null;
                try { words = JsonSerializer.Deserialize<string[]>(Encoding.UTF8.GetString(buf, 0, n)); }
                catch { /* Allowed() refuses a null */ }
                // Any refused or unparseable request answers 1.
                int code = words != null && Allowed(words) ? Execute(words) : 1;
                // The reply is one ASCII decimal line, which fits the client's 64-byte reader.
                byte[] reply = Encoding.ASCII.GetBytes(code + "\n");
                s.Write(reply, 0, reply.Length);
                s.Flush();
            }
        } catch (Exception ex) { Log.Warn("tray link request: " + ex.Message); }
    }

    /// <summary>
    /// This only cancels the listener. Connections already handed to Serve finish on their own.
    /// </summary>
    public void Dispose() { try { _cts.Cancel(); } catch { } }
}
}
