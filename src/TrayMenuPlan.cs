using System;
namespace ScamCheckPro {
/// <summary>
/// What the tray menu shows at a given moment. Separate from the Windows Forms
/// plumbing so the rules are checked without rendering a tray icon.
/// </summary>
internal readonly record struct TrayMenuState(
    bool ShowHelp, bool ShowCheckButton, bool ShowCode, string CodeLabel,
    bool ShowTechnician, bool EnableRemovePin, bool PinSet);

internal static class TrayMenuPlan {
    // The first-run choice and the everyday one are DIFFERENT jobs: signing in
    // on a PC that still needs activation, and switching a PC that is already
    // running to another account or code.
    public const string EnterCode = "Sign in / activate";
    public const string ChangeCode = "Change account or code";

    /// <summary>
    /// The check item shows only while the check button is on but hidden by the user. Technician
    /// items need Shift held, and remove-PIN is enabled only with a PIN set. EscapeLabel treats
    /// whitespace as no hotkey; " Ctrl+Q " gives "(Ctrl+Q)".
    /// </summary>
    public static TrayMenuState For(bool inServiceArea, bool checkButtonOn,
        bool buttonHiddenByUser, bool codesInUse, bool needsActivation, bool shiftHeld,
        bool pinSet)
        => new(inServiceArea, checkButtonOn && buttonHiddenByUser, codesInUse,
            needsActivation ? EnterCode : ChangeCode, shiftHeld, pinSet, pinSet);

    /// <summary>
    /// The escape item names the keyboard shortcut. Falls back to the bare name
    /// when no shortcut is known.
    /// </summary>
    public static string EscapeLabel(string? hotkey) =>
        string.IsNullOrWhiteSpace(hotkey)
            ? "Close a fake full-screen alert"
            : $"Close a fake full-screen alert ({hotkey!.Trim()})";
}
}
