namespace ScamCheckPro;

// The technician's review window ("Scan this PC" in the tray, --scan-ui): what
// RemoteToolScanner.Scan finds, one card per program, drawn like the home
// window's Flagged programs tab. Each card offers to remove the program and to
// ignore it from now on.
//
// Threading: the scan and the uninstallers run on a background task, and their
// results are marshalled back to the UI thread before any control is touched.
internal sealed class ScanResultsForm : Form
{
    private const int FormW = 600;
    private const int FormH = 640;
    private const string AppName = "BelleZa Scam Check Pro";
    private const string RemoteCat = "Remote-access tool";

    private readonly AppConfig _cfg;
    private readonly Panel _content;
    private List<RemoteToolScanner.Finding>? _found;
    private HashSet<string> _ignores = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _foundAt;
    private bool _busy;
    private int _y;

    /// <summary>Whether a program was removed or the ignore list was changed while the window was open.</summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Scans, shows the window until it is closed, and tells whether anything changed. The tray
    /// has no window of its own to raise this one, so it is kept on top there; --scan-ui runs in
    /// its own process and passes false.
    /// </summary>
    public static bool ShowInteractive(AppConfig cfg, bool topMost = true)
    {
        using var f = new ScanResultsForm(cfg) { TopMost = topMost };
        f.ShowDialog();
        return f.Changed;
    }

    private ScanResultsForm(AppConfig cfg)
    {
        _cfg = cfg;
        BrandUi.StyleForm(this, FormW, FormH);
        Text = AppName + " - Scan this PC";
        var header = new GradientHeader { TitleText = "Scan this PC", SubtitleText = "Remote-control tools and unwanted programs" };
        _content = new Panel
        {
            Location = new Point(0, header.Height),
            Size = new Size(ClientSize.Width, ClientSize.Height - header.Height),
            AutoScroll = true,
            BackColor = BrandColors.Page,
        };
        Controls.Add(_content);
        Controls.Add(header);
        Shown += (_, _) => StartScan();
    }

    private int CardW => _content.ClientSize.Width - BrandUi.S(32) - SystemInformation.VerticalScrollBarWidth;

    private void StartScan()
    {
        if (_busy) return;
        _busy = true;
        Redraw();
        _ = Task.Run(() =>
        {
            List<RemoteToolScanner.Finding> list;
            try { list = RemoteToolScanner.Scan(_cfg); }
            catch (Exception ex) { Log.Error("scan window: " + ex.Message); list = new(); }
            return list;
        }).ContinueWith(t => Ui(() =>
        {
            _found = t.Result;
            _foundAt = DateTime.Now;
            _busy = false;
            Redraw();
        }));
    }

    private void Redraw()
    {
        _content.SuspendLayout();
        foreach (var c in _content.Controls.Cast<Control>().ToList()) { _content.Controls.Remove(c); c.Dispose(); }
        _content.AutoScrollPosition = Point.Empty;
        _y = BrandUi.S(14);
        try { Build(); }
        catch (Exception ex) { Log.Error("scan window: " + ex.Message); }
        _content.ResumeLayout();
    }

    private void Build()
    {
        var card = NewCard(BrandUi.S(112));
        var w = card.Width - BrandUi.S(36);
        card.Controls.Add(Lbl("Programs that need a look", BrandFonts.H2, BrandColors.TextDark,
            new Rectangle(BrandUi.S(18), BrandUi.S(14), w - BrandUi.S(150), BrandUi.S(30))));
        card.Controls.Add(Lbl(_busy ? "Looking through this computer…"
            : _found == null ? "Checks for remote-control tools and junk software." : "Last checked " + _foundAt.ToString("h:mm tt") + ".",
            BrandFonts.Small, BrandColors.TextMuted, new Rectangle(BrandUi.S(18), BrandUi.S(46), w - BrandUi.S(150), BrandUi.S(50))));
        var scan = new BrandButton
        {
            Text = _busy ? "Scanning…" : "Scan again",
            Variant = BrandButton.Kind.Primary,
            Enabled = !_busy,
            Bounds = new Rectangle(card.Width - BrandUi.S(148), BrandUi.S(30), BrandUi.S(130), BrandUi.S(48)),
        };
        scan.Click += (_, _) => Run(StartScan);
        card.Controls.Add(scan);
        if (_busy) card.Controls.Add(new BusyBar { Bounds = new Rectangle(BrandUi.S(18), BrandUi.S(96), w, BrandUi.S(8)) });

        if (_found != null && !_busy)
        {
            _ignores = IgnoreStore.Load();
            // Programs with a remote-access finding first, then the rest, each by name (as in the scan report).
            var groups = _found.GroupBy(f => f.Group)
                .OrderBy(g => g.Any(f => f.Category == RemoteCat) ? 0 : 1)
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
            var open = groups.Where(g => !Ignored(g)).ToList();
            if (open.Count == 0)
                AddRow("Nothing to worry about", "No remote-control tools or junk software were found.", "All clear",
                    StatusChip.Tone.Success, "✓", new());
            if (groups.Count > 0)
                AddSection(FlagGroups.Heading(FlagGroups.Programs, open.Count(g => g.Any(f => f.Category == RemoteCat)),
                    open.Count(g => g.All(f => f.Category != RemoteCat))));
            foreach (var g in open) AddGroup(g);
            foreach (var g in groups.Where(Ignored))
            {
                var keys = Keywords(g);
                AddRow(g.Key, Detail(g), "Ignored", StatusChip.Tone.Neutral, "–",
                    new() { ("Stop ignoring", () => Ignore(keys, false), BrandButton.Kind.Neutral) });
            }
        }

        var close = new BrandButton
        {
            Text = "Close",
            Variant = BrandButton.Kind.Neutral,
            Bounds = new Rectangle(BrandUi.S(16), _y, CardW, BrandUi.S(52)),
        };
        close.Click += (_, _) => Close();
        _content.Controls.Add(close);
        _y += BrandUi.S(62);
    }

    private void AddGroup(IGrouping<string, RemoteToolScanner.Finding> g)
    {
        var risky = g.Any(f => f.Category == RemoteCat);
        var buttons = new List<(string, Action, BrandButton.Kind)>();
        var programs = ProgramRemoval.ProgramsIn(g);
        if (programs.Length > 0) buttons.Add(("Remove program", () => Remove(programs), BrandButton.Kind.Primary));
        var keys = Keywords(g);
        if (keys.Length > 0) buttons.Add(("Ignore", () => Ignore(keys, true), BrandButton.Kind.Neutral));
        AddRow(g.Key, Detail(g), risky ? "High risk" : "Check", risky ? StatusChip.Tone.Danger : StatusChip.Tone.Warn, "!", buttons);
    }

    private static string[] Keywords(IEnumerable<RemoteToolScanner.Finding> g) =>
        g.Select(f => f.Keyword).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private bool Ignored(IEnumerable<RemoteToolScanner.Finding> g) => g.All(f => IgnoreStore.IsIgnored(_ignores, f.Keyword));

    // What kind of program it is, then one line per place it was found.
    private static string Detail(IEnumerable<RemoteToolScanner.Finding> g)
    {
        var first = g.OrderBy(f => f.Category == RemoteCat ? 0 : 1).First();
        var lines = new List<string> { first.Category + (first.Reason.Length > 0 ? " — " + first.Reason : "") };
        lines.AddRange(g.OrderBy(f => f.Kind).Select(f => "•  " + f.Kind + ": " + f.Name + (f.Detail.Length > 0 ? " (" + f.Detail + ")" : "")));
        return string.Join("\n", lines);
    }

    // Ignoring allows the program from now on, so it asks for the technician PIN when one is set.
    private void Ignore(string[] keywords, bool ignore)
    {
        try
        {
            if (ignore)
            {
                if (!TechPin.Ask(_cfg, "allow a remote-control program")) return;
                IgnoreStore.Allow(keywords);
            }
            else IgnoreStore.Disallow(keywords);
            Changed = true;
        }
        catch (Exception ex) { Log.Error("scan window ignore: " + ex.Message); }
        Redraw();
    }

    // Asks once, then runs each program's own uninstaller and tells what is still installed.
    private void Remove(string[] names)
    {
        if (BrandUi.TopMessage(
                "Remove " + (names.Length == 1 ? "this program" : "these " + names.Length + " programs") + " from this computer?\n\n"
                + string.Join("\n", names.Select(n => "•  " + n))
                + "\n\nEach program's own uninstall window opens, so you can follow its steps.",
                "Remove program?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _busy = true;
        Redraw();
        _ = Task.Run(() =>
        {
            try
            {
                ProgramRemoval.RemoveFlagged(_cfg, names);
                return ProgramRemoval.StillInstalled(names);
            }
            catch (Exception ex) { Log.Error("scan window remove: " + ex.Message); return names.ToList(); }
        }).ContinueWith(t => Ui(() =>
        {
            var left = t.Result;
            if (left.Count < names.Length) Changed = true;
            BrandUi.TopMessage(left.Count == 0 ? "Removed."
                : "Still on this computer: " + string.Join(", ", left) + ". (If you closed the uninstall window or said No, that's fine.)",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _busy = false;
            StartScan();
        }));
    }

    // ------------------------------ drawing, as on the home window ------------------------------

    private void AddSection(string text)
    {
        _y += BrandUi.S(4);
        _content.Controls.Add(new Label
        {
            Text = text.ToUpperInvariant(),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = BrandColors.TextMuted,
            BackColor = BrandColors.Page,
            AutoSize = false,
            Bounds = new Rectangle(BrandUi.S(20), _y, CardW - BrandUi.S(8), BrandUi.S(24)),
        });
        _y += BrandUi.S(28);
    }

    private CardPanel NewCard(int height)
    {
        var c = new CardPanel { Location = new Point(BrandUi.S(16), _y), Size = new Size(CardW, height) };
        _content.Controls.Add(c);
        _y += height + BrandUi.S(10);
        return c;
    }

    // A row card: badge, title, detail, chip on the right, and its buttons in one line below.
    private void AddRow(string title, string detail, string chip, StatusChip.Tone tone, string glyph,
                        List<(string text, Action act, BrandButton.Kind kind)> buttons)
    {
        var cw = CardW;
        var status = new StatusChip { ChipTone = tone, Text = chip };
        var sbW = BrandUi.S(70);
        var innerW = cw - sbW - status.Width - BrandUi.S(30);
        using var titleFont = BrandFonts.BodyBold;
        using var smallFont = BrandFonts.Small;
        var titleH = Measure(title, titleFont, innerW);
        var detailH = Measure(detail, smallFont, innerW);
        var btnH = BrandUi.S(44);
        var gap = BrandUi.S(10);
        var rowH = buttons.Count == 0 ? 0 : btnH + gap;
        var card = NewCard(Math.Max(BrandUi.S(76), BrandUi.S(14) + titleH + BrandUi.S(4) + detailH + rowH + BrandUi.S(14)));
        var (ring, ink) = tone switch
        {
            StatusChip.Tone.Success => (BrandColors.SuccessBg, BrandColors.Success),
            StatusChip.Tone.Warn => (BrandColors.WarnBg, BrandColors.Warn),
            StatusChip.Tone.Danger => (BrandColors.DangerBg, BrandColors.Danger),
            _ => (ColorTranslator.FromHtml("#EEF1F4"), BrandColors.TextMuted),
        };
        card.Controls.Add(new GlyphBadge { Ring = ring, Glyph = ink, Symbol = glyph, Location = BrandUi.Pt(14, 14), Size = BrandUi.Sz(42, 42) });
        card.Controls.Add(Lbl(title, BrandFonts.BodyBold, BrandColors.TextDark, new Rectangle(sbW, BrandUi.S(14), innerW, titleH)));
        card.Controls.Add(Lbl(detail, BrandFonts.Small, BrandColors.TextMuted, new Rectangle(sbW, BrandUi.S(18) + titleH, innerW, detailH)));
        status.Location = new Point(cw - status.Width - BrandUi.S(16), BrandUi.S(16));
        card.Controls.Add(status);

        using var btnF = BrandFonts.Button;
        var bx = sbW;
        var by = card.Height - BrandUi.S(14) - btnH;
        foreach (var (text, act, kind) in buttons)
        {
            var bw = Math.Max(BrandUi.S(120), TextRenderer.MeasureText(text, btnF).Width + BrandUi.S(48));
            var b = new BrandButton { Text = text, Variant = kind, Bounds = new Rectangle(bx, by, bw, btnH) };
            b.Click += (_, _) => Run(act);
            card.Controls.Add(b);
            bx += bw + gap;
        }
    }

    private static Label Lbl(string text, Font font, Color color, Rectangle bounds) => new()
    {
        Text = text, Font = font, ForeColor = color, BackColor = BrandColors.Card,
        AutoSize = false, UseMnemonic = false, Bounds = bounds,
    };

    private static int Measure(string text, Font f, int width)
        => TextRenderer.MeasureText(text, f, new Size(Math.Max(10, width), int.MaxValue),
                                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + BrandUi.S(2);

    // Clicks run after the click has returned, because most of them rebuild the list and dispose
    // the very button that was clicked.
    private void Run(Action a) => BeginInvoke(new Action(() =>
    {
        try { a(); }
        catch (Exception ex) { Log.Error("scan window: " + ex.Message); }
    }));

    private void Ui(Action a)
    {
        if (IsDisposed) return;
        try { BeginInvoke(a); } catch { }
    }
}
