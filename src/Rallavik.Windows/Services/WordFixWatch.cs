using System;

namespace Rallavik.Windows.Services;

/// <summary>
/// Decides what one poll of a dictated phrase means, and when the watch ends.
/// </summary>
/// <remarks>
/// <para>
/// Every input is a parameter and nothing reads a clock or a text field, for the same reason
/// <see cref="WordFixFinder.EditedRegion"/> is separate from <see cref="WordFixFinder.Locate"/>:
/// the timing is what misbehaves otherwise, and a half typed word must not be judged just
/// because the rest of the text held still.
/// </para>
/// <para>
/// Stop, then wait, then a judgement is the order each poll is asked about, so a read that has
/// nothing to report costs one string comparison.
/// </para>
/// </remarks>
public sealed class WordFixWatch
{
    /// <summary>The longest field text that is watched.</summary>
    public const int MaxFieldLength = 60000;

    /// <summary>How often the field is read while a dictated phrase is watched.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    /// <summary>How long a phrase is watched for a fix.</summary>
    /// <remarks>
    /// Long enough to catch a word fixed soon after dictating, not so long that a person
    /// changing the same spot much later counts as a fix of <b>our</b> dictation.
    /// </remarks>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    /// <summary>How long the text has to hold still before it is read as a person's words.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// The inserted text, as typed. How much of it is still intact is a separate question
    /// <see cref="WordFixFinder.EditedRegion"/> answers.
    /// </summary>
    public string Inserted { get; }

    /// <summary>
    /// The text the field had when the insert was found, and where the insert began in it.
    /// Comparing against this is what tells an edit of our dictation from other editing.
    /// </summary>
    private readonly string _before;
    private readonly int _start;
    private readonly int _length;

    private readonly DateTime _startedAt;

    /// <summary>The last value read, and when it stopped changing.</summary>
    private string? _lastValue;
    private DateTime? _stableSince;

    /// <summary>The value last judged, so a held mistake is judged once, not every second.</summary>
    private string? _lastJudged;

    public WordFixWatch(string before, int start, string inserted, DateTime now)
    {
        _before = before;
        _start = start;
        _length = inserted.Length;
        Inserted = inserted;
        _startedAt = now;
        // Starting from the found text means a first reading equal to it is not a change, and with
        // no stable time yet it waits.
        _lastValue = before;
    }

    /// <summary>What to do about the latest reading.</summary>
    public (Step Step, string? Region) Observe(string? value, DateTime now)
    {
        // Stop is checked before anything else. A null reading means the field is gone. The
        // lifetime runs from construction, so a reading at 2 min 0.5 s stops even mid-edit.
        if (value is null || value.Length > MaxFieldLength || now - _startedAt > Lifetime)
        {
            return (Step.Stop, null);
        }

        // Every change restarts the settle clock, so a word still being typed is never judged.
        if (value != _lastValue)
        {
            _lastValue = value;
            _stableSince = now;
            return (Step.Wait, null);
        }

        // With 1 s polls, a change seen at 10 s waits at 11 s (1 s < 1.5 s) and is judged at 12 s.
        // Text back to its found state has nothing to judge.
        if (_stableSince is not { } since || now - since < Settle || value == _before || value == _lastJudged)
        {
            return (Step.Wait, null);
        }

        // This is recorded before the region is found, so a value with no region is not searched
        // again every poll.
        _lastJudged = value;
        return WordFixFinder.EditedRegion(_before, _start, _length, value) is { } region
            ? (Step.Judge, region)
            : (Step.Wait, null);
    }

    public enum Step
    {
        /// <summary>Still being watched; read again after <see cref="Poll"/>.</summary>
        Wait,
        /// <summary>Watching is over (<see cref="Lifetime"/>, the field gone, or too long to read).</summary>
        Stop,
        /// <summary>A reading to judge.</summary>
        Judge,
    }
}
