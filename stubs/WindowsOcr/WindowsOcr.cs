// STAND-IN for Windows' own OCR engine (Windows.Media.Ocr and the Windows.Storage.Streams,
// Windows.Graphics.Imaging and AsTask pieces that EmailGuard.OcrBitmap calls), which is part of
// Windows and can't be had on net48 under Mono. Only the members OcrBitmap calls are here. The
// picture is read by Debian's tesseract-ocr (`apt-get install tesseract-ocr tesseract-ocr-eng`);
// with no tesseract or no language for it installed, TryCreateFromUserProfileLanguages returns
// null, as Windows does when no OCR language is installed.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncOperation<T>
    {
        Task<T> Task { get; }
    }

    internal sealed class AsyncOperation<T>(Task<T> task) : IAsyncOperation<T>
    {
        public Task<T> Task { get; } = task;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> op) => op.Task;
    }
}

namespace Windows.Storage.Streams
{
    using Windows.Foundation;

    /// <summary>A stream held in memory, read from where Seek puts it.</summary>
    public sealed class InMemoryRandomAccessStream
    {
        internal readonly MemoryStream Data = new();
        public void Seek(ulong position) => Data.Position = (long)position;
    }

    /// <summary>Collects bytes and writes them into its stream on StoreAsync.</summary>
    public sealed class DataWriter(InMemoryRandomAccessStream stream)
    {
        InMemoryRandomAccessStream? _stream = stream;
        readonly MemoryStream _pending = new();

        public void WriteBytes(byte[] value) => _pending.Write(value, 0, value.Length);

        public IAsyncOperation<uint> StoreAsync()
        {
            var s = _stream ?? throw new InvalidOperationException("The stream was detached.");
            _pending.Position = 0;
            _pending.CopyTo(s.Data);
            var n = (uint)_pending.Length;
            _pending.SetLength(0);
            return new AsyncOperation<uint>(Task.FromResult(n));
        }

        public IAsyncOperation<bool> FlushAsync() => new AsyncOperation<bool>(Task.FromResult(true));

        public InMemoryRandomAccessStream? DetachStream() { var s = _stream; _stream = null; return s; }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    /// <summary>A decoded picture.</summary>
    public sealed class SoftwareBitmap
    {
        internal SoftwareBitmap(System.Drawing.Bitmap pixels) => Pixels = pixels;
        internal System.Drawing.Bitmap Pixels { get; }
    }

    public sealed class BitmapDecoder
    {
        readonly byte[] _bytes;
        BitmapDecoder(byte[] bytes) => _bytes = bytes;

        /// <summary>Takes the stream's picture from its current position; one that won't decode fails here.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            var rest = new MemoryStream();
            stream.Data.CopyTo(rest);
            var bytes = rest.ToArray();
            using (System.Drawing.Image.FromStream(new MemoryStream(bytes))) { }
            return new AsyncOperation<BitmapDecoder>(Task.FromResult(new BitmapDecoder(bytes)));
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            using var img = System.Drawing.Image.FromStream(new MemoryStream(_bytes));
            return new AsyncOperation<SoftwareBitmap>(Task.FromResult(new SoftwareBitmap(new System.Drawing.Bitmap(img))));
        }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Graphics.Imaging;

    public sealed class OcrResult
    {
        internal OcrResult(string text) => Text = text;
        /// <summary>The lines read, top to bottom, joined by spaces as Windows joins them.</summary>
        public string Text { get; }
    }

    public sealed class OcrEngine
    {
        const string Tool = "tesseract";
        readonly string _lang;
        OcrEngine(string lang) => _lang = lang;

        /// <summary>An engine for the user's language (English when the locale names none), or
        /// null when tesseract or its data for that language isn't installed.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var ui = CultureInfo.CurrentUICulture;
            var lang = ui.Name.Length == 0 ? "eng" : ui.ThreeLetterISOLanguageName;
            var (ok, output, err) = Run("--list-langs", TimeSpan.FromSeconds(10));
            if (!ok) return null;
            // The list is on stdout in newer versions and on stderr in older ones.
            foreach (var line in (output + "\n" + err).Split('\n'))
                if (line.Trim() == lang) return new OcrEngine(lang);
            return null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            new AsyncOperation<OcrResult>(Task.Run(() =>
            {
                var file = Path.Combine(Path.GetTempPath(), "scp-ocr-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    bitmap.Pixels.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                    var (ok, text, _) = Run("\"" + file + "\" stdout -l " + _lang, TimeSpan.FromSeconds(60));
                    if (!ok) throw new InvalidOperationException("tesseract could not read the picture.");
                    var lines = text.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0);
                    return new OcrResult(string.Join(" ", lines.Select(l => l.Trim())));
                }
                finally { try { File.Delete(file); } catch { } }
            }));

        /// <summary>Runs tesseract, giving up (and ending it) after the time allowed.</summary>
        static (bool ok, string output, string error) Run(string args, TimeSpan wait)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(Tool, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                });
                if (p == null) return (false, "", "");
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit((int)wait.TotalMilliseconds)) { try { p.Kill(); } catch { } return (false, "", ""); }
                return (p.ExitCode == 0, output.Result, err.Result);
            }
            catch { return (false, "", ""); }
        }
    }
}
