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
    private readonly string email = $"meeting-job-{Guid.NewGuid():N}@test.example";
    private ProgramRun? run;

    private async Task<Process> StartAsync(string? audioSessions, params string[] args)
    {
        run = new ProgramRun(await server.TokenForAsync(email));
        run.Environment["RALLAVIK_MIC_WAV"] = Signal.WriteWav(Signal.Tone(300, 12), path: Path.Combine(run.Folder, "mic.wav"));
        run.Environment["RALLAVIK_LOOPBACK_WAV"] = Signal.WriteWav(Signal.Tone(500, 12, 48000), 48000, channels: 2, extensible: true,
            path: Path.Combine(run.Folder, "loopback.wav"));
        run.Environment["RALLAVIK_AUDIO_SESSIONS"] = audioSessions;
        return run.Start(args);
    }

    private async Task<JsonElement> RecordAsync(int seconds)
    {
        var program = await StartAsync(null, "--meeting-test", seconds.ToString());
        await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45));
        var meeting = (await server.GetAsync("/test/meetings/" + email)).EnumerateArray().Single();
        Assert.Contains("[MeetingTest] saved recording " + meeting.GetProperty("id").GetString(), ProgramRun.Log());
        return meeting;
    }

    [Fact]
    public async Task AMeetingTestUploadsATwoTrackFileOfItsLengthAndLogsTheSavedId()
    {
        var meeting = await RecordAsync(5);

        Assert.Equal("mic_system", meeting.GetProperty("trackLayout").GetString());
        var duration = meeting.GetProperty("durationSeconds").GetDouble();
        Assert.InRange(duration, 3.5, 5.5);
        var audio = Path.Combine(run!.Folder, "meeting.m4a");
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
        Assert.Contains("Free meeting minutes used up after 4 s", ProgramRun.Log());
    }

    [Fact]
    public async Task AFileTestKeepsTheMicrophoneTrackSilentBetweenMuteAndUnmute()
    {
        var program = await StartAsync(null, "--meeting-file-test", "3", "--meeting-mute-at", "1", "--meeting-unmute-at", "2");
        await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(40));

        using var reader = new WaveFileReader(Directory.GetFiles(Path.Combine(run!.Folder, "tmp", "rallavik-meetings"), "*.wav").Single());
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
        var folder = Directory.CreateTempSubdirectory("rallavik-whatsapp-").FullName;
        File.Copy("/bin/sleep", Path.Combine(folder, "whatsapp"));
        using var whatsapp = Process.Start(Path.Combine(folder, "whatsapp"), "60");
        try
        {
            await StartAsync(whatsapp.Id.ToString());
            await Wait.Until(() => ProgramRun.Log().Contains("Meeting question: record? WhatsApp"), 30);
        }
        finally
        {
            whatsapp.Kill();
            Directory.Delete(folder, true);
        }
    }

    public void Dispose() => run?.Dispose();
}
