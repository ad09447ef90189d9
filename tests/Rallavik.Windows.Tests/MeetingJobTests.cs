using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using NAudio.Wave;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using Xunit;

namespace Rallavik.Windows.Tests;

public class MeetingSetupTests
{
    [AvaloniaFact]
    public void TheSetUpMeetingShowsThePillWhoseStartStartsIt()
    {
        var state = new AppState();
        var window = new FloatingWindow();
        window.SetAppState(state);
        var starts = 0;
        state.MeetingStartRequested += (_, _) => starts++;

        state.MeetingPhase = MeetingPhase.Setup;
        Dispatcher.UIThread.RunJobs();
        var pill = Assert.IsType<MeetingPill>(window.FindControl<ContentControl>("ContentHost")!.Content);
        var start = pill.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Start");
        Assert.True(start.IsVisible);
        start.Command!.Execute(null);
        Assert.Equal(1, starts);
    }
}

[CollectionDefinition(nameof(MeetingJobTests), DisableParallelization = true)]
public class MeetingJobCollection;

/// <summary>
/// The built program started as the README starts it, signed in with a token of the cloud stand-in,
/// with tones as microphone (300 Hz) and system audio (500 Hz). Alone in its collection: every run
/// of the program writes the same log beside it.
/// </summary>
[Collection(nameof(MeetingJobTests))]
public sealed class MeetingJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>, IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("rallavik-meeting-job-").FullName;
    private readonly string email = $"meeting-job-{Guid.NewGuid():N}@test.example";
    private readonly List<Process> processes = [];

    private static string LogPath => Path.Combine(AppContext.BaseDirectory, "rallavik.log");

    private static string Log()
    {
        if (!File.Exists(LogPath)) return "";
        using var stream = new FileStream(LogPath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    private async Task<Process> StartAsync(string? audioSessions, params string[] args)
    {
        var data = Directory.CreateDirectory(Path.Combine(folder, "data", "Rallavik")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "tmp"));
        File.WriteAllText(Path.Combine(data, "settings.json"), """{"ShowWelcomeOnStartup": false}""");
        File.WriteAllText(Path.Combine(data, "secrets.json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["Rallavik.AuthToken"] = await server.TokenForAsync(email) }));
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Rallavik.Windows.dll"), .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["TMPDIR"] = Path.Combine(folder, "tmp");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
        start.Environment["RALLAVIK_MIC_WAV"] = Kept(Signal.WriteWav(Signal.Tone(300, 12)));
        start.Environment["RALLAVIK_LOOPBACK_WAV"] = Kept(Signal.WriteWav(Signal.Tone(500, 12, 48000), 48000, channels: 2, extensible: true));
        start.Environment["RALLAVIK_AUDIO_SESSIONS"] = audioSessions;
        File.Delete(LogPath);
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        processes.Add(process);
        return process;
    }

    private string Kept(string wav)
    {
        var path = Path.Combine(folder, Path.GetFileName(wav));
        File.Move(wav, path);
        return path;
    }

    private async Task<JsonElement> RecordAsync(int seconds)
    {
        var program = await StartAsync(null, "--meeting-test", seconds.ToString());
        await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45));
        var meeting = (await server.GetAsync("/test/meetings/" + email)).EnumerateArray().Single();
        Assert.Contains("[MeetingTest] saved recording " + meeting.GetProperty("id").GetString(), Log());
        return meeting;
    }

    [Fact]
    public async Task AMeetingTestUploadsATwoTrackFileOfItsLengthAndLogsTheSavedId()
    {
        var meeting = await RecordAsync(5);

        Assert.Equal("mic_system", meeting.GetProperty("trackLayout").GetString());
        var duration = meeting.GetProperty("durationSeconds").GetDouble();
        Assert.InRange(duration, 3.5, 5.5);
        var audio = Path.Combine(folder, "meeting.m4a");
        File.WriteAllBytes(audio, await new HttpClient().GetByteArrayAsync(
            $"{server.BaseUrl}/test/meetings/{email}/{meeting.GetProperty("id").GetString()}/audio"));
        using var probe = Process.Start(new ProcessStartInfo("ffprobe",
            ["-v", "error", "-show_entries", "stream=channels:format=duration", "-of", "csv=p=0", audio]) { RedirectStandardOutput = true })!;
        var lines = (await probe.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("2", lines[0].Trim());
        Assert.InRange(double.Parse(lines[1], System.Globalization.CultureInfo.InvariantCulture), duration - 0.1, duration + 0.1);
    }

    [Fact]
    public async Task OnTheFreePlanTheRecordingStopsAtTheFreeSeconds()
    {
        await server.TokenForAsync(email);
        await server.PostAsync($"/test/meetings/{email}/free-seconds?used=3596");

        var meeting = await RecordAsync(10);

        Assert.InRange(meeting.GetProperty("durationSeconds").GetDouble(), 3.5, 4.2);
        Assert.Contains("Free meeting minutes used up after 4 s", Log());
    }

    [Fact]
    public async Task AFileTestKeepsTheMicrophoneTrackSilentBetweenMuteAndUnmute()
    {
        var program = await StartAsync(null, "--meeting-file-test", "3", "--meeting-mute-at", "1", "--meeting-unmute-at", "2");
        await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(40));

        using var reader = new WaveFileReader(Directory.GetFiles(Path.Combine(folder, "tmp", "rallavik-meetings"), "*.wav").Single());
        var frames = new float[reader.SampleCount * 2];
        reader.ToSampleProvider().Read(frames, 0, frames.Length);
        var left = frames.Where((_, i) => i % 2 == 0).ToArray();
        Assert.InRange(left.Length, 47000, 49000);
        // The silent 10 ms stretches, from the mute to the unmute: a step lands on the next capture buffer
        // delivered, which a busy machine may deliver late (the step then takes a buffer early) and the hop
        // to the UI thread may make the step itself late.
        var silent = Enumerable.Range(0, left.Length / 160).Where(w => left[(w * 160)..(w * 160 + 160)].All(s => s == 0)).ToArray();
        Assert.InRange(silent.First() / 100.0, 0.85, 1.25);
        Assert.InRange(silent.Last() / 100.0, 1.84, 2.25);
        Assert.Equal(silent.Last() - silent.First() + 1, silent.Length);
    }

    [Fact]
    public async Task AMessengerHoldingAnAudioSessionAsksToRecordTheCall()
    {
        // A process named like WhatsApp's, holding an audio session on the microphone and the speakers.
        File.Copy("/bin/sleep", Path.Combine(folder, "whatsapp"));
        var whatsapp = Process.Start(Path.Combine(folder, "whatsapp"), "60");
        processes.Add(whatsapp);

        await StartAsync(whatsapp.Id.ToString());

        for (var end = DateTime.UtcNow.AddSeconds(30); !Log().Contains("Meeting question: record? WhatsApp"); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < end, Log());
    }

    public void Dispose()
    {
        foreach (var process in processes)
            if (!process.HasExited) process.Kill(true);
        Directory.Delete(folder, true);
    }
}
