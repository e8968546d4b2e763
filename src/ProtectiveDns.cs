using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>
/// Points the PC's DNS at a filtering resolver while Protective DNS is on, and puts it back when it's turned off.
/// </summary>
internal static class ProtectiveDns
{
    /// <summary>Resolver pairs worth pointing this PC at. Quad9 is the default.</summary>
    private static readonly Dictionary<string, Provider> Providers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["quad9"] = new() { V4 = [ "9.9.9.9", "149.112.112.112" ], V6 = [ "2620:fe::fe", "2620:fe::9" ] },
        ["cloudflare"] = new() { V4 = [ "1.1.1.2", "1.0.0.2" ], V6 = [ "2606:4700:4700::1112", "2606:4700:4700::1002" ] },
        ["opendns"] = new() { V4 = [ "208.67.222.123", "208.67.220.123" ], V6 = [ "2620:119:35::35", "2620:119:53::53" ] },
        ["adguard"] = new() { V4 = [ "94.140.14.14", "94.140.15.15" ], V6 = [ "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff" ] },
        ["adguard-family"] = new() { V4 = [ "94.140.14.15", "94.140.15.16" ], V6 = [ "2a10:50c0::bad1:ff", "2a10:50c0::bad2:ff" ] },
    };

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>Where the DNS settings BEFORE we touched them live, so turning the switch off is a true restore rather than a reset to
    /// "automatic".</summary>
    private static string BackupPath => Path.Combine(Log.Dir, "dns-backup.json");

    /// <summary>Point every connected adapter to the configured resolver (record the prior configuration first).</summary>
    public static void Apply(AppConfig cfg)
    {
        if (!cfg.EnableProtectiveDns) return;
        // A blank provider means quad9. The lookup is case-insensitive through the dictionary's
        // comparer.
        var key = string.IsNullOrWhiteSpace(cfg.DnsProvider) ? "quad9" : cfg.DnsProvider.Trim();
        // An unknown name falls back to quad9 rather than leaving DNS untouched.
        if (!Providers.TryGetValue(key, out var p)) { Log.Warn("Protective DNS: unknown provider '" + key + "', using quad9."); p = Providers["quad9"]; key = "quad9"; }
        try
        {
            // Earlier records are kept. An adapter already recorded is never captured again, so
            // repeated Apply calls keep the first capture.
            var backups = LoadBackups();
            foreach (var nic in ActiveAdapters())
            {
                var name = nic.Name;
                if (!backups.ContainsKey(name) && !AlreadyOurs(name, p)) backups[name] = Capture(name);
                SetServers("ipv4", name, p.V4);
                SetServers("ipv6", name, p.V6);
            }
            SaveBackups(backups);
            // This counts recorded adapters, including ones recorded on an earlier run that are
            // not connected now.
            Log.Info($"Protective DNS applied ({key}) to {backups.Count} adapter(s).");
        }
        catch (Exception ex) { Log.Error("ProtectiveDns.Apply: " + ex.Message); }
    }

    /// <summary>Put back exactly what was recorded (or automatic DNS when nothing was recorded), then clear the backup.</summary>
    public static void Restore()
    {
        try
        {
            var backups = LoadBackups();
            // Restore works from the recorded names, so it also targets adapters that are not
            // connected now. Netsh failures are only logged.
            if (backups.Count > 0)
            {
                foreach (var b in backups.Values)
                {
                    // An empty recorded list is treated as automatic DNS, the same way ShowServers
                    // reports no address found.
                    if (b.V4Dhcp || b.V4Servers.Count == 0) SetDhcp("ipv4", b.Name); else SetServers("ipv4", b.Name, b.V4Servers.ToArray());
                    if (b.V6Dhcp || b.V6Servers.Count == 0) SetDhcp("ipv6", b.Name); else SetServers("ipv6", b.Name, b.V6Servers.ToArray());
                }
                Log.Info($"Protective DNS restored on {backups.Count} adapter(s).");
            }
            else
            {
                // No record: fall back to automatic DNS.
                var n = 0;
                foreach (var nic in ActiveAdapters()) { SetDhcp("ipv4", nic.Name); SetDhcp("ipv6", nic.Name); n++; }
                Log.Info($"Protective DNS: no backup found, reset {n} adapter(s) to automatic DNS.");
            }
            // The backup is deleted even if some netsh calls failed, so the next Apply captures
            // afresh. A failed delete is ignored.
            try { if (File.Exists(BackupPath)) File.Delete(BackupPath); } catch { }
        }
        catch (Exception ex) { Log.Error("ProtectiveDns.Restore: " + ex.Message); }
    }

    public static string ProviderName(AppConfig cfg) => (cfg.DnsProvider ?? "").Trim().ToLowerInvariant() switch
    {
        "cloudflare" => "Cloudflare for Families", "opendns" => "OpenDNS FamilyShield", "adguard" => "AdGuard", "adguard-family" => "AdGuard Family",
        _ => "Quad9",
    };

    /// <summary>True when every connected adapter is pointed at the resolvers this switch uses —
    /// what is REALLY in effect rather than what was asked for.</summary>
    public static bool IsActive(AppConfig cfg)
    {
        try
        {
            var key = string.IsNullOrWhiteSpace(cfg.DnsProvider) ? "quad9" : cfg.DnsProvider.Trim();
            // This uses the same fallback as Apply, so it compares against the resolvers Apply
            // would set.
            if (!Providers.TryGetValue(key, out var p)) p = Providers["quad9"];
            var ours = new HashSet<string>(p.V4.Concat(p.V6), StringComparer.OrdinalIgnoreCase);
            var any = false;
            foreach (var nic in ActiveAdapters())
            {
                any = true;
                // Strips the IPv6 zone suffix before comparing, so "fe80::1%12" becomes "fe80::1".
                var servers = nic.GetIPProperties().DnsAddresses.Select(a => a.ToString().Split('%')[0]).ToList();
                // One of our servers per adapter is enough. Any adapter with none of them makes
                // the whole answer false.
                if (servers.Count == 0 || !servers.Any(ours.Contains)) return false;
            }
            // False when no adapter is connected.
            return any;
        }
        catch { return false; }
    }

    /// <summary>Adapters carrying a connection: up, not loopback or tunnel, and with a gateway.</summary>
    private static IEnumerable<NetworkInterface> ActiveAdapters()
    {
        NetworkInterface[] all;
        // If enumeration fails there are no adapters, so Apply and the fallback reset do nothing
        // and IsActive returns false.
        try { all = NetworkInterface.GetAllNetworkInterfaces(); } catch { yield break; }
        foreach (var nic in all)
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            bool routed;
            // Having a gateway is what marks an adapter as carrying traffic. An adapter whose
            // properties can't be read is skipped.
            try { routed = nic.GetIPProperties().GatewayAddresses.Any(g => g?.Address != null); } catch { routed = false; }
            if (routed) yield return nic;
        }
    }

    /// <summary>An adapter name made safe to put between quotes on the netsh command line.</summary>
    private static string Safe(string adapter) => (adapter ?? "").Replace("\"", "");

    private static void SetServers(string family, string adapter, string[] servers)
    {
        // An empty list leaves the adapter as it is.
        if (servers.Length == 0) return;
        adapter = Safe(adapter);
        // The first address replaces the list with a static one. validate=no skips netsh's check
        // of the server.
        Netsh($"interface {family} set dnsservers name=\"{adapter}\" source=static address={servers[0]} register=primary validate=no");
        for (var i = 1; i < servers.Length; i++)
            Netsh($"interface {family} add dnsservers name=\"{adapter}\" address={servers[i]} index={i + 1} validate=no");
    }

    private static void SetDhcp(string family, string adapter) =>
        Netsh($"interface {family} set dnsservers name=\"{Safe(adapter)}\" source=dhcp");

    /// <summary>Already pointed at our resolver (first one matches): a crash between Apply and the next start must not
    /// overwrite the REAL prior configuration with ours when we record it a second time.</summary>
    private static bool AlreadyOurs(string adapter, Provider p)
    {
        var (_, v4) = ShowServers("ipv4", adapter);
        // Only the first IPv4 server is compared. IPv6 is not looked at.
        return p.V4.Length > 0 && v4.Count > 0 && v4[0].Equals(p.V4[0], StringComparison.OrdinalIgnoreCase);
    }

    private static Backup Capture(string adapter)
    {
        var (v4dhcp, v4) = ShowServers("ipv4", adapter);
        var (v6dhcp, v6) = ShowServers("ipv6", adapter);
        return new Backup { Name = adapter, V4Dhcp = v4dhcp, V4Servers = v4, V6Dhcp = v6dhcp, V6Servers = v6 };
    }

    /// <summary>Parse netsh's readout: DHCP when it says "through DHCP" or no address is found, otherwise the
    /// static list. Address tokens are scraped rather than paired with their labels.</summary>
    private static (bool dhcp, List<string> servers) ShowServers(string family, string adapter)
    {
        var servers = new List<string>();
        var text = NetshCapture($"interface {family} show dnsservers name=\"{Safe(adapter)}\"");
        // No output (netsh failed or didn't start) counts as DHCP with no servers, so Restore
        // would set automatic DNS for this adapter.
        if (text.Length == 0) return (true, servers);
        // The adapter's registry entry decides when it can be read. Otherwise only the English
        // phrase is matched, and any other output goes on to the address scan below.
        var isStatic = StaticDnsInRegistry(family, adapter);
        var dhcp = isStatic.HasValue ? !isStatic.Value : text.Contains("through DHCP", StringComparison.OrdinalIgnoreCase);
        if (!dhcp)
        {
            foreach (Match m in Regex.Matches(text, @"(\d{1,3}(?:\.\d{1,3}){3})|([0-9A-Fa-f:]{2,}:[0-9A-Fa-f:]+)"))
            {
                var s = m.Value.Trim();
                if (s.Length > 0 && !servers.Contains(s)) servers.Add(s);
            }
            // If no address is found, the adapter counts as DHCP.
            if (servers.Count == 0) dhcp = true;
        }
        return (dhcp, servers);
    }

    /// <summary>True when the adapter has DNS servers set by hand, false when it gets them automatically, null when unknown.</summary>
    private static bool? StaticDnsInRegistry(string family, string adapter)
    {
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name.Equals(adapter, StringComparison.OrdinalIgnoreCase));
            if (nic == null) return null;
            var svc = family == "ipv6" ? "Tcpip6" : "Tcpip";
            using var k = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{svc}\Parameters\Interfaces\{nic.Id}");
            if (k == null) return null;
            return !string.IsNullOrWhiteSpace(k.GetValue("NameServer") as string);
        }
        catch { return null; }
    }

    private static void Netsh(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Waits at most 10 seconds (10000 ms). The exit code and output are never checked, so
            // a failed change shows up only through IsActive.
            using var p = Process.Start(psi); p?.WaitForExit(10000);
        }
        catch (Exception ex) { Log.Error("netsh '" + args + "': " + ex.Message); }
    }

    private static string NetshCapture(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi); if (p == null) return "";
            // Output is read to the end before waiting, so netsh can't stall on a full output
            // pipe.
            var outp = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); return outp;
        }
        catch { return ""; }
    }

    private static Dictionary<string, Backup> LoadBackups()
    {
        try
        {
            if (File.Exists(BackupPath))
            {
                var list = JsonSerializer.Deserialize<List<Backup>>(File.ReadAllText(BackupPath));
                // Duplicate adapter names make ToDictionary throw. That is caught and gives an
                // empty map, which Restore treats as nothing recorded.
                if (list != null) return list.ToDictionary(b => b.Name, b => b, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) { Log.Error("DNS backup load: " + ex.Message); }
        return new Dictionary<string, Backup>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveBackups(Dictionary<string, Backup> backups)
    {
        // The whole list is rewritten each time.
        try { Directory.CreateDirectory(Log.Dir); File.WriteAllText(BackupPath, JsonSerializer.Serialize(backups.Values.ToList(), JsonOpts)); }
        catch (Exception ex) { Log.Error("DNS backup save: " + ex.Message); }
    }

    private sealed class Provider
    {
        public string[] V4 = Array.Empty<string>(), V6 = Array.Empty<string>();
    }

    /// <summary>
    /// Settable properties let System.Text.Json read and write this class. Name is the key, matched
    /// case-insensitively on load.
    /// </summary>
    private sealed class Backup
    {
        public string Name { get; set; } = "";
        public bool V4Dhcp { get; set; }
        public bool V6Dhcp { get; set; }
        public List<string> V4Servers { get; set; } = new();
        public List<string> V6Servers { get; set; } = new();
    }
}
