using NAudio.Wave;

namespace Rallavik.Windows.Services;

/// <summary>
/// The dictation microphone: captures the selected input at 16 kHz mono and hands every buffer on as
/// float32 samples (what both engines take), with a 0-1 level for the meter.
/// </summary>
public sealed class AudioRecorder : IDisposable
{
    private const int SampleRate = 16000;

    // 100 ms a buffer: the cloud engine sends each as one message, and the meter moves ten times a second.
    private const int BufferMilliseconds = 100;

    private readonly object _gate = new();
    private WaveInEvent? _waveIn;

    public event EventHandler<byte[]>? AudioDataAvailable;
    public event EventHandler<float>? AudioLevelChanged;

    public bool IsRecording
    {
        get { lock (_gate) return _waveIn != null; }
    }

    /// <summary>Opens the input the user chose (or the system default). A second start while recording does nothing.</summary>
    public void StartRecording()
    {
        lock (_gate)
        {
            if (_waveIn != null) return;
            var waveIn = new WaveInEvent
            {
                DeviceNumber = AudioInputSelection.Shared.ResolvedDeviceNumber,
                WaveFormat = new WaveFormat(SampleRate, 16, 1),
                BufferMilliseconds = BufferMilliseconds,
            };
            waveIn.DataAvailable += OnDataAvailable;
            try
            {
                waveIn.StartRecording();
            }
            catch
            {
                waveIn.DataAvailable -= OnDataAvailable;
                waveIn.Dispose();
                throw;
            }
            _waveIn = waveIn;
        }
        Console.WriteLine($"[AudioRecorder] Recording from '{AudioInputSelection.Shared.CurrentName}' at 16 kHz mono");
    }

    public void StopRecording()
    {
        WaveInEvent? waveIn;
        lock (_gate)
        {
            waveIn = _waveIn;
            _waveIn = null;
        }
        if (waveIn == null) return;

        // Unhooked first, so a buffer that arrives while the device closes reaches nobody.
        waveIn.DataAvailable -= OnDataAvailable;
        try { waveIn.StopRecording(); }
        catch (Exception ex) { Console.WriteLine($"[AudioRecorder] Stopping the microphone failed: {ex.Message}"); }
        waveIn.Dispose();
        Console.WriteLine("[AudioRecorder] Recording stopped");
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        var count = e.BytesRecorded / 2;
        if (count == 0) return;

        var samples = new float[count];
        float energy = 0;
        for (var i = 0; i < count; i++)
        {
            var sample = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
            samples[i] = sample;
            energy += sample * sample;
        }

        var bytes = new byte[count * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        AudioDataAvailable?.Invoke(this, bytes);

        // The same scale as the level of a WAV fed for a test: -40 dB and below is silence.
        var db = 20f * MathF.Log10(MathF.Max(MathF.Sqrt(energy / count), 0.0001f));
        AudioLevelChanged?.Invoke(this, Math.Clamp((db + 40f) / 40f, 0f, 1f));
    }

    public void Dispose() => StopRecording();
}
