using Microsoft.Win32;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;

namespace ScamCheckPro;

/// <summary>
/// Health checks computed by the app itself — antivirus and firewall from Windows Security
/// Center, the Windows version, how recently Windows updated, the security prompts (UAC), the
/// built-in Remote Desktop service, protective DNS and the browsers' settings. These show as
/// their own panel on the dashboard (DeviceHealth.Run).
/// </summary>
internal static class DeviceHealth
{
    /// <summary>
    /// Registry key under HKLM holding the Remote Desktop switch; it is read by the check and
    /// written by its one-click fix.
    /// </summary>
    const string TsKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

    /// <summary>
    /// Antivirus brands known for pop-ups, upsells and automatic renewals. Matched on the whole word only.
    /// </summary>
    static readonly Regex PushyAv = new(@"\b(avg|avast|norton|mcafee)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Builds the panel rows in display order. A check that throws is logged and left out, so one
    /// failing query never hides the other rows.
    /// </summary>
    public static List<DeviceCheck> Run(AppConfig cfg, bool canFix)
    {
        var list = new List<DeviceCheck>();
        void Add(Func<DeviceCheck> check)
        {
            try { list.Add(check()); }
            catch (Exception ex) { Log.Error("device check: " + ex.Message); }
        }

        // The two antivirus checks each query Windows Security themselves, so a failure in one
        // doesn't affect the other.
        Add(() => Antivirus(cfg));
        Add(() => AntivirusChoice(cfg));
        Add(Firewall);
        Add(() => WindowsVersion(cfg));
        Add(() => Updates(cfg));
        Add(Uac);
        Add(() => RemoteDesktop(cfg, canFix));
        Add(() => SafeDns(cfg, canFix));
        // A failed profile read leaves the list empty, which skips both browser rows instead of
        // showing them with nothing to judge.
        List<BrowserHealth.Prof> profiles = new();
        try { profiles = BrowserHealth.ReadProfiles(cfg); } catch (Exception e) { Log.Error("browser profiles: " + e.Message); }
        if (profiles.Count > 0)
        {
            Add(() => BrowserHealth.Notifications(cfg, profiles));
            Add(() => BrowserHealth.SearchEngine(cfg, profiles));
        }
        return list;
    }

    // ---- the shared "open settings" button ---------------------------------
    // Opens a Windows settings page; when it can't be opened, the steps to get there by hand come back instead.
    static Func<string?> Page(string target, string steps, bool adminOk = false) => () =>
        ShellLaunch.Open(target, "", adminOk) ? null : "To change this: " + steps;

    // ---- antivirus ----------------------------------------------------------

    /// <summary>Whether an antivirus is registered with Windows Security, switched on and up to date.</summary>
    static DeviceCheck Antivirus(AppConfig cfg)
    {
        // Null means the query itself failed (Unknown). An empty list means the query worked and
        // found nothing (Problem).
        var products = SecurityCenter("AntiVirusProduct");
        if (products == null)
            return new("Antivirus", Health.Unknown, "Couldn't read Windows Security on this computer.");

        var on = products.Where(p => p.Active).ToList();
        Func<string?> onOpen = Page("windowsdefender://threat", "Start → Settings → Privacy & security → Windows Security → Virus & threat protection.");
        if (on.Count == 0)
        {
            // "Turn it on" is offered only when the first registered product looks like Defender;
            // other brands get only the Windows Security page.
            bool defender = products.Count > 0 && IsDefender(products[0].Name);
            return new("Antivirus", Health.Problem,
                products.Count == 0
                    ? "No antivirus was found, so this computer isn't protected from viruses. " + (ServiceArea.Local(cfg) ? "Call us." : "Ask someone you trust to help set one up.")
                    : "Your antivirus (" + products[0].Name + ") is turned OFF.",
                defender ? "Turn it on" : null, defender ? () => SecurityFix.TurnOn("antivirus") : null,
                openButton: "Open Windows Security", onOpen: onOpen);
        }

        // FirstOrDefault on a value tuple gives a default tuple with a null Name. Names read from
        // the query are never null, since "Antivirus" fills a blank, so a null Name means none is
        // current.
        var current = on.FirstOrDefault(p => p.UpToDate);
        if (current.Name == null)
            return new("Antivirus", Health.Attention, on[0].Name + " is on, but its virus list is out of date. Open it and run an update.",
                openButton: "Open Windows Security", onOpen: onOpen);
        return new("Antivirus", Health.Good, current.Name + " is on and up to date.");
    }

    static bool IsDefender(string name) =>
        name.Contains("Defender", StringComparison.OrdinalIgnoreCase) || name.Equals("Windows Security", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any antivirus switched on in Windows Security. False also when the query fails.
    /// </summary>
    internal static bool AntivirusOn()
    {
        var products = SecurityCenter("AntiVirusProduct");
        // A failed query counts as "no antivirus on".
        if (products == null) return false;
        return products.Any(p => p.Active);
    }

    /// <summary>
    /// True when a firewall is there — a registered one that is on, or Windows Firewall switched on
    /// for both private and public networks.
    /// </summary>
    internal static bool FirewallsOn()
    {
        var products = SecurityCenter("FirewallProduct");
        bool retail = products != null && products.Any(p => p.Active);
        // && binds tighter than ||, so any registered active firewall is enough. Otherwise both
        // network switches must be on.
        return retail || FirewallProfile("StandardProfile") && FirewallProfile("PublicProfile");
    }

    static DeviceCheck AntivirusChoice(AppConfig cfg)
    {
        // Blank config values fall back to built-in defaults, so the wording always has a business
        // name and a product to name.
        string biz = string.IsNullOrWhiteSpace(cfg.BusinessName) ? "Harbor Lane PC Help" : cfg.BusinessName;
        string pick = string.IsNullOrWhiteSpace(cfg.RecommendedAntivirus) ? "Malwarebytes Premium" : cfg.RecommendedAntivirus;
        // Two sources: what is registered with Windows Security, and the installed programs list.
        var registered = SecurityCenter("AntiVirusProduct") ?? [];
        // A failed installed-programs scan is ignored and leaves only the Windows Security names
        // to match.
        var named = new List<string>();
        try { named = RemoteToolScanner.InstalledPrograms().Select(p => p.Item1).ToList(); } catch { }
        // One spelling per brand: Title-Case, "AVG" and "McAfee" kept as their brands.
        var brands = registered.Select(a => a.Name).Concat(named)
            .Select(n => PushyAv.Match(n ?? ""))
            .Where(m => m.Success)
            .Select(m => m.Value.Equals("avg", StringComparison.OrdinalIgnoreCase)
                ? "AVG" : char.ToUpperInvariant(m.Value[0]) + m.Value[1..].ToLowerInvariant())
            .Select(b => b == "Mcafee" ? "McAfee" : b)
            .Distinct().ToList();

        // Malwarebytes counts as active only when Windows Security lists it as running. Installed
        // but not active is treated as the free edition.
        bool mbActive = registered.Any(a => a.Name.Contains("Malwarebytes", StringComparison.OrdinalIgnoreCase) && a.Active);
        bool mbFree = !mbActive && named.Any(n => n.Contains("Malwarebytes", StringComparison.OrdinalIgnoreCase));
        bool local = ServiceArea.Local(cfg);
        bool accountPage = AvOffer.UseAccountPage(AccountApi.Available(cfg), AccountEmail.Load() != null, local);
        // The button either opens the account page with the brands to remove, or shows a message
        // with the business phone number.
        Action onSwitch = accountPage
            ? new Action(() => AvOffer.OpenAccountPage(cfg, brands.Count > 0 ? Join(brands) : null))
            : () => BrandUi.TopMessage("Call " + biz + " at " + cfg.BusinessPhone + " to get " + pick + " directly from us. We'll install it" +
                (brands.Count > 0 ? ", remove " + Join(brands) + "," : "") + " and make sure everything is working.",
                biz, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

        // Deliberately left without a final period. Each branch adds its own ending: ".", the plan
        // offer or "call us". {brands} and {pick} are filled in later.
        string warning = "We found {brands} on this computer. In " + biz + "'s experience, these antivirus companies are among the worst at taking advantage of customers — constant pop-ups, upsells, add-ons, and automatic renewals, mostly to keep selling you more. They can slow your computer down, too. We recommend {pick} instead";

        // Outside the service area, with no account page, no purchase is offered. The row only
        // points to Installed apps so the brands can be removed.
        if (brands.Count > 0 && !local && !accountPage)
            return new DeviceCheck("Antivirus recommendation", Health.Attention,
                warning.Replace("{brands}", Join(brands)).Replace("{pick}", pick) + ".",
                openButton: "Installed apps", onOpen: Page("ms-settings:appsfeatures", "Start → Settings → Apps → Installed apps."));

        // Brand warnings come before the Malwarebytes check, so a listed brand still gives
        // Attention even when Malwarebytes is also active.
        if (brands.Count > 0)
        {
            // Custom warning text is used only when the account page isn't offered. It may use
            // {brands}, {pick} and {business}.
            string text = !string.IsNullOrWhiteSpace(cfg.AntivirusWarningText) && !accountPage
                ? cfg.AntivirusWarningText
                : warning + (accountPage ? ". You can add it to your Scam Check plan, and we email you the key with simple steps to set it up." : " — call us to buy it directly from us.");
            return new DeviceCheck("Antivirus recommendation", Health.Attention,
                text.Replace("{brands}", Join(brands)).Replace("{pick}", pick).Replace("{business}", biz),
                null, null, accountPage ? "Add it to my plan" : "How to switch", onSwitch);
        }

        if (mbActive)
            return new DeviceCheck("Antivirus recommendation", Health.Good, pick + " is protecting this computer — " + biz + "'s top pick.");

        // Same rule as above: outside the service area, with no account page, the row advises
        // without a button.
        if (!local && !accountPage)
            return new DeviceCheck("Antivirus recommendation", Health.Attention,
                (mbFree ? "You have the free Malwarebytes, which only checks when you run a scan. " : "") + pick + " is the antivirus we recommend most.");

        string recommend = accountPage
            ? "{pick} is what " + biz + " recommends most. You can add it to your Scam Check plan, and we email you the key with simple steps to set it up."
            : string.IsNullOrWhiteSpace(cfg.RecommendedAntivirusText)
                ? "{pick} is what " + biz + " recommends most. Call us to buy it directly from us — we'll set it up for you."
                : cfg.RecommendedAntivirusText;
        if (mbFree)
            recommend = "You have the free Malwarebytes, which only checks when you run a scan. " + recommend;
        return new DeviceCheck("Antivirus recommendation", Health.Attention,
            recommend.Replace("{pick}", pick).Replace("{business}", biz),
            null, null, accountPage ? "Add it to my plan" : "How to get it", onSwitch);
    }

    /// <summary>Joins names as "A", "A and B" or "A, B, and C".</summary>
    static string Join(List<string> items) => items.Count switch
    {
        0 => "", 1 => items[0], 2 => $"{items[0]} and {items[1]}",
        _ => string.Join(", ", items.Take(items.Count - 1)) + ", and " + items[^1],
    };

    static DeviceCheck Firewall()
    {
        var products = SecurityCenter("FirewallProduct");
        // A registered third-party firewall that is on is enough. The Windows Firewall switches
        // are read only when there is none.
        if (products != null && products.Any(p => p.Active))
            return new DeviceCheck("Firewall", Health.Good, products.First(p => p.Active).Name + " firewall is on.");

        // The per-network switches, read from the same place Windows's own setting writes them.
        bool privateOn = FirewallProfile("StandardProfile"), publicOn = FirewallProfile("PublicProfile");
        if (privateOn && publicOn)
            return new DeviceCheck("Firewall", Health.Good, "Windows Firewall is on.");

        // If just one switch is on, the text says "for some networks".
        return new DeviceCheck("Firewall", Health.Problem,
            "Windows Firewall is turned off" + (privateOn || publicOn ? " for some networks." : ".") + " Turn it back on for every network.",
            "Turn it on", () => SecurityFix.TurnOn("firewall"),
            openButton: "Open firewall settings",
            onOpen: Page("windowsdefender://network", "Start → Settings → Privacy & security → Windows Security → Firewall & network protection."));
    }

    /// <summary>
    /// A per-network Windows Firewall switch (StandardProfile = private networks, PublicProfile = public networks).
    /// False when it is off or can't be read.
    /// </summary>
    static bool FirewallProfile(string profile)
    {
        using var k = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile);
        // A missing key, a missing value or a value that isn't a DWORD all count as off.
        return k?.GetValue("EnableFirewall") is int v ? v == 1 : false;
    }

    /// <summary>
    /// Security Center products of the given class, as (name, enabled, definitions current).
    /// Null when the query fails.
    /// </summary>
    static List<(string Name, bool Active, bool UpToDate)>? SecurityCenter(string cls)
    {
        try
        {
            var products = new List<(string, bool, bool)>();
            using var searcher = new ManagementObjectSearcher(
                $"root\\SecurityCenter2", $"SELECT displayName, productState FROM {cls}");
            foreach (ManagementObject p in searcher.Get())
            {
                // A product with no displayName is shown as "Antivirus".
                string name = p["displayName"]?.ToString() ?? "Antivirus";
                // A missing productState reads as 0, which counts as neither running nor current.
                uint state = Convert.ToUInt32(p["productState"] ?? 0u);
                // The cast comes before the shift, and the shift before the &. Example: 0x061000
                // gives 0x10 (running) here and 0x00 (current) below.
                int enabled = (int)state >> 8 & 0xFF;       // 0x10 / 0x11 = the product is running
                int uptodate = (int)state & 0xFF;           // 0 = definitions are current
                products.Add((name, enabled is 0x10 or 0x11, uptodate == 0));
            }
            return products;
        }
        catch { return null; }
    }

    /// <summary>Windows version and how much of a security net it still has.</summary>
    static DeviceCheck WindowsVersion(AppConfig cfg)
    {
        // Builds from 22000 up are reported as Windows 11. Anything lower gets the Windows 10
        // advice.
        int build = Environment.OSVersion.Version.Build;
        if (build >= 22000)
            return new("Windows version", Health.Good, "Windows 11 (build " + build + ").");
        return new("Windows version", Health.Attention,
            "This computer runs Windows 10. Microsoft's last security updates for it end in October 2027, " +
            "and after that it will be open to new viruses and scams." +
            " It's a good idea to plan on getting a new computer soon" +
            (ServiceArea.Local(cfg) ? " — call us and we'll help you choose one and move your files over." : ". Ask someone you trust to help you choose one."),
            openButton: "Open Windows Update",
            onOpen: Page("ms-settings:windowsupdate", "Start → Settings → Update & Security → Windows Update."));
    }

    /// <summary>
    /// When Windows last installed an update. A computer that isn't updated is the number-one thing
    /// that makes it catch a virus or a scam. We look at WHEN, so we never have to identify which
    /// one is missing (that needs Microsoft's own update catalogue).
    /// </summary>
    static DeviceCheck Updates(AppConfig cfg)
    {
        DateTime? last = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering");
            foreach (ManagementObject q in searcher.Get())
            {
                if (!TryDate(q["InstalledOn"]?.ToString() ?? "", out var d)) continue;
                // Entries dated more than a day ahead are skipped, so a wrong date can't make
                // updates look newer.
                if (d > DateTime.Now.AddDays(1)) continue; // never count a future-dated rollup
                if (last == null || d > last) last = d;
            }
        }
        catch { }

        Func<string?> onOpen = Page("ms-settings:windowsupdate", "Start → Settings → Windows Update → Check for updates.");
        if (last == null) return new("Windows updates", Health.Unknown, "Couldn't tell when Windows last updated.", openButton: "Open Windows Update", onOpen: onOpen);

        // TotalDays is truncated: 50.7 days gives 50, which is Attention. Up to 45 days is Good,
        // 46 to 90 is Attention, and over 90 is Problem.
        int days = (int)(DateTime.Now - last.Value).TotalDays;
        string when = days <= 1 ? "in the last day" : days + " days ago";
        if (days <= 45) return new("Windows updates", Health.Good, "Last installed " + when + ".");
        if (days <= 90)
            return new("Windows updates", Health.Attention,
                "Last installed " + when + ". Windows may be behind on updates — open Windows Update and press “Check for updates”.", openButton: "Open Windows Update", onOpen: onOpen);
        return new("Windows updates", Health.Problem,
            "Last installed " + when + ". This computer is missing security fixes" +
            (ServiceArea.Local(cfg) ? " — call us." : ". Run Windows Update, or ask someone you trust to help."), openButton: "Open Windows Update", onOpen: onOpen);
    }

    /// <summary>
    /// Parses the date Windows records for an update. "InstalledOn" can come back with different
    /// formatting. Accepts the usual cultures, then falls back to the file-time format (a hex number
    /// of 100-ns ticks). False when it can't be read.
    /// </summary>
    static bool TryDate(string raw, out DateTime d)
    {
        d = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // en-US comes first, so "3/4/2024" reads as March 4 whatever the user's culture. The
        // current culture is the fallback.
        if (DateTime.TryParse(raw, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out d)) return true;
        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return true;
        if (long.TryParse(raw, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long ticks) && ticks > 0)
        {
            // FromFileTime throws for ticks outside DateTime's range; that case is treated as
            // unreadable.
            try { d = DateTime.FromFileTime(ticks); return true; } catch { }
        }
        return false;
    }

    /// <summary>
    /// UAC — the prompt that makes Windows ask "do you want to allow this app to make changes." Turned
    /// off, apps install and change settings silently. Read-only: this only points to the setting.
    /// </summary>
    static DeviceCheck Uac()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
        // A missing EnableLUA counts as on (1), so only an explicit 0 is reported.
        int enableLua = k?.GetValue("EnableLUA") is int l ? l : 1;
        bool silent = (k?.GetValue("ConsentPromptBehaviorAdmin") is int c && c == 0);

        Func<string?> onOpen = Page("UserAccountControlSettings.exe", "Start → type “UAC” → Change User Account Control settings → move the slider to the second notch from the top.", adminOk: true);
        // Prompts switched off completely are checked first and outrank silent approval.
        if (enableLua == 0)
            return new("Security prompts (UAC)", Health.Problem,
                "Windows' “Do you want to allow this app…” prompts are turned off, so programs can install silently. " +
                "Move the slider to the second notch from the top (“Notify me only when apps try to make changes”).", openButton: "Open UAC settings", onOpen: onOpen);
        if (silent)
            return new("Security prompts (UAC)", Health.Attention,
                "Windows approves programs without asking. Programs can install without you noticing. " +
                "Move the slider to the second notch from the top.", openButton: "Open UAC settings", onOpen: onOpen);
        return new("Security prompts (UAC)", Health.Good, "Windows asks before programs make changes.");
    }

    /// <summary>
    /// The built-in Windows Remote Desktop service: whether it accepts connections. An open Remote
    /// Desktop is a common break-in target, so it can be switched off with one click.
    /// </summary>
    static DeviceCheck RemoteDesktop(AppConfig cfg, bool canFix)
    {
        string biz = string.IsNullOrWhiteSpace(cfg.BusinessName) ? "Harbor Lane PC Help" : cfg.BusinessName;
        using var k = Registry.LocalMachine.OpenSubKey(TsKey);
        // Only an explicit DWORD 0 counts as accepting connections. A missing key or value is
        // reported as off.
        bool off = k?.GetValue("fDenyTSConnections") is not int v || v != 0;
        if (off)
            return new("Windows Remote Desktop", Health.Good,
                "Microsoft's built-in Remote Desktop feature is turned off, so no one can sign in to this computer with it." +
                (ServiceArea.Local(cfg) ? " (This is separate from the remote help " + biz + " uses.)" : ""));
        return new("Windows Remote Desktop", Health.Attention,
            "Microsoft's built-in Remote Desktop feature is turned on, so someone with your Windows password could sign in " +
            "from another computer. Most people don't need it." +
            (ServiceArea.Local(cfg) ? " (This is separate from the remote help " + biz + " uses.)" : ""),
            canFix ? "Turn it off" : null, canFix ? () =>
            {
                try
                {
                    using var w = Registry.LocalMachine.OpenSubKey(TsKey, true);
                    // Writing under HKLM needs admin rights. A failure drops to the catch and
                    // returns the manual steps. Returning null means success.
                    w?.SetValue("fDenyTSConnections", 1, RegistryValueKind.DWord);
                    Log.Info("Dashboard: Remote Desktop turned off by user.");
                    return null;
                }
                catch (Exception e)
                {
                    Log.Error("RDP off: " + e.Message);
                    return "That couldn't be turned off automatically. Use “Open settings” and switch Remote Desktop off.";
                }
            } : null,
            openButton: "Open settings", onOpen: Page("ms-settings:remotedesktop", "Start → Settings → System → Remote Desktop → turn it Off."));
    }

    /// <summary>
    /// Safe-browsing protection (scam/malware sites blocked) via protective DNS on the current network.
    /// Reported as a protection, never as a threat.
    /// </summary>
    static DeviceCheck SafeDns(AppConfig cfg, bool canFix)
    {
        string provider = ProtectiveDns.ProviderName(cfg);
        // Disabled in the app's own settings is shown as Unknown rather than a problem, and points
        // to the setting.
        if (!cfg.EnableProtectiveDns)
            return new("Safe browsing", Health.Unknown, "Scam-site blocking is turned off. Turn on “Blocks dangerous websites” on the Protection tab.");
        if (ProtectiveDns.IsActive(cfg))
            return new("Safe browsing", Health.Good, "Known scam and phishing websites are blocked (" + provider + ").");
        return new("Safe browsing", Health.Attention,
            "Scam-site blocking isn't active on the current network.", canFix ? "Turn it on" : null, canFix ? () =>
            {
                ProtectiveDns.Apply(cfg);
                // Success is judged by checking again after Apply, not by assuming Apply worked.
                return ProtectiveDns.IsActive(cfg) ? null : "It couldn't be turned on for this network. Try again after restarting the computer.";
            } : null);
    }
}
