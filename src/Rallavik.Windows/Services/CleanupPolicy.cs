namespace Rallavik.Windows.Services;

/// <summary>The cleanup providers of the Cleanup tab, in the order of its list.</summary>
public enum CleanupProvider
{
    Anthropic,
    OpenAI,
    XAI,
    Google,
}

public sealed record CleanupModel(string Id, string Name, string Tier);

public enum CleanupError
{
    NoApiKey,
    BadResponse,
    EmptyResult,
    NotACleanup,
}

/// <summary>Where a cleanup or a correction of dictated text is done.</summary>
public enum CleanupRoute
{
    Disabled,
    /// <summary>Rallavik's cloud, for a paid account.</summary>
    Rallavik,
    /// <summary>The user's own provider key, from this PC.</summary>
    OwnKey,
}

public static class CleanupPolicy
{
    /// <summary>
    /// A paid Rallavik account cleans up through Rallavik, whichever engine recognised the text.
    /// Lite and free accounts (or no account) cleaning on-device dictation need their own key.
    /// The demo has no cleanup, and Auto clean switched off stops every automatic cleanup.
    /// </summary>
    public static CleanupRoute Route(bool demoMode, bool authenticated, bool paidPlan, bool isLocal, bool cleanupModelReady, bool allowLocalAutomatically)
    {
        if (demoMode || !allowLocalAutomatically) return CleanupRoute.Disabled;
        if (authenticated && paidPlan) return CleanupRoute.Rallavik;
        return isLocal && cleanupModelReady ? CleanupRoute.OwnKey : CleanupRoute.Disabled;
    }
}
