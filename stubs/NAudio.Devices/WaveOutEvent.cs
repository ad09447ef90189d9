// Stands in for NAudio.WinMM's WaveOutEvent: a speaker that reads its provider in real time and
// discards what it reads (see StandIn.cs).
namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer
{
    private const int PeriodMilliseconds = 50;

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile bool _stopping;
    private volatile PlaybackState _state = PlaybackState.Stopped;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public float Volume { get; set; } = 1f;
    public PlaybackState PlaybackState => _state;
    public WaveFormat OutputWaveFormat => _provider?.WaveFormat ?? throw new InvalidOperationException("Not initialized");

    public void Init(IWaveProvider waveProvider)
    {
        if (_state != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
        _provider = waveProvider;
    }

    public void Play()
    {
        var provider = _provider ?? throw new InvalidOperationException("Must call Init first");
        if (_state == PlaybackState.Playing) return;
        var resumed = _state == PlaybackState.Paused;
        _state = PlaybackState.Playing;
        if (resumed) return;

        var format = provider.WaveFormat;
        var bytes = format.AverageBytesPerSecond * PeriodMilliseconds / 1000;
        bytes -= bytes % format.BlockAlign;
        var buffer = new byte[bytes];
        _stopping = false;
        _thread = StandIn.Every("WaveOutEvent", PeriodMilliseconds, () => _stopping, _ =>
        {
            if (_state == PlaybackState.Paused) return;
            // A provider that returns nothing has finished: playback stops by itself.
            if (provider.Read(buffer, 0, buffer.Length) == 0) _stopping = true;
        }, error =>
        {
            _state = PlaybackState.Stopped;
            StandIn.Raise(_context, () => PlaybackStopped?.Invoke(this, new StoppedEventArgs(error)));
        });
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        _stopping = true;
        var thread = _thread;
        _thread = null;
        StandIn.Join(thread);
    }

    public void Dispose() => Stop();
}
