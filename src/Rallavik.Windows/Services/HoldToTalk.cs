using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Services;

/// <summary>
/// Decides what one hotkey press means. The user doesn't choose between push-to-talk and
/// hands-free: a quick tap starts hands-free dictation, and holding the key for a second makes
/// it push-to-talk — you speak while it's down and the release is the stop.
///
/// Kept apart from the ViewModel so the one genuinely fiddly part of this (the timing) can be
/// tested without a window, a recorder, or a model.
/// </summary>
public sealed class HoldToTalk
{
    /// <summary>How long a press has to last before it counts as holding, because anything quicker is just a tap.</summary>
    public const double HoldThresholdSeconds = 1;

    /// <summary>The hands-free ceiling.</summary>
    public const int HandsFreeLimitSeconds = 300;

    private DateTime _downAt;
    private InputMode? _held;

    public void Pressed(InputMode mode, DateTime now)
    {
        _downAt = now;
        _held = mode;
    }

    /// <summary>Whatever ends a press does end it, so a release that never comes can't leave one half-made.</summary>
    public void Clear() => _held = null;

    /// <summary>True when no key is down, which is the whole of what hands-free means.</summary>
    public bool RunsHandsFree => _held is null;

    /// <summary>How long the key has been down, for telling a hold from a tap while it is still down.</summary>
    public double HeldSeconds(DateTime now) => (now - _downAt).TotalSeconds;

    /// <summary>
    /// What the release means. Long enough ends a turn outright; a quick tap drops the key but
    /// leaves the recording running.
    /// </summary>
    public HoldRelease Released(InputMode mode, DateTime now, bool recording)
    {
        // A release of a different key than the one pressed, or one after Clear, changes nothing
        // and leaves any held key in place.
        if (_held != mode)
            return HoldRelease.Nothing;

        // Dropped before the recording check, so a release that arrives when nothing is recording
        // still ends the press.
        _held = null;

        if (!recording)
            return HoldRelease.Nothing;

        // The threshold is inclusive. Down at 0 s and up at 1.0 s stops the turn, while up at 0.4
        // s leaves it running hands-free.
        return HeldSeconds(now) >= HoldThresholdSeconds ? HoldRelease.Stop : HoldRelease.HandsFree;
    }
}
