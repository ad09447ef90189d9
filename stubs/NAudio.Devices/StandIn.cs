// Stands in for the host's sound hardware behind NAudio's Windows device classes (NAudio.WinMM,
// NAudio.Wasapi, NAudio.MediaFoundation), which need Windows. There is no sound card here, so the
// devices are driven by these environment variables, read each time a device starts:
//
//   RALLAVIK_MIC_WAV         WAV file every microphone (WaveInEvent) plays in real time from the moment
//                            it starts recording, followed by silence. Unset: silence.
//   RALLAVIK_LOOPBACK_WAV    WAV file the system playback (WasapiLoopbackCapture) plays in real time from
//                            the moment the capture starts. Like WASAPI loopback, the capture delivers
//                            nothing while nothing plays: after the file's end, or at all when unset.
//   RALLAVIK_INPUT_DEVICES   microphone names separated by ';' (default "Microphone (Stand-in Audio)");
//                            the first one is the system default.
//   RALLAVIK_COMMUNICATIONS_INPUT  the microphone Windows keeps as the default for calls (the
//                            communications role); unset: the system default.
//   RALLAVIK_OUTPUT_DEVICE   name of the default playback device (default "Speakers (Stand-in Audio)").
//   RALLAVIK_AUDIO_SESSIONS  process ids holding an active audio session, separated by ',': "1234" holds
//                            one on the default microphone and one on the default speakers,
//                            "1234:capture" or "1234:render" only the one.
//
// Output devices (WaveOutEvent) read their provider in real time and discard what they read.
// AAC encoding (MediaFoundationEncoder) hands the audio to the system's ffmpeg.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio;

internal static class StandIn
{
    public const string DefaultMicrophone = "Microphone (Stand-in Audio)";
    public const string DefaultSpeakers = "Speakers (Stand-in Audio)";

    public static string[] InputDevices()
    {
        var names = Environment.GetEnvironmentVariable("RALLAVIK_INPUT_DEVICES")?
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return names is { Length: > 0 } ? names : [DefaultMicrophone];
    }

    public static string CommunicationsInput()
    {
        var name = Environment.GetEnvironmentVariable("RALLAVIK_COMMUNICATIONS_INPUT");
        return string.IsNullOrWhiteSpace(name) ? InputDevices()[0] : name.Trim();
    }

    public static string OutputDevice()
    {
        var name = Environment.GetEnvironmentVariable("RALLAVIK_OUTPUT_DEVICE");
        return string.IsNullOrWhiteSpace(name) ? DefaultSpeakers : name.Trim();
    }

    /// <summary>
    /// The file a variable names, as mono samples at <paramref name="sampleRate"/>; empty when the
    /// variable is unset. Channels are averaged and the rate converted by linear interpolation,
    /// which keeps the pitch of the tones the recognizer stand-in listens for.
    /// </summary>
    public static float[] LoadMono(string variable, int sampleRate)
    {
        var path = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(path)) return [];

        var (source, sourceRate) = ReadMono(path);
        if (sourceRate == sampleRate) return source;

        var step = sourceRate / (double)sampleRate;
        var output = new float[(int)(source.Length / step)];
        for (var i = 0; i < output.Length; i++)
        {
            var position = i * step;
            var left = (int)position;
            var right = Math.Min(left + 1, source.Length - 1);
            var fraction = (float)(position - left);
            output[i] = source[left] + (source[right] - source[left]) * fraction;
        }
        return output;
    }

    private static (float[] Samples, int SampleRate) ReadMono(string path)
    {
        using var reader = new WaveFileReader(path);
        // The extensible header (sox writes it) holds plain samples that the converters do not take.
        // Its sub-format GUID starts 6 bytes into the extra data: 3 for float, 1 for PCM.
        IWaveProvider source = reader;
        var format = reader.WaveFormat;
        if (format.Encoding == WaveFormatEncoding.Extensible)
            source = new RawSourceWaveStream(reader, format is WaveFormatExtraData { ExtraData.Length: >= 8 } extra && extra.ExtraData[6] == 3
                ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
                : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels));
        var provider = source.ToSampleProvider();
        var channels = provider.WaveFormat.Channels;
        var all = new List<float>();
        var block = new float[channels * 4096];
        int read;
        while ((read = provider.Read(block, 0, block.Length)) > 0)
        {
            for (var i = 0; i + channels <= read; i += channels)
            {
                float total = 0;
                for (var c = 0; c < channels; c++) total += block[i + c];
                all.Add(total / channels);
            }
        }
        return (all.ToArray(), provider.WaveFormat.SampleRate);
    }

    /// <summary>
    /// Writes <paramref name="frames"/> frames of <paramref name="source"/> from <paramref name="start"/>
    /// into <paramref name="buffer"/> in <paramref name="format"/>, the mono sample on every channel,
    /// and silence past the end of the source.
    /// </summary>
    public static void Write(float[] source, long start, int frames, WaveFormat format, byte[] buffer)
    {
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
                      || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
        var bytesPerSample = format.BitsPerSample / 8;
        for (var i = 0; i < frames; i++)
        {
            var index = start + i;
            var sample = index < source.Length ? Math.Clamp(source[index], -1f, 1f) : 0f;
            for (var c = 0; c < format.Channels; c++)
            {
                var offset = (i * format.Channels + c) * bytesPerSample;
                if (isFloat)
                    BitConverter.TryWriteBytes(buffer.AsSpan(offset, 4), sample);
                else if (bytesPerSample == 2)
                    BitConverter.TryWriteBytes(buffer.AsSpan(offset, 2), (short)Math.Round(sample * 32767));
                else
                    throw new NotSupportedException($"The stand-in devices write 16-bit PCM or 32-bit float, not {format}");
            }
        }
    }

    /// <summary>Where an event raised for the caller goes: its synchronization context, when it had one.</summary>
    public static void Raise(SynchronizationContext? context, Action raise)
    {
        if (context == null) raise();
        else context.Post(_ => raise(), null);
    }

    /// <summary>
    /// Runs <paramref name="tick"/> every <paramref name="periodMs"/> on a background thread, against a
    /// clock rather than by sleeping a period after each tick, so real time does not drift. The tick is
    /// given the time since the start.
    /// </summary>
    public static Thread Every(string name, int periodMs, Func<bool> stop, Action<TimeSpan> tick, Action<Exception?> ended)
    {
        var thread = new Thread(() =>
        {
            Exception? error = null;
            try
            {
                var clock = Stopwatch.StartNew();
                for (long n = 1; !stop(); n++)
                {
                    var wait = n * periodMs - clock.ElapsedMilliseconds;
                    if (wait > 0) Thread.Sleep((int)wait);
                    if (stop()) break;
                    tick(clock.Elapsed);
                }
            }
            catch (Exception exception) { error = exception; }
            ended(error);
        }) { IsBackground = true, Name = name };
        thread.Start();
        return thread;
    }

    /// <summary>Waits for a device thread, unless the caller is that thread (a handler stopping its own device).</summary>
    public static void Join(Thread? thread)
    {
        if (thread != null && thread != Thread.CurrentThread) thread.Join();
    }
}
