using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using NAudio.Wave;
using SharpHook;
using SharpHook.Native;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// Cloud dictation as a person does it: the built program started with the stand-ins (the cloud,
/// TextTarget focused, a microphone playing two tones the recognizer stand-in hears as "this short"),
/// the hotkeys pressed through XTest, and what landed read off TextTarget's file.
/// </summary>
[Collection(nameof(DictationJobTests))]
public sealed class DictationJobTests : IClassFixture<DictationJobTests.Desktop>
{
    private readonly Desktop desktop;

    public DictationJobTests(Desktop desktop) => this.desktop = desktop;

    [Fact]
    public async Task HoldingThePasteHotkeyPastesTheWordsOnRelease()
    {
        var before = await desktop.Begin();
        var heard = desktop.Log().Split("received: this short").Length;
        desktop.Keys(true, KeyCode.VcLeftControl, KeyCode.VcLeftShift, KeyCode.VcSpace);
        // Held while the floater's live transcript gets to the words, as a person would.
        await desktop.Until(() => desktop.Log().Split("received: this short").Length > heard);
        desktop.Keys(false, KeyCode.VcSpace, KeyCode.VcLeftShift, KeyCode.VcLeftControl);
        await desktop.Until(() => desktop.Added(before) == "this short");
    }

    [Fact]
    public async Task TappingThePasteHotkeyListensUntilTheNextTap()
    {
        var before = await desktop.Begin();
        var heard = desktop.Log().Split("received: this short").Length;
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftShift, KeyCode.VcSpace);
        await desktop.Until(() => desktop.Log().Split("received: this short").Length > heard);
        await Task.Delay(1000);
        Assert.Equal(before, desktop.Text()); // still listening: nothing is pasted before the second tap
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftShift, KeyCode.VcSpace);
        await desktop.Until(() => desktop.Added(before) == "this short");
    }

    [Fact]
    public async Task TheStreamHotkeyTypesTheWordsWhileTheyAreSpoken()
    {
        var before = await desktop.Begin();
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftAlt, KeyCode.VcSpace);
        // Typed live: the first word is in the field while the recording still runs.
        await desktop.Until(() => desktop.Text() == before + "this");
        await desktop.Until(() => desktop.Text() == before + "this short");
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftAlt, KeyCode.VcSpace);
    }

    [Fact]
    public async Task EscapeCancelsAndNothingIsWritten()
    {
        var before = await desktop.Begin();
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftShift, KeyCode.VcSpace);
        await Task.Delay(1500);
        desktop.Tap(KeyCode.VcEscape);
        await Task.Delay(3000);
        Assert.Equal(before, desktop.Text());
    }

    /// <summary>Run alone: the other tests' windows on the same display would take the focus, and their keys reach the hook.</summary>
    [CollectionDefinition(nameof(DictationJobTests), DisableParallelization = true)]
    public sealed class Alone;

    /// <summary>TextTarget and the program, started once for the class under the tests' X display.</summary>
    public sealed class Desktop : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "rallavik-dictation-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> processes = [];
        private readonly EventSimulator keys = new();
        private nint window;
        private string File => Path.Combine(folder, "texttarget.json");

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
        [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

        public Desktop()
        {
            _ = StubServerFixture.Shared.BaseUrl; // points RALLAVIK_*_URL at the cloud stand-in
            Directory.CreateDirectory(Path.Combine(folder, "data", "Rallavik"));
            Directory.CreateDirectory(Path.Combine(folder, "tmp"));
            System.IO.File.WriteAllText(Path.Combine(folder, "data", "Rallavik", "settings.json"), """{"ShowWelcomeOnStartup": false}""");
            var wav = Path.Combine(folder, "mic.wav");
            using (var writer = new WaveFileWriter(wav, new WaveFormat(16000, 16, 1)))
            {
                foreach (var (hz, seconds) in new[] { (300, 0.5), (0, 0.6), (450, 0.5), (0, 3.0) })
                {
                    var samples = Enumerable.Range(0, (int)(16000 * seconds)).Select(i => hz == 0 ? 0f : 0.5f * MathF.Sin(2 * MathF.PI * hz * i / 16000)).ToArray();
                    writer.WriteSamples(samples, 0, samples.Length);
                }
            }

            var log = Path.Combine(AppContext.BaseDirectory, "rallavik.log");
            System.IO.File.Delete(log);
            Start("TextTarget.dll");
            Until(() => (window = (nint)(long)JsonNode.Parse(Read(File))!["window"]!) != 0).Wait();
            Start("Rallavik.Windows.dll");
            Until(() => Read(log).Contains("Hook started"), 30).Wait();
            Until(() => SetForegroundWindow(window) && GetForegroundWindow() == window).Wait();
        }

        /// <summary>The field's text once the previous test's dictation has ended and the hotkey's debounce passed.</summary>
        public async Task<string> Begin()
        {
            await Task.Delay(1500);
            await Until(() => SetForegroundWindow(window) && GetForegroundWindow() == window);
            return Text();
        }

        public string Log() => Read(Path.Combine(AppContext.BaseDirectory, "rallavik.log"));

        /// <summary>What came after <paramref name="before"/>, without the case and full stop that fit it to where it landed.</summary>
        public string? Added(string before) => Text() is var text && text.StartsWith(before) ? text[before.Length..].Trim(' ', '.').ToLowerInvariant() : null;

        public string Text() => (string)JsonNode.Parse(Read(File))!["text"]!;

        public void Keys(bool press, params KeyCode[] codes)
        {
            foreach (var code in codes)
                if (press) keys.SimulateKeyPress(code); else keys.SimulateKeyRelease(code);
        }

        public void Tap(params KeyCode[] codes)
        {
            Keys(true, codes);
            Keys(false, codes.Reverse().ToArray());
        }

        public async Task Until(Func<bool> condition, int seconds = 12)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !Try(condition); await Task.Delay(50))
                Assert.True(DateTime.UtcNow < end, "Timed out; TextTarget has: " + Read(File));
        }

        private static bool Try(Func<bool> condition)
        {
            try { return condition(); }
            catch (Exception error) when (error is IOException or System.Text.Json.JsonException or NullReferenceException) { return false; }
        }

        private static string Read(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return new StreamReader(stream).ReadToEnd();
            }
            catch (IOException) { return ""; }
        }

        private void Start(string dll)
        {
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, dll)])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["RALLAVIK_TEXTTARGET_FILE"] = File;
            start.Environment["RALLAVIK_MIC_WAV"] = Path.Combine(folder, "mic.wav");
            // Its own single-instance mutex and data, apart from any program running on this machine.
            start.Environment["TMPDIR"] = Path.Combine(folder, "tmp");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
            var process = Process.Start(start)!;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        public void Dispose()
        {
            foreach (var process in processes) process.Kill(true);
            Directory.Delete(folder, true);
        }
    }
}
