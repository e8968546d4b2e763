/*
 * Runs the app's main window: a header with a protection badge and PIN lock, a four-tab strip, a
 * scrollable content panel and a two-line footer with the version and an update link. Each tab is
 * rebuilt from scratch by ShowTab, whose Build methods stack cards top to bottom by advancing the
 * shared _y cursor through NewCard, AddSection, AddButton and AddRowEx. Results from scans, email
 * jobs, reports and removals are kept in fields such as _flags, _device and _remote, and the
 * visible tab is then rebuilt from them. A 4-second timer re-reads the license files and refreshes
 * the header and footer. The static _current field keeps a single window open.
 */
using Microsoft.Win32;

namespace ScamCheckPro;

// The main window: blue header with the shop, four tabs, white content area.
//
// Threading: every check runs on a background task which marshals its result
// back to the UI thread before touching a control.
internal sealed class HomeForm : Form
{
    /// <summary>
    /// Design size handed to BrandUi.StyleForm; the constructor may then shrink the height to fit
    /// the screen.
    /// </summary>
    private const int FormW = 640;
    private const int FormH = 700;

    /// <summary>
    /// Replaced wholesale when RefreshLicense or DeactivatePc reloads it. Most other paths only
    /// copy the protection flags into it with ProtectionSettings.CopyFlags.
    /// </summary>
    private AppConfig _cfg;
    private readonly HomeActions _act;
    private readonly Panel _body, _content;
    private readonly TabStrip _tabs;
    private readonly HomeHeader _header;
    /// <summary>
    /// Set by RunFullCheck and cleared by AfterScan once both the program scan and the device check
    /// are idle. While set, the Protection tab's button reads "Checking…" and a second full check
    /// is ignored.
    /// </summary>
    private bool _fullCheck;
    /// <summary>
    /// Null until the first AfterScan, so the status card says "Checking this computer…" instead of
    /// a time.
    /// </summary>
    private DateTime? _lastCheck;
    /// <summary>
    /// A Windows Forms timer, so its Tick handler runs on the UI thread and can touch controls
    /// without marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 4000 };

    // Whether the scrollable content currently has its vertical bar.
    private bool _bar = true;
    /// <summary>
    /// Null means no scan result is held, either before the first scan or after AllowItem or
    /// FlagAction discard it. BuildFlagged starts a new scan whenever it sees null and no scan is
    /// running.
    /// </summary>
    private List<FlagItem>? _flags;
    /// <summary>
    /// The remote-session history gathered by the same scan as _flags. Reports and shares capture
    /// this reference before going to the background, so a later scan can't swap it mid-job.
    /// </summary>
    private RemoteHistoryFile? _remote;
    /// <summary>
    /// Name of the tool whose report is being built, or null. A non-null value hides every "What
    /// happened" button, so only one report runs at a time.
    /// </summary>
    private string? _reportBusy;
    private bool _shareBusy;
    /// <summary>
    /// In select mode the risky rows show tick boxes instead of buttons. _picked holds the ticked
    /// program names, matched case-insensitively. BuildFlagged prunes it to the names still flagged
    /// on every rebuild.
    /// </summary>
    private bool _selectMode;
    private readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local time of the last finished program scan, shown through Ago.
    /// </summary>
    private DateTime _flagsAt;
    /// <summary>
    /// Guards StartFlagScan against overlapping runs. It is cleared on the UI thread when the
    /// results are stored.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Null until the first device check and again after a fix runs; _deviceAt and _checking mirror
    /// _flagsAt and _scanning for that check.
    /// </summary>
    private List<DeviceCheck>? _device;
    private DateTime _deviceAt;
    private bool _checking;

    // What the Protection tab was last built for: protection on, paused, and
    // whether a local shop is set.
    private string _statusSig = "";
    // File stamps of the license and settings files, as last seen.
    private string _licSig = "";

    private LinkLabel _updateLink;
    /// <summary>
    /// _updateBusy blocks repeat clicks while a manual update check runs. _updateNoteUntil keeps
    /// its result text on screen for 8 seconds before UpdateFooter may overwrite it.
    /// </summary>
    private bool _updateBusy;
    private DateTime _updateNoteUntil;
    /// <summary>
    /// Text shown in the email card while an email job runs. Non-null also disables the card's
    /// buttons, and AddEmail, RemoveEmail, SendTestEmail and UpdateMyInfo all return early while it
    /// is set.
    /// </summary>
    private string? _emailBusy;
    /// <summary>
    /// Name and computer typed in AddEmail, offered as defaults to AskWho. Cleared once the add job
    /// has been started.
    /// </summary>
    private (string Name, string Computer)? _typedWho;

    /// <summary>
    /// Layout cursor in unscrolled content coordinates. ShowTab resets it, the builders advance it,
    /// and ShowTab compares it with the panel height to decide on the scroll bar.
    /// </summary>
    private int _y;

    // One per process: opening it again just brings the existing window forward.
    private static HomeForm? _current;

    /// <summary>
    /// When a live window exists it is only switched to the requested tab, restored if minimised
    /// and activated; no second window is made.
    /// </summary>
    public static void ShowHome(AppConfig cfg, HomeActions act, int tab = 0)
    {
        if (_current != null && !_current.IsDisposed)
        {
            _current.SelectTab(tab);
            if (_current.WindowState == FormWindowState.Minimized) _current.WindowState = FormWindowState.Normal;
            _current.Activate();
            return;
        }
        var f = new HomeForm(cfg, act);
        _current = f;
        // Clears the slot only if it still holds this window, so a closed window can't wipe out a
        // newer one.
        f.FormClosed += (_, _) => { if (ReferenceEquals(_current, f)) _current = null; };
        f.SelectTab(tab);
        f.Show();
        f.Activate();
    }

    public HomeForm(AppConfig cfg, HomeActions act)
    {
        _cfg = cfg;
        _act = act;
        // Leave a little of the screen free, but keep at least 480 (scaled).
        var cap = Math.Max(BrandUi.S(480), Screen.PrimaryScreen!.WorkingArea.Height - BrandUi.S(48));
        BrandUi.StyleForm(this, FormW, FormH);
        if (ClientSize.Height > cap) ClientSize = new Size(ClientSize.Width, cap);
        MinimizeBox = true;
        Text = "BelleZa Scam Check Pro";

        _body = new Panel { Dock = DockStyle.Fill, BackColor = BrandColors.Page };
        Controls.Add(_body);

        _header = new HomeHeader { TitleText = "BelleZa Scam Check Pro" };
        // Header clicks go through Run, so they execute after the click event returns and any
        // exception is logged instead of escaping.
        _header.HelpClicked += () => Run(() => _act.OpenGetHelp?.Invoke());
        _header.ShowLock = true;
        _header.LockClicked += at => Run(() => PinMenu(at));
        Controls.Add(_header);
        var headerH = _header.Height;

        var cw = ClientSize.Width;
        _tabs = new TabStrip { Items = TabLabels(), Location = new Point(0, 0), Size = new Size(cw, BrandUi.S(70)) };
        // Clicking a tab rebuilds the content through ShowTab, the same path SelectTab uses.
        _tabs.Changed += new Action<int>(i => ShowTab(i));
        _body.Controls.Add(_tabs);

        var footerH = BrandUi.S(54);
        var tabsTop = BrandUi.S(80);
        // Content height is what is left of the client area after the header, the 54-pixel footer
        // and the 80-pixel band holding the tab strip.
        var panelH = ClientSize.Height - headerH - footerH - tabsTop;

        _content = new Panel
        {
            Location = new Point(0, tabsTop),
            Size = new Size(cw, panelH),
            AutoScroll = true,
            BackColor = BrandColors.Page,
        };
        _body.Controls.Add(_content);

        // Footer.
        _body.Controls.Add(new Label
        {
            // Local shops name themselves as the helpline; offering our own
            // support would send a shop's customers to us, not them.
            Text = ServiceArea.Local(_cfg)
                 ? $"Version {UpdateService.CurrentVersion.ToString(3)}   ·   Questions? Call {Biz} at {_cfg.BusinessPhone}"
                 : $"BelleZa Scam Check Pro   ·   Version {UpdateService.CurrentVersion.ToString(3)}",
            Font = BrandFonts.Small,
            ForeColor = BrandColors.TextMuted,
            BackColor = BrandColors.Page,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(0, ClientSize.Height - headerH - footerH),
            Size = new Size(cw, BrandUi.S(28)),
        });

        // Second footer line, 26 scaled pixels below the version text. Its text and link area are
        // set by UpdateFooter and OnUpdateLink.
        _updateLink = new LinkLabel
        {
            Font = BrandFonts.Small,
            LinkColor = BrandColors.Primary,
            ActiveLinkColor = BrandColors.PrimaryDark,
            BackColor = BrandColors.Page,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false,
            Location = new Point(0, ClientSize.Height - headerH - footerH + BrandUi.S(26)),
            Size = new Size(cw, BrandUi.S(26)),
        };
        // Deferred with BeginInvoke, so OnUpdateLink runs after the LinkClicked event has
        // returned.
        _updateLink.LinkClicked += (_, _) => BeginInvoke(new Action(OnUpdateLink));
        _body.Controls.Add(_updateLink);
        UpdateFooter();

        // Start checking for updates as soon as the window opens, so a new
        // version is already being offered by the time the person is at the
        // screen.
        if (!string.IsNullOrWhiteSpace(_cfg.UpdateBaseUrl))
            _ = Task.Run(() => { try { TrayLink.TryRoute("--check-update open", out _); } catch { } });

        // Paints the header and tab labels once before the timer's first tick. Both scans return
        // at once when activation is still needed.
        UpdateChrome();
        _refresh.Tick += (_, _) => { RefreshLicense(); UpdateChrome(); UpdateFooter(); };
        _refresh.Start();
        StartFlagScan(false);
        StartDeviceCheck();
    }

    private void UpdateFooter()
    {
        // The link is hidden when no update address is configured. Otherwise its text comes from
        // UpdateNotice, bold and always underlined when a newer version is recorded. The link area
        // is reset to the whole text. Nothing is rewritten while a manual check runs or its
        // 8-second result note is still showing.
        try
        {
            _updateLink.Visible = !string.IsNullOrWhiteSpace(_cfg.UpdateBaseUrl);
            if (!_updateLink.Visible || _updateBusy || DateTime.UtcNow < _updateNoteUntil) return;
            var newer = UpdateNotice.Read(UpdateService.CurrentVersion);
            _updateLink.Text = UpdateNotice.LinkText(newer);
            _updateLink.Font = newer != null ? BrandFonts.Button : BrandFonts.Small;
            _updateLink.LinkBehavior = newer != null ? LinkBehavior.AlwaysUnderline : LinkBehavior.HoverUnderline;
            _updateLink.Links.Clear();
            _updateLink.Links.Add(0, _updateLink.Text.Length);
        }
        catch (Exception ex) { Log.Warn("home update footer: " + ex.Message); }
    }

    private void OnUpdateLink()
    {
        // Clearing Links makes the "Checking…" text unclickable until the result arrives. The
        // route call runs on a background task; a false return or an exception both become code
        // -1. The continuation hops back with BeginInvoke, wrapped in try so a window closed
        // meanwhile is ignored. t.Result can't throw because the task body catches everything.
        if (_updateBusy) return;
        _updateBusy = true;
        _updateLink.Text = "Checking…";
        _updateLink.Links.Clear();
        _ = Task.Run(() =>
        {
            var code = -1;
            try
            {
                if (!TrayLink.TryRoute("--check-update now", out code)) code = -1;
            }
            catch { code = -1; }
            return code;
        }).ContinueWith(t => { try { BeginInvoke(new Action(() =>
        {
            _updateBusy = false;
            _updateNoteUntil = DateTime.UtcNow.AddSeconds(8);
            _updateLink.Text = UpdateNotice.ResultText(t.Result);
            _updateLink.Links.Clear();
        })); } catch { } });
    }

    /// <summary>
    /// Uses the configured shop name, or a fixed fallback name when it is blank.
    /// </summary>
    private string Biz => string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "BelleZa Techs" : _cfg.BusinessName!;

    public void SelectTab(int i)
    {
        // Out-of-range indexes are clamped, so 7 opens tab 3 and -1 opens tab 0. The strip is
        // repainted before the content is rebuilt.
        i = Math.Clamp(i, 0, 3);
        _tabs.Selected = i;
        _tabs.Invalidate();
        ShowTab(i);
    }

    /// <summary>
    /// Adds the second line only when it is non-empty. For example, the Flagged programs tab stays
    /// a single line until the first scan has finished.
    /// </summary>
    private static string Join(string a, string b) => b.Length == 0 ? a : a + "\n" + b;

    // Tab labels carry the state too, so a person can see at a glance which
    // tab needs attention without opening each one.
    private string[] TabLabels()
    {
        // Before any result the counts stay blank. After a scan, "0" programs or "OK" for the
        // device are shown. Paused wins over On and Off, and a failing ProtectionOn delegate
        // counts as On.
        var on = SafeGet(_act.ProtectionOn, true);
        var paused = IsPaused();
        var flagged = _flags == null ? "" : _flags.Count(f => !f.Allowed).ToString();
        var fix = "";
        if (_device != null) { var n = DeviceToFix(); fix = n > 0 ? n + " to fix" : "OK"; }
        return new[]
        {
            Join("Protection", paused ? "Paused" : on ? "On" : "Off"),
            Join("Flagged programs", flagged),
            Join("Device settings", fix),
            Join("Manual checks", ManualChecks.TabText(_cfg)),
        };
    }

    /// <summary>
    /// Needing activation counts as paused, so every caller of IsPaused treats an unactivated copy
    /// like a paused one.
    /// </summary>
    private bool IsPaused() => SafeGet(_act.Paused, false) || LicenseService.NeedsActivation(_cfg);

    // Reloads the config only when one of the license or settings files has
    // changed, so the usual refresh costs one stat per file.
    private void RefreshLicense()
    {
        try
        {
            // Four stamps are joined into one signature, e.g. "638…|-|638…|638…|" when the license
            // file is missing. A change in any file, including one appearing or vanishing, changes
            // the signature.
            var sig = FileStamp(System.IO.Path.Combine(AppContext.BaseDirectory, "config.json"))
                    + FileStamp(System.IO.Path.Combine(Log.Dir, "license.dat"))
                    + FileStamp(System.IO.Path.Combine(Log.UserDir, "account-email.txt"))
                    + FileStamp(ProtectionSettings.FilePath);
            if (sig == _licSig) return;
            // The first call only records the baseline, so opening the window never triggers a
            // reload.
            var first = _licSig.Length == 0;
            _licSig = sig;
            if (first) return;

            var was = LicenseService.NeedsActivation(_cfg);
            _cfg = AppConfig.Load();
            var now = LicenseService.NeedsActivation(_cfg);

            // Just activated: start the checks.
            if (was && !now) { StartFlagScan(false); StartDeviceCheck(); }
            if (_tabs.Selected == 0) RefreshProtectionTab(); else if (_tabs.Selected != 3) ShowTab(_tabs.Selected);
            UpdateChrome();
        }
        catch (Exception ex) { Log.Warn("home license refresh: " + ex.Message); }
    }

    // "UTC write ticks|" of a file, so a check costs one stat, "-|" when the
    // file is not there and "?|" when it can't be read.
    private static string FileStamp(string path)
    {
        try { return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path).Ticks + "|" : "-|"; }
        catch { return "?|"; }
    }

    private int DeviceToFix()
    {
        // Reads the kept store on every call. Only Attention and Problem results count; Good and
        // Info never raise the "to fix" number, and an item kept under "device:" plus its title is
        // skipped.
        if (_device == null) return 0;
        var kept = KeptStore.Load();
        return _device.Count(d => (d.Status is Health.Attention or Health.Problem) && !kept.Contains("device:" + d.Title));
    }

    /// <summary>
    /// Counts only programs not allowed or kept. Zero before the first scan.
    /// </summary>
    private int FlaggedCount() => _flags?.Count(f => !f.Allowed) ?? 0;

    private void UpdateChrome()
    {
        // The help button needs both a local shop and an OpenGetHelp action. The lock text depends
        // on whether a PIN is set.
        var on = SafeGet(_act.ProtectionOn, true);
        var paused = IsPaused();
        _header.BadgeText = paused ? "Protection paused" : (on ? "✓ Protected" : "Protection OFF");
        _header.BadgeOk = on && !paused;
        _header.ShowHelp = ServiceArea.Local(_cfg) && _act.OpenGetHelp != null;
        _header.Locked = TechPin.IsSet;
        _header.LockTip = _header.Locked
            ? "Your settings are locked with a PIN. Click to change or remove it."
            : "Lock your settings with a PIN. Then nobody (like a scammer on the phone) can turn off your protection, allow a remote-control program or remove this app without it.";
        _header.Invalidate();

        var labels = TabLabels();
        // Tab labels are replaced only when they differ, so the strip isn't repainted on every
        // timer tick.
        if (!labels.SequenceEqual(_tabs.Items)) { _tabs.Items = labels; _tabs.Invalidate(); }

        // The Protection tab is rebuilt only when on, paused or the shop setting changed. It is
        // skipped while the panel is still empty, as it is when the constructor first calls this
        // before any tab is built.
        var sig = on + "|" + paused + "|" + ServiceArea.Local(_cfg);
        if (sig == _statusSig) return;
        _statusSig = sig;
        if (_tabs.Selected == 0 && _content.Controls.Count > 0) ShowTab(0);
    }

    /// <summary>
    /// A 16-pixel margin on each side, less the scroll bar when one is shown. Example at scale 1
    /// with a 17-pixel bar: 640 - 32 - 17 = 591.
    /// </summary>
    private int CardW => _content.Width - BrandUi.S(32) - (_bar ? SystemInformation.VerticalScrollBarWidth : 0);

    // Builds the tab, and builds it once more when that showed or hid the
    // scroll bar, so the cards fit the new width.
    private void ShowTab(int i)
    {
        // Layout is suspended so the two passes don't cause visible redraws. Each pass resets the
        // scroll to the top, because every builder places controls at _y plus the scroll offset. A
        // builder that throws is logged and leaves its partly built tab. If the second pass flips
        // the bar again, the loop still ends.
        _content.SuspendLayout();
        for (var pass = 0; pass < 2; pass++)
        {
            Clear(_content);
            _content.AutoScrollPosition = Point.Empty;
            _y = BrandUi.S(2);
            try
            {
                switch (i) { case 0: BuildProtection(); break; case 1: BuildFlagged(); break; case 2: BuildDevice(); break; default: BuildManual(); break; }
            }
            catch (Exception ex)
            {
                Log.Error("home tab " + i + ": " + ex.Message);
            }

            var hasBar = _y > _content.Height;
            if (hasBar == _bar) break;
            _bar = hasBar;
        }
        _content.ResumeLayout();
    }

    // ------------------------------- tab 1 ---------------------------------

    private void BuildProtection()
    {
        // Card order: the scam-now card, the status card, the check card, the switch list, the
        // optional email card, recent alerts, the full-check button and subscription details.
        var on = SafeGet(_act.ProtectionOn, true);
        var paused = IsPaused();

        AddScamNowCard();
        AddStatusCard(on, paused);
        AddCheckCard();

        AddSection("What's turned on");
        var family = !string.IsNullOrWhiteSpace(_cfg.ReportUrl);
        var canSwitch = !LicenseService.NeedsActivation(_cfg);
        var floating = _cfg.EnableCheckButton && !FloatingCheckButton.UserHid();
        var reminderDays = ManualChecks.Days;

        // Each switch reads its saved state, adds " Turned off." to the detail when off, and can
        // be flipped only when a SetProtection action exists and the copy is activated. Sub
        // returns the same row with the Sub flag set for the indented look.
        ListRow Row(string key, string title, string detail)
        {
            var isOn = ProtectionSettings.IsOn(_cfg, key);
            return new ListRow(title, isOn ? detail : detail + " Turned off.", isOn,
                _act.SetProtection != null && canSwitch, want => ChangeProtection(key, title, want));
        }
        // Non-destructive copy through a with-expression on the ListRow record.
        ListRow Sub(string key, string title, string detail) => Row(key, title, detail) with { Sub = true };

        var rows = new List<ListRow>
        {
            Row("install",  "New-app checks",
                "Right after each install. You're told when a remote-control or junk program is installed, or set to start with Windows."),
            Sub("remote",   "Remote access apps",
                "Blocks AnyDesk, TeamViewer, Quick Assist and 40+ other programs scammers use to take over a computer, along with their web sites and installers. Turn this off if you use remote desktop or remote access tools yourself."),
            Sub("crypto",   "Crypto sites and programs",
                "Blocks crypto exchanges, wallets and apps (also in the Microsoft Store). Turn this off if you use crypto yourself."),
            Sub("ssh",      "SSH and terminal tools",
                "Blocks PuTTY and other tools that type commands on another computer. Turn this off if you use them for work."),
            Row("session",  "Scam-in-progress warnings",
                "A STOP bar at the top of the screen if anyone can see or control your computer." + (ServiceArea.Local(_cfg) ? " " + Biz + " shows up in green." : "")),
            Row("tamper",   "Settings checks",
                "As settings change, and when you sign in. You're alerted if antivirus is turned off or someone changes this computer's safety settings."),
            // Turning this on with no address asks for one first (see
            // ChangeProtection).
            family
                ? Row("family", "Email alerts", AlertEmails.OnAddresses(_cfg).Count > 0
                    ? "Sending to " + string.Join(", ", AlertEmails.OnAddresses(_cfg)) + " when a scam seems to be happening."
                    : "Turn this on to choose who gets the emails.")
                : new ListRow("Email alerts", ServiceArea.Local(_cfg)
                    ? "Off. Ask " + Biz + " to set up a quick email to a family member."
                    : "Not set up on this computer.", false, false, null),
            new ListRow("Floating “Is this safe?” button",
                floating
                    ? "A blue shield floats over your windows. Click it to check what's on the screen. Drag it anywhere, or click its × to tuck it into the side of the screen."
                    : "Off. Puts a blue shield over your windows: click it and Scam Check checks what's on the screen.",
                floating, _act.SetProtection != null && canSwitch, want => ChangeProtection("button", "Floating “Is this safe?” button", want)),
            // On sets the reminder to every 180 days, off sets it to 0.
            new ListRow("Manual checks reminder", ManualChecks.Describe(), reminderDays > 0, canSwitch,
                want => { ManualChecks.SetDays(want ? 180 : 0); RefreshProtectionTab(); }),
            Row("popups",   "Fake-alert rescue",
                "Scam pages that take over the screen are closed for you. Stuck? Press " + _cfg.PanicHotkey + "."),
            Row("email",    "Email scam warnings",
                "Warns you when an email pretends to be from a company it isn't really from."),
            Row("payment",  "Gift card and wire-payment guard",
                "If you start buying gift cards, wiring money, or buying Bitcoin, we pause to make sure no one is pressuring you."),
            Row("dns",      "Scam-site blocking",
                "Known scam and phishing websites won't open (" + ProtectiveDns.ProviderName(_cfg) + ")."),
            Row("clickfix", "Copy-and-paste trick guard",
                "Warns you before a web page gets you to paste a hidden command into Windows."),
        };
        // Without activation every row is shown off and locked. The " Turned off." suffix is
        // dropped because off is not a choice the person made.
        if (!canSwitch)
            rows = rows.Select(r => r with { On = false, CanToggle = false, Detail = r.Detail.Replace(" Turned off.", "") }).ToList();
        AddToggleList(rows);
        if (family) AddEmailAlerts();

        AddSection("Recent alerts");
        AddRecentAlerts();

        AddButton(_fullCheck ? "Checking…" : "Run a full check now", BrandButton.Kind.Primary, RunFullCheck);

        AddSubscriptionDetails(paused);

        Spacer();
    }

    // The addresses that hear about a scam in progress, with their status and
    // buttons to add, remove, test and update.
    private void AddEmailAlerts()
    {
        // The card height is worked out before any control is placed. Example: two addresses, one
        // of them "on", no saved name, not busy and room for more gives rows = 1 + 1 + 0 = 2, so
        // the height is 14 + textH + 10 + 2×64 + 2×(44 + 10) + 40 + 6.
        AddSection("Email alerts");
        var addrs = AlertEmails.Load();
        var cw = CardW;
        var pad = BrandUi.S(18);
        // Lbl clones whatever font it is given, so disposing these after the card is built leaves
        // the labels' fonts intact.
        using var bodyF = BrandFonts.BodyBold;
        using var smallF = BrandFonts.Small;

        var intro = addrs.Count == 0
            ? "Get alerts by email too. A family member or friend you trust (or you) gets a short note if a scam seems to be happening on this computer."
            : "Alerts also go to these addresses. Each person can stop them with a link in the email.";
        var who0 = AlertEmails.LoadWho();
        // Says whose computer the emails are about, once both are known.
        var hasWho = who0 is { Name.Length: > 0, Computer.Length: > 0 };
        if (hasWho)
            intro += $"\n\nThe emails say they are about {AlertEmails.Possessive(who0!.Name, "this")} computer ({who0.Computer}).";

        var rowH = BrandUi.S(64);
        var btnH = BrandUi.S(44);
        var gap = BrandUi.S(10);
        var textH = Measure(intro, smallF, cw - pad * 2);
        var canAdd = addrs.Count < AlertEmails.Max;
        var anyOn = addrs.Any(e => e.Status == "on");
        var rows = (canAdd ? 1 : 0) + (anyOn ? 1 : 0) + (hasWho ? 1 : 0);
        var busyH = _emailBusy != null ? BrandUi.S(30) : 0;
        var tickBoxRowH = anyOn ? BrandUi.S(40) : 0;
        var card = NewCard(BrandUi.S(14) + textH + BrandUi.S(10)
            + addrs.Count * rowH + busyH + rows * (btnH + gap) + tickBoxRowH + BrandUi.S(6));
        var cy = BrandUi.S(14);

        card.Controls.Add(Lbl(intro, smallF, BrandColors.TextMuted, new Rectangle(pad, cy, cw - pad * 2, textH)));
        cy += textH + BrandUi.S(10);

        foreach (var entry in addrs)
        {
            // Any status other than stopped, asked or bad is shown as "On" in green.
            var (st, tone) = entry.Status switch
            {
                "stopped" => ("Stopped: this person used the stop link", BrandColors.Warn),
                "asked" => ("Waiting: we emailed them to ask", BrandColors.Warn),
                "bad" => ("This address doesn't work", BrandColors.Danger),
                _ => ("On", BrandColors.Success),
            };
            var removeW = BrandUi.S(110);
            card.Controls.Add(Lbl(entry.Address, bodyF, BrandColors.TextDark,
                new Rectangle(pad, cy + BrandUi.S(4), cw - pad * 2 - removeW - BrandUi.S(10), BrandUi.S(26))));
            card.Controls.Add(Lbl(st, smallF, tone,
                new Rectangle(pad, cy + BrandUi.S(30), cw - pad * 2 - removeW - BrandUi.S(10), BrandUi.S(24))));
            // Copied into a local so each Remove button's handler keeps its own address.
            var addr = entry.Address;
            var remove = new BrandButton
            {
                Text = "Remove",
                Variant = BrandButton.Kind.Neutral,
                Bounds = new Rectangle(cw - pad - removeW, cy + BrandUi.S(8), removeW, BrandUi.S(44)),
            };
            remove.Click += (_, _) => Run(() => RemoveEmail(addr));
            card.Controls.Add(remove);
            cy += rowH;
        }

        if (_emailBusy != null)
        {
            card.Controls.Add(Lbl(_emailBusy, BrandFonts.BodyBold, BrandColors.Primary,
                new Rectangle(pad, cy, cw - pad * 2, BrandUi.S(26))));
            cy += busyH;
        }

        if (canAdd)
        {
            var add = new BrandButton
            {
                Text = addrs.Count == 0 ? "Add an email address" : "Add another email",
                Variant = BrandButton.Kind.Primary,
                Enabled = _emailBusy == null,
                Bounds = new Rectangle(pad, cy, cw - pad * 2, btnH),
            };
            add.Click += (_, _) => Run(() => AddEmail());
            card.Controls.Add(add);
            cy += btnH + gap;
        }

        if (anyOn)
        {
            var test = new BrandButton
            {
                Text = "Send a test email",
                Variant = BrandButton.Kind.Neutral,
                Enabled = _emailBusy == null,
                Bounds = new Rectangle(pad, cy, cw - pad * 2, btnH),
            };
            test.Click += (_, _) => Run(SendTestEmail);
            card.Controls.Add(test);
            cy += btnH + gap;

            // Shown only when some address is "on". The change is applied through Run, after the
            // event has returned.
            var also = new CheckBox
            {
                Text = "Also email the Manual checks reminder",
                Checked = ManualChecks.EmailReminder,
                UseMnemonic = false,
                Font = new Font("Segoe UI", 11.5f),
                ForeColor = BrandColors.TextDark,
                BackColor = BrandColors.Card,
                AutoSize = false,
                Bounds = new Rectangle(pad, cy, cw - pad * 2, BrandUi.S(32)),
                Cursor = Cursors.Hand,
                AccessibleName = "Also email the Manual checks reminder to these addresses",
            };
            also.CheckedChanged += (_, _) => Run(() => ManualChecks.EmailReminder = also.Checked);
            card.Controls.Add(also);
            cy += tickBoxRowH;
        }

        if (hasWho)
        {
            var edit = new BrandButton
            {
                Text = "Update my info",
                Variant = BrandButton.Kind.Neutral,
                Enabled = _emailBusy == null,
                Bounds = new Rectangle(pad, cy, cw - pad * 2, btnH),
            };
            edit.Click += (_, _) => Run(UpdateMyInfo);
            card.Controls.Add(edit);
        }
    }

    // The name and this computer's name are shown in every alert, so they can
    // be changed afterwards on their own too, without adding or removing an
    // address.
    private void UpdateMyInfo()
    {
        // Returns at once while another email job runs. The dialog opens with the saved values,
        // and cancelling leaves them unchanged.
        if (_emailBusy != null) return;
        var cur = AlertEmails.LoadWho();
        (string Name, string Computer)? got = AlertEmailActions.AskWho(cur?.Name ?? "", cur?.Computer ?? "", true);
        if (got == null) return;
        EmailJob("Saving…", () => AlertEmailActions.SaveWho(got.Value.Name, got.Value.Computer)
            ? $"✓ Saved. Alert emails will now say {AlertEmails.Possessive(got.Value.Name, "this")} computer ({got.Value.Computer})."
            : "That couldn't be saved. (Windows' permission prompt may have been declined.) Please try again.");
    }

    // Slow (a tiny web-service call per address), so it never blocks the page.
    // Returns true when an address was added. A turned-off switch means nothing
    // goes to anyone, so adding an address while it is off turns it on too.
    // Busy means one already running.
    private bool AddEmail()
    {
        // The address is asked first. The name and computer are asked only when none are saved,
        // and cancelling either dialog returns false. TurnOnEmailAlerts runs only after the job
        // has finished on the UI thread.
        if (_emailBusy != null) return false;
        var address = AlertEmailActions.AskAddress();
        if (address == null) return false;

        // Asked only while the name and computer are not saved yet.
        (string Name, string Computer)? who = null;
        if (!AlertEmails.HasWho())
        {
            who = AlertEmailActions.AskWho(_typedWho?.Name ?? AlertEmails.PersonName(_cfg), _typedWho?.Computer ?? "");
            if (who == null) return false;
            _typedWho = who;
        }

        EmailJob($"Adding {address} and sending a welcome…",
            () => AlertEmailActions.AddAndWelcome(_cfg, address, who), () => TurnOnEmailAlerts(address));
        _typedWho = null;
        return true;
    }

    private void RemoveEmail(string address)
    {
        // A PIN is needed after the confirmation, so removing an address can't be done by just
        // clicking Yes.
        if (_emailBusy != null) return;
        if (BrandUi.TopMessage("Stop sending alerts to " + address + "?", "BelleZa Scam Check Pro",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!TechPin.Ask(_cfg, "stop emailing " + address)) return;
        EmailJob("Removing…", () => AlertEmailActions.Remove(_cfg, address));
    }

    private void SendTestEmail()
    {
        if (_emailBusy != null) return;
        EmailJob("Sending a test email…", () => AlertEmailActions.SendTest(_cfg));
    }

    // Turns the Email alerts switch on once the address has really been
    // saved, re-reading the settings first so it isn't turned on twice.
    private void TurnOnEmailAlerts(string address)
    {
        try
        {
            // The settings are reloaded before the checks. The switch stays as it is when the
            // address was never saved or the switch is already on. A failed switch is only logged.
            // Reloading once more afterwards makes _cfg show what really landed on disk.
            ProtectionSettings.CopyFlags(AppConfig.Load(), _cfg);
            if (AlertEmails.Find(address) == null) return;  // never got saved
            if (ProtectionSettings.IsOn(_cfg, "family")) return;
            var ok = _act.SetProtection != null ? _act.SetProtection("family", true) : ProtectionSettings.Save("family", true);
            if (!ok) Log.Warn("email alerts: the address was added but the Email alerts switch couldn't be turned on.");
            ProtectionSettings.CopyFlags(AppConfig.Load(), _cfg);
        }
        catch (Exception ex) { Log.Error("email alerts switch: " + ex.Message); }
    }

    // One shared runner for the add/remove/test jobs, which differ only in
    // what they do and what they report back.
    private void EmailJob(string busy, Func<string> work, Action? after = null)
    {
        // The busy text is shown before the work starts. On the UI thread the order is: clear
        // busy, reload flags, run the after-callback, redraw, then show the message. The callback
        // therefore runs before the redraw, so a switch it turns on appears right away. An
        // exception in the work becomes a generic "try again" message.
        _emailBusy = busy;
        RefreshProtectionTab();
        _ = Task.Run(() =>
        {
            try { return work(); }
            catch (Exception ex) { Log.Error("email alerts: " + ex.Message); return "That didn't work. Please try again."; }
        }).ContinueWith(t => Ui(() =>
        {
            _emailBusy = null;
            try { ProtectionSettings.CopyFlags(AppConfig.Load(), _cfg); } catch (Exception ex) { Log.Error("reload settings: " + ex.Message); }
            after?.Invoke();
            RefreshProtectionTab();
            if (!string.IsNullOrWhiteSpace(t.Result)) BrandUi.TopMessage(t.Result, "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }));
    }

    private void AddSubscriptionDetails(bool paused)
    {
        // Without a plan on disk two fixed rows are shown. Otherwise the rows come from
        // LicenseService.PlanRows, and a row flagged Strong is drawn in the warning colour.
        var plan = LicenseService.DiskPlan(_cfg);
        List<(string Label, string Value, bool Alert)> rows;
        if (plan == null)
            rows = new() { ("Plan", "Scam Check Pro", false), ("Status", "Included with this computer. No subscription is needed.", false) };
        else
            rows = LicenseService.PlanRows(plan, AccountEmail.Load(), DateTime.UtcNow, _cfg.LicenseGraceDays)
                                 .Select(r => (r.Key, r.Value, r.Strong)).ToList();

        // "Sign in" is offered for a plan on disk that has no key yet.
        var hasKey = plan != null && !string.IsNullOrWhiteSpace(plan.Key);
        var actions = new List<(string Text, BrandButton.Kind Kind, Action Act)>();
        if (plan != null && !hasKey && ProCodes.Available(_cfg))
            actions.Add(("Sign in", BrandButton.Kind.Primary, EnterCode));
        if (AccountApi.Available(_cfg))
            actions.Add(("Manage my account", BrandButton.Kind.Secondary, () =>
            {
                if (!ShellLaunch.Open(AccountApi.AccountUrl(_cfg)))
                    BrandUi.TopMessage("Open this address in your web browser:\n\n" + AccountApi.AccountUrl(_cfg), "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
        if (hasKey)
            actions.Add(("Deactivate this PC", BrandButton.Kind.Neutral, DeactivatePc));
        var android = LicenseService.ShowAndroidReminder(plan);

        AddSection("Subscription details");
        var w = CardW;
        var pad = BrandUi.S(22);
        var labelW = BrandUi.S(150);
        // The value column is what is left after the padding and the 150-pixel label column. Each
        // row is at least 28 pixels high, taller when its value wraps.
        var vw = w - pad * 2 - labelW;
        var gap = BrandUi.S(12);
        var btnH = BrandUi.S(52);
        using var vf = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        using var lf = new Font("Segoe UI", 11.5f);
        var hs = rows.Select(r => Math.Max(BrandUi.S(28), Measure(r.Value, vf, vw))).ToList();
        var detailsH = hs.Sum() + gap * (rows.Count - 1);
        // Example with two actions at scale 1: 16 + 2×52 + 12 = 132 pixels of buttons.
        var btnsH = actions.Count == 0 ? 0 : BrandUi.S(16) + actions.Count * btnH + (actions.Count - 1) * BrandUi.S(12);
        const string androidNote = "Have an Android phone? Scam Check is on Android too.";
        var androidH = android ? BrandUi.S(14) + Measure(androidNote, BrandFonts.Small, w - pad * 2) + BrandUi.S(28) : 0;
        var card = NewCard(BrandUi.S(20) + detailsH + btnsH + androidH + BrandUi.S(20));
        var cy = BrandUi.S(20);
        for (var i = 0; i < rows.Count; i++)
        {
            card.Controls.Add(Lbl(rows[i].Label, lf, BrandColors.TextMuted,
                new Rectangle(pad, cy, labelW, hs[i])));
            card.Controls.Add(Lbl(rows[i].Value, vf, rows[i].Alert ? BrandColors.Warn : BrandColors.TextDark,
                new Rectangle(pad + labelW, cy, vw, hs[i])));
            cy += hs[i] + gap;
        }
        // After the rows cy is one gap past their bottom. Removing that gap and adding 16 starts
        // the buttons where btnsH began counting.
        cy += BrandUi.S(16) - gap;
        foreach (var (text, kind, act) in actions)
        {
            var b = new BrandButton { Text = text, Variant = kind, Location = new Point(pad, cy), Size = new Size(w - pad * 2, btnH) };
            b.Click += (_, _) => Run(act);
            card.Controls.Add(b);
            cy += btnH + BrandUi.S(12);
        }
        if (android)
        {
            // The last button loop left a trailing 12-pixel gap, which is swapped for the note's
            // 14-pixel top margin.
            cy += BrandUi.S(14) - (actions.Count > 0 ? BrandUi.S(12) : 0);
            var androidNoteH = Measure(androidNote, BrandFonts.Small, w - pad * 2);
            card.Controls.Add(Lbl(androidNote, BrandFonts.Small, BrandColors.TextMuted, new Rectangle(pad, cy, w - pad * 2, androidNoteH)));
            var link = new LinkLabel
            {
                Text = "Get Scam Check for Android  ›",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                LinkColor = BrandColors.Primary,
                ActiveLinkColor = BrandColors.Primary,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = BrandColors.Card,
                UseMnemonic = false,
                AutoSize = false,
                Bounds = new Rectangle(pad, cy + androidNoteH + BrandUi.S(2), w - pad * 2, BrandUi.S(26)),
                AccessibleName = "Get Scam Check for Android (opens the web page)",
            };
            link.LinkClicked += (_, _) => Run(() =>
            {
                if (!ShellLaunch.Open("https://www.product-site.example/android/index.html"))
                    BrandUi.TopMessage("Open this address in your web browser:\n\nhttps://www.product-site.example/android/index.html", "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            card.Controls.Add(link);
        }
    }

    // Asks first, then for the PIN, then runs the deactivation in a separate
    // process of this app.
    private void DeactivatePc()
    {
        // Order: confirm, then PIN, then a separate run of this program with "--deactivate",
        // waited on for its exit code. A negative code ends silently. Codes 0 and 3 both mean
        // deactivated and clear the saved account email; any other code keeps the PC activated.
        if (BrandUi.TopMessage(
                "Deactivate this PC?\n\nOn Spot Scam Check Pro stops protecting this computer until you sign in again. Its place on your plan is given back, so you can use it on another computer.",
                "Deactivate this PC", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!TechPin.Ask(_cfg, "deactivate this PC")) return;
        var code = SelfProcess.RunAndWaitCode(Environment.ProcessPath ?? Application.ExecutablePath, "--deactivate", true);
        if (code < 0) return;
        if (code == 0 || code == 3) AccountEmail.Clear();
        try { _cfg = AppConfig.Load(); } catch { }
        RefreshProtectionTab();
        var msg = code switch
        {
            0 => "This PC is deactivated. Its place on your plan is free for another computer.",
            3 => "This PC is deactivated. We couldn't reach the server to free its place on your plan; you can remove it on your account page (Manage my account).",
            _ => "Something went wrong. This PC is still activated.",
        };
        BrandUi.TopMessage(msg, "BelleZa Scam Check Pro", MessageBoxButtons.OK, code is 0 or 3 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void EnterCode()
    {
        // Nothing is redrawn when the code dialog returns false.
        if (!ProCodeActions.Run(_cfg, false)) return;
        RefreshProtectionTab();
        // Refreshed again a few seconds later, once the first results are in.
        _ = Task.Delay(4000).ContinueWith(_ => Ui(RefreshProtectionTab));
    }

    private void RefreshProtectionTab()
    {
        // Restoring the scroll needs a sign change: AutoScrollPosition reads as negative offsets
        // but is set with positive ones. For example, scrolled 300 down it reads (0, -300) and is
        // set back with (0, 300).
        if (IsDisposed || _tabs.Selected != 0) return;
        var scroll = _content.AutoScrollPosition;
        ShowTab(0);
        _content.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
        UpdateChrome();
    }

    private void RunFullCheck()
    {
        // A scan that is already running makes its Start call return early, but it still reports
        // to AfterScan when it finishes, so the button resets once both are idle.
        if (_fullCheck) return;
        _fullCheck = true;
        StartFlagScan(false);
        StartDeviceCheck();
        RefreshProtectionTab();
        // The two background tasks report back on their own; the button
        // resets when they do (AfterScan), since a full check means both.
    }

    private void AfterScan()
    {
        // Called by each scan as it finishes. It acts only when neither scan is still running.
        if (_scanning || _checking) return;
        _lastCheck = DateTime.Now;
        _fullCheck = false;
        UpdateChrome();
        if (_tabs.Selected == 0) RefreshProtectionTab();
    }

    private void AddSection(string text)
    {
        // Positions are converted from content coordinates to the panel's scrolled client
        // coordinates by adding the scroll offset, which ShowTab has just reset to zero.
        _y += BrandUi.S(4);
        var l = new Label
        {
            Text = text.ToUpperInvariant(),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = BrandColors.TextMuted,
            BackColor = BrandColors.Page,
            AutoSize = false,
            Bounds = new Rectangle(BrandUi.S(20), _y + _content.AutoScrollPosition.Y, CardW - BrandUi.S(8), BrandUi.S(24)),
        };
        _content.Controls.Add(l);
        _y += BrandUi.S(28);
    }

    // Makes a control and everything on it a single tap target, so the whole
    // card responds rather than a thin strip at its edge.
    private void MakeClickable(Control c, Action a)
    {
        // Recurses into child controls present at call time, so it must run after all of them are
        // added, as AddScamNowCard does.
        c.Cursor = Cursors.Hand;
        c.Click += (_, _) => Run(a);
        foreach (Control k in c.Controls) MakeClickable(k, a);
    }

    private void AddScamNowCard()
    {
        var card = NewCard(BrandUi.S(70));
        card.BorderColor = BrandColors.Primary;
        var badge = new GlyphBadge { Ring = ColorTranslator.FromHtml("#E6F0FB"), Glyph = BrandColors.Primary, Symbol = "?" };
        badge.Location = new Point(BrandUi.S(14), BrandUi.S(13));
        badge.Size = BrandUi.Sz(44, 44);
        card.Controls.Add(badge);

        var bx = BrandUi.S(70);
        var tw = card.Width - bx - BrandUi.S(44);
        using var bold = BrandFonts.BodyBold;
        using var small = BrandFonts.Small;
        card.Controls.Add(Lbl("Think you're being scammed?", bold, BrandColors.Primary, new Rectangle(bx, BrandUi.S(10), tw, BrandUi.S(26))));
        card.Controls.Add(Lbl("Click for what to do, step by step.", small, BrandColors.TextMuted, new Rectangle(bx, BrandUi.S(36), tw, BrandUi.S(24))));
        // A chevron, the same cue as an arrow: the whole card is the button.
        card.Controls.Add(Lbl("›", new Font("Segoe UI", 20, FontStyle.Bold), BrandColors.Primary,
            new Rectangle(card.Width - BrandUi.S(40), BrandUi.S(14), BrandUi.S(28), BrandUi.S(40))));
        card.AccessibleName = "Think you're being scammed? Click for what to do, step by step.";

        // The help window gets a callback that switches this window to the Flagged programs tab.
        MakeClickable(card, () => ScamNowForm.ShowNow(_cfg, () => SelectTab(1), _act.OpenGetHelp));
    }

    // The status card. Details depend on what state we're in: what needs
    // fixing when on, sign-in buttons when not activated, and a Turn on
    // button when off.
    private void AddStatusCard(bool on, bool paused)
    {
        Color ring, glyph, chipBg;
        string glyphSym, headline;
        // Paused takes precedence over on. The badge ring, glyph colour, border and headline
        // colour all follow the chosen state.
        if (paused) { ring = BrandColors.WarnBg; glyph = chipBg = BrandColors.Warn; glyphSym = "!"; headline = "Protection is paused"; }
        else if (on) { ring = BrandColors.SuccessBg; glyph = chipBg = BrandColors.Success; glyphSym = "✓"; headline = "Protection is on"; }
        else { ring = BrandColors.DangerBg; glyph = chipBg = BrandColors.Danger; glyphSym = "!"; headline = "Protection is off"; }
        var fix = DeviceToFix();
        var flag = FlaggedCount();
        var haveBoth = _flags != null && _device != null;
        var defectRows = new List<(string text, int tab)>();
        if (fix > 0) defectRows.Add((fix == 1 ? "1 setting needs fixing" : fix + " settings need fixing", 2));
        if (flag > 0) defectRows.Add((flag == 1 ? "1 program needs a look" : flag + " programs need a look", 1));
        var issues = defectRows.Count > 0;
        var canTurnOn = !on && !paused && _act.TurnOnProtection != null;
        var needsActivation = LicenseService.NeedsActivation(_cfg);

        // Example when on and not paused with two defect rows: 10 + 30 + 22 + 24 + 2×26 = 138, so
        // detailsH = max(70, 150) = 150. When paused, statusTop is 62, so detailsH = 74, and
        // activation adds 112 for a total of 186.
        var statusTop = BrandUi.S(10) + BrandUi.S(30) + BrandUi.S(22) + (on && !paused ? BrandUi.S(24) + defectRows.Count * BrandUi.S(26) : 0);
        var detailsH = Math.Max(BrandUi.S(70), statusTop + BrandUi.S(12));
        var cardH = detailsH + (canTurnOn ? BrandUi.S(58) : 0) + (needsActivation ? BrandUi.S(112) : 0);
        var card = NewCard(cardH);
        card.BorderColor = chipBg;

        var badge = new GlyphBadge { Ring = ring, Glyph = glyph, Symbol = glyphSym };
        badge.Location = new Point(BrandUi.S(14), BrandUi.S(13));
        badge.Size = BrandUi.Sz(44, 44);
        card.Controls.Add(badge);

        var tx = BrandUi.S(72);
        var tw = card.Width - tx - BrandUi.S(16);
        card.Controls.Add(Lbl(headline, BrandFonts.H2, chipBg, new Rectangle(tx, BrandUi.S(10), tw, BrandUi.S(30))));
        var ty = BrandUi.S(40);
        // The subtitle is chosen in order: not activated, then paused, then on (last check time),
        // then off.
        var sub = needsActivation ? "Not activated." : paused
            ? (ServiceArea.Local(_cfg) ? "Your subscription needs attention. Call " + _cfg.BusinessPhone + "." : "Your subscription needs attention.")
            : on ? (_lastCheck is { } last ? "Last check: " + Ago(last) + "." : "Checking this computer…") : "BelleZa Scam Check Pro isn't running right now.";
        using var f = new Font("Segoe UI", 10f);
        card.Controls.Add(Lbl(sub, f, BrandColors.TextMuted, new Rectangle(tx, ty, tw, BrandUi.S(22))));
        ty += BrandUi.S(22);

        if (on && !paused)
        {
            using var bF = new Font("Segoe UI", 10f, FontStyle.Bold);
            card.Controls.Add(Lbl("Status:", bF, BrandColors.TextDark, new Rectangle(tx, ty, BrandUi.S(56), BrandUi.S(22))));
            // "Checking…" until both the program scan and the device check have reported. Any
            // defect turns the text red as "Issues detected".
            var stxt = !haveBoth ? "Checking…" : (issues ? "Issues detected" : "OK");
            var scol = issues ? BrandColors.Danger : (haveBoth ? BrandColors.Success : BrandColors.TextMuted);
            card.Controls.Add(Lbl(stxt, bF, scol, new Rectangle(tx + BrandUi.S(56), ty, tw - BrandUi.S(56), BrandUi.S(22))));
            ty += BrandUi.S(24);
            foreach (var (txt, tab) in defectRows)
            {
                var t = new Label
                {
                    Text = txt + "  ›",
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    ForeColor = BrandColors.Danger, BackColor = BrandColors.Card,
                    AutoSize = false, Cursor = Cursors.Hand, UseMnemonic = false,
                    Bounds = new Rectangle(tx, ty, tw, BrandUi.S(24)),
                    AccessibleName = txt + ". Click to see.",
                };
                // Each defect line opens the tab listed with it: 2 for settings, 1 for programs.
                t.Click += (_, _) => Run(() => SelectTab(tab));
                card.Controls.Add(t);
                ty += BrandUi.S(26);
            }
        }

        if (needsActivation)
        {
            var w = card.Width - BrandUi.S(36);
            var signIn = new BrandButton
            {
                Text = "Sign in to your account",
                Variant = BrandButton.Kind.Primary,
                Bounds = new Rectangle(BrandUi.S(18), detailsH, w, BrandUi.S(46)),
            };
            // Picks up the new license at once rather than on the timer's
            // next tick.
            signIn.Click += (_, _) => Run(() => { EnterCode(); if (!IsDisposed) RefreshLicense(); });
            var acct = new BrandButton
            {
                Text = "Manage your account",
                Variant = BrandButton.Kind.Neutral,
                Bounds = new Rectangle(BrandUi.S(18), detailsH + BrandUi.S(54), w, BrandUi.S(46)),
            };
            acct.Click += (_, _) => Run(() => { if (AccountApi.Available(_cfg) && !ShellLaunch.Open(AccountApi.AccountUrl(_cfg))) BrandUi.TopMessage("Open this address in your web browser:\n\n" + AccountApi.AccountUrl(_cfg), "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); });
            card.Controls.Add(signIn);
            card.Controls.Add(acct);
            // The account button is always laid out but hidden when the account service is
            // unavailable, so the card height doesn't depend on it.
            acct.Visible = AccountApi.Available(_cfg);
        }

        if (canTurnOn)
        {
            // Offered only when off, not paused and a TurnOnProtection action exists; placed in
            // the 58 pixels reserved at the bottom of the card.
            var b = new BrandButton
            {
                Text = "Turn on",
                Variant = BrandButton.Kind.Primary,
                Bounds = new Rectangle(BrandUi.S(18), cardH - BrandUi.S(58), card.Width - BrandUi.S(36), BrandUi.S(46)),
            };
            b.Click += (_, _) => Run(() => _act.TurnOnProtection!());
            card.Controls.Add(b);
        }
    }

    // A card with a button that opens the Is this safe? check.
    private void AddCheckCard()
    {
        using var f = BrandFonts.BodyBold;
        const string q = "Got a message, email or link you're not sure about?";
        var w = CardW - BrandUi.S(36);
        var qh = Measure(q, f, w);

        // The button sits from the card's bottom: height minus 60 leaves 14 pixels below the
        // 46-pixel button.
        var card = NewCard(BrandUi.S(14) + qh + BrandUi.S(10) + BrandUi.S(46) + BrandUi.S(14));
        card.Controls.Add(Lbl(q, f, BrandColors.TextDark, new Rectangle(BrandUi.S(18), BrandUi.S(14), w, qh)));
        var b = new BrandButton
        {
            Text = "Check it",
            Variant = BrandButton.Kind.Primary,
            Bounds = new Rectangle(BrandUi.S(18), card.Height - BrandUi.S(60), w, BrandUi.S(46)),
        };
        b.Click += (_, _) => Run(OpenCheck);
        card.Controls.Add(b);
    }

    // Opens the Is this safe? window by starting this app again with
    // --check paste.
    private void OpenCheck()
    {
        try
        {
            // A false return from the launch shows a message pointing to the floating button.
            // Exceptions are only logged.
            if (!ShellLaunch.Open(Application.ExecutablePath, "--check paste"))
                BrandUi.TopMessage("The Is this safe? window couldn't be opened. Click the blue shield button on your screen instead.",
                    "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Log.Error("open check: " + ex.Message); }
    }

    /// <summary>
    /// A record, so callers derive changed rows with with-expressions. Sub indents the row by 22
    /// pixels.
    /// </summary>
    private sealed record ListRow(string Title, string Detail, bool On, bool CanToggle, Action<bool>? Toggled, bool Sub = false);

    private void AddToggleList(List<ListRow> rows)
    {
        var cw = CardW;
        var pad = BrandUi.S(16);
        int switchW;
        // A throwaway switch supplies the width all rows reserve; it is disposed right away.
        using (var probe = new ToggleSwitch()) switchW = probe.Width;
        var indent = BrandUi.S(22);
        var textW = cw - pad * 2 - switchW - BrandUi.S(14);

        using var titleF = BrandFonts.BodyBold;
        using var detailF = BrandFonts.Small;
        // Row heights are measured first so the card height is known. Each row is at least 60
        // pixels: 12 + title + 2 + detail + 12, whichever is larger.
        var rowHs = rows.Select(r =>
        {
            var x = r.Sub ? indent : 0;
            var titleH = Measure(r.Title, titleF, textW - x);
            var detailH = Measure(r.Detail, detailF, textW - x);
            return Math.Max(BrandUi.S(60), BrandUi.S(12) + titleH + BrandUi.S(2) + detailH + BrandUi.S(12));
        }).ToList();

        var card = NewCard(rowHs.Sum() + BrandUi.S(4));
        var y = BrandUi.S(2);
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var x = r.Sub ? indent : 0;
            var titleH = Measure(r.Title, titleF, textW - x);
            var detailH = Measure(r.Detail, detailF, textW - x);
            if (i > 0)
                card.Controls.Add(new Panel { BackColor = BrandColors.CardBorder, Bounds = new Rectangle(pad + x, y, cw - pad * 2 - x, 1) });
            card.Controls.Add(Lbl(r.Title, titleF, BrandColors.TextDark, new Rectangle(pad + x, y + BrandUi.S(12), textW - x, titleH)));
            card.Controls.Add(Lbl(r.Detail, detailF, BrandColors.TextMuted, new Rectangle(pad + x, y + BrandUi.S(14) + titleH, textW - x, detailH)));

            var sw = new ToggleSwitch { On = r.On, Enabled = r.CanToggle, AccessibleDescription = r.Title };
            // Centres the switch in its row. Example: an 80-pixel row and a 28-pixel switch give
            // an offset of 26.
            sw.Location = new Point(cw - switchW - pad, y + (rowHs[i] - sw.Height) / 2);
            if (r.Toggled != null)
            {
                var act = r.Toggled;
                sw.Toggled += want => Run(() => act(want));
            }
            card.Controls.Add(sw);
            y += rowHs[i];
        }
    }

    // The six most recent alerts.
    private void AddRecentAlerts()
    {
        // With no alerts a single 58-pixel card says so. Otherwise each entry takes its title
        // height plus 34 pixels: 24 for the time line and 10 of gap. Serious alerts get a
        // warning-coloured "!" instead of a bullet.
        var recent = AlertHistory.Recent(6);
        var pad = BrandUi.S(16);
        var iw = CardW - pad * 2 - BrandUi.S(28);
        using var titleF = BrandFonts.BodyBold;
        using var smallF = BrandFonts.Small;
        if (recent.Count == 0)
        {
            var c = NewCard(BrandUi.S(58));
            c.Controls.Add(Lbl("Nothing yet. Scam Check will list what it finds here.", smallF, BrandColors.TextMuted,
                new Rectangle(pad, BrandUi.S(18), CardW - pad * 2, BrandUi.S(24))));
            return;
        }
        var rows = recent.Select(a => (a, h: Measure(a.Title, titleF, iw))).ToList();
        var cardH = BrandUi.S(10) + rows.Sum(p => p.h + BrandUi.S(24) + BrandUi.S(10));
        var card = NewCard(cardH);
        var y = BrandUi.S(12);
        foreach (var (a, h) in rows)
        {
            card.Controls.Add(Lbl(a.Serious ? "!" : "•", titleF, a.Serious ? BrandColors.Warn : BrandColors.TextMuted,
                new Rectangle(pad, y, BrandUi.S(24), BrandUi.S(24))));
            card.Controls.Add(Lbl(a.Title, titleF, BrandColors.TextDark, new Rectangle(pad + BrandUi.S(28), y, iw, h)));
            card.Controls.Add(Lbl(AlertHistory.When(a.At), smallF, BrandColors.TextMuted,
                new Rectangle(pad + BrandUi.S(28), y + h, iw, BrandUi.S(22))));
            y += h + BrandUi.S(24) + BrandUi.S(10);
        }
    }

    // ChangeProtection is for clicking the switch, so it confirms a switch-off.
    private void ChangeProtection(string key, string title, bool want)
    {
        // Turning on email alerts with no address asks for one first.
        if (want && key == "family" && AlertEmails.OnAddresses(_cfg).Count == 0)
        {
            // AddEmail returns false when cancelled or already busy. The tab is then redrawn so
            // the switch falls back to off.
            if (!AddEmail() && !IsDisposed && _tabs.Selected == 0) RefreshProtectionTab();
            return;
        }
        // Every switch-off asks first, except the floating button.
        if (!want && key != "button")
        {
            var ok = BrandUi.TopMessage(
                "Turn off “" + title + "”?\n\nScammers often tell people to turn their protection off. Never do this because someone on the phone, in an email, or in a pop-up asked you to." + (ServiceArea.Local(_cfg) ? "\n\nIf you're not sure, " + ServiceArea.CallUs(_cfg) + " first." : "\n\nIf you're not sure, leave it on."),
                "Turn off protection?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (ok != DialogResult.Yes) return;
        }

        bool saved;
        // Without a SetProtection action the setting is written straight through
        // ProtectionSettings.Save. A throw counts as not saved.
        try { saved = _act.SetProtection != null ? _act.SetProtection(key, want) : ProtectionSettings.Save(key, want); }
        catch (Exception ex) { Log.Error("set protection: " + ex.Message); saved = false; }
        if (!saved)
            BrandUi.TopMessage("That setting wasn't changed.", "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Refresh from disk so the on/off states are what was actually saved,
        // rather than what came back (if the save is what failed).
        try { ProtectionSettings.CopyFlags(AppConfig.Load(), _cfg); } catch (Exception ex) { Log.Error("reload settings: " + ex.Message); }
        if (IsDisposed || _tabs.Selected != 0) return;
        var scroll = _content.AutoScrollPosition;
        ShowTab(0);
        _content.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
    }

    // ------------------------------- tab 2 ---------------------------------

    private void BuildFlagged()
    {
        // When not activated only the activation card is shown and no scan starts.
        if (AddActivationLock(1)) return;
        if (_flags == null && !_scanning) StartFlagScan(false);

        var card = NewCard(BrandUi.S(112));
        var w = card.Width - BrandUi.S(36);
        card.Controls.Add(Lbl("Programs that need a look", BrandFonts.H2, BrandColors.TextDark,
            new Rectangle(BrandUi.S(18), BrandUi.S(14), w - BrandUi.S(150), BrandUi.S(30))));
        card.Controls.Add(Lbl(_scanning ? "Looking through this computer…"
            : (_flags == null ? "Checks for remote-control tools, junk software, and anything sneaky that starts with Windows." : "Last checked " + Ago(_flagsAt) + "."), BrandFonts.Small, BrandColors.TextMuted,
            new Rectangle(BrandUi.S(18), BrandUi.S(46), w - BrandUi.S(150), BrandUi.S(50))));
        var scan = new BrandButton
        {
            Text = _scanning ? "Scanning…" : "Scan now",
            Variant = BrandButton.Kind.Primary,
            Enabled = !_scanning,
            Bounds = new Rectangle(card.Width - BrandUi.S(148), BrandUi.S(30), BrandUi.S(130), BrandUi.S(48)),
        };
        scan.Click += (_, _) => Run(() => StartFlagScan(true));
        card.Controls.Add(scan);

        if (_scanning)
            card.Controls.Add(new BusyBar { Bounds = new Rectangle(BrandUi.S(18), BrandUi.S(96), w, BrandUi.S(8)) });

        if (_flags == null) return;

        var shown = _flags.Where(f => !f.Allowed).ToList();
        // Program names across all unallowed rows, without duplicates and ignoring case. With
        // none, select mode is left and the ticks are dropped.
        var selectable = shown.Where(f => f.Programs is { Length: > 0 }).SelectMany(f => f.Programs!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (selectable.Count == 0)
        {
            _selectMode = false;
            _picked.Clear();
        }
        else if (!_selectMode)
        {
            AddButton("Select programs to remove", BrandButton.Kind.Neutral, () => { _selectMode = true; _picked.Clear(); ShowTab(1); });
        }
        else
        {
            // Ticks for programs no longer flagged are dropped, so the Remove count matches what
            // is listed.
            _picked.IntersectWith(selectable);
            AddButton(_picked.Count == 0 ? "Tick the programs to remove, below"
                : "Remove " + _picked.Count + " checked program" + (_picked.Count == 1 ? "" : "s"),
                BrandButton.Kind.Primary, RemoveChecked);
            AddButton("Cancel", BrandButton.Kind.Neutral, () => { _selectMode = false; _picked.Clear(); ShowTab(1); });
        }

        if (shown.Count == 0)
        {
            AddRow("Nothing to worry about", "No remote-control tools, junk software, or suspicious startup programs were found.",
                "All clear", StatusChip.Tone.Success, "✓");
        }
        // Within each group: high-risk rows, then rows to check, then allowed rows without an undo
        // action ("Stop allowing" or "Stop keeping"), then allowed rows with one (shown as "Turned
        // off" with that undo).
        foreach (var group in FlagGroups.Order)
        {
            var here = _flags.Where(f => FlagGroups.Of(f.Kind) == group).ToList();
            if (here.Count == 0) continue;
            var risky = here.Where(f => !f.Allowed && f.Severity == Health.Problem).ToList();
            var review = here.Where(f => !f.Allowed && f.Severity != Health.Problem).ToList();
            AddSection(FlagGroups.Heading(group, risky.Count, review.Count));
            foreach (var f in risky) AddFlagRow(f, "High risk", StatusChip.Tone.Danger);
            foreach (var f in review) AddFlagRow(f, "Check", StatusChip.Tone.Warn);

            foreach (var f in here.Where(x => x.Allowed && (x.Undo == null || x.UndoLabel == null)))
            {
                var hasTokens = f.Tokens != null;
                AddRow(f.Name, f.Kind + " — " + f.Why, hasTokens && f.IsRemote ? "Allowed" : "Kept", StatusChip.Tone.Neutral, "–",
                    null, null, (hasTokens && f.IsRemote) ? "Stop allowing" : "Stop keeping", () => AllowItem(f, false));
            }
            foreach (var f in here.Where(x => x.Allowed && x.Undo != null && x.UndoLabel != null))
            {
                AddRow(f.Name, f.Why + (f.Where.Length > 0 ? "  (" + f.Where + ")" : ""), "Turned off",
                    StatusChip.Tone.Neutral, "–", null, null, f.UndoLabel, FlagAction(f.Undo!));
            }
        }

        AddRemoteConnections();

        if (shown.Count > 0 && ServiceArea.Local(_cfg) && _act.OpenGetHelp != null)
            AddButton("Ask " + Biz + " to clean these up", BrandButton.Kind.Primary, _act.OpenGetHelp);

        Spacer();
    }

    // Which remote tools connected to or ran on this computer, and when.
    // Only drawn when something shows up, since a computer without any of
    // these tools on it needs none of this.
    private void AddRemoteConnections()
    {
        if (_remote == null) return;
        // A tool is listed only if it has recorded connections, recorded runs or a refused
        // session.
        var seen = _remote.Tools
            .Where(t => RemoteHistory.Latest(t, RemoteHistory.ShowPerTool).Count > 0 || t.RunsUtc.Count > 0 || t.Sessions.Any(s => s.Refused))
            .ToList();
        if (seen.Count == 0) return;
        AddSection("Remote sessions (connections to this computer)");
        foreach (var t in seen)
        {
            var recent = RemoteHistory.Latest(t, RemoteHistory.ShowPerTool);
            var refused = t.Sessions.Count(s => s.Refused);
            var lines = new List<string>();
            if (recent.Count > 0)
            {
                lines.Add(recent.Count == 1 ? "Its records show one connection:"
                    : "The " + recent.Count + " most recent connections:");
                lines.AddRange(recent.Select(s => "•  " + RemoteHistory.ShortLine(s)));
            }
            else
            {
                // With no recorded connection, the newest run time Windows holds is shown in local
                // time.
                lines.Add("No connections are recorded" + (t.RunsUtc.Count > 0
                    ? ", but Windows says the program last ran " + DateText.Mdy(t.RunsUtc.Max()) + " " + t.RunsUtc.Max().ToLocalTime().ToString("h:mm tt") + "."
                    : "."));
            }
            if (refused > 0)
                lines.Add(refused + (refused == 1 ? " other attempt was refused." : " other attempts were refused."));
            if (_reportBusy == t.Tool)
                lines.Add("Looking through this computer's records… this can take a minute.");

            // Reads as (recent connection within 30 days) or (any run within 30 days). Example: a
            // connection 10 days ago gives "Used recently" with a warning chip.
            var recentHint = recent.Count > 0 && recent.Any(s => DateTime.UtcNow - s.StartUtc < TimeSpan.FromDays(30))
                             || t.RunsUtc.Any(r => DateTime.UtcNow - r < TimeSpan.FromDays(30));
            var tag = recent.Count > 0 ? (recentHint ? "Used recently" : "Used before") : "Ran";
            var buttons = new List<(string, Action, BrandButton.Kind)>();
            // Copied into a local for the button closure.
            var name = t.Tool;
            if (_reportBusy == null)
                buttons.Add(("What happened", () => OpenRemoteReport(name), BrandButton.Kind.Primary));
            if (t.Logs.Count > 0)
                buttons.Add(("Open the logs", () => OpenLogs(t.Logs), BrandButton.Kind.Neutral));

            AddRowEx(t.Tool, string.Join("\n", lines), tag, recentHint ? StatusChip.Tone.Warn : StatusChip.Tone.Neutral, "!", buttons);
        }
        if (RemoteShare.Available(_cfg))
        {
            var buttons = new List<(string, Action, BrandButton.Kind)>();
            if (!_shareBusy) buttons.Add(("Share with BelleZa Techs", ShareRemoteReport, BrandButton.Kind.Primary));
            AddRowEx("Want BelleZa Techs to look at this?",
                _shareBusy ? "Sending… this can take a minute."
                           : "Send this to BelleZa Techs' technicians: the What happened page (websites, files, programs and Windows changes around these connections) and the remote programs' own logs. Only our technicians can see it, and it's deleted after 30 days.",
                "Optional", StatusChip.Tone.Neutral, "?", buttons);
        }
        // Elevated is nullable; only an explicit false adds the "Partly" row.
        if (_remote.Elevated == false)
            AddRow("Some records weren't read", "The protection app wasn't running, so Windows' administrator-only records (like when each program ran) were skipped this time.",
                "Partly", StatusChip.Tone.Neutral, "i");
    }

    // Puts the gathered report on BelleZa Techs' server for our technicians.
    private void ShareRemoteReport()
    {
        // Captures the current snapshot before the confirmation, so a rescan meanwhile doesn't
        // change what is sent.
        var hist = _remote;
        if (hist == null || _shareBusy) return;
        if (BrandUi.TopMessage(
                "Send this report to BelleZa Techs?\n\nIt includes the websites visited, files opened, programs installed and Windows changes around these remote connections, and the remote programs' own log files.\n\nOnly BelleZa Techs' technicians can see it, and it's deleted after 30 days.",
                "Share with BelleZa Techs", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _shareBusy = true;
        if (_tabs.Selected == 1) RedrawFlagged();
        _ = Task.Run(() => RemoteShare.Send(_cfg, hist)).ContinueWith(t => Ui(() =>
        {
            _shareBusy = false;
            if (_tabs.Selected == 1) RedrawFlagged();
            // A failed or faulted task becomes a generic failure message. On success a local
            // shop's phone line is appended.
            var (ok, msg) = t.IsCompletedSuccessfully ? t.Result : (false, "It couldn't be sent. Please call us instead.");
            if (ok && ServiceArea.Local(_cfg)) msg += " If it's urgent, " + ServiceArea.CallUs(_cfg) + ".";
            BrandUi.TopMessage(msg, "Share with BelleZa Techs", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }));
    }

    // Most recent connection of a tool, as a sentence, or null if the record
    // has none. Resolves the tool through the same history snapshot the rest
    // of this window shows.
    private string? LastConnection(string toolName)
    {
        // Matching ignores case. Returns null when there is no snapshot, no matching tool or no
        // recorded connection.
        var tool = _remote?.Tools.FirstOrDefault(x => x.Tool.Equals(toolName, StringComparison.OrdinalIgnoreCase));
        var last = tool != null ? RemoteHistory.Latest(tool, 1).FirstOrDefault() : null;
        return last == null ? null : RemoteHistory.ShortLine(last);
    }

    // Builds the HTML page on a background task and opens it.
    private void OpenRemoteReport(string tool)
    {
        // Only one report at a time. The busy redraw hides every "What happened" button and adds
        // the waiting line. The path is null when the task faulted, and then the message names the
        // log folder instead.
        var hist = _remote;
        if (hist == null || _reportBusy != null) return;
        _reportBusy = tool;
        if (_tabs.Selected == 1) RedrawFlagged();
        _ = Task.Run(() => RemoteHistoryGather.WriteReport(_cfg, hist, tool)).ContinueWith(t => Ui(() =>
        {
            _reportBusy = null;
            if (_tabs.Selected == 1) RedrawFlagged();
            var path = t.IsCompletedSuccessfully ? t.Result : null;
            if (path == null || !ShellLaunch.Open(path))
                BrandUi.TopMessage("The page couldn't be made or opened. The shop can find it in " + (path ?? "the log folder") + ".",
                    "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }));
    }

    // One log opens in Notepad; several open their folder in Explorer.
    private void OpenLogs(List<string> logs)
    {
        try
        {
            // Files that no longer exist are ignored. One file opens in Notepad with its path
            // quoted. Several open the folder of the first one.
            var existing = logs.Where(File.Exists).ToList();
            if (existing.Count == 1)
            {
                ShellLaunch.Open("notepad.exe", "\"" + existing[0] + "\"");
            }
            else if (existing.Count > 1) ShellLaunch.Open(Path.GetDirectoryName(existing[0])!);
            else BrandUi.TopMessage("The log files aren't there any more.", "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { Log.Error("open logs: " + ex.Message); }
    }

    // Keeps the scroll position while a row's button swaps from Select to
    // Remove or back, so the list doesn't jump to the top on every tick box.
    private void RedrawFlagged()
    {
        var scroll = _content.AutoScrollPosition;
        ShowTab(1);
        _content.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
    }

    private void AddFlagRow(FlagItem f, string chip, StatusChip.Tone tone)
    {
        var buttons = new List<(string, Action, BrandButton.Kind)>();
        // Only unallowed rows that name programs can be removed. Their button order is Remove
        // program (outside select mode), the fix, the second action, then allow or keep.
        var selectable = f.Programs is { Length: > 0 } && !f.Allowed;
        if (selectable && !_selectMode)
        {
            var one = f.Programs!;
            buttons.Add(("Remove program", () => RemovePrograms(one), BrandButton.Kind.Primary));
        }
        if (f.Fix != null && f.FixLabel != null)
            buttons.Add((f.FixLabel, FlagAction(f.Fix), BrandButton.Kind.Primary));
        if (f.Second != null && f.SecondLabel != null)
            buttons.Add((f.SecondLabel, OpenShortcut(f.Second), BrandButton.Kind.Neutral));
        // Items carrying tokens are allowed (remote tools) or kept. Items without tokens are kept
        // as is.
        var word = f.Tokens != null ? (f.IsRemote ? "Allow this app" : "Keep this app") : "Keep as is";
        buttons.Add((word, () => AllowItem(f, true), BrandButton.Kind.Neutral));
        var detail = f.Kind + " — " + f.Why + (f.Where.Length > 0 ? "  (" + f.Where + ")" : "");
        if (f.IsRemote)
        {
            var last = LastConnection(f.Name);
            if (last != null) detail += "\nLast connection: " + last + " (see Remote sessions below).";
        }

        // In select mode the row gets a tick box instead of its buttons.
        if (selectable && _selectMode)
        {
            var names = f.Programs!;
            // Starts ticked only when every program of the row is already picked. Ticking adds or
            // removes all of them. The redraw goes through Run, so the tick box's own handler
            // returns before ShowTab disposes it.
            var cb = new CheckBox
            {
                Size = BrandUi.Sz(34, 34), BackColor = BrandColors.Card,
                Checked = names.All(_picked.Contains),
                AccessibleName = "Remove " + f.Name,
            };
            cb.CheckedChanged += (_, _) =>
            {
                foreach (var n in names) { if (cb.Checked) _picked.Add(n); else _picked.Remove(n); }
                Run(() => RedrawFlagged());
            };
            AddRowEx(f.Name, detail, chip, tone, "!", new List<(string, Action, BrandButton.Kind)>(), toggle: cb);
            return;
        }
        AddRowEx(f.Name, detail, chip, tone, "!", buttons);
    }

    // Single names come from a risky row's button. Both go through the same
    // confirm-then-remove path. Either way, never auto-uninstalls silently.
    private void RemovePrograms(string[] names) => ConfirmAndRemove(names);

    private void RemoveChecked()
    {
        // An empty selection shows a hint and removes nothing.
        if (_picked.Count == 0)
        { BrandUi.TopMessage("Tick the box next to each program you want to remove first.", "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        ConfirmAndRemove(_picked.ToArray());
    }

    // Asks once, then runs each program's own uninstaller and reports what is
    // still there.
    private void ConfirmAndRemove(string[] names)
    {
        // Select mode is left before the work starts. Without admin rights this program is started
        // elevated with each name quoted, with any quote inside a name removed. Whatever still
        // shows as installed afterwards is reported. An exception counts as nothing removed.
        // Example: 3 names, 1 left gives "2 removed. Still on this computer: …". A rescan with
        // rebuild follows either way.
        if (BrandUi.TopMessage(
                "Remove " + (names.Length == 1 ? "this program" : "these " + names.Length + " programs") + " from this computer?\n\n"
                + string.Join("\n", names.Select(n => "•  " + n))
                + "\n\nEach program's own uninstall window opens, so you can follow its steps. BelleZa Scam Check Pro only offers this for programs it flagged as risky. If you're not sure, " + ServiceArea.CallUs(_cfg) + " first.",
                "Remove program?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _selectMode = false;
        _picked.Clear();
        _ = Task.Run(() =>
        {
            try
            {
                // Removes directly when elevated, otherwise through an
                // elevated copy of this app.
                if (SelfProcess.IsAdministrator())
                    ProgramRemoval.RemoveFlagged(_cfg, names);
                else
                    SelfProcess.RunAndWait(Environment.ProcessPath ?? Application.ExecutablePath,
                        "--remove-program " + string.Join(" ", names.Select(n => "\"" + n.Replace("\"", "") + "\"")), true);
                return ProgramRemoval.StillInstalled(names);
            }
            catch (Exception ex) { Log.Error("remove programs: " + ex.Message); return names.ToList(); }
        }).ContinueWith(t => Ui(() =>
        {
            var left = t.Result;
            var removed = names.Length - left.Count;
            BrandUi.TopMessage(
                left.Count == 0 ? (names.Length == 1 ? "Removed." : "All " + names.Length + " programs were removed.")
                : removed > 0 ? removed + " removed. Still on this computer: " + string.Join(", ", left) + "."
                : "Nothing was removed. (If you closed the uninstall window or said No, that's fine.) Still on this computer: " + string.Join(", ", left) + ".",
                "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            StartFlagScan(true);
        }));
    }

    /// <summary>
    /// Runs the fix on the UI thread itself, not on a task. It then drops _flags, so rebuilding tab
    /// 1 starts a new scan.
    /// </summary>
    private Action FlagAction(Func<string> run) => () =>
    {
        string? msg;
        try { msg = run(); }
        catch (Exception ex) { Log.Error("flag fix: " + ex.Message); msg = "That couldn't be changed automatically."; }
        if (!string.IsNullOrWhiteSpace(msg)) BrandUi.TopMessage(msg, "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _flags = null;
        if (!IsDisposed && _tabs.Selected == 1) ShowTab(1);
    };

    private void AllowItem(FlagItem item, bool allow)
    {
        // Allowing a remote tool is a real decision someone else may make for
        // them (a family member helping), so make them sure.
        if (allow && item.IsRemote)
        {
            var ok = BrandUi.TopMessage(
                "Allow " + item.Name + " on this computer?\n\nOnly do this if YOU want to use it — for example, a family member uses it to help you.\n\nNever do this because someone on the phone, in an email, or in a pop-up told you to. That's exactly how scammers get in. If you're not sure, " + ServiceArea.CallUs(_cfg) + " first.",
                "Allow " + item.Name + "?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ok != DialogResult.Yes) return;
        }
        else if (allow)
        {
            var ok = BrandUi.TopMessage("Keep " + item.Name + " as it is? BelleZa Scam Check Pro will stop pointing it out.", Biz, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;
        }
        try
        {
            // Tokens go to AllowTool when that action exists, else to IgnoreStore. Otherwise a
            // KeepKey goes to KeptStore. A risk signal is recorded only when a remote tool was
            // allowed and the change took effect; without AllowTool, "changed" just equals allow.
            if (item.Tokens is { Length: > 0 })
            {
                var changed = allow;
                if (_act.AllowTool != null) { changed = _act.AllowTool(item.Tokens, allow); }
                else { if (allow) IgnoreStore.Allow(item.Tokens); else IgnoreStore.Disallow(item.Tokens); }
                if (changed && allow && item.IsRemote) RiskSignals.Record(item.Name + " (a remote-control program) was allowed on this computer", true, true, true);
            }
            else if (item.KeepKey != null) KeptStore.Set(item.KeepKey, allow);
        }
        catch (Exception ex) { Log.Error("allow item: " + ex.Message); }

        _flags = null; // re-check from disk on the next view
        if (!IsDisposed && _tabs.Selected == 1) ShowTab(1);
    }

    private void StartFlagScan(bool rebuild)
    {
        // Nothing starts while one is running or before activation. rebuild redraws tab 1 at once
        // so it shows the busy state. Flags and remote history fail on their own: an empty list
        // and a null history. Storing them, clearing _scanning and redrawing all happen on the UI
        // thread before AfterScan.
        if (_scanning || LicenseService.NeedsActivation(_cfg)) return;
        _scanning = true;
        if (rebuild && _tabs.Selected == 1) ShowTab(1);
        _ = Task.Run(() =>
        {
            List<FlagItem> list;
            try { list = FlaggedApps.Collect(_cfg); }
            catch (Exception ex) { Log.Error("flag scan: " + ex.Message); list = new(); }
            RemoteHistoryFile? remote = null;
            try { remote = RemoteHistoryGather.Get(_cfg); }
            catch (Exception ex) { Log.Error("remote history: " + ex.Message); }
            Ui(() =>
            {
                _flags = list;
                _remote = remote;
                _flagsAt = DateTime.Now;
                _scanning = false;
                if (_tabs.Selected == 1) ShowTab(1);
                AfterScan();
            });
        });
    }

    // ------------------------------- tab 3 ---------------------------------

    private void BuildDevice()
    {
        // Same header layout as the Flagged programs tab, with the device check in place of the
        // program scan.
        if (AddActivationLock(2)) return;
        if (_device == null && !_checking) StartDeviceCheck();

        var card = NewCard(BrandUi.S(112));
        var w = card.Width - BrandUi.S(36);
        card.Controls.Add(Lbl("This computer's safety settings", BrandFonts.H2, BrandColors.TextDark,
            new Rectangle(BrandUi.S(18), BrandUi.S(14), w - BrandUi.S(150), BrandUi.S(30))));
        card.Controls.Add(Lbl(
            _checking ? "Checking this computer…" : (_device == null ? "Antivirus, firewall, updates, Windows settings, and your web browsers." : "Last checked " + Ago(_deviceAt) + "."),
            BrandFonts.Small, BrandColors.TextMuted, new Rectangle(BrandUi.S(18), BrandUi.S(46), w - BrandUi.S(150), BrandUi.S(50))));
        var scan = new BrandButton
        {
            Text = _checking ? "Scanning…" : "Scan now",
            Variant = BrandButton.Kind.Primary,
            Enabled = !_checking,
            Bounds = new Rectangle(card.Width - BrandUi.S(148), BrandUi.S(30), BrandUi.S(130), BrandUi.S(48)),
        };
        scan.Click += (_, _) => Run(() => { StartDeviceCheck(); if (_tabs.Selected == 2) ShowTab(2); });
        card.Controls.Add(scan);
        if (_checking)
            card.Controls.Add(new BusyBar { Bounds = new Rectangle(BrandUi.S(18), BrandUi.S(96), w, BrandUi.S(8)) });

        if (_device == null) return;
        var kept = KeptStore.Load();
        foreach (var d in _device)
        {
            var keepKey = "device:" + d.Title;
            if (d.Status is Health.Attention or Health.Problem or Health.Info && kept.Contains(keepKey))
            {
                AddRow(d.Title, d.Detail + "\n\nYou chose to keep this as is.", "Kept as is", StatusChip.Tone.Neutral, "–",
                    null, null, "Check it again", () => { KeptStore.Set(keepKey, false); ShowTab(2); });
                continue;
            }
            // Any status outside the four known ones is shown as "Unknown" with no Keep button and
            // no chip link.
            var (chip, tone, glyph) = d.Status switch
            {
                Health.Good => ("Good", StatusChip.Tone.Success, "✓"),
                Health.Attention => ("Check", StatusChip.Tone.Warn, "!"),
                Health.Problem => ("Fix", StatusChip.Tone.Danger, "!"),
                Health.Info => ("Tip", StatusChip.Tone.Info, "i"),
                _ => ("Unknown", StatusChip.Tone.Neutral, "–"),
            };
            var canKeep = d.Status is Health.Good or Health.Attention or Health.Problem or Health.Info;
            var buttons = new List<(string, Action, BrandButton.Kind)>();
            Action? fix = null, open = null, inUi = null;
            if (d.Fix != null && d.FixLabel != null)
            {
                var fixer = d.Fix;
                // The fix runs on a background task. Its message is shown on the UI thread, then
                // _device is dropped so the rebuilt tab runs a fresh check.
                fix = () => _ = Task.Run(() =>
                {
                    try { return fixer(); }
                    catch (Exception ex) { Log.Error("fix: " + ex.Message); return "That couldn't be fixed automatically."; }
                }).ContinueWith(t => Ui(() =>
                {
                    if (!string.IsNullOrWhiteSpace(t.Result)) BrandUi.TopMessage(t.Result, "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _device = null;
                    if (_tabs.Selected == 2) ShowTab(2);
                }));
                buttons.Add((d.FixLabel, fix, BrandButton.Kind.Primary));
            }
            if (d.Open != null && d.OpenLabel != null)
            {
                open = OpenShortcut(d.Open);
                // Whichever action button comes first is Primary; later ones are Secondary.
                buttons.Add((d.OpenLabel, open, buttons.Count == 0 ? BrandButton.Kind.Primary : BrandButton.Kind.Secondary));
            }
            if (d.UiAction != null && d.ActionLabel != null)
            {
                inUi = d.UiAction;
                buttons.Add((d.ActionLabel, inUi, buttons.Count == 0 ? BrandButton.Kind.Primary : BrandButton.Kind.Secondary));
            }
            if (canKeep && d.Status != Health.Unknown)
                buttons.Add(("Keep as is", () => { KeptStore.Set(keepKey, true); ShowTab(2); }, BrandButton.Kind.Neutral));

            // Clicking the tile's chip does what its first settings button does.
            Action? onClick = d.Status == Health.Unknown ? null : (open ?? inUi ?? fix);
            AddRowEx(d.Title, d.Detail, chip, tone, glyph, buttons, onClick);
        }
        Spacer();
    }

    private void StartDeviceCheck()
    {
        // Mirrors StartFlagScan. A failed check yields an empty list, and the list is stored on
        // the UI thread before AfterScan.
        if (_checking || LicenseService.NeedsActivation(_cfg)) return;
        _checking = true;
        _ = Task.Run(() =>
        {
            List<DeviceCheck> list;
            try { list = DeviceHealth.Run(_cfg, _act.CanFix); }
            catch (Exception ex) { Log.Error("device checks: " + ex.Message); list = new(); }
            Ui(() =>
            {
                _device = list;
                _deviceAt = DateTime.Now;
                _checking = false;
                if (_tabs.Selected == 2) ShowTab(2);
                AfterScan();
            });
        });
    }

    // No code means nothing has been activated yet and none of these checks
    // would find anything meaningful, so say so rather than showing a page
    // alive with spinners that never finish.
    private bool AddActivationLock(int tab)
    {
        // Returns false when activated, leaving the caller to build normally. Otherwise it adds
        // the note and a Sign in button. If sign-in activates, the scans start and the tab is
        // rebuilt if it is still selected.
        if (!LicenseService.NeedsActivation(_cfg)) return false;
        AddSection("Activate to use this tab");
        using var f = BrandFonts.Body;
        const string note = "These checks start working as soon as BelleZa Scam Check Pro is activated on this computer. Sign in with your account (or enter the activation code we gave you).";
        var w = CardW - BrandUi.S(36);
        var h = Measure(note, f, w);
        var card = NewCard(h + BrandUi.S(28));
        card.Controls.Add(Lbl(note, BrandFonts.Body, BrandColors.TextDark, new Rectangle(BrandUi.S(18), BrandUi.S(14), CardW - BrandUi.S(36), h)));
        AddButton("Sign in", BrandButton.Kind.Primary, () => { EnterCode(); if (IsDisposed) return; if (!LicenseService.NeedsActivation(_cfg)) { StartFlagScan(false); StartDeviceCheck(); } if (_tabs.Selected == tab) ShowTab(tab); });
        Spacer();
        UpdateChrome();
        return true;
    }

    // ------------------------------ tab 4 ----------------------------------

    private void BuildManual()
    {
        // Opening this tab is what counts as having seen the reminder.
        ManualChecks.MarkDone();

        // Every rebuild of this tab marks the reminder done, even the timer-free ones from the
        // reminder buttons. The intro is placed before the activation check, so it shows either
        // way.
        using var small = BrandFonts.Small;
        var w = CardW - BrandUi.S(8);
        var intro = "Things to look over by hand. Windows doesn't let programs read most of these, so each button opens the right screen.";
        var introH = Measure(intro, small, w);
        _content.Controls.Add(new Label
        {
            Text = intro,
            Font = BrandFonts.Small,
            ForeColor = BrandColors.TextMuted,
            BackColor = BrandColors.Page,
            AutoSize = false,
            Bounds = new Rectangle(BrandUi.S(20), _y + _content.AutoScrollPosition.Y, w, introH),
        });
        _y += introH + BrandUi.S(10);
        if (AddActivationLock(3)) return;

        // The reminder choices, laid out two to a row.
        var pad = BrandUi.S(18);
        var gap = BrandUi.S(10);
        var rowH = BrandUi.S(44);
        // Choices fill two columns: x = pad + (i % 2)·(halfW + gap) and y = 74 + (i / 2)·(rowH +
        // gap). Example: choice 3 lands in the right column of the second row. The card height
        // leaves room for two rows.
        var halfW = (CardW - pad * 2 - gap) / 2;
        var card = NewCard(BrandUi.S(14) + BrandUi.S(26) + BrandUi.S(24) + BrandUi.S(10) + rowH * 2 + gap + BrandUi.S(14));
        using var bold = BrandFonts.BodyBold;
        card.Controls.Add(Lbl("Reminder", bold, BrandColors.TextDark, new Rectangle(pad, BrandUi.S(14), CardW - pad * 2, BrandUi.S(26))));
        card.Controls.Add(Lbl(ManualChecks.Describe(), BrandFonts.Small, BrandColors.TextMuted,
            new Rectangle(pad, BrandUi.S(40), CardW - pad * 2, BrandUi.S(24))));
        var days = ManualChecks.Days;
        for (var i = 0; i < ManualChecks.Choices.Length; i++)
        {
            var (d, label) = ManualChecks.Choices[i];
            var b = new BrandButton
            {
                Text = label,
                Variant = d == days ? BrandButton.Kind.Primary : BrandButton.Kind.Neutral,
                Bounds = new Rectangle(pad + (i % 2) * (halfW + gap), BrandUi.S(74) + (i / 2) * (rowH + gap), halfW, rowH),
            };
            b.Click += (_, _) => Run(() => { ManualChecks.SetDays(d); if (!IsDisposed && _tabs.Selected == 3) ShowTab(3); UpdateChrome(); });
            card.Controls.Add(b);
        }

        foreach (var item in ManualChecks.Items(_cfg))
        {
            var row = new List<(string, Action, BrandButton.Kind)>();
            try
            {
                foreach (var (text, open) in item.Buttons())
                {
                    // Clicks are recorded under "title|label". A recently clicked button is drawn
                    // Neutral instead of Primary. If Buttons throws, the row is still added with
                    // whatever buttons were collected.
                    var key = item.Title + "|" + text;
                    var go = OpenShortcut(open);
                    row.Add((text, () =>
                    {
                        ManualChecks.MarkClicked(key);
                        go();
                        // Repainted right after, so the button shows as clicked.
                        Run(() =>
                        {
                            var scroll = _content.AutoScrollPosition;
                            ShowTab(3);
                            _content.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
                        });
                    }, ManualChecks.RecentlyClicked(key) ? BrandButton.Kind.Neutral : BrandButton.Kind.Primary));
                }
            }
            catch (Exception ex)
            {
                Log.Error("manual item " + item.Title + ": " + ex.Message);
            }
            AddRowEx(item.Title, item.Detail + (string.IsNullOrEmpty(item.Lead) ? "" : "\n" + item.Lead), "To check",
                StatusChip.Tone.Neutral, "i", row);
        }

        Spacer();
        UpdateChrome();
    }

    // ------------------------------ helpers --------------------------------

    private CardPanel NewCard(int height)
    {
        // Cards sit 16 pixels in, at the scrolled position of _y. The cursor then moves past the
        // card plus a 10-pixel gap.
        var c = new CardPanel
        {
            Location = new Point(BrandUi.S(16), _y + _content.AutoScrollPosition.Y),
            Size = new Size(CardW, height),
        };
        _content.Controls.Add(c);
        _y += height + BrandUi.S(10);
        return c;
    }

    // A row card with up to two buttons.
    private void AddRow(string title, string detail, string chip, StatusChip.Tone tone, string glyph,
                        string? buttonText = null, Action? button = null, string? button2Text = null, Action? button2 = null)
    {
        // A button is added only when both its text and action are given. Passing only the second
        // pair gives a single Neutral button.
        var buttons = new List<(string, Action, BrandButton.Kind)>();
        if (button != null && buttonText != null) buttons.Add((buttonText, button, BrandButton.Kind.Primary));
        if (button2 != null && button2Text != null) buttons.Add((button2Text, button2, BrandButton.Kind.Neutral));
        AddRowEx(title, detail, chip, tone, glyph, buttons);
    }

    // chipClick turns the status chip into a link; toggle, when given, takes
    // the chip's place.
    private void AddRowEx(string title, string detail, string chip, StatusChip.Tone tone, string glyph,
                          List<(string text, Action act, BrandButton.Kind kind)> buttons, Action? chipClick = null,
                          Control? toggle = null)
    {
        // The title and detail take the width between the 70-pixel badge column and the chip or
        // tick box.
        var cw = CardW;
        Control rightControl;
        if (toggle != null) rightControl = toggle;
        else
        {
            var status = new StatusChip { ChipTone = tone, Text = chip };
            if (chipClick != null)
            {
                status.Link = true;
                status.Click += (_, _) => Run(chipClick);
                status.AccessibleName = chip + " — open";
            }
            rightControl = status;
        }
        var sbW = BrandUi.S(70);
        var innerW = cw - sbW - rightControl.Width - BrandUi.S(30);
        using var titleFont = BrandFonts.BodyBold;
        using var smallFont = BrandFonts.Small;
        var titleH = Measure(title, titleFont, innerW);
        var detailH = Measure(detail, smallFont, innerW);
        var gap = BrandUi.S(10);
        var btnH = BrandUi.S(44);
        var innerW2 = cw - sbW - BrandUi.S(16);

        // Buttons are sized to their labels (at least 120, at most the full
        // inner width) and wrap to a new row when the next one doesn't fit.
        using var btnF = BrandFonts.Button;
        var rows = new List<List<(int Index, int Width)>>();
        {
            // Example at scale 1 with 505 pixels to fill and buttons 150, 200 and 180 wide: after
            // two buttons u = 370, and 370 + 180 > 505 starts a second row.
            var cur = new List<(int Index, int Width)>();
            var u = 0;
            for (var i = 0; i < buttons.Count; i++)
            {
                var maxW = innerW2;
                var mW = BrandUi.S(120);
                var sz = TextRenderer.MeasureText(buttons[i].text, btnF, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
                var bw = Math.Min(maxW, Math.Max(mW, sz.Width + BrandUi.S(48)));
                if (cur.Count > 0 && u + bw > innerW2) { rows.Add(cur); cur = new List<(int Index, int Width)>(); u = 0; }
                cur.Add((i, bw));
                u += bw + gap;
            }
            if (cur.Count > 0) rows.Add(cur);
        }
        var rowsTotal = rows.Count == 0 ? 0 : rows.Count * (btnH + gap);
        // At least 76 pixels, so the 42-pixel badge always fits.
        var cardH = Math.Max(BrandUi.S(76), BrandUi.S(14) + titleH + BrandUi.S(4) + detailH + rowsTotal + BrandUi.S(14));

        var card = NewCard(cardH);
        var (ring, glyphColour) = tone switch
        {
            StatusChip.Tone.Success => (BrandColors.SuccessBg, BrandColors.Success),
            StatusChip.Tone.Warn => (BrandColors.WarnBg, BrandColors.Warn),
            StatusChip.Tone.Danger => (BrandColors.DangerBg, BrandColors.Danger),
            StatusChip.Tone.Info => (ColorTranslator.FromHtml("#E6F0FA"), BrandColors.Primary),
            _ => (ColorTranslator.FromHtml("#EEF1F4"), BrandColors.TextMuted),
        };
        var badge = new GlyphBadge { Ring = ring, Glyph = glyphColour, Symbol = glyph };
        badge.Location = new Point(BrandUi.S(14), BrandUi.S(14));
        badge.Size = BrandUi.Sz(42, 42);
        card.Controls.Add(badge);

        card.Controls.Add(Lbl(title, BrandFonts.BodyBold, BrandColors.TextDark,
            new Rectangle(sbW, BrandUi.S(14), innerW, titleH)));
        card.Controls.Add(Lbl(detail, BrandFonts.Small, BrandColors.TextMuted,
            new Rectangle(sbW, BrandUi.S(18) + titleH, innerW, detailH)));

        rightControl.Location = new Point(cw - rightControl.Width - BrandUi.S(16),
            (toggle != null ? BrandUi.S(12) : BrandUi.S(16)));
        card.Controls.Add(rightControl);

        // The last row's bottom sits on the card's bottom padding.
        var y = cardH - BrandUi.S(14) - (rows.Count * (btnH + gap) - gap);
        for (var ri = 0; ri < rows.Count; ri++)
        {
            var bx = sbW;
            foreach (var (idx, bw) in rows[ri])
            {
                var (bTxt, act, bK) = buttons[idx];
                var b = new BrandButton { Text = bTxt, Variant = bK, Bounds = new Rectangle(bx, y + ri * (btnH + gap), bw, btnH) };
                b.Click += (_, _) => Run(act);
                card.Controls.Add(b);
                bx += bw + gap;
            }
        }
    }

    // Runs an opener on a background task and shows any message it returns.
    private Action OpenShortcut(Func<string> open) => () =>
        _ = Task.Run(() =>
        {
            // A throwing opener becomes a "couldn't be opened" message. An empty result shows
            // nothing.
            try { return open(); }
            catch (Exception ex) { Log.Error("open shortcut: " + ex.Message); return "That page couldn't be opened."; }
        }).ContinueWith(t => Ui(() =>
        {
            if (!string.IsNullOrWhiteSpace(t.Result)) BrandUi.TopMessage(t.Result, "BelleZa Scam Check Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }));

    private void AddButton(string text, BrandButton.Kind kind, Action a)
    {
        // Full card width and 52 pixels high. The handler is deferred through Run.
        var b = new BrandButton
        {
            Text = text,
            Variant = kind,
            Location = new Point(BrandUi.S(16), _y + _content.AutoScrollPosition.Y),
            Size = new Size(CardW, BrandUi.S(52)),
        };
        b.Click += (_, _) => Run(a);
        _content.Controls.Add(b);
        _y += BrandUi.S(52) + BrandUi.S(10);
    }

    private void Spacer()
    {
        // An 8-pixel panel below the last card stretches the scroll area to leave a bottom margin.
        // _y is not advanced, so the scroll-bar check ignores it.
        _content.Controls.Add(new Panel
        {
            Location = new Point(0, _y + _content.AutoScrollPosition.Y),
            Size = new Size(1, BrandUi.S(8)),
            BackColor = BrandColors.Page,
        });
    }

    /// <summary>
    /// Clones the font, so callers may dispose the one they passed.
    /// </summary>
    private static Label Lbl(string text, Font font, Color color, Rectangle bounds) => new()
    {
        Text = text,
        Font = (Font)font.Clone(),
        ForeColor = color,
        BackColor = BrandColors.Card,
        AutoSize = false,
        UseMnemonic = false,
        Bounds = bounds,
    };

    /// <summary>
    /// The width has a floor of 10 pixels. The result is the wrapped text's height plus 2 scaled
    /// pixels.
    /// </summary>
    private static int Measure(string text, Font f, int width)
        => TextRenderer.MeasureText(text, f, new Size(Math.Max(10, width), int.MaxValue),
                                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + BrandUi.S(2);

    // Disposes the removed controls as well as clearing the list: rebuilding
    // the tabs on every refresh leaves every control behind otherwise.
    private static void Clear(Control parent)
    {
        // The list is copied first because Clear empties the collection being disposed from.
        // Errors while disposing are ignored.
        var old = parent.Controls.Cast<Control>().ToList();
        parent.Controls.Clear();
        foreach (var c in old)
        {
            try { c.Dispose(); } catch { }
        }
    }

    // ------------------------------ PIN lock -------------------------------

    private void PinMenu(Point at)
    {
        // With no PIN set the set dialog opens directly; otherwise a menu offers change, remove or
        // forgot.
        if (!TechPin.IsSet) { Pin("set"); return; }
        var menu = new ContextMenuStrip { Font = BrandFonts.Body };
        menu.Items.Add("Change the PIN…", null, (_, _) => Run(() => Pin("change")));
        menu.Items.Add("Remove the PIN…", null, (_, _) => Run(() => Pin("remove")));
        menu.Items.Add("Forgot your PIN?", null, (_, _) => Run(() => Pin("forgot")));
        // Disposing is deferred until after the Closed event has returned.
        menu.Closed += (_, _) => BeginInvoke(new Action(() => menu.Dispose()));
        menu.Show(_header, at);
    }

    // Hands the PIN change to PinActions, then refreshes the lock icon.
    private void Pin(string verb)
    {
        PinActions.Request(_cfg, verb);
        if (!IsDisposed) UpdateChrome();
    }

    private void Run(Action a)
    {
        // Always queued with BeginInvoke, even on the UI thread, so the action runs after the
        // current event. Its exceptions are logged.
        BeginInvoke(new Action(() =>
        {
            try { a(); }
            catch (Exception ex) { Log.Error("home action: " + ex.Message); }
        }));
    }

    private void Ui(Action a)
    {
        // Drops the action once disposed. Before the window handle exists, it waits for
        // HandleCreated and unhooks after the first time. Failures from BeginInvoke itself are
        // swallowed.
        if (IsDisposed) return;
        if (IsHandleCreated)
        {
            try { BeginInvoke(a); } catch { }
        }
        else
        {
            EventHandler? h = null;
            h = (_, _) => { try { BeginInvoke(a); } catch { } HandleCreated -= h; };
            HandleCreated += h;
        }
    }

    private static T SafeGet<T>(Func<T> f, T fallback)
    {
        // Any exception from the delegate yields the fallback instead.
        try { return f(); } catch { return fallback; }
    }

    private static string Ago(DateTime t)
    {
        // Example: 30 seconds gives "just now", 5 minutes 40 seconds gives "5 min ago", and two
        // hours gives a clock time such as "3:07 PM" with no date.
        var d = DateTime.Now - t;
        if (d.TotalMinutes < 1) return "just now";
        if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + " min ago";
        return t.ToString("h:mm tt");
    }

    /// <summary>
    /// Upper-cases only the first character; an empty string is returned unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    protected override void Dispose(bool disposing)
    {
        // The refresh timer is disposed only on an explicit dispose; any error from it is ignored.
        if (disposing) { try { _refresh.Dispose(); } catch { } }
        base.Dispose(disposing);
    }
}
