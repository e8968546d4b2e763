namespace ScamCheckPro;

/// <summary>Watches for new risky programs: an installer of a blocked tool (a remote-control program
/// or another unwanted one from the catalogue and the config's blocked lists) that lands in the
/// Downloads folder is named in plain language before it is opened, with a way to get help. The
/// watching is a file-system watcher, so it works wherever .NET's does. It starts itself.</summary>
internal sealed class InstallWatch : IDisposable
{
    private static readonly string[] InstallerTypes = { ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".zip" };

    private AppConfig _cfg;
    private readonly Form _ui;
    private readonly FileSystemWatcher? _watch;
    private readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);
    private Form? _open;
    public Action? OpenGetHelp { get; set; }

    public InstallWatch(AppConfig cfg, Form ui)
    {
        _cfg = cfg; _ui = ui;
        var dir = KnownFolders.Downloads();
        if (!Directory.Exists(dir)) { Log.Info("InstallWatch: no Downloads folder at " + dir); return; }
        _watch = new FileSystemWatcher(dir) { IncludeSubdirectories = false };
        _watch.Created += (_, e) => Seen(e.FullPath);
        // Browsers download to a temporary name and rename it when the download is complete.
        _watch.Renamed += (_, e) => Seen(e.FullPath);
        _watch.EnableRaisingEvents = true;
        Log.Info("InstallWatch: watching " + dir);
    }

    public void ReloadConfig(AppConfig cfg) => _cfg = cfg;

    /// <summary>
    /// The tool an installer file belongs to, by its file name: a catalogue tool's product or
    /// program names, or one of the config's blocked program names or publisher keywords. Null for
    /// anything else, for tools the technician allowed, and for the sanctioned support installer.
    /// </summary>
    internal static string? ToolOf(AppConfig cfg, HashSet<string> ignores, string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!InstallerTypes.Contains(ext)) return null;
        var file = Path.GetFileName(path);
        if (file.Equals(cfg.RemoteSupportInstallerName ?? "", StringComparison.OrdinalIgnoreCase)) return null;
        var name = Squash(Path.GetFileNameWithoutExtension(path));
        foreach (var t in ToolCatalog.Active(cfg))
            if (new[] { t.Product }.Concat(t.Procs).Any(n => Hit(name, n)) && !ToolCatalog.IsAllowed(t, ignores))
                return t.Pretty;
        foreach (var n in cfg.BlockedProcessNames.Concat(cfg.BlockedPublisherKeywords))
            if (Hit(name, n) && !SanctionedSupport.NameMatches(cfg, n) && !IgnoreStore.IsIgnoredTool(ignores, ProcInfo.NormalizeName(n), file))
                return ToolCatalog.Pretty(n) ?? n;
        return null;
    }

    // Names are compared without spaces, dashes or dots: "Chrome Remote Desktop" is in
    // "chromeremotedesktophost.msi". Very short names would match by chance, so they need 4 letters.
    private static bool Hit(string squashedFile, string? name)
    {
        var n = Squash(ProcInfo.NormalizeName(name ?? ""));
        return n.Length >= 4 && squashedFile.Contains(n);
    }

    private static string Squash(string s) => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private void Seen(string path)
    {
        try
        {
            if (!_cfg.EnableInstallWatch) return;
            var tool = ToolOf(_cfg, IgnoreStore.Load(), path);
            if (tool == null) return;
            lock (_warned) if (!_warned.Add(path)) return;
            Log.Info("InstallWatch: " + tool + " installer in Downloads: " + path);
            _ui.BeginInvoke((Action)(() => Show(tool, Path.GetFileName(path))));
        }
        catch (Exception ex) { Log.Error("InstallWatch: " + ex.Message); }
    }

    private void Show(string tool, string file)
    {
        try
        {
            if (_open != null && !_open.IsDisposed) _open.Close();
            string biz = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Brightway Computer Help" : _cfg.BusinessName;
            var f = new Form
            {
                Text = biz + " — Risky program downloaded",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = true,
                TopMost = true,
            };
            var spec = new NoticeSpec
            {
                HeaderTitle = "Don't open this download",
                HeaderSub = "Brightway Scam Check Pro  ·  " + biz,
                DangerHeader = true,
                BadgeRing = BrandColors.DangerBg, BadgeGlyph = BrandColors.Danger, BadgeSymbol = "!",
                Headline = "This is the installer for " + tool,
                Subject = file,
                Body = tool + " lets someone else control this computer or is a program scammers use. If someone on the phone asked you to download it, hang up — it's a scam.",
                Phone = ServiceArea.CallLine(_cfg, "Not sure? Call"),
            };
            if (OpenGetHelp != null)
                spec.Buttons.Add(("Get help from " + biz, BrandButton.Kind.Secondary, () => { f.Close(); OpenGetHelp(); }));
            spec.Buttons.Add(("OK, I won't open it", BrandButton.Kind.Primary, f.Close));
            Notice.Build(f, spec);
            _open = f;
            f.Show();
        }
        catch (Exception ex) { Log.Error("InstallWatch show: " + ex.Message); }
    }

    public void Dispose()
    {
        try { _watch?.Dispose(); } catch { }
        try { _open?.Dispose(); } catch { }
    }
}
