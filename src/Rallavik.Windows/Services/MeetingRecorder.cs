using System;
using System.Diagnostics;
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Rallavik.Windows.Services;

/// <summary>
/// Records a meeting as a 16 kHz audio file with two tracks: the microphone on the
/// left channel, and everything the machine is playing on the right (WASAPI loopback).
/// On stop the WAV is encoded to AAC, as stereo where possible and otherwise as a mono mix.
///
/// One lock guards the whole append path: the aligner, the microphone feed and the writer
/// are touched by both capture callbacks and by <see cref="Stop"/>.
/// </summary>
public sealed class MeetingRecorder : IDisposable
{
    private const int SampleRate = 16000;
    public const int HoldBack = 3;
    private WaveInEvent? _microphone;
    private WasapiLoopbackCapture? _loopback;
    private WaveFileWriter? _writer;
    private readonly object _lock = new();
    private StreamAligner _aligner = new StreamAligner(sampleRate: SampleRate);

    private readonly MicrophoneFeed _feed = new(HoldBack);
    // Resampler and write-position state, reset together with the rest of the capture side.
    private double _lastChunkEnd;
    private double _resamplePosition;
    private float _lastSample;

    /// <summary>Level 0-1 for a live meter, after both tracks are mixed.</summary>
    public event EventHandler<float>? LevelChanged;

    /// <summary>Path of the temporary WAV; encoded by <see cref="Stop"/>.</summary>
    public string? WavPath { get; private set; }
    public double DurationSeconds => _framesWritten / (double)SampleRate;
    /// <summary>While set, the microphone is recorded as silence.</summary>
    public bool Muted { get => _feed.Muted; set => _feed.Muted = value; }

    /// <summary>
    /// True when any system audio reached the loopback track during the recording.
    /// </summary>
    public bool HeardSystemAudio { get; private set; }

    /// <summary>
    /// "mic_system" (two tracks) or "mono" when the AAC fell back to a mono mix.
    /// </summary>
    public string TrackLayout { get; private set; } = "mic_system";
    private long _framesWritten;
    private long _systemSamplesReceived;

    private static double Now =>
        Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    // Reopens the microphone when the selected input device changes mid-recording.
    private readonly EventHandler _deviceChanged;

    public MeetingRecorder()
    {
        _deviceChanged = (_, _) =>
        {
            if (_writer == null) return;     // not recording
            var previousDevice = _openedDevice;
            CloseMicrophone();
            try
            {
                OpenMicrophone();
                Console.WriteLine($"[MeetingRecorder] Switched to '{AudioInputSelection.Shared.CurrentName}' while recording");
            }
            catch (Exception exception)
            {
                // Opening the replacement failed after the old capture was gone: put the old
                // one back (deliberately not the on-disk selection - the failed device may
                // still be listed as current) so a bad switch does not cost the whole
                // meeting.
                Console.WriteLine($"[MeetingRecorder] Microphone switch failed: {exception.Message}; reopening the previous input");
                try { OpenMicrophone(previousDevice); }
                catch (Exception second) { Console.WriteLine($"[MeetingRecorder] Previous input failed too: {second.Message}"); }
            }
        };
        AudioInputSelection.Shared.Changed += _deviceChanged;
    }

    public void Start()
    {
        var folder = Path.Combine(Path.GetTempPath(), "rallavik-meetings");
        Directory.CreateDirectory(folder);
        WavPath = Path.Combine(folder, $"meeting-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.wav");
        _writer = new WaveFileWriter(WavPath, new WaveFormat(SampleRate, 16, 2));
        _framesWritten = 0;
        _systemSamplesReceived = 0;
        TrackLayout = "mic_system"; 
        HeardSystemAudio = false;
        lock (_lock)
        {
            _aligner = new StreamAligner(sampleRate: SampleRate);
            _feed.Reset();
            _lastChunkEnd = 0;
            _resamplePosition = 0;
            _lastSample = 0;
        }

        _loopback = new WasapiLoopbackCapture();
        _loopback.DataAvailable += OnLoopbackData;
        _loopback.StartRecording();
        Console.WriteLine($"[MeetingRecorder] Loopback {_loopback.WaveFormat.SampleRate} Hz x{_loopback.WaveFormat.Channels} ({_loopback.WaveFormat.Encoding})");

        OpenMicrophone();
        Console.WriteLine($"[MeetingRecorder] Microphone '{AudioInputSelection.Shared.CurrentName}' at 16 kHz mono");
    }

    // The device the capture is currently open on (not necessarily the on-disk selection:
    // a failed switch reopens the previous input).
    private int _openedDevice = -1;

    private void OpenMicrophone(int? deviceNumber = null)
    {
        var number = deviceNumber ?? AudioInputSelection.Shared.ResolvedDeviceNumber;
        _microphone = new WaveInEvent
        {
            DeviceNumber = number,
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = 50,
        };
        _microphone.DataAvailable += OnMicrophoneData;
        _microphone.StartRecording();
        _openedDevice = number;
    }

    private void CloseMicrophone()
    {
        var microphone = _microphone;
        _microphone = null;
        if (microphone == null) return;
        microphone.DataAvailable -= OnMicrophoneData;
        try { microphone.StopRecording(); } catch { }
        microphone.Dispose();
    }

    /// <summary>
    /// Stops recording and encodes the WAV to AAC: stereo, or a mono mix of both tracks
    /// when the stereo encoding fails.
    /// </summary>
    /// <returns>Path of the M4A, or null when nothing was recorded or encoding failed.</returns>
    public string? Stop(bool keepWav = false)
    {
        AudioInputSelection.Shared.Changed -= _deviceChanged;
        CloseMicrophone();
        try { _loopback?.StopRecording(); } catch { }
        _loopback?.Dispose();
        _loopback = null;

        string alignerSummary;
        long mutedFrames;
        // Write what the feed still holds back before the WAV closes.
        lock (_lock)
        {
            foreach (var (samples, time) in _feed.Drain())
                WriteChunk(samples, time);
            _writer?.Dispose();
            _writer = null;
            alignerSummary = _aligner.Summary;
            mutedFrames = _feed.MutedFrames;
        }

        if (WavPath == null || !File.Exists(WavPath)) return null;
        var seconds = DurationSeconds;
        Console.WriteLine($"[MeetingRecorder] Stopped: {_framesWritten} frames written, {_systemSamplesReceived} system samples received, microphone muted {mutedFrames / (double)SampleRate:0.0} s; {alignerSummary}");

        var result = Path.ChangeExtension(WavPath, ".m4a");
        try
        {
            MediaFoundationApi.Startup();
            try
            {
                EncodeStereo(result);
            }
            catch (Exception exception)
            {
                // Where the stereo AAC encoding is refused, fall back to a mono mix of
                // both tracks.
                Console.WriteLine($"[MeetingRecorder] Stereo AAC failed ({exception.Message}); encoding a mono mix");
                EncodeMonoMix(result);
                TrackLayout = "mono";
            }
            if (!keepWav) File.Delete(WavPath);
            Console.WriteLine($"[MeetingRecorder] Encoded {seconds:0} s to {Path.GetFileName(result)} ({TrackLayout})");
            return result;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[MeetingRecorder] AAC encoding failed, keeping WAV: {exception.Message}");
            return null;
        }
    }

    /// <summary>Two-track master: microphone left, system right.</summary>
    private void EncodeStereo(string m4aPath)
    {
        using var source = new FileStream(WavPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new WaveFileReader(source);
        MediaFoundationEncoder.EncodeToAac(reader, m4aPath, 96_000);
    }

    private void EncodeMonoMix(string m4aPath)
    {
        using var source = new FileStream(WavPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new WaveFileReader(source);
        // Both channels are taken at full scale rather than averaged, so neither track
        // is halved in the mix.
        var mono = new StereoToMonoProvider16(reader) { LeftVolume = 1f, RightVolume = 1f };
        MediaFoundationEncoder.EncodeToAac(mono, m4aPath, 32_000);
    }

    // MARK: Capture callbacks

    private void OnLoopbackData(object? sender, WaveInEventArgs e)
    {
        var format = _loopback?.WaveFormat;
        if (format == null || e.BytesRecorded == 0) return;
        var time = Now;

        var channels = format.Channels;
        var floatSamples = format.Encoding == WaveFormatEncoding.IeeeFloat
                           || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
        var bytesPerSample = format.BitsPerSample / 8;
        var frames = e.BytesRecorded / (bytesPerSample * channels);
        var step = format.SampleRate / (double)SampleRate;

        // Incoming frames, channel-averaged
        var incoming = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float total = 0;
            for (int c = 0; c < channels; c++)
            {
                int offset = (i * channels + c) * bytesPerSample;
                total += floatSamples
                    ? BitConverter.ToSingle(e.Buffer, offset)
                    : (bytesPerSample == 2
                        ? BitConverter.ToInt16(e.Buffer, offset) / 32768f
                        : BitConverter.ToInt32(e.Buffer, offset) / 2147483648f);
            }
            incoming[i] = total / channels;
        }

        // Stream time of the first output frame: the callback time minus the block's own
        // duration and the resample offset carried over from the previous block.
        var blockStart = time - frames / (double)format.SampleRate - _resamplePosition / format.SampleRate;

        // Resample to 16 kHz by linear interpolation between the carried sample and this
        // block's samples; the fractional position is carried over to the next block.
        var output = new float[Math.Max(0, (int)Math.Ceiling((frames - _resamplePosition) / step))];
        var position = _resamplePosition;
        for (int i = 0; i < output.Length; i++)
        {
            int left = (int)position;           // index in the incoming block; 0 = carry-over sample
            float fraction = (float)(position - left);
            float a = left > 0 ? incoming[left - 1] : _lastSample;
            float b = left < frames ? incoming[left] : incoming[frames - 1];
            output[i] = a + (b - a) * fraction;
            position += step;
        }
        _resamplePosition = position - frames;
        _lastSample = incoming[frames - 1];

        lock (_lock)
        {
            _aligner.Append(output, blockStart);
            _systemSamplesReceived += output.Length;
        }
        if (!HeardSystemAudio)
        {
            foreach (var sample in output)
            {
                if (MathF.Abs(sample) > 0.002f) { HeardSystemAudio = true; break; }
            }
        }
    }

    private void OnMicrophoneData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded < 2) return;
        int frames = e.BytesRecorded / 2;
        var time = Now - frames / (double)SampleRate;

        var samples = new float[frames];
        for (int i = 0; i < frames; i++)
            samples[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;

        // The feed applies the app's Mute and emits chunks HoldBack callbacks behind the
        // capture, so the system audio for the same time has arrived before a chunk is written.
        lock (_lock)
            if (_feed.Capture(samples, time) is { Samples: not null } chunk)
                WriteChunk(chunk.Samples, chunk.Time);
    }

    /// <summary>
    /// Writes one held-back microphone chunk with its aligned system clip; a chunk that
    /// starts before the end of the written stream is moved to that end rather than
    /// moving time backwards.
    /// </summary>
    private void WriteChunk(float[] mic, double time)
    {
        var writer = _writer;
        if (writer == null) return;   // the recording has stopped: late data is discarded
        var count = mic.Length;
        if (time < _lastChunkEnd) time = _lastChunkEnd;
        var system = _aligner.Take(count, time);
        _lastChunkEnd = time + count / (double)SampleRate;

        var buffer = new byte[count * 4];
        float energy = 0;
        for (int i = 0; i < count; i++)
        {
            energy += (mic[i] + system[i]) * (mic[i] + system[i]);
            var left = (short)Math.Round(Math.Clamp(mic[i], -1f, 1f) * 32767);
            var right = (short)Math.Round(Math.Clamp(system[i], -1f, 1f) * 32767);
            buffer[i * 4 + 0] = (byte)(left & 0xff);
            buffer[i * 4 + 1] = (byte)(left >> 8 & 0xff);
            buffer[i * 4 + 2] = (byte)(right & 0xff);
            buffer[i * 4 + 3] = (byte)(right >> 8 & 0xff);
        }
        try
        {
            writer.Write(buffer, 0, buffer.Length);
            _framesWritten += count;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[MeetingRecorder] Write failed: {exception.Message}");
        }

        var rms = MathF.Sqrt(energy / count);
        var db = 20 * MathF.Log10(MathF.Max(rms, 0.00001f));
        LevelChanged?.Invoke(this, Math.Clamp((db + 50) / 40, 0, 1));
    }

    public void Dispose()
    {
        AudioInputSelection.Shared.Changed -= _deviceChanged;
        _microphone?.Dispose();
        _loopback?.Dispose();
        _writer?.Dispose();
    }
}
