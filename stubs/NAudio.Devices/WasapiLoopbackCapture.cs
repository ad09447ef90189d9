// Stands in for NAudio.Wasapi's WasapiLoopbackCapture: what the machine plays, which here is the file
// RALLAVIK_LOOPBACK_WAV names, delivered in real time in the shared-mode mix format (48 kHz stereo float).
// As on Windows, nothing is delivered while nothing plays (see StandIn.cs).
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : IWaveIn
{
    // WASAPI's shared-mode engine period.
    private const int PeriodMilliseconds = 10;

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private Thread? _thread;
    private volatile bool _stopping;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public WaveFormat WaveFormat { get; set; } = new WaveFormatExtensible(48000, 32, 2);
    private volatile CaptureState _state = CaptureState.Stopped;

    public void StartRecording()
    {
        if (_state != CaptureState.Stopped) throw new InvalidOperationException("Previous recording still in progress");

        var format = WaveFormat;
        var source = StandIn.LoadMono("RALLAVIK_LOOPBACK_WAV", format.SampleRate);
        long position = 0;
        _stopping = false;
        _state = CaptureState.Capturing;
        _thread = StandIn.Every("WasapiLoopbackCapture", PeriodMilliseconds, () => _stopping, elapsed =>
        {
            // Everything due since the last packet comes as one block, as a capture that read late
            // gets every packet the engine has queued meanwhile.
            var start = position;
            var frames = (int)((long)(elapsed.TotalSeconds * format.SampleRate) - position);
            position += frames;
            if (start >= source.Length || frames <= 0) return;
            var buffer = new byte[frames * format.BlockAlign];
            StandIn.Write(source, start, frames, format, buffer);
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }, error =>
        {
            _state = CaptureState.Stopped;
            StandIn.Raise(_context, () => RecordingStopped?.Invoke(this, new StoppedEventArgs(error)));
        });
    }

    public void StopRecording()
    {
        if (_state == CaptureState.Capturing) _state = CaptureState.Stopping;
        _stopping = true;
        var thread = _thread;
        _thread = null;
        StandIn.Join(thread);
    }

    public void Dispose() => StopRecording();
}
