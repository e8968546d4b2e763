using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ScamCheckPro;

/// <summary>
/// What "Is this safe?" checks: the window's picture and what is known about it (ScreenCapture
/// fills it), or just a pasted picture (CheckForm's paste mode sets AnalysisImage alone).
/// </summary>
internal sealed class ScreenSnapshot : IDisposable
{
    public IntPtr Hwnd { get; set; }
    public string Title { get; set; } = "";
    /// <summary>The window's process name, lower case and without ".exe".</summary>
    public string Process { get; set; } = "";
    public bool IsBrowser { get; set; }
    public bool IsMail { get; set; }
    /// <summary>The picture shown in the window; AnalysisImage is a separate copy that is read and sent.</summary>
    public Bitmap? Image { get; set; }
    public Bitmap? AnalysisImage { get; set; }
    /// <summary>Where the picture's top-left corner was on the screen.</summary>
    public Point CaptureOrigin { get; set; }
    /// <summary>The browser's address bar, when it could be read.</summary>
    public string Url { get; set; } = "";
    public string PageTitle { get; set; } = "";
    public string Text { get; set; } = "";

    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = "Google Chrome", ["msedge"] = "Microsoft Edge", ["firefox"] = "Firefox", ["brave"] = "Brave",
        ["opera"] = "Opera", ["opera_gx"] = "Opera GX", ["vivaldi"] = "Vivaldi", ["iexplore"] = "Internet Explorer",
        ["outlook"] = "Outlook", ["olk"] = "Outlook", ["hxoutlook"] = "Mail", ["hxmail"] = "Mail", ["windowsmail"] = "Mail",
        ["thunderbird"] = "Thunderbird", ["betterbird"] = "Betterbird", ["em_exec"] = "eM Client", ["emclient"] = "eM Client",
        ["mailbird"] = "Mailbird", ["winword"] = "Word", ["excel"] = "Excel", ["acrord32"] = "Adobe Reader",
        ["acrobat"] = "Adobe Acrobat", ["explorer"] = "File Explorer", ["notepad"] = "Notepad",
    };

    /// <summary>A friendly name for Process: "msedge" reads "Microsoft Edge"; an unknown name is
    /// capitalised, and no process at all reads "The window in front".</summary>
    public string AppLabel =>
        string.IsNullOrWhiteSpace(Process) ? "The window in front"
        : Names.TryGetValue(Process.Trim(), out var n) ? n
        : char.ToUpperInvariant(Process.Trim()[0]) + Process.Trim()[1..];

    /// <summary>AnalysisImage as a JPEG in base64, shrunk so neither side is over maxSide; empty
    /// when there is no picture.</summary>
    public string JpegBase64(int maxSide, long quality)
    {
        var src = AnalysisImage;
        if (src == null) return "";
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)(src.Width * scale)), h = Math.Max(1, (int)(src.Height * scale));
        using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
        }
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ps = new EncoderParameters(1);
        ps.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        using var ms = new MemoryStream();
        bmp.Save(ms, jpeg, ps);
        return Convert.ToBase64String(ms.ToArray());
    }

    public void Dispose()
    {
        try { Image?.Dispose(); } catch { }
        try { AnalysisImage?.Dispose(); } catch { }
        Image = null; AnalysisImage = null;
    }
}
