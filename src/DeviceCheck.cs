namespace ScamCheckPro;

/// <summary>
/// One row of the Device settings tab (DeviceHealth.Run). Fix and Open return null when they
/// worked, else the message to show; UiAction runs on the window's own thread.
/// </summary>
internal sealed class DeviceCheck(string title, Health status, string detail, string? fixLabel = null, Func<string?>? fix = null,
                                  string? actionLabel = null, Action? uiAction = null, string? openButton = null, Func<string?>? onOpen = null)
{
    public string Title { get; } = title;
    public Health Status { get; } = status;
    public string Detail { get; } = detail;
    public string? FixLabel { get; } = fixLabel;
    public Func<string?>? Fix { get; } = fix;
    public string? ActionLabel { get; } = actionLabel;
    public Action? UiAction { get; } = uiAction;
    public string? OpenLabel { get; } = openButton;
    public Func<string?>? Open { get; } = onOpen;
}
