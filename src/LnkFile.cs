/*
 * Extracts a shortcut's target path, arguments and target write time from raw .lnk bytes. Read
 * rejects files over 1 MiB and passes the bytes to Parse. Parse checks the header, skips the ID
 * list and builds a path from LinkInfo when it is present. It then reads the trailing counted
 * strings through a shared cursor. Any exception in either method yields null.
 */
using System.Text;

namespace ScamCheckPro;

/// <summary>
/// Reads the target of a Windows shortcut (.lnk), parsed by hand per
/// MS-SHLLINK.
/// </summary>
internal static class LnkFile
{
    /// <summary>The shortcut's target, its launch arguments and the target's last-write time.</summary>
    public sealed record Info(string Target, string Arguments, DateTime? TargetWrittenUtc);

    public static Info? Read(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length > 1_048_576) return null;
            return Parse(File.ReadAllBytes(path));
        }
        catch { return null; }
    }

    public static Info? Parse(byte[] d)
    {
        try
        {
            // The first four bytes must hold the header size 0x4C (76), so short or foreign data
            // returns null before any other offset is read.
            if (d == null || d.Length < 76 || BitConverter.ToUInt32(d, 0) != 0x4Cu) return null;   // header size
            var flags   = BitConverter.ToUInt32(d, 20);
            bool unicode = (flags & 0x80) != 0;                              // IsUnicode: strings are UTF-16
            var targetWrittenUtc = FileTime(BitConverter.ToInt64(d, 44));
            int p = 76;

            // Counted strings share one length-prefixed form.
            string? Next(uint bit)
            {
                // An absent flag or truncated data gives an empty string and leaves p where it
                // was.
                if ((flags & bit) == 0 || p + 2 > d.Length) return "";
                int n = BitConverter.ToUInt16(d, p); p += 2;
                // In Unicode mode the count is in characters, so a count of 10 reads 20 bytes.
                int bytes = unicode ? n * 2 : n;
                // A count that runs past the end parks p at the end, so every later string comes
                // back empty.
                if (p + bytes > d.Length) { p = d.Length; return ""; }
                var s = unicode ? Encoding.Unicode.GetString(d, p, bytes) : Encoding.Latin1.GetString(d, p, bytes);
                p += bytes;
                return s;
            }

            // The 2-byte size field is not counted in the ID list size, so it is added separately.
            if ((flags & 0x0001) != 0) p += 2 + BitConverter.ToUInt16(d, p);   // IDListSize + ID list

            string target = "";
            if ((flags & 0x0002) != 0 && p + 28 <= d.Length)                   // LinkInfo
            {
                int li  = p;
                int lis = (int)BitConverter.ToUInt32(d, li);
                uint hdr = BitConverter.ToUInt32(d, li + 4);
                uint lif = BitConverter.ToUInt32(d, li + 8);
                int locBase = (int)BitConverter.ToUInt32(d, li + 16);
                int netBase = (int)BitConverter.ToUInt32(d, li + 20);
                int commonSuffix = (int)BitConverter.ToUInt32(d, li + 24);
                var pathSuffix = commonSuffix > 0 ? Ansi(d, li + commonSuffix) : "";

                // A LinkInfo header of 0x24 bytes or more carries Unicode offsets at 28 and 32,
                // which take priority over the ANSI ones.
                if (hdr >= 0x24)
                {
                    int locBaseW = (int)BitConverter.ToUInt32(d, li + 28);
                    int commonSuffixW = (int)BitConverter.ToUInt32(d, li + 32);
                    if (commonSuffixW > 0) pathSuffix = Wide(d, li + commonSuffixW);
                    if ((lif & 1) != 0 && locBaseW > 0) target = Wide(d, li + locBaseW) + pathSuffix;
                }
                // Bit 1 of the LinkInfo flags marks a local volume path and bit 2 a network share;
                // the local path is tried first.
                if (target.Length == 0 && (lif & 1) != 0 && locBase > 0)
                    target = Ansi(d, li + locBase) + pathSuffix;
                if (target.Length == 0 && (lif & 2) != 0 && netBase > 0)       // network path
                {
                    int device = li + netBase;
                    // The share name offset at byte 8 is relative to the network block, and
                    // trimming the backslash leaves exactly one separator before the suffix.
                    target = Ansi(d, device + (int)BitConverter.ToUInt32(d, device + 8)).TrimEnd('\\')
                             + (pathSuffix.Length > 0 ? "\\" + pathSuffix : "");
                }
                p = li + lis;                                                  // jump clear of LinkInfo
            }
            // These strings are read in their fixed order because each call advances p, even when
            // its value is discarded.
            Next(0x004);                             // name
            var relative = Next(0x008) ?? "";        // relative path
            Next(0x010);                             // working directory
            var args = Next(0x020) ?? "";            // command-line arguments
            if (target.Length == 0) target = relative;
            return new Info(target, args, targetWrittenUtc);
        }
        catch { return null; }
    }

    private static string Ansi(byte[] d, int o)
    {
        if (o < 0 || o >= d.Length) return "";
        // An unterminated string stops at the end of the buffer.
        int e = o; while (e < d.Length && d[e] != 0) e++;
        return Encoding.Latin1.GetString(d, o, e - o);
    }

    private static string Wide(byte[] d, int o)
    {
        if (o < 0 || o >= d.Length) return "";
        // Steps two bytes at a time until it reaches an aligned pair of NULs.
        int e = o; while (e + 1 < d.Length && (d[e] != 0 || d[e + 1] != 0)) e += 2;
        return Encoding.Unicode.GetString(d, o, e - o);
    }

    internal static DateTime? FileTime(long ft)
    {
        if (ft <= 0) return null;
        // FromFileTimeUtc throws on out-of-range values; both that case and pre-1990 times become
        // null.
        try { var t = DateTime.FromFileTimeUtc(ft); return t.Year >= 1990 ? t : null; }
        catch { return null; }
    }
}
