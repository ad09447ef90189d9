using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Wave;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>The one wait of the tests: polls a condition until it holds or the time is up.</summary>
internal static class Wait
{
    /// <summary>Whether <paramref name="condition"/> came to hold within the time; a file read half-written counts as not yet.</summary>
    public static async Task<bool> For(Func<bool> condition, double seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
            if (Holds(condition)) return true;
        return Holds(condition);
    }

    /// <summary>Fails the test, with the program's log, when <paramref name="condition"/> does not come to hold in time.</summary>
    public static async Task Until(Func<bool> condition, double seconds = 15, Func<string>? what = null) =>
        Assert.True(await For(condition, seconds), (what?.Invoke() ?? "Timed out") + "; log:\n" + ProgramRun.Log());

    private static bool Holds(Func<bool> condition)
    {
        try { return condition(); }
        catch (Exception error) when (error is IOException or JsonException or NullReferenceException or InvalidOperationException) { return false; }
    }
}

/// <summary>The App's private handlers and fields, reached as its buttons and its start reach them.</summary>
internal static class AppInternals
{
    public static object? Call(App app, string method, params object?[] args) =>
        typeof(App).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, args);

    public static void Set(App app, string field, object value) =>
        typeof(App).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(app, value);
}

/// <summary>Tones and silence at 16 kHz, the recognizer stand-in's words.</summary>
internal static class Signal
{
    public static float[] Tone(double hz, double seconds, int rate = 16000) =>
        Enumerable.Range(0, (int)(seconds * rate)).Select(i => 0.5f * MathF.Sin((float)(2 * Math.PI * hz * i / rate))).ToArray();

    public static float[] Silence(double seconds) => new float[(int)(seconds * 16000)];

    public static float[] Join(params float[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>The samples as 32-bit float bytes, as the recorder delivers them.</summary>
    public static byte[] Bytes(float[] samples)
    {
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>The frequency of a stretch by its zero crossings; 0 for silence.</summary>
    public static double Pitch(IReadOnlyList<float> samples, int rate = 16000)
    {
        var crossings = 0;
        for (var i = 1; i < samples.Count; i++)
            if (samples[i - 1] < 0 != samples[i] < 0 && Math.Abs(samples[i] - samples[i - 1]) > 0.01) crossings++;
        return crossings / 2.0 / (samples.Count / (double)rate);
    }

    /// <summary>Float samples on every channel; <paramref name="extensible"/> writes the header sox writes.</summary>
    public static string WriteWav(float[] samples, int rate = 16000, int channels = 1, bool extensible = false, string? path = null)
    {
        path ??= Path.Combine(Path.GetTempPath(), $"rallavik-test-{Guid.NewGuid():N}.wav");
        var format = extensible ? new WaveFormatExtensible(rate, 32, channels) : WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
        using var writer = new WaveFileWriter(path, format);
        var bytes = Bytes(samples.SelectMany(s => Enumerable.Repeat(s, channels)).ToArray());
        writer.Write(bytes, 0, bytes.Length);
        return path;
    }
}

/// <summary>
/// The built program and TextTarget, started as the README starts them (against the cloud stand-in,
/// under the tests' display), with data, settings and temporary folders of their own under one
/// test folder: they see neither the user's files nor another run's single-instance lock. Every
/// process started is killed, and the folder removed, on Dispose.
/// </summary>
internal sealed class ProgramRun : IDisposable
{
    private readonly List<Process> _processes = [];

    public ProgramRun(string? token = null, string settings = """{"ShowWelcomeOnStartup": false}""")
    {
        _ = StubServerFixture.Shared.BaseUrl; // points RALLAVIK_*_URL at the cloud stand-in
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
        File.WriteAllText(Path.Combine(Data, "settings.json"), settings);
        // The program starts signed in with a token it keeps among its secrets.
        if (token != null)
            File.WriteAllText(Path.Combine(Data, "secrets.json"),
                JsonSerializer.Serialize(new Dictionary<string, string> { ["Rallavik.AuthToken"] = token }));
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("rallavik-job-").FullName;

    public string Data => Path.Combine(Folder, "data", "Rallavik");

    public string TextTargetFile => Path.Combine(Folder, "texttarget.json");

    /// <summary>Variables the processes get besides the folders: the stand-in devices' files, a session bus.</summary>
    public Dictionary<string, string?> Environment { get; } = [];

    /// <summary>The program logs to rallavik.log beside itself, anew at each start.</summary>
    public static string LogPath => Path.Combine(AppContext.BaseDirectory, "rallavik.log");

    public static string Log() => Read(LogPath);

    public static string Read(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (IOException) { return ""; }
    }

    public Process Start(params string[] args)
    {
        File.Delete(LogPath);
        return Launch("Rallavik.Windows.dll", args);
    }

    /// <summary>Starts TextTarget, the application dictated into, and gives its X window once it is up.</summary>
    public async Task<nint> StartTextTargetAsync()
    {
        Launch("TextTarget.dll");
        long window = 0;
        await Wait.Until(() => (window = (long)JsonNode.Parse(Read(TextTargetFile))!["window"]!) != 0, 30, () => "TextTarget did not start");
        return (nint)window;
    }

    /// <summary>What TextTarget's field holds.</summary>
    public string TargetText() => (string)JsonNode.Parse(Read(TextTargetFile))!["text"]!;

    public ProcessStartInfo StartInfo(string dll, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, dll), .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Folder, "data");
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Folder, "config");
        start.Environment["TMPDIR"] = Path.Combine(Folder, "tmp");
        start.Environment["RALLAVIK_TEXTTARGET_FILE"] = TextTargetFile;
        foreach (var (name, value) in Environment) start.Environment[name] = value;
        return start;
    }

    private Process Launch(string dll, params string[] args)
    {
        var process = Process.Start(StartInfo(dll, args))!;
        // Read off here: output left unread stalls the process once its pipe is full.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
            }
            process.Dispose();
        }
        Directory.Delete(Folder, recursive: true);
    }
}
