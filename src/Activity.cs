/*
 * Holds one activity entry: UTC time, kind, title, detail and level.
 */
namespace ScamCheckPro;

internal sealed record Activity(
    DateTime Utc,
    string Kind,
    string Title,
    string Detail,
    int Level,
    string Tag = "",
    bool DayOnly = false);
