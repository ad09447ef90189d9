namespace Rallavik.Windows.Services;

/// <summary>
/// Lines the system track of a meeting up with the microphone. The loopback capture delivers blocks
/// stamped with the time they were heard; the recorder takes, for each microphone chunk, the system
/// samples of that same stretch of time.
///
/// The rules, all counted in samples on one timeline that starts at the first time either side names:
/// <list type="bullet">
/// <item>A block that starts within <see cref="SlackSeconds"/> of where the previous one ended
/// continues it: callbacks run a little late all the time, and that must neither cut nor pad the track.</item>
/// <item>A block that starts later leaves a gap, filled with silence: WASAPI loopback delivers
/// nothing while nothing plays.</item>
/// <item>The part of a block that starts earlier than the placed track ends, or that lands on time the
/// microphone has already taken, is dropped, so the system track never runs behind the clock.</item>
/// <item>A take that starts within the slack of where the previous take ended continues it too;
/// system samples before a take's start are never claimed and are discarded; a take finds silence where
/// no system audio is placed.</item>
/// </list>
/// Not thread-safe: the recorder calls it under its own lock.
/// </summary>
public sealed class StreamAligner
{
    public const double SlackSeconds = 0.05;

    // Held for a microphone that has stopped taking (a failed device switch), at most this long.
    private const double MaxBufferedSeconds = 30;

    private readonly int _sampleRate;
    private readonly int _slack;
    private readonly List<float> _buffer = new();
    private int _head;            // _buffer[_head] is the first sample still held
    private long _bufferStart;    // its index on the timeline
    private double? _origin;      // the time of index 0
    private long? _takenEnd;

    private long _received, _padded, _dropped, _unclaimed;
    private int _gaps;

    public StreamAligner(int sampleRate)
    {
        _sampleRate = sampleRate;
        _slack = (int)(sampleRate * SlackSeconds);
    }

    private int Held => _buffer.Count - _head;
    private long BufferEnd => _bufferStart + Held;

    private long IndexOf(double time)
    {
        _origin ??= time;
        return (long)Math.Round((time - _origin.Value) * _sampleRate);
    }

    /// <summary>Places a block of system samples that began at <paramref name="startTime"/>.</summary>
    public void Append(float[] samples, double startTime)
    {
        if (samples.Length == 0) return;
        _received += samples.Length;

        var start = IndexOf(startTime);
        var offset = 0;
        var gap = start - BufferEnd;
        if (gap > _slack)
        {
            _gaps++;
            _padded += gap;
            _buffer.AddRange(new float[gap]);
        }
        else if (gap < -_slack)
        {
            offset = (int)Math.Min(-gap, samples.Length);
            _dropped += offset;
        }
        for (var i = offset; i < samples.Length; i++) _buffer.Add(samples[i]);

        var excess = Held - (long)(MaxBufferedSeconds * _sampleRate);
        if (excess > 0) Discard((int)excess);
    }

    /// <summary>The <paramref name="count"/> system samples from <paramref name="time"/> on, silence where there are none.</summary>
    public float[] Take(int count, double time)
    {
        var output = new float[count];
        var start = IndexOf(time);
        if (_takenEnd is long previous && Math.Abs(start - previous) <= _slack) start = previous;

        // Held samples from before this take belong to no microphone chunk any more.
        if (start > _bufferStart)
        {
            var stale = (int)Math.Min(start - _bufferStart, Held);
            Discard(stale);
            if (Held == 0) _bufferStart = start;
        }

        var end = start + count;
        var from = _bufferStart - start;
        for (var i = from; i < count && _bufferStart + (i - from) < BufferEnd; i++)
            output[i] = _buffer[_head + (int)(i - from)];

        // What is now at or before the end of this take is used up; a system block that arrives
        // for this time later counts as late.
        var used = (int)Math.Clamp(end - _bufferStart, 0, Held);
        _head += used;
        _bufferStart += used;
        if (Held == 0 && _bufferStart < end) _bufferStart = end;
        _takenEnd = end;
        Compact();
        return output;
    }

    private void Discard(int count)
    {
        _unclaimed += count;
        _head += count;
        _bufferStart += count;
        Compact();
    }

    private void Compact()
    {
        if (_head < _sampleRate * 5) return;
        _buffer.RemoveRange(0, _head);
        _head = 0;
    }

    public string Summary =>
        $"system track: {_received / (double)_sampleRate:0.0} s received, {_gaps} gaps filled with {_padded / (double)_sampleRate:0.0} s of silence, " +
        $"{_dropped / (double)_sampleRate:0.00} s dropped as late or overlapping, {_unclaimed / (double)_sampleRate:0.00} s unclaimed";
}
