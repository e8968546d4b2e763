using System;
namespace ScamCheckPro {
/// <summary>
/// Decides when text typed into a box is complete: it is judged once it has
/// stayed unchanged for a short pause.
/// </summary>
internal sealed class TypedSettle {
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(1.2);
    private string _text = ""; private DateTime _since = DateTime.MinValue; private string _judged = "";

    /// <summary>
    /// Feed the box's current text once per UI tick. Returns the text the
    /// FIRST time this exact string has been quiet for 'Quiet', else null.
    /// </summary>
    public string? Note(string? text, DateTime now) {
        string t = (text ?? "").Trim();
        // Any change restarts the pause and forgets the judged text, so returning to an earlier
        // string judges it again.
        if (t != _text) { _text = t; _since = now; _judged = ""; return null; }
        // Empty text is never returned. For example, text unchanged since 10.0 s is returned once
        // at the first tick at or after 11.2 s.
        if (t.Length == 0 || t == _judged || now - _since < Quiet) return null;
        _judged = t; return t;
    }
}
}
