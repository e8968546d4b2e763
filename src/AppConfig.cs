using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ScamCheckPro
{
    // User-editable settings. Loaded from config.json next to the exe; anything missing or unreadable
    // falls back to the built-in defaults below, so the program always works even with no config file.
    internal sealed class AppConfig
    {
        // ---------- Feature switches ----------
        public bool EnableProcessBlocking { get; set; } = true;
        public bool EnableIfeo { get; set; } = true;                       // registry backstop (run-as-admin)
        public List<string> IfeoSkipNames { get; set; } =
            new List<string> { "teamviewer_desktop", "teamviewer_service", "tv_w32", "tv_x64" };
        public bool EnableHostsBlocking { get; set; } = true;
        public bool EnableFullscreenGuard { get; set; } = true;
        public bool AutoEscapeFullscreenScam { get; set; } = true;
        /// <summary>
        /// No initializer, so this is off unless config.json sets it to true.
        /// </summary>
        public bool EnableProactiveFullscreenHint { get; set; }
        public bool EnableEmailGuard { get; set; } = true;
        public bool WarnOnWebPages { get; set; } = true;
        public bool EnableClickThrough { get; set; } = true;               // warn BEFORE a link opens, not after
        public bool RequireOpenMessage { get; set; } = true;
        public bool EnableSmartAnalysis { get; set; } = true;              // analyze suspicious messages/pages too
        /// <summary>
        /// Compared against a page score; a lower value warns on more pages.
        /// </summary>
        public int WebPageThreshold { get; set; } = 10;                    // score for a page you arrived at
        /// <summary>
        /// Character count, not bytes.
        /// </summary>
        public int WebPageMaxTextChars { get; set; } = 3000;

        // ---------- Protective DNS ----------
        public bool EnableProtectiveDns { get; set; } = true;
        public string DnsProvider { get; set; } = "quad9";                 // quad9 | cloudflare | auto

        // ---------- Help screen ----------
        public bool ShowHelpOptions { get; set; } = true;
        public string ServiceAreaMode { get; set; } = "auto";
        /// <summary>
        /// Decimal degrees; a negative longitude is west of Greenwich.
        /// </summary>
        public double ServiceAreaLat { get; set; } = 39.7589;              // shop location — set to yours (on-site visits only)
        public double ServiceAreaLon { get; set; } = -84.1916;
        public double ServiceAreaMiles { get; set; } = 28;                 // mode=radius — on-site visits only
        /// <summary>
        /// Added to ServiceAreaMiles when the position comes from IP location. Example: 28 + 15
        /// allows up to 43 miles.
        /// </summary>
        public double ServiceAreaIpMarginMiles { get; set; } = 15;         // adds uncertainty when IP location used
        public string ServiceAreaUrl { get; set; } = "";                   // mode=url — optional mirror of your list
        public string BookingUrl { get; set; } = "https://www.brimetec.example/online-booking";
        public string SupportRateText { get; set; } = "$100 per hour (one-hour min for on-site or shop, half-hour min for remote help)";

        // ---------- Scan my PC (checks downloaded files) ----------
        public bool EnableCheckButton { get; set; } = true;
        /// <summary>
        /// Both consent switches default to false when omitted.
        /// </summary>
        public bool CheckAskFirst { get; set; }
        public bool CheckConsentPreapproved { get; set; }
        public string CheckEndpointUrl { get; set; } = "";
        public string CheckEndpointToken { get; set; } = "";
        public bool CheckSendScreenshot { get; set; } = true;
        public string SafeBrowsingApiKey { get; set; } = "";       // Google — optional
        public string VirusTotalApiKey { get; set; } = "";         // virustotal.com — optional

        // ---------- Remote support (the shop's own tool) ----------
        public string RemoteSupportName { get; set; } = "Instant Housecall";
        public List<string> RemoteSupportProcessNames { get; set; } =
            new List<string> { "instanthousecall" };                // BelleZa's branded Instant Housecall client
        public string RemoteSupportPublisher { get; set; } = "instant housecall";
        public string RemoteSupportDownloadUrl { get; set; } =
            "https://brimetec.instanthousecall.example/dlsecure.cgi?sub=brimetec&specialistPreference=tech@brimetec.example";
        public string RemoteSupportInstallerName { get; set; } = "BrimeTec-Setup.msi";
        public bool RemoteSupportRequireSignature { get; set; } = true;
        public string RemoteSupportLaunchUrl { get; set; } =
            @"C:\Program Files (x86)\Instant Housecall\InstantHousecall.exe";
        public List<string> RemoteSupportFolders { get; set; } =
            new List<string> { @"C:\Program Files (x86)\Instant Housecall", @"C:\Program Files\Instant Housecall" };
        /// <summary>
        /// Empty by default, and Load does not fill it from Defaults().
        /// </summary>
        public List<string> RemoteSupportSessionWindowTitles { get; set; } = new List<string>();
        public string AntivirusWarningText { get; set; } = "";
        public string RecommendedAntivirus { get; set; } = "Malwarebytes Premium";
        public string RecommendedAntivirusText { get; set; } = "";

        // Show a live warning the moment a known remote-desktop app is controlling this PC.
        public bool EnableRemoteSessionWarning { get; set; } = true;
        // Name (lower case) -> reason. Anything in here gets the live "someone is controlling this PC"
        // warning.
        public Dictionary<string, string> RemoteSessionIndicators { get; set; } =
            new Dictionary<string, string>();

        // Device guardian — trusted helper support.
        public string GuardianName { get; set; } = "";
        public string GuardianEmail { get; set; } = "";
        public bool GuardianNotifyShop { get; set; } = true;
        /// <summary>
        /// Off unless config.json turns it on, even when GuardianEmail is set.
        /// </summary>
        public bool EnableGuardianAlerts { get; set; }

        // ---------- Protection settings (HOW it protects) ----------
        public string ProtectedPersonName { get; set; } = "";              // shown on the Protected tab
        public bool EnableClickFixGuard { get; set; } = true;              // stop pasting commands into Win+R / PowerShell
        public bool EnableCommandCaution { get; set; } = true;
        public List<string> CommandSafeSites { get; set; } =
            new List<string> { "brimetec.example", "onspotscamcheck.example" };
        public bool EnablePaymentCircuitBreaker { get; set; } = true;
        public bool EnableTamperWatch { get; set; } = true;                // warn if protection gets turned off
        public bool EnableInstallWatch { get; set; } = true;               // warn before known-bad installers run
        public bool EnableStartupScan { get; set; } = true;                // check Run-key entries at sign-in
        public bool EnableNotificationCleanup { get; set; } = true;        // block fake "Windows selected" toasts
        public bool EnableExtensionRatings { get; set; } = true;
        public bool EnableSiteFacts { get; set; } = true;                  // cert issue date
        public string PanicHotkey { get; set; } = "Ctrl+Alt+X";
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int EmailScanThrottleMs { get; set; } = 1500;
        /// <summary>
        /// Inclusive: a score equal to the threshold blocks. Example: with 5, a message scoring 5
        /// is blocked and 4 is not.
        /// </summary>
        public int ScamScoreThreshold { get; set; } = 5;                   // score at/above which a message is blocked

        // ---------- Provider branding — how the shop's name and phone appear to the client ----------
        public bool EnableBlockNotices { get; set; } = true;               // show the "we blocked this for you" card
        public string BusinessName { get; set; } = "BrimeTec";        // spoken on every notice
        public string BusinessPhone { get; set; } = "(555) 010-0199";

        // ---------- Reporting (block statistics) ----------
        public bool EnableReporting { get; set; } = true;
        public string ReportUrl { get; set; } = "";              // override if you ever change endpoints
        public string ReportEmail { get; set; } = "info@brimetec.example";
        public string ReportToken { get; set; } = "";            // shared secret the endpoint checks

        // ---------- Updates ----------
        public string UpdateBaseUrl { get; set; } = "";
        /// <summary>
        /// Hours.
        /// </summary>
        public int UpdateCheckIntervalHours { get; set; } = 6;
        public string UpdateChannel { get; set; } = "";
        public bool AutoUpdateConfig { get; set; } = true;
        public bool AutoUpdateApp { get; set; } = true;

        // Update signing. The PUBLIC half of the RSA key that update signatures are checked against.
        public string UpdatePublicKeyPem { get; set; } = "";
        /// <summary>
        /// Defaults to false when omitted.
        /// </summary>
        public bool AllowTestKeys { get; set; }

        // Licence (2026-07-16).
        public bool EnforceLicense { get; set; } = true;
        public string LicenseKey { get; set; } = "";
        public string LicenseUrl { get; set; } = "";              // override if the report endpoint moves
        /// <summary>
        /// Days.
        /// </summary>
        public int LicenseGraceDays { get; set; } = 7;             // offline grace before protection stops

        // Help and alerts.
        public string HelpServerUrl { get; set; } = "";
        /// <summary>
        /// Hours, unlike AlertBatchMinutes below.
        /// </summary>
        public int AlertQuietHours { get; set; } = 2;
        public int AlertBatchMinutes { get; set; } = 30;
        public bool EnableScamTip { get; set; }

        public bool EnableStats { get; set; } = true;            // counters shown on the help screen

        // ---------- Where blocked apps are stopped ----------
        public bool EnableRemoteRules { get; set; } = true;
        public bool BlockRemote { get; set; } = true;
        public bool BlockCrypto { get; set; } = true;
        public bool BlockSsh { get; set; } = true;                  // OpenSSH install/service

        // ---------- Store, URL list, services, extensions ----------
        public bool EnableStoreGuard { get; set; } = true;           // gift-card payment methods
        public bool EnableUrlBlocking { get; set; } = true;          // network blocklist (nothing loads there)
        public bool EnableServiceSweep { get; set; } = true;         // close what a remote tool started
        public bool EnableExtensionAutoBlock { get; set; } = true;   // auto-remove listed browser extensions
        /// <summary>
        /// Unlike the four block lists below, Load does not replace an empty value here with a
        /// built-in list.
        /// </summary>
        public List<string> StoreBlockTerms { get; set; } = new List<string>();

        // ---------- Block lists ----------
        // Each of these defaults to a built-in list (see Defaults()). A non-empty value you set in config.json
        // REPLACES the default for that setting; simply omit a key to keep the default.
        public List<string> BlockedProcessNames { get; set; } = new List<string>();
        public List<string> BlockedPublisherKeywords { get; set; } = new List<string>();
        public List<string> BlockedDownloadDomains { get; set; } = new List<string>();
        // PUPs — programs nobody wants but many people are sold.
        public List<string> PupKeywords { get; set; } = new List<string>();

        /// <summary>
        /// Always returns a config. Any read or parse failure gives the whole default set, never a
        /// partly applied file.
        /// </summary>
        public static AppConfig Load()
        {
            // Built first because it serves twice: it fills block lists the file leaves empty, and
            // it is the fallback result.
            AppConfig defaults = Defaults();
            try
            {
                // The file is looked up next to the running exe, not in the working directory, so
                // a task or shortcut with another start folder still finds it.
                string path = Path.Combine(AppContext.BaseDirectory, "config.json");
                if (File.Exists(path))
                {
                    // Property names match in any case and // comments are skipped. A trailing
                    // comma or a value of the wrong type throws, and the catch below then drops
                    // the entire file, not just that key.
                    AppConfig cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path),
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            ReadCommentHandling = JsonCommentHandling.Skip
                        });
                    // A file whose whole content is the JSON literal null deserializes to null and
                    // falls through to the defaults.
                    if (cfg != null)
                    {
                        // A missing or empty list keeps the built-in one.
                        if (cfg.BlockedProcessNames == null || cfg.BlockedProcessNames.Count == 0)
                            cfg.BlockedProcessNames = defaults.BlockedProcessNames;
                        if (cfg.BlockedPublisherKeywords == null || cfg.BlockedPublisherKeywords.Count == 0)
                            cfg.BlockedPublisherKeywords = defaults.BlockedPublisherKeywords;
                        if (cfg.BlockedDownloadDomains == null || cfg.BlockedDownloadDomains.Count == 0)
                            cfg.BlockedDownloadDomains = defaults.BlockedDownloadDomains;
                        if (cfg.PupKeywords == null || cfg.PupKeywords.Count == 0)
                            cfg.PupKeywords = defaults.PupKeywords;
                        Log.Info("Loaded config.json.");
                        // Runs after the list fill-in, so these see the final block lists. The
                        // same three calls run on the fallback path below, so both returns are
                        // prepared alike.
                        ProtectionSettings.ApplyTo(cfg);
                        ToolCatalog.ApplyTo(cfg);
                        WinRules.ApplyTo(cfg);
                        return cfg;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. The file stays on disk and is read again on the next
                // Load.
                Log.Error("config load failed, using defaults: " + ex.Message);
            }
            // Reached when the file is absent, holds null, or failed to load.
            ProtectionSettings.ApplyTo(defaults);
            ToolCatalog.ApplyTo(defaults);
            WinRules.ApplyTo(defaults);
            return defaults;
        }

        /// <summary>
        /// Returns a new instance on every call. These four lists are the only place the block
        /// lists get entries in the shown code; the property initializers leave them empty. Entries
        /// are lower case.
        /// </summary>
        public static AppConfig Defaults()
        {
            return new AppConfig
            {
                BlockedProcessNames = new List<string>
                {
                    "screenconnect", "connectwisecontrol", "connectwisechat", "ultraviewer", "ultraviewer_desktop",
                    "teamviewer", "teamviewer_desktop", "tv_w32", "tv_x64", "anydesk", "logmein", "lmiignition",
                    "logmeinrescue", "gotoassist", "g2ax_customer_downloader", "g2ax_host", "supremo", "supremohelper",
                    "ammyy", "aa_v3", "showmypc", "aeroadmin", "rustdesk", "remotepc", "rpcsuite", "splashtop",
                    "sragent", "srserver", "remoteutilities", "rutserv", "rfusclient", "litemanager", "romserver",
                    "romviewer", "radmin", "rserver3", "famitrfc", "dwagent", "dwservice", "za_access", "za_connect",
                    "zaservice", "quicksupport", "hostd", "vncviewer", "winvnc", "tvnserver", "uvnc_service", "winwvc",
                    "remoting_host", "remotedesktophost", "quickassist", "msra", "ateraagent", "action1_agent",
                    "ninjarmmagent", "meshagent", "anyviewer", "hoptodesk", "todesk", "sunloginclient", "awesun",
                    "getscreen", "iperiusremote", "isllight", "bomgar-scc", "gotoresolve", "pcmonitorsrv",
                    "fleetdeck_agent", "parsecd", "onelaunch", "onelaunchupdater", "onelaunch.browser", "wave",
                    "wavebrowser", "wavesor", "blazer", "blazerbrowser", "pdfpro", "mybrowser", "fastsearch"
                },
                BlockedPublisherKeywords = new List<string>
                {
                    "screenconnect", "connectwise", "ultraviewer", "teamviewer", "anydesk", "logmein",
                    "goto technologies", "gotoassist", "splashtop", "supremo", "nanosystems", "zoho assist", "rustdesk",
                    "ammyy", "remote utilities", "famatech", "radmin", "dameware", "aeroadmin", "showmypc",
                    "litemanager", "chrome remote desktop", "realvnc", "tightvnc", "ultravnc", "dwservice",
                    "netsupport", "atera networks", "action1", "ninjarmm", "ninjaone", "meshcentral", "tactical rmm",
                    "simplehelp", "anyviewer", "hoptodesk", "sunlogin", "awesun", "getscreen", "iperius remote",
                    "isl online", "bomgar", "beyondtrust remote support", "goto resolve", "pulseway", "fleetdeck",
                    "parsec cloud", "onelaunch", "wavesor", "wave browser", "blazer browser", "polarity"
                },
                BlockedDownloadDomains = new List<string>
                {
                    "anydesk.com", "download.anydesk.com", "teamviewer.com", "get.teamviewer.com",
                    "download.teamviewer.com", "ultraviewer.net", "screenconnect.com", "logmein.com",
                    "logmeinrescue.com", "secure.logmeinrescue.com", "gotoassist.com", "fastsupport.gotoassist.com",
                    "supremocontrol.com", "ammyy.com", "rustdesk.com", "remoteutilities.com", "aeroadmin.com",
                    "showmypc.com", "splashtop.com", "getsupremo.com", "remotedesktop.google.com", "getscreen.me",
                    "go.getscreen.me", "hoptodesk.com", "anyviewer.com", "todesk.com", "iperiusremote.com",
                    "printwithblazer.com", "onelaunch.com", "wavebrowser.io", "wavesor.com", "shift.com", "app.shift.com"
                },
                PupKeywords = new List<string>
                {
                    "onelaunch", "wave browser", "wavesor", "blazer browser", "polarity", "chromstera", "artura",
                    "browser assistant", "web companion", "searchmine", "search marquis", "mindspark", "myway",
                    "ask toolbar", "babylon", "conduit", "shift browser", "carbonate", "searchprotect", "search protect",
                    "safe finder", "safefinder", "search encrypt", "trovi", "snap.do", "spigot", "mystart", "vosteran",
                    "taplika", "yontoo", "superfish", "hao123", "sweetim", "funmoods", "linkury", "smartbar",
                    "crossrider", "istartsurf", "searchnu", "palikan", "omiga", "olcinium", "webnavigator",
                    "web navigator browser", "browserair", "tortuga browser", "chedot", "qword", "kingpin browser",
                    "torch browser", "avast secure browser", "avg secure browser", "ccleaner browser",
                    "norton private browser", "mcafee webadvisor", "pdfast", "pdf pro browser", "delta search",
                    "iminent", "sweetpacks", "dealply", "pricefountain", "shopperpro", "coupon printer", "wajam",
                    "relevantknowledge", "premier opinion", "advanced systemcare", "advanced system repair",
                    "pc accelerate", "pc accelerator", "driver booster", "driver support", "driver doctor",
                    "driver toolkit", "driverpack", "driver updater", "winzip driver updater", "slimware",
                    "driverupdate", "driver reviver", "reimage repair", "restoro", "mackeeper", "pc optimizer pro",
                    "one safe pc cleaner", "systweak", "regclean pro", "pchealthboost", "segurazo", "total adblock",
                    "pc tuneup", "my pc backup", "mypcbackup", "pcvark", "systemcare"
                }
            };
        }
    }
}
