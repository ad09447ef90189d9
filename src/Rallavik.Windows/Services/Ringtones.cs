using NAudio.Wave;

namespace Rallavik.Windows.Services;

/// <summary>
/// A tune an incoming call rings with: one of the app's own, made from tones at play time, or one of
/// the ring sounds Windows keeps in its Media folder.
/// </summary>
public sealed class Ringtone
{
    /// <summary>One stretch of a generated ring: two summed frequencies (0 is silence), its length,
    /// and whether it dies away like a struck chime instead of holding steady.</summary>
    internal readonly record struct Tone(double Hz1, double Hz2, double Seconds, bool Decays = false);

    private const int SampleRate = 22050;
    private readonly Tone[]? _pattern;

    internal Ringtone(string id, string name, Tone[] pattern)
    {
        Id = id;
        Name = name;
        _pattern = pattern;
    }

    internal Ringtone(string id, string name, string filePath)
    {
        Id = id;
        Name = name;
        FilePath = filePath;
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>The WAV file of a Windows ring sound; null for the app's own tones.</summary>
    public string? FilePath { get; }

    /// <summary>
    /// One ring cycle as PCM, silence after the ring included, so playing it again and again is the
    /// ring. Throws when a Windows sound cannot be read.
    /// </summary>
    public (WaveFormat Format, byte[] Data) Sound()
    {
        if (FilePath is not null)
        {
            using var reader = new WaveFileReader(FilePath);
            using var buffer = new MemoryStream();
            reader.CopyTo(buffer);
            return (reader.WaveFormat, buffer.ToArray());
        }

        var samples = new List<short>();
        foreach (var tone in _pattern!)
        {
            int count = (int)(tone.Seconds * SampleRate);
            // Short fades at both ends keep the steps between stretches from clicking.
            int fade = Math.Min(count / 2, SampleRate / 100);
            for (int i = 0; i < count; i++)
            {
                if (tone.Hz1 <= 0)
                {
                    samples.Add(0);
                    continue;
                }

                double t = (double)i / SampleRate;
                double wave = (Math.Sin(2 * Math.PI * tone.Hz1 * t) + Math.Sin(2 * Math.PI * tone.Hz2 * t)) / 2;
                double envelope = Math.Min(1, Math.Min(i, count - 1 - i) / (double)Math.Max(1, fade));
                if (tone.Decays)
                {
                    envelope *= Math.Exp(-5.0 * i / count);
                }

                samples.Add((short)(wave * envelope * 0.5 * short.MaxValue));
            }
        }

        var data = new byte[samples.Count * 2];
        Buffer.BlockCopy(samples.ToArray(), 0, data, 0, data.Length);
        return (new WaveFormat(SampleRate, 16, 1), data);
    }
}

/// <summary>
/// The ringtones on offer and the chosen one. The app's own come first and need nothing on disk;
/// Windows' ring sounds are listed when its Media folder has them.
/// </summary>
public static class Ringtones
{
    private const string SettingsKey = "RingtoneId";

    private static readonly Ringtone.Tone Rest = new(0, 0, 0);

    public static IReadOnlyList<Ringtone> App { get; } = new[]
    {
        // Three rising struck notes (E, G, C) and a pause.
        new Ringtone("rallavik", "Rallavik", new[]
        {
            new Ringtone.Tone(659, 659, 0.25, true), new Ringtone.Tone(784, 784, 0.25, true),
            new Ringtone.Tone(1047, 1047, 0.6, true), Rest with { Seconds = 1.4 },
        }),
        // The British double ring: 400 and 450 Hz together, twice, then two seconds quiet.
        new Ringtone("classic", "Classic", new[]
        {
            new Ringtone.Tone(400, 450, 0.4), Rest with { Seconds = 0.2 },
            new Ringtone.Tone(400, 450, 0.4), Rest with { Seconds = 2.0 },
        }),
        // The North American ring: 440 and 480 Hz for two seconds, four seconds quiet.
        new Ringtone("long", "Long ring", new[] { new Ringtone.Tone(440, 480, 2.0), Rest with { Seconds = 4.0 } }),
        // A quick high trill.
        new Ringtone("trill", "Trill", Enumerable.Range(0, 12)
            .Select(i => new Ringtone.Tone(i % 2 == 0 ? 1200 : 1000, i % 2 == 0 ? 1200 : 1000, 0.06))
            .Append(Rest with { Seconds = 1.5 })
            .ToArray()),
    };

    private static readonly Lazy<IReadOnlyList<Ringtone>> SystemTones = new(FindSystemTones);

    /// <summary>Windows' own ring sounds (Ring01.wav ... in %WINDIR%\Media); empty where there are none.</summary>
    public static IReadOnlyList<Ringtone> System => SystemTones.Value;

    /// <summary>The chosen ringtone's id; the first of the app's own until one is picked.</summary>
    public static string ChosenId
    {
        get => Settings.GetString(SettingsKey) is { Length: > 0 } id && Find(id) is not null ? id : App[0].Id;
        set => Settings.SetString(SettingsKey, value);
    }

    public static Ringtone? Find(string id) =>
        App.FirstOrDefault(t => t.Id == id) ?? System.FirstOrDefault(t => t.Id == id);

    private static IReadOnlyList<Ringtone> FindSystemTones()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var media = windows.Length == 0 ? "" : Path.Combine(windows, "Media");
        if (media.Length == 0 || !Directory.Exists(media))
        {
            return Array.Empty<Ringtone>();
        }

        return Directory.GetFiles(media, "Ring*.wav")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .Select(name => new Ringtone("windows:" + name, name.Replace("Ring", "Ring "), Path.Combine(media, name + ".wav")))
            .ToList();
    }
}
