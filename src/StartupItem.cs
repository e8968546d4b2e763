namespace ScamCheckPro;

/// <summary>A row in the “Flagged apps” list.</summary>
internal sealed record StartupItem(
    string Name, string Why, Health Severity, bool Allowed, string Where,
    string Command, string Key, string Vendor, string Id = "", bool TurnedOff = false, string Source = "");
