namespace Rallavik.Windows.Services.Voice;

/// <summary>
/// Which page this computer loads, and what a change of mind asks of the one on the screen.
/// </summary>
/// <remarks>
/// Every input is a parameter, so the switching rule is testable without a WebView. Swapping a
/// page never happens while it is loading, holds a call, or has a dial queued.
/// </remarks>
public static class VoicePagePolicy
{
    /// <summary>
    /// Which page should be loaded, given what the registry wants and what the build offers.
    /// Twilio whenever the Rallavik page is not declared, not in the build, or unavailable
    /// this run.
    /// </summary>
    public static VoicePageKind Wanted(VoiceEngines engines, bool bundleInBuild, bool unavailableThisRun) =>
        engines.HasRallavik && bundleInBuild && !unavailableThisRun
            ? VoicePageKind.Rallavik
            : VoicePageKind.Twilio;

    /// <summary>
    /// This computer keeps its Twilio registration: whenever Twilio is declared, and whenever
    /// the Twilio page is the one wanted.
    /// </summary>
    public static bool KeepsTwilio(VoiceEngines engines, VoicePageKind wanted) =>
        engines.HasTwilio || wanted != VoicePageKind.Rallavik;

    /// <summary>
    /// What to do about a page already on the screen. The result is reported, not carried out:
    /// the host owns the WebView.
    /// </summary>
    /// <remarks>
    /// No page at all is <see cref="VoicePageSwap.None"/> even when <paramref name="wanted"/> is
    /// not what was loaded: the first page loaded is the wanted one.
    /// </remarks>
    public static VoicePageSwap SwapFor(
        bool pageExists, VoicePageKind loaded, VoicePageKind wanted,
        bool loading, bool callOnPage, bool dialQueued)
    {
        // With no page there is nothing to swap: the page created later is the wanted kind, so a
        // mismatch here needs no action.
        if (!pageExists || loaded == wanted)
        {
            return VoicePageSwap.None;
        }
        // A load, a live call or a queued dial only defers the swap; it is never dropped, and
        // otherwise the swap happens now.
        return loading || callOnPage || dialQueued
            ? VoicePageSwap.AfterTheCall
            : VoicePageSwap.Now;
    }
}
