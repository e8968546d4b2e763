/*
 * Picks a top-level window to inspect, grabs its pixels, and later fills in readable text for scam
 * analysis. FindTarget filters windows through IsCandidate; Take stores a bitmap plus title,
 * process name and browser/mail flags in a ScreenSnapshot. Enrich, called after Take, adds the
 * address-bar URL and page text through UI Automation, falls back to other UIA extraction when
 * text is short, and appends OCR of the captured image. Enrich relies on Take having set
 * AnalysisImage and CaptureOrigin, which it uses to map screen rectangles into bitmap coordinates.
 * ReadUrl is a separate path that only reads the address bar.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace ScamCheckPro;

/// <summary>
/// Screen Protection: analyzes the foreground window (fallback: the first capturable
/// top-level window). Text is read via the UIA tree, then OCR of the captured pixels
/// when that text doesn't read well (e.g. Outlook's reading pane).
/// </summary>
internal static class ScreenCapture
{
    /// <summary>
    /// Win32 values passed to DwmGetWindowAttribute, GetWindow and GetWindowLongPtr.
    /// </summary>
    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    const int DWMWA_CLOAKED = 14;
    const uint GW_OWNER = 4;
    const int GWL_EXSTYLE = -20;
    const long WS_EX_TOOLWINDOW = 0x00000080;

    /// <summary>
    /// Window classes that are never targeted, matched case-insensitively against GetClassName
    /// output.
    /// </summary>
    static readonly HashSet<string> ShellClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW",
        "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland",
        "XamlExplorerHostIslandWindow", "#32768", "tooltips_class32",
        "Windows.UI.Core.CoreWindow", "ForegroundStaging", "MultitaskingViewFrame",
        "TaskListThumbnailWnd",
    };

    // Never analyze ourselves or text inputs.
    static readonly HashSet<string> SkipProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "scamcheckpro", "textinputhost", "shellexperiencehost", "searchhost",
        "searchapp", "startmenuexperiencehost", "lockapp", "systemsettings",
    };

    delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int max);
    /// <summary>
    /// The same DWM entry point is imported twice with different out types (RECT and int); both
    /// return an HRESULT where 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmGetRect(IntPtr h, int attr, out Native.RECT r, int size);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmGetInt(IntPtr h, int attr, out int v, int size);

    /// <summary>
    /// Pick the window to analyze: the foreground app when it's a capturable
    /// top-level window, otherwise the first capturable top-level window.
    /// </summary>
    public static IntPtr FindTarget()
    {
        // The foreground window wins whenever it passes every IsCandidate test.
        var fg = Native.GetForegroundWindow();
        if (IsCandidate(fg)) return fg;
        var found = IntPtr.Zero;
        // EnumWindows walks top-level windows in Z-order; returning false stops the walk, so found
        // is the first candidate, or IntPtr.Zero if none qualifies.
        EnumWindows((h, _) =>
        {
            if (!IsCandidate(h)) return true;
            found = h;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Rejects hidden, minimized, cloaked, owned and tool windows, shell classes, untitled windows,
    /// this process and skip-listed processes, then requires at least 200x150 pixels; any exception
    /// also yields false.
    /// </summary>
    static bool IsCandidate(IntPtr h)
    {
        try
        {
            if (h == IntPtr.Zero || !IsWindowVisible(h) || IsIconic(h)) return false;
            // A failed DWM query (nonzero HRESULT) does not exclude the window; only a successful
            // query reporting a nonzero cloak value does.
            if (DwmGetInt(h, DWMWA_CLOAKED, out var cloaked, 4) == 0 && cloaked != 0) return false;
            if (GetWindow(h, GW_OWNER) != IntPtr.Zero) return false;
            if ((Native.GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0) return false;
            if (ShellClasses.Contains(ClassOf(h))) return false;
            if (Native.GetWindowTextLength(h) == 0) return false;
            if (Native.GetProcessId(h) == Environment.ProcessId) return false;
            if (SkipProcesses.Contains(Native.GetProcessName(h))) return false;
            var r = Bounds(h);
            // For example, a 199x500 window is rejected on width even though it is tall.
            return r.Width >= 200 && r.Height >= 150;
        }
        catch { return false; }
    }

    static string ClassOf(IntPtr h)
    {
        // Class names longer than 255 characters come back truncated, which would then miss the
        // ShellClasses lookup.
        var sb = new StringBuilder(256);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    static Rectangle Bounds(IntPtr h)
    {
        // Prefers the DWM extended frame bounds, which exclude the invisible resize border, then
        // falls back to GetWindowRect, and finally to Rectangle.Empty.
        if (DwmGetRect(h, DWMWA_EXTENDED_FRAME_BOUNDS, out var r,
            Marshal.SizeOf<Native.RECT>()) == 0 && r.Width > 0 && r.Height > 0)
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        return Native.GetWindowRect(h, out var r2)
            ? Rectangle.FromLTRB(r2.Left, r2.Top, r2.Right, r2.Bottom)
            : Rectangle.Empty;
    }

    /// <summary>Grab the window's pixels + chrome metadata (fast path).</summary>
    public static ScreenSnapshot Take(IntPtr h)
    {
        var snap = new ScreenSnapshot
        {
            Hwnd = h,
            Title = Native.GetWindowTitle(h),
            Process = Native.GetProcessName(h).ToLowerInvariant(),
        };
        snap.IsBrowser = EmailGuard.Browsers.Contains(snap.Process);
        snap.IsMail = EmailGuard.IsMailContext(snap.Process, snap.Title);
        try
        {
            // Clipping to the virtual screen keeps CopyFromScreen within the desktop: a window at
            // Left=-50 and 800 wide on a single 0..1920 monitor yields Left=0, Width=750.
            var r = Rectangle.Intersect(Bounds(h), SystemInformation.VirtualScreen);
            // Below 80x60 no image is stored, so Image and AnalysisImage stay unset and Enrich
            // skips OCR.
            if (r.Width >= 80 && r.Height >= 60)
            {
                var shot = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(shot))
                    g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
                snap.Image = shot;
                snap.AnalysisImage = new Bitmap(shot); // owned separately so both survive
                // Screen coordinates of bitmap pixel (0,0); Enrich subtracts this to turn screen
                // rectangles into bitmap rectangles.
                snap.CaptureOrigin = r.Location;
            }
        }
        catch (Exception ex) { Log.Error("screen capture: " + ex.Message); }
        return snap;
    }

    /// <summary>Slow path: UIA text + OCR. Runs on a background task.</summary>
    public static void Enrich(ScreenSnapshot s)
    {
        // Screen-coordinate rectangle of the readable body, from the browser document or the mail
        // body; Empty means OCR gets no crop from it.
        var bodyScreen = Rectangle.Empty;
        try
        {
            var root = AutomationElement.FromHandle(s.Hwnd);
            if (root != null && s.IsBrowser)
            {
                s.Url = ReadAddressBar(root);
                var doc = BrowserReads.FindOutsidePages(root, BrowserReads.IsDocument, 600);
                if (doc != null)
                {
                    try { s.PageTitle = doc.Current.Name ?? ""; } catch { }
                    s.Text = BrowserReads.Time("Is this safe? (page text)", s.Hwnd,
                        () => WalkText(doc, maxNodes: 6000), "");
                    try
                    {
                        var br = doc.Current.BoundingRectangle;
                        // UIA can report an empty or infinite bounding rectangle, so only finite
                        // values are converted to int.
                        if (!br.IsEmpty && !double.IsInfinity(br.Width) && !double.IsInfinity(br.Height))
                            bodyScreen = new Rectangle((int)br.X, (int)br.Y, (int)br.Width, (int)br.Height);
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex) { Log.Error("enrich UIA: " + ex.Message); }

        try
        {
            // Under 40 characters the UIA walk is treated as too thin, and mail windows outside a
            // browser get the mail-specific extractor instead of the generic one.
            if (s.Text.Length < 40)
            {
                if (s.IsMail && !s.IsBrowser)
                {
                    s.Text = EmailGuard.ExtractMailViaUia(s.Hwnd, out var mailBody);
                    // The mail extractor can supply its own body rectangle, which replaces any
                    // browser rectangle found earlier.
                    if (!mailBody.IsEmpty) bodyScreen = mailBody;
                }
                else
                    s.Text = EmailGuard.ExtractViaUia(s.Hwnd);
            }
        }
        catch (Exception ex) { Log.Error("enrich UIA text: " + ex.Message); }

        try
        {
            // Browsers are always OCR'd when an image exists; other windows only when
            // MailRead.ReadWell rejects the text gathered so far.
            if (s.AnalysisImage is { } shot && (s.IsBrowser || !MailRead.ReadWell(s.Text)))
            {
                // region is a clone disposed in the finally block; the snapshot's own
                // AnalysisImage is not disposed here.
                Bitmap? region = null;
                try
                {
                    var bounds = new Rectangle(Point.Empty, shot.Size);
                    string ocr;
                    if (!bodyScreen.IsEmpty)
                    {
                        var local = bodyScreen;
                        // Example: body at screen (500,300) sized 800x600 with CaptureOrigin
                        // (400,200) becomes (100,100,800,600) in bitmap space, then is clipped to
                        // the bitmap.
                        local.Offset(-s.CaptureOrigin.X, -s.CaptureOrigin.Y);
                        local.Intersect(bounds);
                        // A crop must exceed 100x100 after clipping; smaller crops leave region
                        // null and the whole shot is OCR'd.
                        if (local.Width > 100 && local.Height > 100)
                            region = shot.Clone(local, shot.PixelFormat);
                    }
                    else if (s.IsBrowser)
                    {
                        // Browser: skip the top chrome so we don't re-read the address bar.
                        var skip = Math.Min(shot.Height / 4, BrandUi.S(120));
                        // skip is the smaller of a quarter of the height and BrandUi.S(120): for a
                        // 400-pixel shot where S(120) is at least 100, skip is 100 and 300 rows
                        // remain.
                        var local = new Rectangle(0, skip, shot.Width, shot.Height - skip);
                        if (local.Height > 100)
                            region = shot.Clone(local, shot.PixelFormat);
                    }
                    ocr = EmailGuard.OcrBitmap(region ?? shot);
                    // OCR output is appended after any UIA text; a blank OCR result leaves Text
                    // unchanged.
                    if (!string.IsNullOrWhiteSpace(ocr)) s.Text = (s.Text + "\n" + ocr).Trim();
                }
                finally { region?.Dispose(); }
            }
        }
        catch (Exception ex) { Log.Error("enrich OCR: " + ex.Message); }
        // WalkText stops near 40,000 characters, but appended OCR or other extractors can exceed
        // it, so the total is truncated here.
        if (s.Text.Length > 40000) s.Text = s.Text[..40000];
    }

    /// <summary>Fast address-bar read for Private URL Guard.</summary>
    public static string ReadUrl(IntPtr hwnd)
    {
        try
        {
            // Returns an empty string when BrowserReads.Allowed rejects the window or when
            // anything throws.
            if (!BrowserReads.Allowed(hwnd)) return "";
            return BrowserReads.Time("address bar", hwnd, () =>
            {
                var root = AutomationElement.FromHandle(hwnd);
                return root != null ? ReadAddressBar(root) : "";
            }, "");
        }
        catch { return ""; }
    }

    /// <summary>URLs live in the browser CHROME, not the page — find the Edit with http:// text.</summary>
    static string ReadAddressBar(AutomationElement root)
    {
        try
        {
            // Returns the first edit element whose value passes LooksLikeAddress, trimmed.
            foreach (var el in BrowserReads.FindAllOutsidePages(root, BrowserReads.IsEdit, 12, 600))
            {
                var v = ValueOf(el);
                if (LooksLikeAddress(v)) return v.Trim();
            }
        }
        catch (Exception ex) { Log.Error("address bar: " + ex.Message); }
        return "";
    }

    static string ValueOf(AutomationElement? el)
    {
        try
        {
            // Yields an empty string for a null element, a missing ValuePattern, a null value or
            // any UIA exception.
            if (el != null && el.TryGetCurrentPattern(ValuePattern.Pattern, out var p)
                && p is ValuePattern vp) return vp.Current.Value ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Values containing spaces are rejected, so a search query typed in the bar does not count as
    /// an address.
    /// </summary>
    static bool LooksLikeAddress(string? v) =>
        !string.IsNullOrWhiteSpace(v) && v.Length < 2000
        && !v!.Trim().Contains(' ')
        && AddressRx.IsMatch(v.Trim());

    /// <summary>
    /// Optional http or https scheme, one or more dot-terminated labels, a TLD of two or more
    /// letters, optional port and path: "example.com:8080/a" matches, while "localhost:8080" fails
    /// for lacking a dot.
    /// </summary>
    static readonly Regex AddressRx = new(
        @"^(https?://)?([a-z0-9\-]+\.)+[a-z]{2,}(:\d+)?(/\S*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Depth-first, pre-order walk of the raw UIA view that collects names longer than one
    /// character and non-blank values, each on its own line; it stops after maxNodes elements, when
    /// the stack empties, or once 40,000 characters are reached (checked before each element, so
    /// the last element can overshoot).
    /// </summary>
    static string WalkText(AutomationElement root, int maxNodes)
    {
        var sb = new StringBuilder();
        var walker = TreeWalker.RawViewWalker;
        var stack = new Stack<AutomationElement>();
        stack.Push(root);
        int budget = maxNodes;
        while (stack.Count > 0 && budget-- > 0 && sb.Length < 40_000)
        {
            var el = stack.Pop();
            try
            {
                var name = el.Current.Name;
                if (!string.IsNullOrWhiteSpace(name) && name.Length > 1) sb.Append(name).Append('\n');
                if (el.TryGetCurrentPattern(ValuePattern.Pattern, out var vpRaw)
                    && vpRaw is ValuePattern vp && !string.IsNullOrWhiteSpace(vp.Current.Value))
                    sb.Append(vp.Current.Value).Append('\n');
            }
            catch { }
            try
            {
                var children = new List<AutomationElement>();
                var child = walker.GetFirstChild(el);
                // At most 400 children per element are queued; later siblings are dropped.
                while (child != null && children.Count < 400)
                {
                    children.Add(child);
                    child = walker.GetNextSibling(child);
                }
                // Pushing children in reverse makes the first child pop first, keeping text in
                // tree order.
                for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
            }
            catch { }
        }
        return sb.ToString();
    }
}
