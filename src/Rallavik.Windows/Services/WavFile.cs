using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Rallavik.Windows.Services;

/// <summary>
/// WAV helpers around the engines' audio format, 16 kHz mono float32: reading a file into it (the
/// <c>--local-engine-wav</c> test feed), cutting samples into engine chunks, and writing a dictation's
/// audio as a 16-bit WAV for the account's copy.
/// </summary>
public static class WavFile
{
    private const int SampleRate = 16000;

    /// <summary>Any PCM or float WAV, its channels averaged and resampled to 16 kHz.</summary>
    public static float[] ReadMono16k(string path)
    {
        using var reader = new WaveFileReader(path);
        ISampleProvider provider = Plain(reader).ToSampleProvider();
        var channels = provider.WaveFormat.Channels;
        if (provider.WaveFormat.SampleRate != SampleRate)
            provider = new WdlResamplingSampleProvider(provider, SampleRate);

        var samples = new List<float>((int)(reader.SampleCount * SampleRate / reader.WaveFormat.SampleRate) + 1);
        var block = new float[channels * 4096];
        int read;
        while ((read = provider.Read(block, 0, block.Length)) > 0)
        {
            for (var i = 0; i + channels <= read; i += channels)
            {
                float total = 0;
                for (var c = 0; c < channels; c++) total += block[i + c];
                samples.Add(total / channels);
            }
        }
        return samples.ToArray();
    }

    /// <summary>
    /// The reader as plain PCM or float. sox and many recorders write the extensible header, whose
    /// samples are the same but which NAudio's sample converters do not take.
    /// </summary>
    private static IWaveProvider Plain(WaveFileReader reader)
    {
        var format = reader.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.Extensible) return reader;
        // The sub-format GUID starts 6 bytes into the extra data: 3 for float, 1 for PCM.
        var isFloat = format is WaveFormatExtraData { ExtraData.Length: >= 8 } extra && extra.ExtraData[6] == 3;
        return new RawSourceWaveStream(reader, isFloat
            ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
            : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels));
    }

    /// <summary>The samples as float32 byte chunks of <paramref name="chunkSamples"/>; the last one may be shorter.</summary>
    public static IEnumerable<byte[]> Chunks(float[] samples, int chunkSamples)
    {
        for (var start = 0; start < samples.Length; start += chunkSamples)
        {
            var count = Math.Min(chunkSamples, samples.Length - start);
            var chunk = new byte[count * sizeof(float)];
            Buffer.BlockCopy(samples, start * sizeof(float), chunk, 0, chunk.Length);
            yield return chunk;
        }
    }

    /// <summary>A whole WAV file (header included) of 16-bit mono PCM from float32 samples.</summary>
    public static byte[] Wav16FromFloat32(byte[] float32Pcm, int sampleRate)
    {
        var count = float32Pcm.Length / sizeof(float);
        using var output = new MemoryStream();
        using (var writer = new WaveFileWriter(output, new WaveFormat(sampleRate, 16, 1)))
        {
            var pcm = new byte[count * 2];
            for (var i = 0; i < count; i++)
            {
                var sample = Math.Clamp(BitConverter.ToSingle(float32Pcm, i * sizeof(float)), -1f, 1f);
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 2, 2), (short)Math.Round(sample * 32767));
            }
            writer.Write(pcm, 0, pcm.Length);
        }
        return output.ToArray();
    }
}
