/*
 * Keeps an optional numeric PIN as a salted PBKDF2-SHA256 hash in pin.json under Log.Dir and uses
 * it to guard actions behind a WinForms prompt. Ask checks IsSet, refuses while locked out, then
 * loops Prompt and Verify until the PIN is right, the user cancels or picks "Forgot", or five
 * wrong entries start a lockout. Set writes the file and Clear deletes it; SetInteractive and
 * ClearInteractive wrap them in dialogs. The wrong-entry count and lockout time are static,
 * guarded by Gate, and kept only in memory. When the file is missing or unreadable, IsSet is false
 * and Verify returns true, so nothing is gated.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace ScamCheckPro;

/// <summary>
/// An optional PIN. Once set, protected actions ask for it; until then it's off and nothing changes for anyone.
/// Stored as a salted PBKDF2 hash.
/// </summary>
internal static class TechPin
{
    /// <summary>
    /// JSON shape of pin.json. Set never assigns Iterations, so the saved value is this default,
    /// which must stay equal to the constant in Set.
    /// </summary>
    private sealed class Stored
    {
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";   // PBKDF2-SHA256, base64
        public int Iterations { get; set; } = 200_000;
        public string SetUtc { get; set; } = "";
    }

    /// <summary>Returned by <see cref="Prompt"/> when the user clicked "Forgot your PIN?".</summary>
    internal const string ForgotPicked = "\0forgot";

    /// <summary>
    /// Recomputed on each access, so it follows Log.Dir.
    /// </summary>
    private static string FilePath => Path.Combine(Log.Dir, "pin.json");
    private static readonly object Gate = new();
    /// <summary>
    /// Counts consecutive wrong entries across Ask calls. It is reset on a correct PIN or when a
    /// lockout starts. For example, two misses, a cancel, then one more miss in a later call brings
    /// it to 3.
    /// </summary>
    private static int _wrong;
    private static DateTime _lockedUntil = DateTime.MinValue;

    /// <summary>Is a PIN set?</summary>
    public static bool IsSet
    {
        get
        {
            // A missing file, unreadable JSON or empty hash all count as no PIN.
            try { if (!File.Exists(FilePath)) return false; var s = Load(); return s != null && s.Hash != null && s.Hash.Length > 0; }
            catch { return false; }
        }
    }

    private static Stored? Load()
    {
        // Any read or parse error becomes null, which callers treat as no PIN.
        try { return JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath)); } catch { return null; }
    }

    /// <summary>
    /// "0123" passes, "123" is too short, and "12a4" fails the digit test.
    /// </summary>
    internal static bool ValidFormat(string pin) => pin.Length is >= 4 and <= 12 && pin.All(char.IsDigit);

    internal static (byte[] salt, byte[] hash) Derive(string pin, byte[]? salt = null, int iterations = 200_000)
    {
        // A fresh 16-byte salt is made only when none is given; Verify passes the stored salt so
        // the same PIN gives the same hash.
        salt ??= RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, 32);
        return (salt, hash);
    }

    /// <summary>Check a PIN against the stored hash.</summary>
    public static bool Verify(string pin)
    {
        // With no usable stored PIN, every entry is accepted, matching the off state.
        var s = Load(); if (s == null || s.Hash.Length == 0) return true;
        try
        {
            // Iterations are floored at 10,000. Invalid base64 in Salt or Hash throws and lands in
            // the catch as a failed match.
            var (_, hash) = Derive(pin ?? "", Convert.FromBase64String(s.Salt), Math.Max(10_000, s.Iterations));
            // Compares in fixed time; arrays of different lengths give false.
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(s.Hash));
        }
        catch { return false; }
    }

    /// <summary>Store a new PIN (4–12 digits). Returns true if set.</summary>
    public static bool Set(string pin)
    {
        if (!ValidFormat(pin)) return false;
        try
        {
            const int iterations = 200_000;
            var (salt, hash) = Derive(pin, null, iterations);
            Directory.CreateDirectory(Log.Dir);
            // Overwrites any earlier PIN; the old salt and hash are not kept.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Stored
            {
                Salt = Convert.ToBase64String(salt),
                Hash = Convert.ToBase64String(hash),
                SetUtc = DateTime.UtcNow.ToString("o"),
            }));
            Log.Info("PIN set.");
            return true;
        }
        catch (Exception ex) { Log.Error("set PIN: " + ex.Message); return false; }
    }

    /// <summary>Remove the PIN (the caller should have checked it first). Returns true on success.</summary>
    public static bool Clear()
    {
        // Succeeds when no file exists too, so clearing twice is not an error.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); Log.Info("PIN removed."); return true; }
        catch (Exception ex) { Log.Error("remove PIN: " + ex.Message); return false; }
    }

    // ---------- prompts ----------

    /// <summary>If a PIN is set, confirm the action with it. True when it's fine to proceed.
    /// Five wrong entries lock the prompt for five minutes.</summary>
    public static bool Ask(AppConfig cfg, string action)
    {
        if (!IsSet) return true;
        lock (Gate)
        {
            // The lockout is checked only on entry. Inside the loop, reaching five misses ends the
            // loop instead.
            if (DateTime.UtcNow < _lockedUntil)
            {
                BrandUi.TopMessage("Too many wrong PINs. Please wait a few minutes and try again.", "Lumivale Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
        // Ends on a correct PIN, a cancel, "Forgot", or the fifth miss in the current count run,
        // which may have started in an earlier call.
        int wrong;
        do
        {
            var pin = Prompt(cfg, action, "Enter the PIN", null, forgot: true);
            // Checked before null because ForgotPicked is a non-null sentinel. Its leading NUL
            // can't come from the box, whose key filter admits only digits and control keys.
            if (pin == ForgotPicked) { PinActions.Request(cfg, "forgot"); return false; }
            if (pin == null) return false;
            if (Verify(pin))
            {
                lock (Gate) { _wrong = 0; }
                return true;
            }
            lock (Gate)
            {
                wrong = ++_wrong;
                // Sets a lockout of five minutes from now and zeroes the count, so the next run
                // after the lockout starts fresh.
                if (wrong >= 5) { _lockedUntil = DateTime.UtcNow.AddMinutes(5); _wrong = 0; }
            }
            Log.Warn("Wrong PIN entered (" + action + ").");
            // Fires once per run, on the third miss only.
            if (wrong == 3)
                RiskSignals.Record("Someone entered the wrong PIN three times trying to " + action, false, true, false);
        } while (wrong < 5);
        BrandUi.TopMessage("Too many wrong PINs. Please wait a few minutes and try again.", "Lumivale Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>Prompt for the PIN. Returns the digits typed, or <see cref="ForgotPicked"/>
    /// if the user clicked "Forgot your PIN?", or null on cancel.</summary>
    internal static string? Prompt(AppConfig cfg, string action, string title = "Enter the PIN",
                                   string? note = null, bool forgot = false)
    {
        // The box and the forgot flag are captured by the event lambdas below.
        TextBox? box = null;
        var forgotClicked = false;
        using var f = new Form { Text = "Lumivale Scam Check Pro — PIN", TopMost = true, ShowInTaskbar = true };
        BrandUi.StyleForm(f, 420);
        int pad = BrandUi.S(20), w = BrandUi.S(420) - pad * 2;
        var noteText = note ?? $"A PIN is needed to {action}.\n\nNever tell your PIN to anyone who calls or messages you.";
        using var headFont = BrandFonts.H2;
        using var bodyFont = BrandFonts.Body;
        // Heights are measured at the final width so the wrapped title and note get labels tall
        // enough to show all lines.
        int headH = BrandUi.TextHeight(title, headFont, w);
        int noteH = BrandUi.TextHeight(noteText, bodyFont, w);
        var head = new Label { Text = title, Font = BrandFonts.H2, ForeColor = BrandColors.TextDark, AutoSize = false, Bounds = new(pad, pad, w, headH) };
        var noteLbl = new Label { Text = noteText, Font = BrandFonts.Body, ForeColor = BrandColors.TextMuted, AutoSize = false, Bounds = new(pad, head.Bottom + BrandUi.S(8), w, noteH) };
        box = new TextBox { UseSystemPasswordChar = true, Font = new System.Drawing.Font("Segoe UI", 18), MaxLength = 12, TextAlign = HorizontalAlignment.Center, Bounds = new(pad, noteLbl.Bottom + BrandUi.S(14), w, BrandUi.S(44)) };
        // Control characters pass so Backspace and Enter still work; other non-digits are dropped.
        box.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };

        LinkLabel? link = null;
        if (forgot) {
            link = new LinkLabel { Text = "Forgot your PIN?", Font = BrandFonts.Body, AutoSize = true,
                LinkColor = BrandColors.Primary, Location = new(pad, box.Bottom + BrandUi.S(10)) };
            // The flag is set before cancelling, because the dialog result alone can't tell a
            // forgot click from Cancel.
            link.LinkClicked += (_, _) => { forgotClicked = true; f.DialogResult = DialogResult.Cancel; f.Close(); };
        }

        // Leaves room below the box for the link when it is shown.
        int btnY = (link != null ? box.Bottom + BrandUi.S(44) : box.Bottom + BrandUi.S(18));
        // The two buttons split the width, less a 12-unit scaled gap.
        int bw = (w - BrandUi.S(12)) / 2;
        var ok = new BrandButton { Text = "OK", Variant = BrandButton.Kind.Primary, Bounds = new(pad, btnY, bw, BrandUi.S(46)) };
        var cancel = new BrandButton { Text = "Cancel", Variant = BrandButton.Kind.Neutral, Bounds = new(pad + bw + BrandUi.S(12), btnY, bw, BrandUi.S(46)) };
        ok.Click += (_, _) => { f.DialogResult = DialogResult.OK; f.Close(); };
        cancel.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        f.AcceptButton = ok; f.CancelButton = cancel;
        f.Controls.AddRange(new Control[] { head, noteLbl, box, ok, cancel });
        if (link != null) f.Controls.Add(link);
        // The dialog height follows the last button plus padding, so it grows with the note's
        // measured height.
        f.ClientSize = new(BrandUi.S(420), ok.Bottom + pad);
        f.Shown += (_, _) => { f.Activate(); box.Focus(); };
        var result = f.ShowDialog();
        if (forgotClicked) return ForgotPicked;
        // Returns trimmed text that may be empty or short; Verify or ValidFormat decides whether
        // it is acceptable.
        return result == DialogResult.OK ? box.Text.Trim() : null;
    }

    /// <summary>Create or change the PIN through dialogs.</summary>
    public static void SetInteractive(AppConfig cfg)
    {
        // Changing an existing PIN first requires the current one.
        if (IsSet && !Ask(cfg, "change the PIN")) return;
        // The action is empty because a note is given, and the default text that uses the action
        // applies only when the note is null. No forgot link is shown here.
        var a = Prompt(cfg, "", "Choose a PIN", "Pick 4 to 12 numbers and keep them somewhere safe. " +
                          "The PIN is needed to turn protection off, allow a remote-control program, close Lumivale Scam Check Pro " +
                          "or remove it.\n\nNever tell your PIN to anyone who calls or messages you, even someone who says they're from Microsoft, your bank or Lumivale Support.");
        if (a == null) return;
        if (!ValidFormat(a)) { BrandUi.TopMessage("Please use 4 to 12 digits.", "Lumivale Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Not format-checked on its own, because it must equal the already validated first entry.
        var b = Prompt(cfg, "", "Type the PIN again", "Type the same PIN again to make sure.");
        if (b == null) return;
        if (a != b) { BrandUi.TopMessage("The two PINs didn't match. Nothing was changed.", "Lumivale Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        BrandUi.TopMessage(Set(a) ? "PIN saved. Your settings are locked." : "The PIN couldn't be saved.", "Lumivale Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static void ClearInteractive(AppConfig cfg)
    {
        if (!IsSet) { BrandUi.TopMessage("There's no PIN set.", "Lumivale Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (!Ask(cfg, "remove the PIN")) return;
        // Recorded before Clear runs, whether or not the removal then succeeds.
        PinActions.NoteEvent("removed");
        BrandUi.TopMessage(Clear() ? "PIN removed. Your settings are no longer locked." : "The PIN couldn't be removed.", "Lumivale Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
