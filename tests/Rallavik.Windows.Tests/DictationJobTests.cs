using System.Runtime.InteropServices;
using Rallavik.Windows.Services;
using SharpHook;
using SharpHook.Native;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// Cloud dictation as a person does it: the built program started with the stand-ins (the cloud,
/// TextTarget focused, a microphone playing two tones the recognizer stand-in hears as "this short",
/// and the on-device English model as "three six"), the hotkeys pressed through XTest, and what landed
/// read off TextTarget's file. Signed out, a dictation is the demo's; the cards that end the demo and a
/// free account's minutes come after one.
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
        // The server's final transcript, cased and ended, not the last partial ("this short").
        await desktop.Until(() => desktop.Added(before) == "This short.");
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
        await desktop.Until(() => desktop.Added(before) == "This short.");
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
    public async Task OnDeviceTheStreamHotkeyTypesOwnWordsWrittenWithVowelSigns()
    {
        var server = StubServerFixture.Shared;
        var before = await desktop.Begin(await server.TokenForAsync("stream-local@dictation.test"), """{"ShowWelcomeOnStartup": false, "Engine": "Local"}""", async data =>
        {
            // The user's own word for what the English model hears as "three", in Devanagari: its vowel sign is a combining mark.
            File.WriteAllText(Path.Combine(data, "custom-words.json"), """[{ "word": "तीन", "heardAs": ["three"] }]""");
            var models = new ModelManager(Path.Combine(data, "Models"), server.BaseUrl + "/api/desktop/models");
            await models.RefreshManifestAsync();
            await models.DownloadAsync(models.ModelForLanguage("eng")!);
        });
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftAlt, KeyCode.VcSpace);
        await desktop.Until(() => desktop.Text() == before + "तीन six");
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftAlt, KeyCode.VcSpace);
    }

    [Fact]
    public async Task EscapeCancelsAndNothingIsWritten()
    {
        var before = await desktop.Begin();
        var started = desktop.Log().Split("recording started").Length;
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftShift, KeyCode.VcSpace);
        await desktop.Until(() => desktop.Log().Split("recording started").Length > started);
        desktop.Tap(KeyCode.VcEscape);
        await Task.Delay(3000);
        Assert.Equal(before, desktop.Text());
    }

    [Fact]
    public async Task ADictationWhenTheDemoRunsOutShowsTheDemoExpiredCard()
    {
        var installId = Guid.NewGuid().ToString("N");
        await StubServerFixture.Shared.PostAsync($"/test/demo/{installId}?used=299");
        await desktop.Begin(settings: $$"""{"ShowWelcomeOnStartup": false, "InstallId": "{{installId}}"}""");
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftShift, KeyCode.VcSpace);
        await desktop.Until(() => desktop.Log().Contains("Showing DemoExpiredView"));
    }

    [Fact]
    public async Task ADictationPastAFreeAccountsMinutesShowsTheLimitCard()
    {
        const string email = "limit@dictation.test";
        var token = await StubServerFixture.Shared.TokenForAsync(email);
        await StubServerFixture.Shared.PostAsync($"/test/accounts/{email}/minutes?used=2000&free=2000");
        await desktop.Begin(token);
        desktop.Tap(KeyCode.VcLeftControl, KeyCode.VcLeftShift, KeyCode.VcSpace);
        await desktop.Until(() => desktop.Log().Contains("Showing LimitReachedView"));
    }

    /// <summary>Run alone: the other tests' windows on the same display would take the focus, and their keys reach the hook.</summary>
    [CollectionDefinition(nameof(DictationJobTests), DisableParallelization = true)]
    public sealed class Alone;

    /// <summary>TextTarget, started once for the class under the tests' X display, and the program,
    /// started again only when a test wants it signed in or set up otherwise.</summary>
    public sealed class Desktop : IDisposable
    {
        private readonly ProgramRun target = new();
        private readonly EventSimulator keys = new();
        private readonly string wav;
        private readonly nint window;
        private ProgramRun? program;
        private (string?, string?) programSetUp;

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
        [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

        public Desktop()
        {
            wav = Signal.WriteWav(Signal.Join(Signal.Tone(300, 0.5), Signal.Silence(0.6), Signal.Tone(450, 0.5), Signal.Silence(3)),
                path: Path.Combine(target.Folder, "mic.wav"));
            window = target.StartTextTargetAsync().GetAwaiter().GetResult();
        }

        /// <summary>The field's text once the program runs signed in with <paramref name="token"/> (signed out
        /// when null) and with <paramref name="settings"/> (and its data folder as <paramref name="prepareData"/>
        /// leaves it before the start), the previous test's dictation has ended and the hotkey's debounce passed.</summary>
        public async Task<string> Begin(string? token = null, string? settings = null, Func<string, Task>? prepareData = null)
        {
            if (program == null || programSetUp != (token, settings))
            {
                program?.Dispose();
                program = settings == null ? new ProgramRun(token) : new ProgramRun(token, settings);
                programSetUp = (token, settings);
                program.Environment["RALLAVIK_TEXTTARGET_FILE"] = target.TextTargetFile;
                program.Environment["RALLAVIK_MIC_WAV"] = wav;
                if (prepareData != null) await prepareData(program.Data);
                program.Start();
                await Until(() => Log().Contains("Hook started"), 30);
            }
            await Task.Delay(1500);
            await Until(() => SetForegroundWindow(window) && GetForegroundWindow() == window);
            return Text();
        }

        public string Log() => ProgramRun.Log();

        /// <summary>What came after <paramref name="before"/>, past the space that parts it from the words before.</summary>
        public string? Added(string before) => Text() is var text && text.StartsWith(before) ? text[before.Length..].TrimStart() : null;

        public string Text() => target.TargetText();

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

        public Task Until(Func<bool> condition, int seconds = 12) => Wait.Until(condition, seconds, () => "TextTarget has: " + ProgramRun.Read(target.TextTargetFile));

        public void Dispose()
        {
            program?.Dispose();
            target.Dispose();
        }
    }
}
