namespace Rallavik.Windows.Services.Voice;

/// <summary>
/// The rules for keeping this PC registered for incoming calls, apart from the webview so the tests
/// can hold them to account.
/// </summary>
public static class VoiceRegistrationPolicy
{
    /// <summary>The longest wait between two attempts; attempts themselves never run out.</summary>
    public const int MaxRecoveryDelaySeconds = 300;

    /// <summary>
    /// 5 s, then doubling, never more than five minutes: soon after a blip, and without hammering a
    /// server that stays away.
    /// </summary>
    public static int RecoveryDelaySeconds(int attempt)
    {
        var doublings = Math.Clamp(attempt, 0, 6);
        return Math.Min(MaxRecoveryDelaySeconds, 5 << doublings);
    }

    /// <summary>
    /// Whether a page error means the registration went away rather than a call failing: a failed
    /// register, or the voice SDK's token and signalling codes (20101 invalid token, 20104 expired
    /// token, 31005 connection error, 31009 no transport, 31204/31205 refused or expired token).
    /// </summary>
    public static bool IsRegistrationLapse(string detail) =>
        detail.StartsWith("register:", StringComparison.Ordinal) ||
        new[] { "20101", "20104", "31005", "31009", "31204", "31205" }.Any(code => PresencePolicy.HasCode(detail, code));

    /// <summary>
    /// The app rings while a call waits here to be answered, only as long as this PC still wants
    /// calls, and stops the moment it is answered.
    /// </summary>
    public static bool ShouldRing(VoiceClient.Phase phase, bool wantsRegistration, bool incomingAnswered) =>
        phase == VoiceClient.Phase.Incoming && wantsRegistration && !incomingAnswered;
}
