namespace ScamCheckPro;

/// <summary>
/// Bundle of shell actions and state queries used by the home page.
/// </summary>
internal sealed class HomeActions
{
    public System.Action? ReviewPrograms;
    public System.Action? TurnOnProtection;
    public System.Action? OpenGetHelp;
    public System.Func<string[], bool, bool>? AllowTool;
    public System.Func<string, bool, bool>? SetProtection;
    /// <summary>
    /// Queries default to protection on, not paused and no subscription text, so unassigned queries
    /// still return values.
    /// </summary>
    public System.Func<bool> ProtectionOn = () => true;
    public System.Func<bool> Paused = () => false;
    public System.Func<string?> SubscriptionText = () => null;
    public bool CanFix;
}
