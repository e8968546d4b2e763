using System.Runtime.InteropServices;
using System.Text;

namespace ScamCheckPro;

/// <summary>
/// Reads Windows Prefetch files to find when programs were last run.
///
/// Compressed prefetch (magic MAM) is decompressed with the
/// <c>RtlDecompressBufferEx</c> call (COMPRESSION_FORMAT_XPRESS_HUFF = 4);
/// uncompressed files are parsed directly.
/// </summary>
internal static class Prefetch
{
    public sealed record Info(string Exe, List<DateTime> RunsUtc);

    private const ushort CompressionFormatXpressHuff = 4;

    [DllImport("ntdll.dll")]
    private static extern int RtlGetCompressionWorkSpaceSize(ushort format, out uint bufferWorkspace, out uint fragmentWorkspace);

    [DllImport("ntdll.dll")]
    private static extern int RtlDecompressBufferEx(ushort format, byte[] uncompressed, uint uncompressedSize,
        byte[] compressed, uint compressedSize, out uint finalSize, byte[] workspace);

    /// <summary>Parses uncompressed prefetch bytes ("SCCA" format); null when
    /// they are not in that format.</summary>
    public static Info? ParseDecompressed(byte[] d)
    {
        try
        {
            // Below 144 bytes the header fields read here are incomplete.
            if (d is null || d.Length < 144 || Encoding.ASCII.GetString(d, 4, 4) != "SCCA") return null;
            uint version = BitConverter.ToUInt32(d, 0);
            // The name lives at 16 and is NUL padded to 60 bytes (UTF-16).
            var name = Encoding.Unicode.GetString(d, 16, 60);
            int nul = name.IndexOf('\0'); if (nul >= 0) name = name[..nul];

            var runs = new List<DateTime>();
            // Version 26 and later keep eight last-run times; older versions one.
            int n = version >= 26 ? 8 : 1;
            // Eight slots run from offset 128 to 192; the bound drops slots a short file lacks.
            for (int i = 0; i < n && 128 + i * 8 + 8 <= d.Length; i++)
            {
                var t = LnkFile.FileTime(BitConverter.ToInt64(d, 128 + i * 8));
                if (t.HasValue) runs.Add(t.Value);
            }
            // Newest first; empty slots were already dropped by FileTime.
            return new Info(name, runs.OrderByDescending(x => x).ToList());
        }
        catch { return null; }
    }

    public static Info? Read(string path)
    {
        try
        {
            var d = File.ReadAllBytes(path);
            if (d.Length >= 8 && d[0] == 'M' && d[1] == 'A' && d[2] == 'M')   // compressed
            {
                int uncSize = (int)BitConverter.ToUInt32(d, 4);
                int start = (d[3] & 0x80) != 0 ? 12 : 8;   // 4-byte CRC only when its flag is set
                // A size over 2 GiB turns negative in the cast, so it is rejected along with zero
                // and anything over 64 MiB.
                if (uncSize <= 0 || uncSize > 64 << 20) return null;
                var inner = new byte[uncSize];
                if (!Decompress(d, start, inner)) return null;
                return ParseDecompressed(inner);
            }
            return ParseDecompressed(d);
        }
        catch { return null; }
    }

    private static bool Decompress(byte[] src, int start, byte[] dst)
    {
        // Only the buffer workspace is needed; the fragment size is discarded.
        if (RtlGetCompressionWorkSpaceSize(CompressionFormatXpressHuff, out var wsz, out var _) != 0) return false;
        var ws = new byte[wsz];
        // The whole rest of the file is handed over; the uncompressed size
        // bounds the output.
        var compressed = new byte[src.Length - start];
        Buffer.BlockCopy(src, start, compressed, 0, compressed.Length);
        int r = RtlDecompressBufferEx(CompressionFormatXpressHuff, dst, (uint)dst.Length, compressed, (uint)compressed.Length, out var final, ws);
        // Success also needs a non-zero output length; an empty result counts as failure.
        return r == 0 && final != 0;
    }

    /// <summary>
    /// All recorded run times of every prefetch file whose executable is one of
    /// <paramref name="exeNames"/>, paths ignored.  A single name can have
    /// several prefetch files, whose times are merged.  Keys are the lower-case
    /// names without ".exe".
    /// </summary>
    public static Dictionary<string, List<DateTime>> RunTimes(IEnumerable<string> exeNames)
    {
        var result = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            if (!Directory.Exists(dir)) return result;

            // Callers pass names without ".exe"; prefetch file names are upper-case
            // "NAME.EXE-hash.pf".
            var want = new HashSet<string>(exeNames.Select(n => n.ToUpperInvariant() + ".EXE"));
            foreach (var f in Directory.EnumerateFiles(dir, "*.pf"))
            {
                var fileName = Path.GetFileName(f);
                // The last dash is the hash separator, so names that contain dashes still match.
                int dash = fileName.LastIndexOf('-');
                if (dash <= 0 || !want.Contains(fileName[..dash].ToUpperInvariant())) continue;
                var info = Read(f);
                // Files without readable times are skipped, so such a name is absent rather than
                // mapped to an empty list.
                if (info is null || info.RunsUtc.Count == 0) continue;
                // Every match ends in ".EXE", so trimming four characters is exact: "NOTEPAD.EXE"
                // becomes "notepad".
                var name = fileName[..dash]; name = name[..^".exe".Length].ToLowerInvariant();
                if (!result.TryGetValue(name, out var list)) result[name] = list = new List<DateTime>();
                list.AddRange(info.RunsUtc);
            }
            // The same run time can appear in several files; duplicates go and the newest comes
            // first.
            foreach (var k in result.Keys.ToList()) result[k] = result[k].Distinct().OrderByDescending(x => x).ToList();
        }
        catch { }
        // On any failure the names collected so far are still returned.
        return result;
    }
}
