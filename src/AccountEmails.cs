using System.Text.Json;
using Microsoft.Win32;

namespace ScamCheckPro;

/// <summary>
/// Addresses this machine itself knows about (the Windows Microsoft account, OneDrive, and the
/// browsers' signed-in profiles), offered to the user as addresses to pick from.
/// Nothing here asks anyone anything and nothing is sent: each one is only offered back as a selection.
/// </summary>
static class AccountEmails
{
    /// <summary>
    /// The signed-in profile addresses a Chromium browser's "Local State" file lists under
    /// profile.info_cache, valid ones only and each once.
    /// </summary>
    internal static List<string> ParseLocalState(string json)
    {
        var got = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("profile", out var profile) &&
                profile.TryGetProperty("info_cache", out var cache) &&
                cache.ValueKind == JsonValueKind.Object)
            {
                foreach (var acct in cache.EnumerateObject())
                {
                    if (acct.Value.ValueKind != JsonValueKind.Object) continue;
                    if (acct.Value.TryGetProperty("user_name", out var user))
                    {
                        var v = user.GetString();
                        // GetString throws on a non-string user_name. The catch below then stops
                        // the walk, keeping the addresses found before it and losing the rest of
                        // that file.
                        if (v is { Length: > 0 } && AlertEmails.IsValid(v)) got.Add(v.Trim());
                    }
                }
            }
        }
        catch { /* a file that will not parse owes the user a silent miss */ }
        // Duplicates that differ only in case collapse to the first spelling seen.
        return got.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Up to six addresses found on this machine, each once with every place it was found,
    /// leaving out the ones in <paramref name="alreadyOn"/>.
    /// </summary>
    public static List<Found> Find(IEnumerable<string>? alreadyOn = null)
    {
        var all = new List<Found>();

        // Duplicates are kept here on purpose, so every place an address was seen can be listed
        // once they are merged at the end.
        void Add(string? address, string source)
        {
            address = (address ?? "").Trim();
            if (AlertEmails.IsValid(address))
                all.Add(new Found(address, source));
        }

        try
        {
            // The subkey names under this key are taken as the addresses themselves.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\IdentityCRL\UserExtendedProperties");
            if (key != null)
                foreach (var name in key.GetSubKeyNames())
                    Add(name, "Microsoft account");
        }
        catch { }

        try
        {
            using var accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            if (accounts != null)
                foreach (var name in accounts.GetSubKeyNames())
                {
                    using var account = accounts.OpenSubKey(name);
                    // A value that is missing or not a string becomes null, and Add drops it.
                    Add(account?.GetValue("UserEmail") as string,
                        name.StartsWith("Business", StringComparison.OrdinalIgnoreCase) ? "OneDrive (work)" : "OneDrive");
                }
        }
        catch { }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var (browser, relative) in new[]
        {
            ("Chrome", @"Google\Chrome\User Data\Local State"),
            ("Edge", @"Microsoft\Edge\User Data\Local State"),
            ("Brave", @"BraveSoftware\Brave-Browser\User Data\Local State"),
        })
        {
            try
            {
                var path = Path.Combine(local, relative);
                // A missing file is skipped without a log line. Any other failure is logged for
                // that browser alone and the next one is still tried. The share flags below must
                // allow Write, or opening the file fails while the browser has it open.
                if (!File.Exists(path)) continue;
                // The browser keeps the file open while it runs.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using var reader = new StreamReader(stream);
                foreach (var address in ParseLocalState(reader.ReadToEnd()))
                    Add(address, browser);
            }
            catch (Exception ex)
            {
                Log.Warn("account emails " + browser + ": " + ex.Message);
            }
        }

        // Known addresses are removed before the cap of six, so the six are all new to the user.
        var skip = new HashSet<string>(alreadyOn ?? [], StringComparer.OrdinalIgnoreCase);
        // Groups keep first-seen order: Microsoft account, then OneDrive, then Chrome, Edge and
        // Brave. The cap therefore favours earlier sources. An address found in Chrome and Edge
        // comes back once as "Chrome, Edge".
        return all
            .Where(f => !skip.Contains(f.Address))
            .GroupBy(f => f.Address, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Found(g.First().Address, string.Join(", ", g.Select(x => x.Source).Distinct())))
            .Take(6)
            .ToList();
    }

    /// <summary>One address and where it was found.</summary>
    internal sealed record Found(string Address, string Source);
}
