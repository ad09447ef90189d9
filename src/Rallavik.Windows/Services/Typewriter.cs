using System;

namespace Rallavik.Windows.Services
{
    /// <summary>
    /// Reveals a streaming caption at a steady cadence instead of repainting each
    /// delta the instant it lands.
    /// </summary>
    /// <remarks>
    /// The assistant's answer can arrive as one or two large chunks, so painting
    /// inside the delta handler paints them whole - the whole reply at once,
    /// which reads as a bug (the Mac app avoids it because its chunks are
    /// small). This holds the newest text and slides the shown prefix toward
    /// it a tick at a time; a steady backlog is spent about evenly over the
    /// catch-up window, and a burst is revealed sooner rather than lagging.
    ///
    /// The class is pure so the pacing is testable without a UI. Confined to
    /// the UI thread, like its sibling MarkdownView.
    /// </remarks>
    public sealed class Typewriter
    {
        /// <summary>The reveal cadence - slow enough that older characters can
        /// pass under the cursor before newer ones append.</summary>
        public static readonly TimeSpan Tick = TimeSpan.FromSeconds(1.0 / 30);

        /// <summary>How long the whole backlog takes to drain: the worst-case
        /// lag behind the stream while deltas keep arriving.</summary>
        public static readonly TimeSpan CatchUp = TimeSpan.FromSeconds(0.25);

        /// <summary>The text to reveal, or null while idle. Getting ahead of
        /// this is the caller's job (<see cref="Aim"/>): a restart, a brief
        /// reply - none will be typed out from empty.</summary>
        public string? Target { get; private set; }

        private DateTime _deadline = DateTime.MinValue;

        /// <summary>
        /// Points the reveal at <paramref name="text"/>, re-aiming the finish
        /// line when it changed. Growth is spent over <see cref="CatchUp"/>
        /// from <paramref name="at"/> - overdue bytes included, which is what
        /// lets a burst catch up quickly instead of letting the backlog grow.
        /// </summary>
        public void Aim(string text, DateTime? at = null)
        {
            // Unchanged text keeps the old deadline. Resetting it on every repeat would stretch
            // the reveal.
            if (text == Target) return;
            Target = text;
            // A fresh Aim gives the whole backlog a new window of about 7 ticks (250 ms / 33.3 ms,
            // truncated), so steady deltas keep the reveal close behind.
            _deadline = (at ?? DateTime.UtcNow) + CatchUp;
        }

        /// <summary>
        /// The next value to display, given what is already shown - or null
        /// when there is nothing to show and no tick is needed.
        /// </summary>
        public string? Step(string shown, DateTime? at = null)
        {
            var target = Target;
            if (target == null) return null;

            var overdue = target.Length - shown.Length;
            // Non-positive backlog means the target shrank (a restart) or the
            // reveal overtook it (a late Aim) - show it outright rather than
            // split a backwards interval.
            var step = overdue <= 0
                ? target
                : target.Substring(0, Advance(target, shown.Length,
                    overdue, RemainingTicks(at ?? DateTime.UtcNow)));

            // Once caught up, later Steps return null until the next Aim.
            if (step == target) Target = null; // finishing is the caller's too
            // Null when nothing would change, so the caller can skip the repaint.
            return step != shown ? step : null;
        }

        /// <summary>Ticks left before the deadline - never below one, so the
        /// last of a backlog drains rather than dividing by zero.</summary>
        private int RemainingTicks(DateTime now) =>
            Math.Max(1, (int)((_deadline - now) / Tick));

        /// <summary>The prefix length to reveal now: a rate that spreads the
        /// backlog over the remaining ticks, stepped forward whole
        /// code-points so a surrogate pair is never revealed half-drawn.</summary>
        private static int Advance(string target, int revealed, int overdue, int ticksLeft)
        {
            // Ceiling division, so every tick with a backlog reveals at least one character. For
            // example, 10 overdue over 3 ticks left gives (10 + 2) / 3 = 4.
            var end = Math.Min(target.Length,
                revealed + (overdue + ticksLeft - 1) / ticksLeft);
            // Landing on a low surrogate means the character before it is the high half, so the
            // end moves one past to keep the pair whole.
            if (end < target.Length && char.IsLowSurrogate(target[end])) end++;
            return end;
        }
    }
}
