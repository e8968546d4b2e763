namespace ScamCheckPro;

/// <summary>One entry that is set to start with Windows, whatever mechanism started it.</summary>
internal sealed record StartEntry(string Name, string Command, string Source, string Id, bool Disabled = false);
