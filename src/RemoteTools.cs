using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// Classifies remote-access programs. It never blocks or ends a process: it recognises a tool from its
/// process name, browser extension or web domain and names it in a readable form.
/// </summary>
internal static class RemoteTools
{
    // Normalized process name to the remote-access product it belongs to. Some tools run under
    // names that don't show the product (e.g. TeamViewer's "hostd", Windows Remote Assistance's "msra").
    private static readonly Dictionary<string, string> Vendor = new(StringComparer.OrdinalIgnoreCase)
    {
        ["splashtop"] = "splashtop",
        ["sragent"] = "splashtop",
        ["srserver"] = "splashtop",
        ["srservice"] = "splashtop",
        ["srmanager"] = "splashtop",
        ["srfeature"] = "splashtop",
        ["srapppb"] = "splashtop",
        ["srupdate"] = "splashtop",
        ["sruploader"] = "splashtop",
        ["srdetect"] = "splashtop",
        ["srselfsignedcertificate"] = "splashtop",
        ["splashtopsos"] = "splashtop",
        ["strwinclt"] = "splashtop",
        ["srvirtualdisplay"] = "splashtop",
        ["teamviewer"] = "teamviewer",
        ["teamviewer_desktop"] = "teamviewer",
        ["teamviewer_service"] = "teamviewer",
        ["tv_w32"] = "teamviewer",
        ["tv_x64"] = "teamviewer",
        ["teamviewerqs"] = "teamviewer",
        ["quicksupport"] = "teamviewer",
        ["hostd"] = "teamviewer",
        ["anydesk"] = "anydesk",
        ["ultraviewer"] = "ultraviewer",
        ["ultraviewer_desktop"] = "ultraviewer",
        ["ultraviewer_service"] = "ultraviewer",
        ["screenconnect"] = "screenconnect",
        ["connectwisecontrol"] = "screenconnect",
        ["connectwisechat"] = "screenconnect",
        ["screenconnect.clientservice"] = "screenconnect",
        ["screenconnect.windowsclient"] = "screenconnect",
        ["logmein"] = "logmein",
        ["lmiignition"] = "logmein",
        ["logmeinrescue"] = "logmein",
        ["lmi_rescue"] = "logmein",
        ["gotoassist"] = "gotoassist",
        ["g2ax_customer_downloader"] = "gotoassist",
        ["g2ax_host"] = "gotoassist",
        ["supremo"] = "supremo",
        ["supremohelper"] = "supremo",
        ["supremoservice"] = "supremo",
        ["ammyy"] = "ammyy",
        ["aa_v3"] = "ammyy",
        ["showmypc"] = "showmypc",
        ["aeroadmin"] = "aeroadmin",
        ["rustdesk"] = "rustdesk",
        ["remotepc"] = "remotepc",
        ["rpcsuite"] = "remotepc",
        ["remoteutilities"] = "remote utilities",
        ["rutserv"] = "remote utilities",
        ["rfusclient"] = "remote utilities",
        ["litemanager"] = "litemanager",
        ["romserver"] = "litemanager",
        ["romviewer"] = "litemanager",
        ["radmin"] = "radmin",
        ["rserver3"] = "radmin",
        ["famitrfc"] = "radmin",
        ["dwagent"] = "dwservice",
        ["dwservice"] = "dwservice",
        ["za_access"] = "zoho assist",
        ["za_connect"] = "zoho assist",
        ["zaservice"] = "zoho assist",
        ["zohoassist"] = "zoho assist",
        ["vncviewer"] = "vnc",
        ["winvnc"] = "vnc",
        ["tvnserver"] = "vnc",
        ["uvnc_service"] = "vnc",
        ["winwvc"] = "vnc",
        ["remoting_host"] = "chrome remote desktop",
        ["remotedesktophost"] = "chrome remote desktop",
        ["remoting_desktop"] = "chrome remote desktop",
        ["quickassist"] = "quick assist",
        ["msra"] = "windows remote assistance",
        ["client32"] = "netsupport",
        ["pcictlui"] = "netsupport",
        ["ateraagent"] = "atera",
        ["atera_agent"] = "atera",
        ["action1_agent"] = "action1",
        ["action1_remote"] = "action1",
        ["ninjarmmagent"] = "ninjarmm",
        ["ninjarmmagentpatcher"] = "ninjarmm",
        ["meshagent"] = "meshcentral",
        ["tacticalrmm"] = "tactical rmm",
        ["simplehelp"] = "simplehelp",
        ["simplegatewayservice"] = "simplehelp",
        ["anyviewer"] = "anyviewer",
        ["hoptodesk"] = "hoptodesk",
        ["todesk"] = "todesk",
        ["todesk_service"] = "todesk",
        ["sunloginclient"] = "sunlogin",
        ["awesun"] = "awesun",
        ["getscreen"] = "getscreen",
        ["iperiusremote"] = "iperius remote",
        ["isllight"] = "isl online",
        ["isllightclient"] = "isl online",
        ["islalwayson"] = "isl online",
        ["bomgar-scc"] = "bomgar",
        ["bomgar-rdp"] = "bomgar",
        ["gotoresolve"] = "goto resolve",
        ["gotoresolveprocesschecker"] = "goto resolve",
        ["pcmonitorsrv"] = "pulseway",
        ["pcmonitormanager"] = "pulseway",
        ["fleetdeck_agent"] = "fleetdeck",
        ["fleetdeck_commander"] = "fleetdeck",
        ["parsecd"] = "parsec",
    };

    // Remote-access keyword (including vendor aliases) to the product's display name.
    private static readonly Dictionary<string, string> PrettyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["splashtop"] = "Splashtop",
        ["teamviewer"] = "TeamViewer",
        ["anydesk"] = "AnyDesk",
        ["ultraviewer"] = "UltraViewer",
        ["screenconnect"] = "ScreenConnect",
        ["connectwise"] = "ConnectWise",
        ["logmein"] = "LogMeIn",
        ["gotoassist"] = "GoToAssist",
        ["goto technologies"] = "GoTo",
        ["supremo"] = "Supremo",
        ["nanosystems"] = "Supremo",
        ["ammyy"] = "Ammyy Admin",
        ["showmypc"] = "ShowMyPC",
        ["aeroadmin"] = "AeroAdmin",
        ["rustdesk"] = "RustDesk",
        ["remotepc"] = "RemotePC",
        ["remote utilities"] = "Remote Utilities",
        ["litemanager"] = "LiteManager",
        ["radmin"] = "Radmin",
        ["famatech"] = "Radmin",
        ["dwservice"] = "DWService",
        ["zoho"] = "Zoho Assist",
        ["vnc"] = "VNC",
        ["realvnc"] = "RealVNC",
        ["tightvnc"] = "TightVNC",
        ["ultravnc"] = "UltraVNC",
        ["dameware"] = "DameWare",
        ["chrome remote desktop"] = "Chrome Remote Desktop",
        ["quick assist"] = "Quick Assist",
        ["zoho assist"] = "Zoho Assist",
        ["windows remote assistance"] = "Windows Remote Assistance",
        ["netsupport"] = "NetSupport",
        ["atera"] = "Atera",
        ["action1"] = "Action1",
        ["ninjarmm"] = "NinjaOne",
        ["meshcentral"] = "MeshCentral",
        ["tactical rmm"] = "Tactical RMM",
        ["simplehelp"] = "SimpleHelp",
        ["anyviewer"] = "AnyViewer",
        ["hoptodesk"] = "HopToDesk",
        ["todesk"] = "ToDesk",
        ["sunlogin"] = "Sunlogin",
        ["awesun"] = "AweSun",
        ["getscreen"] = "Getscreen.me",
        ["iperius remote"] = "Iperius Remote",
        ["isl online"] = "ISL Online",
        ["bomgar"] = "BeyondTrust Remote Support",
        ["beyondtrust"] = "BeyondTrust Remote Support",
        ["goto resolve"] = "GoTo Resolve",
        ["pulseway"] = "Pulseway",
        ["fleetdeck"] = "FleetDeck",
        ["parsec"] = "Parsec",
        ["atera networks"] = "Atera",
        ["ninjaone"] = "NinjaOne",
        ["parsec cloud"] = "Parsec",
        ["beyondtrust remote support"] = "BeyondTrust Remote Support",
    };

    /// <summary>
    /// Ids of Chrome extensions that are themselves a remote-control program (Chrome Remote Desktop).
    /// </summary>
    internal static readonly Dictionary<string, string> RemoteExtensionIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inomeogfingihgjfjlpeplalcfajhgai"] = "chrome remote desktop",
        ["gbchcmhmhahfdphkhkmpfmihenigjmpp"] = "chrome remote desktop",
    };

    /// <summary>
    /// Matches an extension name that describes remote control or names a known remote-access product.
    /// </summary>
    private static readonly Regex RemoteExtensionName = new(@"remote ?desktop|remote (access|support|control|assistance|assist)|screen ?share.{0,20}control|control.{0,20}(computer|pc) remotely|\b(anydesk|teamviewer|splashtop|getscreen|zoho assist|rustdesk|dwservice|supremo|remotepc|screenconnect|connectwise|logmein|gotoassist|goto resolve|hoptodesk|anyviewer|ultraviewer|beyondtrust|bomgar|isl online|aeroadmin|ammyy|showmypc|netsupport|simplehelp|meshcentral)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The remote-access product a process name belongs to, or null.
    /// </summary>
    public static string? VendorOf(string name) =>
        Vendor.TryGetValue(ProcInfo.NormalizeName(name), out var v) ? v : null;

    /// <summary>Is this keyword one of the remote-access programs?</summary>
    public static bool IsRemoteKeyword(string keyword) => PrettyNames.ContainsKey(keyword ?? "");

    /// <summary>
    /// Is this keyword in a category that ToolCatalog blocks under "Other"?
    /// </summary>
    public static bool IsOtherBlockedKeyword(string keyword) => ToolCatalog.IsOtherBlocked(ToolCatalog.CategoryOf(keyword));

    /// <summary>
    /// The remote-access product a browser extension is: a known extension id first, otherwise the
    /// longest known keyword its name contains, or the name itself when it reads as a remote-control tool.
    /// </summary>
    public static string? RemoteExtension(string? id, string name)
    {
        // A known extension id wins outright; a null or empty id skips straight to the name
        // checks.
        if (!string.IsNullOrEmpty(id) && RemoteExtensionIds.TryGetValue(id, out var fixedName)) return fixedName;
        // The name must first read as a remote-control tool, so a name that merely contains a
        // short keyword in passing yields null. A null name counts as empty.
        if (!RemoteExtensionName.IsMatch(name ?? "")) return null;
        // Lowercased because string Contains below is case-sensitive, unlike the dictionary, and
        // every key is lowercase.
        var lname = (name ?? "").Trim().ToLowerInvariant();
        // Keys under 4 characters are ignored so "vnc" can't match inside an unrelated word. The
        // longest key wins, so "Zoho Assist Remote Support" gives "zoho assist" (11 characters),
        // not "zoho" (4). With no key inside, the trimmed lowercase name itself is returned and
        // later title-cased by Pretty.
        return PrettyNames.Keys.Where(k => k.Length >= 4 && lname.Contains(k)).OrderByDescending(k => k.Length).FirstOrDefault()
            ?? lname;
    }

    /// <summary>
    /// The remote-access product a web domain belongs to, or null.
    /// </summary>
    public static string? ProductOfDomain(string? domain)
    {
        // A null domain becomes empty and so yields null.
        var d = (domain ?? "").ToLowerInvariant();
        // Chrome Remote Desktop must be the start of the host (e.g. "remotedesktop.google.com").
        // The others match anywhere, so subdomains and longer hosts containing them count too.
        return d.StartsWith("remotedesktop.google.") ? "chrome remote desktop"
            : d.Contains("getscreen.me") ? "getscreen"
            : d.Contains("assist.zoho") || d.Contains("join.zoho") ? "zoho assist"
            : null;
    }

    /// <summary>
    /// Process names that show a remote session is live. <see cref="Indicator.ScreenShareOnly"/> marks
    /// a process that only serves screen sharing for a video-calling app (Zoom's CptHost).
    /// </summary>
    private static readonly Dictionary<string, Indicator> Live = new(StringComparer.OrdinalIgnoreCase)
    {
        ["teamviewer_desktop"] = new("TeamViewer", false),
        ["quickassist"] = new("Quick Assist", false),
        ["cpthost"] = new("Zoom", true),
    };

    /// <summary>
    /// The name is normalized first, so the keys here must already be in normalized form.
    /// </summary>
    public static Indicator? LiveIndicator(string name) => Live.TryGetValue(ProcInfo.NormalizeName(name), out var ind) ? ind : null;

    /// <summary>
    /// Like <see cref="LiveIndicator(string)"/>, falling back to an extra name-to-tool map.
    /// </summary>
    public static Indicator? LiveIndicator(string name, Dictionary<string, string>? extra)
    {
        // Built-in indicators take precedence over the extra map.
        var ind = LiveIndicator(name);
        if (ind != null) return ind;
        // The extra map is looked up by the normalized name, so its keys only match in that form.
        // A blank tool value counts as no match, and extra entries are never marked
        // screen-share-only.
        return extra != null && extra.TryGetValue(ProcInfo.NormalizeName(name), out var v) && !string.IsNullOrWhiteSpace(v)
            ? new Indicator(v, false) : null;
    }

    /// <summary>
    /// A human-readable name for a remote-access keyword.
    /// </summary>
    public static string Pretty(string? keyword)
    {
        // Null, empty or whitespace gives a generic phrase, so the result is never empty.
        if (string.IsNullOrWhiteSpace(keyword)) return "A remote-control program";
        // An unknown keyword has the first letter of each word upper-cased, e.g. "foo  bar" gives
        // "Foo Bar". RemoveEmptyEntries keeps w[0] in range and collapses repeated spaces.
        return PrettyNames.TryGetValue(keyword, out var name)
            ? name
            : string.Join(' ', keyword.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// Tool is the display name shown to the user. ScreenShareOnly marks a screen-sharing helper of
    /// a calling app rather than a remote-control tool.
    /// </summary>
    public sealed record Indicator(string Tool, bool ScreenShareOnly);

    /// <summary>
    /// Remote-access programs that only *view*, never host — you can watch/control another machine
    /// with them, but nobody's PC gets taken over with them. Keep this to programs that genuinely
    /// can't host: adding a host-capable product here would quietly un-flag it.
    /// </summary>
    private static readonly Dictionary<string, string> Viewers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["strwinclt"] = "splashtop",            // Splashtop's viewing client
        ["vncviewer"] = "vnc",                  // VNC viewers
        ["tvnviewer"] = "vnc",
        ["romviewer"] = "litemanager",          // LiteManager's viewer
        ["radmin"] = "radmin",                  // Radmin Viewer (host is RServer3)
        ["rutview"] = "remote utilities",       // Remote Utilities' viewer
        ["pcictlui"] = "netsupport",            // NetSupport Manager Control
        ["pcmonitormanager"] = "pulseway",      // Pulseway manager
    };

    /// <summary>
    /// Tells a host-side install apart from a viewer: a streamer, server, service, host, agent or
    /// student named in its details, or a known host process name, means the software is there to be
    /// controlled, not to control.
    /// </summary>
    private static readonly Regex HostSide = new(
        @"\b(streamer|server|service|host|agent|student)\b|splashtop ?sos|srserver|srmanager|sragent|srservice|srfeature|winvnc|tvnserver|vncserver|uvnc_service|rserver3|romserver|rutserv|rfusclient|client32|pcmonitorsrv",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// True when this process name is one of the <c>Viewers</c>.
    /// </summary>
    public static bool IsViewerName(string name) => Viewers.ContainsKey(ProcInfo.NormalizeName(name));

    /// <summary>
    /// True when <c>name</c> is a viewer-only product (<c>Viewers</c>), its details name that product,
    /// nothing host-side, and no other remote product.
    /// </summary>
    public static bool IsViewerOnly(string name, string? details)
    {
        // Without details a viewer-listed name is never cleared, so it stays flagged like any
        // other remote tool.
        if (!Viewers.TryGetValue(ProcInfo.NormalizeName(name), out var product) || string.IsNullOrWhiteSpace(details)) return false;
        var d = details.ToLowerInvariant();
        // This runs before the product check: one host-side word anywhere in the details is enough
        // to refuse.
        if (HostSide.IsMatch(d)) return false;                               // a service, host or agent serves, never only views

        // product is the lowercase Viewers value (e.g. "remote utilities"), matched as a plain
        // substring of the lowercased details.
        if (!d.Contains(product)) return false;                              // the details don't name this product at all
        // The product's display name, used below to skip aliases that belong to the same product.
        var self = Pretty(product);
        foreach (var kw in PrettyNames.Keys)
        {
            // Short keys are skipped. So are keys that contain or sit inside the product, e.g.
            // "realvnc", "tightvnc" and "ultravnc" for "vnc".
            if (kw.Length < 4 || kw.Contains(product) || product.Contains(kw)) continue;
            // Aliases with the same display name (e.g. "famatech" for Radmin) don't count as
            // another product. An Atera keyword never disqualifies.
            if (PrettyNames[kw] == self || PrettyNames[kw] == "Atera") continue;
            // Whole-word match on the escaped keyword, so "parsec" doesn't fire inside "parsecd".
            // Naming any other remote product means these details aren't only this viewer.
            if (System.Text.RegularExpressions.Regex.IsMatch(d, $@"\b{System.Text.RegularExpressions.Regex.Escape(kw)}\b")) return false;
        }
        return true;                                                          // it names only this viewer-listed product
    }
}
