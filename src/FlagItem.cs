namespace ScamCheckPro;

/// <summary>One line in a check-results list.</summary>
internal sealed record FlagItem(string Name, string Kind, string Why, Health Severity, bool Allowed, string Where,
                                string? FixLabel = null, Func<string>? Fix = null, string[]? Tokens = null, string? KeepKey = null,
                                bool IsRemote = false,
                                string? UndoLabel = null, Func<string>? Undo = null,
                                string? SecondLabel = null, Func<string>? Second = null,
                                string[]? Programs = null);
