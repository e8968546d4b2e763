// Newer .NET APIs that the program's code calls and that neither net48 nor the Polyfill package
// supplies, so that those lines stay as they are.
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ScamCheckPro
{
    /// <summary>
    /// Extension members and helpers that give net48 the newer .NET members this program calls,
    /// built only from what net48 already has.
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Cache for ProcessPath, set by the first lookup that finds a path; a null result is not
        /// kept, so the lookup runs again on the next call.
        /// </summary>
        private static string? _processPath;

        /// <summary>
        /// Static extension members, so calls written as Environment.ProcessId and
        /// Environment.ProcessPath bind here on net48.
        /// </summary>
        extension(Environment)
        {
            public static int ProcessId
            {
                // The Process object is disposed at once and only its Id is kept.
                get { using var p = Process.GetCurrentProcess(); return p.Id; }
            }

            /// <summary>This program's exe. Under Mono the process itself is the mono runtime, so the entry assembly names it.</summary>
            public static string? ProcessPath
            {
                get
                {
                    if (_processPath != null) return _processPath;
                    var entry = Assembly.GetEntryAssembly()?.Location;
                    // Mono.Runtime resolves only under Mono; there an empty entry location falls
                    // through to the process module below.
                    if (Type.GetType("Mono.Runtime") != null && !string.IsNullOrEmpty(entry)) return _processPath = entry;
                    using var p = Process.GetCurrentProcess();
                    // Elsewhere the main module's file is the exe; when that is null, null is
                    // returned and nothing is cached.
                    return _processPath = p.MainModule?.FileName;
                }
            }
        }

        extension(StringSplitOptions)
        {
            // 2 is the value newer .NET gives TrimEntries; net48's own Split ignores it, so the
            // Split extension below tests the bit itself.
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>Split on one character, honouring TrimEntries as newer .NET does (trim, then drop empties).</summary>
        public static string[] Split(this string s, char separator, StringSplitOptions options)
        {
            // Empty parts are kept here and the option bits below decide which survive: " a, ,b"
            // with both options gives ["a","b"], because " " is trimmed to empty before empties
            // are dropped.
            IEnumerable<string> parts = s.Split(new[] { separator });
            if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        extension(PipeOptions)
        {
            // The Win32 first-pipe-instance flag value; NamedPipeServerStreamAcl.Create strips it
            // before net48's constructor sees it.
            public static PipeOptions FirstPipeInstance => (PipeOptions)0x80000;
        }

        extension(CompressionLevel)
        {
            // net48 has no smallest-size level, so this maps to Optimal, the nearest level it
            // offers.
            public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
        }

        extension(HttpRequestException e)
        {
            /// <summary>The status code that EnsureSuccessStatusCode put into the message, if any.</summary>
            public HttpStatusCode? StatusCode
            {
                get
                {
                    // The first standalone number from 100 to 599 in the message is taken as the
                    // status: a message with "404 (Not Found)" gives NotFound, and a message with
                    // no such number gives null.
                    var m = Regex.Match(e.Message ?? "", @"\b([1-5]\d\d)\b");
                    return m.Success ? (HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
                }
            }
        }

        extension(Task t)
        {
            // Faulted, canceled and unfinished tasks all read as false.
            public bool IsCompletedSuccessfully => t.Status == TaskStatus.RanToCompletion;
        }

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hash, int length)
            {
                // Disposed at once; each call derives afresh from the password, salt, iteration
                // count and hash.
                using var d = new Rfc2898DeriveBytes(password, salt, iterations, hash);
                return d.GetBytes(length);
            }
        }

        extension(ZipFile)
        {
            public static void ExtractToDirectory(string zip, string dir, bool overwriteFiles)
            {
                using var archive = ZipFile.OpenRead(zip);
                // root always ends in exactly one separator, so a sibling folder such as "C:\out2"
                // cannot pass the prefix test for "C:\out".
                var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var entry in archive.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // An entry whose resolved path leaves the folder, such as "..\x.txt", throws;
                    // entries extracted before it stay on disk.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Extracting the zip entry would have put it outside the folder: " + entry.FullName);
                    // An entry with an empty Name ends in a slash and stands for a folder, so only
                    // the folder is made.
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
                    // The parent folder is made first, since an archive may list a file before its
                    // folder or have no folder entry at all.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwriteFiles);
                }
            }
        }


        /// <summary>
        /// Only TargetHost is handed to net48's overload.
        /// </summary>
        public static Task AuthenticateAsClientAsync(this System.Net.Security.SslStream ssl,
            System.Net.Security.SslClientAuthenticationOptions options, CancellationToken token) =>
            ssl.AuthenticateAsClientAsync(options.TargetHost);

        /// <summary>
        /// net48's MatchCollection is only a non-generic collection, so these cast to Match before
        /// using LINQ.
        /// </summary>
        public static IEnumerable<TResult> Select<TResult>(this MatchCollection m, Func<Match, TResult> f) => m.Cast<Match>().Select(f);
        public static IEnumerable<Match> Where(this MatchCollection m, Func<Match, bool> f) => m.Cast<Match>().Where(f);
        public static bool Any(this MatchCollection m, Func<Match, bool> f) => m.Cast<Match>().Any(f);

        extension(TextBox box)
        {
            /// <summary>A grey hint shown while the box is empty.</summary>
            public string PlaceholderText
            {
                // A box that never got a hint reads as "".
                get => Hints.TryGetValue(box, out var l) ? l.Text : "";
                set
                {
                    // The label and its handlers are made once per box; later sets only change the
                    // text.
                    if (!Hints.TryGetValue(box, out var hint))
                    {
                        // The hint is a child label filling the box, and a click on it passes
                        // focus to the box underneath.
                        hint = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                        hint.Click += (_, _) => box.Focus();
                        box.Controls.Add(hint);
                        // These handlers keep the hint hidden while the box has text and keep it
                        // matching the box's colour and font.
                        box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                        box.BackColorChanged += (_, _) => hint.BackColor = box.BackColor;
                        box.FontChanged += (_, _) => hint.Font = box.Font;
                        Hints.Add(box, hint);
                    }
                    hint.Text = value ?? "";
                    // Colour, font and visibility are copied now as well, because the box's events
                    // may have fired before the label existed.
                    hint.BackColor = box.BackColor;
                    hint.Font = box.Font;
                    hint.Visible = box.TextLength == 0;
                }
            }
        }

        /// <summary>
        /// Weak keys: an entry does not keep its TextBox alive and goes away with it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Hints = new();

        extension(RSA rsa)
        {
            // Accepts the four labels Pem.Read handles and imports the first matching block in the
            // text.
            public void ImportFromPem(ReadOnlySpan<char> pem) => rsa.ImportParameters(Pem.Read(pem.ToString()));
            // ExportParameters(true) needs a key that holds its private part; the DER is then
            // built by hand in Pem.
            public string ExportPkcs8PrivateKeyPem() => Pem.Write("PRIVATE KEY", Pem.Pkcs8(rsa.ExportParameters(true)));
            public string ExportSubjectPublicKeyInfoPem() => Pem.Write("PUBLIC KEY", Pem.Spki(rsa.ExportParameters(false)));
        }
    }

    /// <summary>
    /// Creates a named pipe server stream, taking the native route only when FirstPipeInstance is
    /// asked for.
    /// </summary>
    internal static class NamedPipeServerStreamAcl
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafePipeHandle CreateNamedPipe(string name, int openMode, int pipeMode,
            int maxInstances, int outBuffer, int inBuffer, int timeout, ref SecurityAttributes attributes);

        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }

        public static NamedPipeServerStream Create(string name, PipeDirection direction, int maxInstances, PipeTransmissionMode mode,
            PipeOptions options, int inBuffer, int outBuffer, PipeSecurity? security)
        {
            // net48's constructor refuses FirstPipeInstance, so such a pipe is made by CreateNamedPipe itself, as newer .NET does.
            if ((options & PipeOptions.FirstPipeInstance) != 0)
            {
                // The flag is removed so the fallback at the end gets options net48's constructor
                // accepts; it is ORed back in for the native call only.
                options &= ~PipeOptions.FirstPipeInstance;
                // Win32 needs the structure's own size in Length; Inherit stays 0, so the handle
                // is not inherited.
                var sa = new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>() };
                // The descriptor bytes are pinned so the garbage collector cannot move them while
                // CreateNamedPipe reads them; without a PipeSecurity the pointer stays zero and
                // Windows applies its default.
                var descriptor = security == null ? default : GCHandle.Alloc(security.GetSecurityDescriptorBinaryForm(), GCHandleType.Pinned);
                try
                {
                    if (descriptor.IsAllocated) sa.Descriptor = descriptor.AddrOfPinnedObject();
                    // PipeDirection and Asynchronous share their values with the Win32 access and
                    // overlapped flags. The shifts give 0 for Byte and 6 for Message (message type
                    // plus message read mode). A negative maxInstances becomes 255, the unlimited
                    // count, and a timeout of 0 takes the default.
                    var handle = CreateNamedPipe(@"\\.\pipe\" + name, (int)direction | (int)options | (int)PipeOptions.FirstPipeInstance,
                        (int)mode << 2 | (int)mode << 1, maxInstances < 0 ? 255 : maxInstances, outBuffer, inBuffer, 0, ref sa);
                    // A failure, such as another server already holding the name while the
                    // first-instance flag is set, throws with the Windows message.
                    if (handle.IsInvalid) throw new IOException(new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
                    // isConnected is false, so the stream still waits for a client.
                    return new NamedPipeServerStream(direction, (options & PipeOptions.Asynchronous) != 0, false, handle);
                }
                // Where kernel32 or its CreateNamedPipe is missing (Mono on Linux) the pipe is made as before,
                // without the flag.
                catch (TypeLoadException) { }
                finally { if (descriptor.IsAllocated) descriptor.Free(); }
            }
            return new(name, direction, maxInstances, mode, options, inBuffer, outBuffer, security);
        }
    }

    /// <summary>PEM and the DER shapes of RSA keys (PKCS#1, PKCS#8, SubjectPublicKeyInfo).</summary>
    internal static class Pem
    {
        /// <summary>
        /// The contents of the algorithm identifier that Spki and Pkcs8 wrap in a sequence; Read
        /// skips that sequence without comparing it.
        /// </summary>
        private static readonly byte[] RsaOid = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

        /// <summary>
        /// Base64 breaks a line every 76 characters and CRLF becomes LF; no newline follows the END
        /// line.
        /// </summary>
        public static string Write(string label, byte[] der) =>
            "-----BEGIN " + label + "-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n")
            + "\n-----END " + label + "-----";

        public static RSAParameters Read(string pem)
        {
            // The backreference makes END name the same label as BEGIN, Singleline lets the body
            // span lines, and the lazy match takes the first block.
            var m = Regex.Match(pem, @"-----BEGIN ([A-Z ]+)-----(.*?)-----END \1-----", RegexOptions.Singleline);
            if (!m.Success) throw new ArgumentException("No PEM key found.");
            var der = Convert.FromBase64String(Regex.Replace(m.Groups[2].Value, @"\s", ""));
            var r = new Der(der).Sequence();
            switch (m.Groups[1].Value)
            {
                case "RSA PUBLIC KEY": return Public(r);
                case "RSA PRIVATE KEY": return Private(r);
                case "PUBLIC KEY":
                    r.Sequence();
                    // The key sits in a bit string whose first byte counts unused bits, so reading
                    // starts at index 1.
                    var bits = r.Take(0x03);
                    return Public(new Der(bits, 1).Sequence());
                case "PRIVATE KEY":
                    // The version and algorithm are skipped; the octet string holds a PKCS#1
                    // private key.
                    r.Integer(); r.Sequence();
                    return Private(new Der(r.Take(0x04)).Sequence());
                default: throw new ArgumentException("Unsupported PEM label: " + m.Groups[1].Value);
            }
        }

        private static RSAParameters Public(Der r) => new() { Modulus = r.Integer(), Exponent = r.Integer() };

        private static RSAParameters Private(Der r)
        {
            r.Integer();
            var p = new RSAParameters { Modulus = r.Integer(), Exponent = r.Integer() };
            // n is the modulus length after its sign byte is stripped and h is half of it rounded
            // up: for a 2048-bit key n=256 and h=128. Values that DER shortened by leading zeros
            // are padded back to these lengths, the ones ImportParameters expects.
            int n = p.Modulus.Length, h = (n + 1) / 2;
            p.D = Pad(r.Integer(), n); p.P = Pad(r.Integer(), h); p.Q = Pad(r.Integer(), h);
            p.DP = Pad(r.Integer(), h); p.DQ = Pad(r.Integer(), h); p.InverseQ = Pad(r.Integer(), h);
            return p;
        }

        /// <summary>
        /// Left-pads with zeros; a value already long enough is returned as it is.
        /// </summary>
        private static byte[] Pad(byte[] v, int len) =>
            v.Length >= len ? v : new byte[len - v.Length].Concat(v).ToArray();

        /// <summary>
        /// SubjectPublicKeyInfo: the algorithm, then a bit string with 0 unused bits wrapping the
        /// PKCS#1 public key.
        /// </summary>
        public static byte[] Spki(RSAParameters p) =>
            Tlv(0x30, Tlv(0x30, RsaOid), Tlv(0x03, new byte[] { 0 }.Concat(Tlv(0x30, Int(p.Modulus!), Int(p.Exponent!))).ToArray()));

        /// <summary>
        /// PKCS#8 version 0, the algorithm, then an octet string holding a PKCS#1 private key with
        /// its own version 0.
        /// </summary>
        public static byte[] Pkcs8(RSAParameters p) =>
            Tlv(0x30, Int(new byte[] { 0 }), Tlv(0x30, RsaOid), Tlv(0x04, Tlv(0x30, Int(new byte[] { 0 }), Int(p.Modulus!), Int(p.Exponent!),
                Int(p.D!), Int(p.P!), Int(p.Q!), Int(p.DP!), Int(p.DQ!), Int(p.InverseQ!))));

        private static byte[] Int(byte[] v)
        {
            // Leading zeros are dropped but at least one byte is kept, and a zero is put back when
            // the top bit is set so the integer stays positive: {0,0,0x81} gives 02 02 00 81.
            var t = v.SkipWhile((b, i) => b == 0 && i < v.Length - 1).ToArray();
            return Tlv(0x02, (t[0] & 0x80) != 0 ? new byte[] { 0 }.Concat(t).ToArray() : t);
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            var body = parts.SelectMany(x => x).ToArray();
            // Short form below 128 bytes, otherwise 0x81 to 0x83 followed by one to three length
            // bytes: a 300-byte body gets 82 01 2C.
            var len = body.Length < 0x80 ? new[] { (byte)body.Length }
                : body.Length < 0x100 ? new byte[] { 0x81, (byte)body.Length }
                : body.Length < 0x10000 ? new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length }
                : new byte[] { 0x83, (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
            return new[] { tag }.Concat(len).Concat(body).ToArray();
        }

        private sealed class Der
        {
            private readonly byte[] _d; private int _i;
            public Der(byte[] d, int start = 0) { _d = d; _i = start; }

            public byte[] Take(byte tag)
            {
                if (_d[_i++] != tag) throw new CryptographicException("Unexpected DER tag.");
                int len = _d[_i++];
                // Long form: the low bits count the length bytes that follow, so 82 01 00 gives
                // 256.
                if (len >= 0x80) { int k = len & 0x7F; len = 0; for (int j = 0; j < k; j++) len = (len << 8) | _d[_i++]; }
                var v = new byte[len]; Array.Copy(_d, _i, v, 0, len); _i += len;
                return v;
            }

            /// <summary>
            /// A new reader over the sequence's contents, while this reader moves past the whole
            /// sequence.
            /// </summary>
            public Der Sequence() => new(Take(0x30));

            public byte[] Integer()
            {
                var v = Take(0x02);
                // Strips one leading zero sign byte; a lone zero byte is kept.
                return v.Length > 1 && v[0] == 0 ? v.Skip(1).ToArray() : v;
            }
        }
    }
}

namespace System.Net.Security
{
    /// <summary>
    /// Holds only TargetHost, the one option the AuthenticateAsClientAsync extension passes on.
    /// </summary>
    internal sealed class SslClientAuthenticationOptions
    {
        public string TargetHost { get; set; } = "";
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for a range of an array (a[1..]); the rest of RuntimeHelpers stays the framework's.</summary>
    internal static class RuntimeHelpers
    {
        // The framework's value, for `fixed` over a string.
        public static int OffsetToStringData { get; } = (int)typeof(string).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;

        /// <summary>
        /// What a[x..y] on an array compiles to: data[3..] on 10 items gives offset 3 and length 7,
        /// a new 7-item copy; a range outside the array throws from GetOffsetAndLength.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
