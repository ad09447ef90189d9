using NAudio.Wave;

namespace Rallavik.Windows.Services;

/// <summary>
/// The app's own ring for an incoming call: the chosen ringtone, over and over, on the default
/// output, until the call is answered, declined or gone.
/// </summary>
public sealed class Ringer
{
    private Ringtone? _tone;
    private WaveOutEvent? _output;
    private bool _failed;

    public Ringer(Ringtone? tone)
    {
        _tone = tone;
    }

    /// <summary>
    /// Whether this ringer can ring: it has a tone, and neither the tone nor the output has failed.
    /// When it cannot, the page's own ring is left on instead.
    /// </summary>
    public bool IsAvailable => _tone is not null && !_failed;

    public void Start()
    {
        if (_output is not null || _tone is null)
        {
            return;
        }

        WaveOutEvent? output = null;
        try
        {
            var (format, data) = _tone.Sound();
            output = new WaveOutEvent();
            output.Init(new RingSound(format, data, loop: true));
            output.Play();
            _output = output;
            Console.WriteLine($"[Ringer] Ringing with {_tone.Name}");
        }
        catch (Exception ex)
        {
            output?.Dispose();
            _failed = true;
            Console.WriteLine($"[Ringer] Cannot ring with {_tone.Name}: {ex.Message}");
        }
    }

    public void Stop()
    {
        var output = _output;
        _output = null;
        if (output is null)
        {
            return;
        }

        output.Stop();
        output.Dispose();
    }

    /// <summary>Switches the tune; a ring under way goes on with the new one.</summary>
    public void Use(Ringtone tone)
    {
        bool ringing = _output is not null;
        Stop();
        _tone = tone;
        _failed = false;
        if (ringing)
        {
            Start();
        }
    }
}

/// <summary>
/// Plays a ringtone once through the default output, for the settings' Play button. One at a time:
/// playing another stops the first.
/// </summary>
public sealed class RingtonePreview
{
    private WaveOutEvent? _output;

    /// <summary>Raised when a preview starts or stops; an output raises its end on the thread that
    /// made it, so this comes on the thread that started the preview.</summary>
    public event EventHandler? Changed;

    public string? PlayingId { get; private set; }

    public void Play(string id)
    {
        Stop();
        var tone = Ringtones.Find(id);
        if (tone is null)
        {
            return;
        }

        WaveOutEvent? output = null;
        try
        {
            var (format, data) = tone.Sound();
            output = new WaveOutEvent();
            output.Init(new RingSound(format, data, loop: false));
            output.PlaybackStopped += (_, _) => Finished(output);
            _output = output;
            PlayingId = id;
            output.Play();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RingtonePreview] Cannot play {tone.Name}: {ex.Message}");
            _output = null;
            PlayingId = null;
            output?.Dispose();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        var output = _output;
        if (output is null)
        {
            return;
        }

        _output = null;
        PlayingId = null;
        output.Stop();
        output.Dispose();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The tune ran out by itself; a preview stopped or replaced meanwhile is left alone.</summary>
    private void Finished(WaveOutEvent output)
    {
        if (!ReferenceEquals(_output, output))
        {
            return;
        }

        _output = null;
        PlayingId = null;
        output.Dispose();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>A ringtone's PCM, read once or round and round.</summary>
internal sealed class RingSound : IWaveProvider
{
    private readonly byte[] _data;
    private readonly bool _loop;
    private int _position;

    public RingSound(WaveFormat format, byte[] data, bool loop)
    {
        WaveFormat = format;
        _data = data;
        _loop = loop;
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        int written = 0;
        while (written < count && _data.Length > 0)
        {
            if (_position >= _data.Length)
            {
                if (!_loop)
                {
                    break;
                }

                _position = 0;
            }

            int chunk = Math.Min(count - written, _data.Length - _position);
            Buffer.BlockCopy(_data, _position, buffer, offset + written, chunk);
            _position += chunk;
            written += chunk;
        }

        return written;
    }
}
