/*
 * Checks a file's Authenticode signature through WinVerifyTrust with no UI and no revocation
 * checking, and reads the signer's organisation from the embedded certificate. Results are cached
 * by path plus last write time, so a modified file is checked again while repeated checks of an
 * unchanged file reuse the first answer. Unreadable paths and unexpected failures come back as
 * State.Error with an empty signer instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ScamCheckPro;

internal static class Signature
{
    public enum State { Unsigned, Valid, Invalid, Error }

    /// <summary>
    /// Signer can be filled even when State is Unsigned or Invalid, since the certificate is read
    /// separately from the trust verdict.
    /// </summary>
    public readonly record struct Result(State State, string Signer)
    {
        public bool IsValid => State == State.Valid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>
    /// Keys compare without regard to case; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Result> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Result Check(string? path)
    {
        if (string.IsNullOrEmpty(path)) return new Result(State.Error, "");
        string key;
        // The write time in ticks is part of the key, so rewriting a file produces a new cache
        // entry rather than a stale verdict.
        try { key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks; } catch { return new Result(State.Error, ""); }
        // Under concurrent calls for one key Verify may run more than once, but only one result is
        // kept.
        return Cache.GetOrAdd(key, _ => Verify(path));
    }

    private static Result Verify(string path)
    {
        try
        {
            if (!File.Exists(path)) return new Result(State.Error, "");
            // Trust is decided by WinVerify's return code; the certificate read below only
            // supplies the display name and its failure leaves it empty.
            int winVerify = WinVerify(path);
            string signer = "";
            try { using var cert = X509Certificate.CreateFromSignedFile(path); signer = SignerName(cert.Subject); } catch { }
            if (winVerify == 0) return new Result(State.Valid, signer);
            // TRUST_E_NOSIGNATURE and friends
            return winVerify is unchecked((int)0x800B0100) or unchecked((int)0x800B0003) or unchecked((int)0x800B0001)
                ? new Result(State.Unsigned, signer)
                : new Result(State.Invalid, signer);
        }
        catch (Exception ex) { Log.Error("signature " + path + ": " + ex.Message); return new Result(State.Error, ""); }
    }

    /// <summary>Pull O= or CN= out of a DN, respecting quotes.</summary>
    private static string? DnField(string? dn, string tag)
    {
        foreach (var part in SplitDn(dn))
        {
            var p = part.Trim();
            // The first part whose tag matches, ignoring case, wins; O="Example, Inc." gives
            // Example, Inc. with the quotes trimmed.
            if (p.StartsWith(tag + "=", StringComparison.OrdinalIgnoreCase))
                return p[(tag.Length + 1)..].Trim('"', ' ');
        }
        return null;
    }

    /// <summary>
    /// Prefers the organisation, then the common name, then the whole subject string.
    /// </summary>
    private static string SignerName(string? subject) => DnField(subject, "O") ?? DnField(subject, "CN") ?? subject ?? "";

    private static IEnumerable<string> SplitDn(string? dn)
    {
        var sb = new StringBuilder(); bool q = false;
        foreach (char c in dn ?? "")
        {
            // Quotes toggle a flag so commas inside them don't split; CN=x, O="A, B" yields CN=x
            // and O="A, B".
            if (c == '"') q = !q;
            if (c == ',' && !q) { yield return sb.ToString(); sb.Clear(); } else sb.Append(c);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    private static int WinVerify(string path)
    {
        // The generic Authenticode verify action.
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        var file = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        // The file info is copied into unmanaged memory because WINTRUST_DATA holds it by pointer;
        // DestroyStructure frees the marshalled path string before the block itself is freed.
        IntPtr pFile = Marshal.AllocHGlobal(file.cbStruct);
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2 /* WTD_UI_NONE */,
                fdwRevocationChecks = 0 /* WTD_REVOKE_NONE: no network */,
                dwUnionChoice = 1 /* WTD_CHOICE_FILE */,
                pFile = pFile,
                dwStateAction = 1 /* WTD_STATEACTION_VERIFY */,
                dwProvFlags = 0x00000010 | 0x00001000 /* WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL */,
            };
            int rc = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // A second call with the close action releases the state the verify call allocated;
            // the first call's result is what gets returned.
            data.dwStateAction = 2 /* CLOSE */;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return rc;
        }
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile); Marshal.FreeHGlobal(pFile); }
    }
}
