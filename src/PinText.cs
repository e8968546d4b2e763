namespace ScamCheckPro;

/// <summary>
/// The words the PIN lock uses, and the decisions behind its "forgot the PIN"
/// paths. Pure logic, no UI, and nothing here reads the clock or the network: the
/// Forgot window gathers a verdict (a plan code from the server, this PC's own
/// code) and asks here what it means. That keeps wording and rules in one place.
/// </summary>
static class PinText
{
    // ---- settings-menu words ---------------------------------------
    public const string LockItem     = "Lock settings with a PIN…";
    /// <summary>
    /// Change and Remove appear only while a PIN is set, and Lock only while none is set (see
    /// MenuItems).
    /// </summary>
    public const string ChangeItem   = "Change the PIN…";
    public const string RemoveItem   = "Remove the PIN…";
    /// <summary>
    /// This is the same wording the reset window uses for its title.
    /// </summary>
    public const string ForgotItem   = "Forgot your PIN?";

    public const string TipOpen      = "Lock your settings with a PIN. Then nobody (like a scammer on the phone) can turn off your protection, allow a remote-control program or remove this app without it.";
    public const string TipClosed    = "Your settings are locked with a PIN. Click to change or remove it.";
    public const string ChooseNote   = "Pick 4 to 12 numbers and keep them somewhere safe. The PIN is needed to turn protection off, allow a remote-control program, close BelleZa Scam Check Pro or remove it.\n\nNever tell your PIN to anyone who calls or messages you, even someone who says they're from Microsoft, your bank or BelleZa Techs.";
    /// <summary>
    /// The Forgot window shows this for every result other than Match, including NoPlan.
    /// </summary>
    public const string OtherPlanText = "That email address isn't the plan this computer is signed in to, so the PIN was not changed. Use the email address this computer was activated with.";
    public const string DoneText     = "Your PIN was removed. If you'd like, choose a new one now.";

    /// <summary>
    /// The settings-menu items a PC shows, given whether a PIN is set.
    /// </summary>
    public static string[] MenuItems(bool pinSet) => pinSet
        ? new[] { ChangeItem, RemoveItem }
        : new[] { LockItem };

    /// <summary>The sentence telling what happened to the PIN ("reset" → the reset wording).</summary>
    public static string EventText(string how) =>
        $"The PIN on this computer {((how ?? "").Trim().ToLowerInvariant() == "reset" ? "was reset by signing in with the plan's email address. If that wasn't you or someone you trust, call them now." : "was removed, so protection can now be turned off without it.")}";

    // ---- the "forgot the PIN" decision -----------------------------

    public enum ResetCheck { Match, OtherPlan, NoPlan }

    /// <summary>
    /// One signed-in session, one answer: a signed-in plan code that differs in
    /// ANY way refuses (a different plan, or a longer one). No plan on record, or
    /// no code on this PC, also refuses — nothing is allowed to pass for a match.
    /// Both inputs are normalised first, so formatting never matters.
    /// </summary>
    public static ResetCheck Check(string? planCodeFromServer, string? thisPcCode)
    {
        // A null becomes "" before normalising. Normalize returning null means there is no usable
        // code.
        var signed = ProCodes.Normalize(planCodeFromServer ?? "");
        var ours = ProCodes.Normalize(thisPcCode ?? "");
        // This is checked first, so a missing server code is NoPlan even when this PC has no code
        // either. Two blanks never count as a match.
        if (signed == null) return ResetCheck.NoPlan;
        // After normalising, only exact equality passes. A longer or otherwise different code is
        // OtherPlan.
        if (ours == null || signed != ours) return ResetCheck.OtherPlan;
        return ResetCheck.Match;
    }

    /// <summary>
    /// Email-based reset is offered only when the server is set AND this PC has a
    /// real activation code to match against. A PC holding an email but no code
    /// can't be checked locally, so it gets the phone-call answer instead.
    /// </summary>
    public static bool CanResetByEmail(bool serverSet, string? thisPcCode) =>
        serverSet && ProCodes.Normalize(thisPcCode ?? "") != null;

    /// <summary>The answer for a PC that can't reset by email (no server set, or no code).</summary>
    public static string NoResetText(bool inServiceArea, string business, string? phone) =>
        "This computer can't reset its PIN by email" +
        (inServiceArea && !string.IsNullOrWhiteSpace(phone)
            ? $". Call or text {business} at {phone!.Trim()} and we'll reset it for you."
            : ". Ask the person who set up this computer to reset it.");
}
