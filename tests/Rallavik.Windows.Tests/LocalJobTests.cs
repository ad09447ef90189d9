using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// On-device dictation through the built program's own start: `--local-engine-wav` feeds tones to the
/// model of the language asked for, under the tests' display, against the cloud stand-in.
/// </summary>
public sealed class LocalJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    /// <summary>Runs the program until its log has <paramref name="until"/>, and gives the log.</summary>
    private static async Task<string> RunAsync(ProgramRun run, string until, params string[] args)
    {
        var program = run.Start(args);
        await Wait.For(() => program.HasExited || ProgramRun.Log().Contains(until), 40);
        program.Kill(true);
        program.WaitForExit();
        return ProgramRun.Log();
    }

    [Fact]
    public async Task TheWavFeedDictatesWithTheLanguagesModelAppliesCustomWordsAndSyncsToTheAccount()
    {
        const string email = "local-job@test";
        using var run = new ProgramRun(await server.TokenForAsync(email),
            """{ "Engine": "Local", "CloudSyncLocal": true, "ShowWelcomeOnStartup": false }""");
        File.WriteAllText(Path.Combine(run.Data, "custom-words.json"), """[{ "word": "Dry", "heardAs": ["drei"] }]""");
        var wav = Signal.WriteWav(Signal.Join(Signal.Tone(300, 0.5), Signal.Silence(0.6), Signal.Tone(450, 0.5), Signal.Silence(1.5)),
            path: Path.Combine(run.Folder, "tones.wav"));

        // No German model yet: the feed's start brings the model-missing card instead of dictating.
        Assert.Contains("Model missing prompt for German",
            await RunAsync(run, "Model missing prompt", "--local-engine-wav", wav, "--language", "deu", "--dry-run"));

        var models = new ModelManager(Path.Combine(run.Data, "Models"), server.BaseUrl + "/api/desktop/models");
        await models.RefreshManifestAsync();
        await models.DownloadAsync(models.ModelForLanguage("deu")!);
        // 300 Hz and 450 Hz are the German model's third and sixth words; the feed stops by itself.
        Assert.Contains("DRY RUN, not inserting: Dry sechs",
            await RunAsync(run, "On-device dictation synced", "--local-engine-wav", wav, "--language", "deu", "--dry-run"));

        var kept = await server.GetAsync("/test/local-recordings/" + email);
        Assert.Equal("Dry sechs", kept[0].GetProperty("processedText").GetString());
        Assert.Equal("deu", kept[0].GetProperty("languageCode").GetString());
    }
}
