using NAudio.Wave;
using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

public class AudioTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void MicrophoneFeedHoldsChunksBackAndDrainsThemInOrder()
    {
        var feed = new MicrophoneFeed(holdBack: 2);
        Assert.Null(feed.Capture([0.1f], 1.0));
        Assert.Null(feed.Capture([0.2f], 1.1));
        var first = feed.Capture([0.3f], 1.2);
        Assert.Equal(1.0, first!.Value.Time);
        Assert.Equal([0.2f, 0.3f], feed.Drain().Select(c => c.Samples[0]));
        Assert.Equal(0, feed.PendingCount);
    }

    [Fact]
    public void MutedMicrophoneChunksAreSilenceAndCounted()
    {
        var feed = new MicrophoneFeed(holdBack: 0);
        feed.Muted = true;
        Assert.Equal([0f, 0f], feed.Capture([0.5f, -0.5f], 0)!.Value.Samples);
        feed.Muted = false;
        Assert.Equal([0.5f], feed.Capture([0.5f], 1)!.Value.Samples);
        Assert.Equal(2, feed.MutedFrames);

        feed.Muted = true;
        feed.Reset();
        Assert.False(feed.Muted);
        Assert.Equal(0, feed.MutedFrames);
    }

    [Fact]
    public void AMeetingCountsOnlyAfterStayingVisibleAndAChangeStartsOver()
    {
        var watch = new MeetingWatch();
        var zoom = new DetectedMeeting("Zoom", "zoom");
        var teams = new DetectedMeeting("Teams", "ms-teams");
        var none = new HashSet<string>();

        Assert.Null(watch.Observe(zoom, none, T0));
        Assert.Null(watch.Observe(teams, none, T0.AddSeconds(1.5)));
        Assert.Null(watch.Observe(teams, none, T0.AddSeconds(3)));
        Assert.Equal(teams, watch.Observe(teams, none, T0.AddSeconds(3.5)));
        Assert.Equal(teams, watch.Current);
    }

    [Fact]
    public void AHeldMeetingRidesOutAGapShorterThanGraceAndEndsAfterIt()
    {
        var watch = new MeetingWatch();
        var zoom = new DetectedMeeting("Zoom", "zoom");
        var holding = new HashSet<string> { "zoom" };
        var none = new HashSet<string>();
        watch.Observe(zoom, holding, T0);
        Assert.Equal(zoom, watch.Observe(zoom, holding, T0.AddSeconds(2)));

        Assert.Equal(zoom, watch.Observe(null, none, T0.AddSeconds(20)));
        Assert.Equal(zoom, watch.Observe(zoom, holding, T0.AddSeconds(31)));
        Assert.Equal(zoom, watch.Observe(null, none, T0.AddSeconds(60)));
        Assert.Null(watch.Observe(null, none, T0.AddSeconds(61)));
        Assert.Null(watch.Current);
    }

    [Fact]
    public void AlignerKeepsJitteredBlocksContiguousAndFillsARealGapWithSilence()
    {
        var aligner = new StreamAligner(sampleRate: 1000);
        aligner.Append(Enumerable.Repeat(1f, 100).ToArray(), 10.0);
        // 20 ms late: callback jitter, still the continuation.
        aligner.Append(Enumerable.Repeat(2f, 100).ToArray(), 10.12);
        // Nothing for 300 ms: the system was silent.
        aligner.Append(Enumerable.Repeat(3f, 100).ToArray(), 10.5);

        var taken = aligner.Take(600, 10.0);
        Assert.Equal(1f, taken[99]);
        Assert.Equal(2f, taken[100]);
        Assert.Equal(2f, taken[199]);
        Assert.Equal(0f, taken[200]);
        Assert.Equal(0f, taken[499]);
        Assert.Equal(3f, taken[500]);
        Assert.Contains("1 gaps", aligner.Summary);
    }

    [Fact]
    public void AlignerDropsWhatArrivesForTimeAlreadyTakenAndDiscardsUnclaimedSamples()
    {
        var aligner = new StreamAligner(sampleRate: 1000);
        // The microphone takes before any system audio is there: silence.
        Assert.All(aligner.Take(100, 0.0), s => Assert.Equal(0f, s));
        // The system block for 0.0-0.2 s arrives late: its first half is gone.
        aligner.Append(Enumerable.Range(0, 200).Select(i => (float)i).ToArray(), 0.0);
        var next = aligner.Take(100, 0.1);
        Assert.Equal(100f, next[0]);

        // A take that jumps ahead skips the samples in between.
        aligner.Append(Enumerable.Range(200, 300).Select(i => (float)i).ToArray(), 0.2);
        Assert.Equal(400f, aligner.Take(50, 0.4)[0]);
        Assert.Contains("0.10 s dropped", aligner.Summary);
        Assert.Contains("0.20 s unclaimed", aligner.Summary);
    }

    [Fact]
    public void WavFilesAreReadAsMono16kAndWrittenAs16BitPcm()
    {
        var path = Signal.WriteWav(Signal.Tone(400, 0.5, 48000), 48000, channels: 2, extensible: true);
        try
        {
            var samples = WavFile.ReadMono16k(path);
            Assert.InRange(samples.Length, 7900, 8100);
            Assert.InRange(Signal.Pitch(samples), 390, 410);

            var chunks = WavFile.Chunks(samples, 3000).ToList();
            Assert.Equal(3, chunks.Count);
            Assert.Equal((samples.Length - 6000) * 4, chunks[2].Length);

            var wav = WavFile.Wav16FromFloat32(chunks[0], 16000);
            using var reader = new WaveFileReader(new MemoryStream(wav));
            Assert.Equal(new WaveFormat(16000, 16, 1), reader.WaveFormat);
            Assert.Equal(3000, reader.SampleCount);
        }
        finally { File.Delete(path); }
    }
}

[CollectionDefinition("Audio devices", DisableParallelization = true)]
public class AudioDevicesCollection;

/// <summary>Through the stand-in devices, which read process-wide environment variables.</summary>
[Collection("Audio devices")]
public class MeetingRecordingTests
{
    [Fact]
    public void APickedMicrophoneIsUsedWhilePluggedInAndTheDefaultOtherwise()
    {
        var selection = AudioInputSelection.Shared;
        var changes = 0;
        EventHandler changed = (_, _) => changes++;
        selection.Changed += changed;
        Environment.SetEnvironmentVariable("RALLAVIK_INPUT_DEVICES", "Microphone (Webcam C920);Headset (Jabra Evolve2 Hands-Free)");
        try
        {
            // Picked from the list, where WinMM has cut the name at 31 characters.
            selection.PreferredName = AudioDevices.InputDevices()[1].Name;
            Assert.Equal(1, selection.ResolvedDeviceNumber);
            Assert.Equal("Jabra Evolve2 Hands-Fr", selection.ShortName);

            Environment.SetEnvironmentVariable("RALLAVIK_INPUT_DEVICES", "Microphone (Webcam C920)");
            Assert.Equal(-1, selection.ResolvedDeviceNumber);
            Assert.Equal("Microphone (Webcam C920)", selection.CurrentName);
            Assert.Equal(1, changes);

            // Unpicked, a capture records from the system default even where calls default to the headset.
            selection.PreferredName = null;
            Environment.SetEnvironmentVariable("RALLAVIK_INPUT_DEVICES", "Microphone (Webcam C920);Headset (Jabra Evolve2 Hands-Free)");
            Environment.SetEnvironmentVariable("RALLAVIK_COMMUNICATIONS_INPUT", "Headset (Jabra Evolve2 Hands-Free)");
            Assert.Equal("Webcam C920", selection.ShortName);
        }
        finally
        {
            selection.PreferredName = null;
            selection.Changed -= changed;
            Environment.SetEnvironmentVariable("RALLAVIK_INPUT_DEVICES", null);
            Environment.SetEnvironmentVariable("RALLAVIK_COMMUNICATIONS_INPUT", null);
        }
    }

    [Fact]
    public void AMeetingRecordsTheMicrophoneLeftAndTheSystemRightAndEncodesAac()
    {
        var mic = Signal.WriteWav(Signal.Tone(300, 3));
        var system = Signal.WriteWav(Signal.Tone(500, 0.8, 48000), 48000, channels: 2, extensible: true);
        Environment.SetEnvironmentVariable("RALLAVIK_MIC_WAV", mic);
        Environment.SetEnvironmentVariable("RALLAVIK_LOOPBACK_WAV", system);
        using var recorder = new MeetingRecorder();
        try
        {
            recorder.Start();
            Thread.Sleep(2500);
            var m4a = recorder.Stop(keepWav: true);

            Assert.True(recorder.HeardSystemAudio);
            Assert.Equal("mic_system", recorder.TrackLayout);
            Assert.True(new FileInfo(m4a!).Length > 0);

            using var reader = new WaveFileReader(recorder.WavPath!);
            var frames = new float[reader.SampleCount * 2];
            reader.ToSampleProvider().Read(frames, 0, frames.Length);
            var left = frames.Where((_, i) => i % 2 == 0).ToArray();
            var right = frames.Where((_, i) => i % 2 == 1).ToArray();
            Assert.InRange(left.Length, 32000, 48000);
            Assert.InRange(Signal.Pitch(left[1600..^1600]), 280, 320);
            // The system track holds the tone from when the microphone opened (the loopback opens
            // first) until the file ends; after that the loopback delivers nothing and it is silence.
            var start = Array.FindIndex(right, s => s != 0);
            var end = Array.FindLastIndex(right, s => s != 0);
            Assert.InRange(end - start, 3200, 12800);
            // Measured over the samples that arrived: a busy machine can stall a capture thread, and
            // what the microphone took meanwhile is silence on this track.
            Assert.InRange(Signal.Pitch(right[(start + 400)..(end - 400)].Where(s => s != 0).ToArray()), 470, 530);
            Assert.True(end < right.Length - 4000);
            File.Delete(m4a!);
            File.Delete(recorder.WavPath!);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALLAVIK_MIC_WAV", null);
            Environment.SetEnvironmentVariable("RALLAVIK_LOOPBACK_WAV", null);
            File.Delete(mic);
            File.Delete(system);
        }
    }
}
