using System.Collections.Generic;

namespace Rallavik.Windows.Services;

/// <summary>
/// The microphone path of the meeting recorder: applies the app's <c>Muted</c> toggle
/// and delays every chunk by <see cref="HoldBack"/> callbacks.
///
/// <b>Mute.</b> The capture goes on, and the samples are replaced with zeros, so a muted
/// stretch is written as silence. When not muted the samples pass unchanged.
///
/// <b>Delay.</b> Holding chunks back gives the system track time to arrive before a
/// microphone chunk is written beside it.
/// </summary>
public sealed class MicrophoneFeed
{
    /// <summary>
    /// Volatile so a toggle from another thread reaches the next Capture without a lock.
    /// </summary>
    private volatile bool _muted;

    public bool Muted { get => _muted; set => _muted = value; }
    /// <summary>
    /// Counts array elements of muted chunks, reset only by Reset.
    /// </summary>
    public long MutedFrames { get; private set; }
    public int PendingCount => _pending.Count;

    /// <param name="holdBack">Chunks kept queued before the oldest is released.</param>
    public MicrophoneFeed(int holdBack) => HoldBack = holdBack;
    public int HoldBack { get; }

    private readonly Queue<(float[] Samples, double Time)> _pending = new();

    /// <summary>
    /// Unmuted, the queued chunk is the caller's own array, not a copy.
    /// </summary>
    public static float[] Gate(float[] captured, bool muted) => muted ? new float[captured.Length] : captured;

    /// <summary>
    /// One captured chunk: gated, buffered, and the oldest returned once more than
    /// <see cref="HoldBack"/> chunks are queued; null while the buffer is still filling.
    /// </summary>
    public (float[] Samples, double Time)? Capture(float[] samples, double time)
    {
        // Read once so the count and the gate agree for this chunk even if Muted flips meanwhile.
        var muted = _muted;
        if (muted) MutedFrames += samples.Length;
        _pending.Enqueue((Gate(samples, muted), time));
        // With HoldBack 3, calls 1–3 return null and call 4 returns chunk 1; HoldBack 0 returns
        // each chunk at once.
        return _pending.Count > HoldBack ? _pending.Dequeue() : null;
    }

    /// <summary>
    /// Everything still buffered, in order, for the end-of-meeting drain after the last
    /// callback.
    /// </summary>
    public IEnumerable<(float[] Samples, double Time)> Drain()
    {
        while (_pending.Count > 0) yield return _pending.Dequeue();
    }

    /// <summary>
    /// Pending chunks are discarded, not returned; Drain is the way to keep them.
    /// </summary>
    public void Reset()
    {
        _pending.Clear();
        _muted = false;
        MutedFrames = 0;
    }
}
