namespace ScamCheckPro;

/// <summary>
/// Where the account email address lives on this machine, separately from the activation code,
/// so the sign-in box can be filled again at the next launch. Addresses are trimmed on the way in,
/// so the string read back out of this file is the string that was saved.
/// </summary>
static class AccountEmail
{
    /// <summary>
    /// The file sits in Log.UserDir, which Save creates first because the folder may not exist yet.
    /// </summary>
    static string FilePath => Path.Combine(Log.UserDir, "account-email.txt");

    /// <summary>Saves the address, trimmed. A failure is logged and otherwise ignored.</summary>
    public static void Save(string email)
    {
        try
        {
            Directory.CreateDirectory(Log.UserDir);
            File.WriteAllText(FilePath, (email ?? "").Trim());
        }
        catch (Exception ex) { Log.Warn("account email save: " + ex.Message); }
    }

    /// <summary>Delete the saved address, if any.</summary>
    public static void Clear()
    {
        // A failed delete is not logged.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    /// <summary>
    /// The saved address, or null when there is none or the saved one no longer reads as an address.
    /// </summary>
    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var t = File.ReadAllText(FilePath).Trim();
            // Load checks the address again, so an edited or damaged file gives null instead of
            // filling the box with junk.
            return AlertEmails.IsValid(t) ? t : null;
        }
        catch { return null; }
    }
}
