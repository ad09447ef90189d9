using System;
using System.Collections.Generic;

namespace Rallavik.Windows.Services;

// ---------------------------------------------------------------------------
// Meeting detection: which call app holds a live audio session (+ window title)
// ---------------------------------------------------------------------------

/// <summary>A meeting in progress: its display name and the process it was found in.</summary>
public sealed record DetectedMeeting(string Name, string AppId)
{
    public bool IsCall => MeetingApps.IsCall(AppId);
}

/// <summary>
/// The meeting monitor's reasoning about one observed process set, unit-tested without
/// audio devices or <c>Process</c> queries.
///
/// * <b>Confirmation.</b> A meeting has to stay visible for <see cref="Confirm"/>
///   before it is held as current.
/// * <b>End.</b> A held meeting may disappear for shorter than <see cref="Grace"/>
///   (a session handed over between processes) without ending.
/// </summary>
public sealed class MeetingWatch
{
    /// <summary>How long something must stay visible before it counts as a meeting.</summary>
    public static readonly TimeSpan Confirm = TimeSpan.FromSeconds(2);

    /// <summary>How long a brief gap (a handover between processes) may last before the
    /// meeting is considered over.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The unconfirmed meeting and when it was first seen; any change of meeting restarts the
    /// clock.
    /// </summary>
    private (DetectedMeeting Meeting, DateTime Since)? _candidate;

    // When the held meeting was last seen. Grace measures from then, not from the moment
    // confirmation succeeded.
    private DateTime? _lastHeld;

    /// <summary>The meeting currently held as running, for display and for the end transition.</summary>
    public DetectedMeeting? Current { get; private set; }

    /// <param name="found">What the processes and window titles show right now, or null.</param>
    /// <param name="holders">The process names holding audio sessions at this moment.</param>
    /// <param name="now">The observation time. Injected so the tests need no clock.</param>
    public DetectedMeeting? Observe(DetectedMeeting? found, IReadOnlySet<string> holders, DateTime now)
    {
        // Once held, a meeting lives or dies by its audio session alone; found is ignored until
        // the gap exceeds Grace.
        if (Current is { } held)
        {
            if (holders.Contains(held.AppId))
            {
                _lastHeld = now;
                return held;
            }
            // Last seen 10:00:00: at 10:00:29 still held, at 10:00:30 ended. A null _lastHeld
            // counts as a zero gap.
            if (now - (_lastHeld ?? now) < Grace) return held;   // a brief gap: ride it out
            // Falls through, so the same observation can start a new candidate, which must again
            // wait out Confirm.
            Current = null;
            _lastHeld = null;
        }

        // Confirmation needs unbroken visibility; one empty observation starts it over.
        if (found is null)
        {
            _candidate = null;
            return null;
        }
        // Record equality: a change of Name or AppId restarts confirmation.
        if (_candidate is { } candidate && candidate.Meeting == found)
        {
            if (now - candidate.Since >= Confirm)
            {
                Current = found;
                // Grace counts from here until the first audio session is seen.
                _lastHeld = now;
                _candidate = null;
            }
        }
        else _candidate = (found, now);
        // Null throughout confirmation, even while a candidate is pending.
        return Current;
    }
}
