// Stands in for NAudio.WinMM's WaveInEvent and WaveInCapabilities: a microphone that plays the file
// RALLAVIK_MIC_WAV names in real time, then silence (see StandIn.cs).
using NAudio.Wave;

namespace NAudio.Wave;

/// <summary>What the stand-in knows of a microphone: its WinMM product name.</summary>
public readonly struct WaveInCapabilities
{
    internal WaveInCapabilities(string productName) => ProductName = productName;

    public string ProductName { get; }
}

public class WaveInEvent : IWaveIn
{
    // The device number that WinMM maps to the system default input.
    private const int WaveMapper = -1;

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private Thread? _thread;
    private volatile bool _stopping;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    public int DeviceNumber { get; set; }
    public int BufferMilliseconds { get; set; } = 100;

    public static int DeviceCount => StandIn.InputDevices().Length;

    /// <summary>WinMM keeps 31 characters of a device's name.</summary>
    public static WaveInCapabilities GetCapabilities(int deviceNumber)
    {
        var names = StandIn.InputDevices();
        if (deviceNumber < 0 || deviceNumber >= names.Length)
            throw new MmException(MmResult.BadDeviceId, "waveInGetDevCaps");
        var name = names[deviceNumber];
        return new WaveInCapabilities(name.Length > 31 ? name[..31] : name);
    }

    public void StartRecording()
    {
        if (_thread != null) throw new InvalidOperationException("Already recording");
        if (DeviceNumber != WaveMapper && (DeviceNumber < 0 || DeviceNumber >= DeviceCount))
            throw new MmException(MmResult.BadDeviceId, "waveInOpen");

        var format = WaveFormat;
        var source = StandIn.LoadMono("RALLAVIK_MIC_WAV", format.SampleRate);
        var frames = format.SampleRate * BufferMilliseconds / 1000;
        long position = 0;
        _stopping = false;
        _thread = StandIn.Every("WaveInEvent", BufferMilliseconds, () => _stopping, _ =>
        {
            var buffer = new byte[frames * format.BlockAlign];
            StandIn.Write(source, position, frames, format, buffer);
            position += frames;
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }, error => StandIn.Raise(_context, () => RecordingStopped?.Invoke(this, new StoppedEventArgs(error))));
    }

    public void StopRecording()
    {
        _stopping = true;
        var thread = _thread;
        _thread = null;
        StandIn.Join(thread);
    }

    public void Dispose() => StopRecording();
}
