using System.Diagnostics;
using System.Text.Json;
using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// On-device dictation through the built program's own start: `--local-engine-wav` feeds tones to the
/// model of the language asked for, under Xvfb (skipped without a DISPLAY), against the cloud stand-in.
/// </summary>
public sealed class LocalJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>, IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), $"rallavik-local-job-{Guid.NewGuid():N}");

    public void Dispose() => Directory.Delete(_home, true);

    private string Data => Path.Combine(_home, "data", "Rallavik");

    /// <summary>Runs the program until its log has <paramref name="until"/>, and gives the log.</summary>
    private async Task<string> RunAsync(string until, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Rallavik.Windows.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_home, "data");
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(_home, "config");
        // The single-instance lock lives under TMPDIR; a program of another test run must not see it.
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_home, "tmp")).FullName;
        // The program logs to rallavik.log beside itself, new at each start.
        var log = Path.Combine(AppContext.BaseDirectory, "rallavik.log");
        File.Delete(log);
        using var program = Process.Start(start)!;
        try
        {
            for (var waited = 0; waited < 400 && !program.HasExited; waited++)
            {
                await Task.Delay(100);
                var text = File.Exists(log) ? File.ReadAllText(log) : "";
                if (text.Contains(until)) return text;
            }
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
        finally
        {
            program.Kill(true);
        }
    }

    [Fact]
    public async Task TheWavFeedDictatesWithTheLanguagesModelAppliesCustomWordsAndSyncsToTheAccount()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        const string email = "local-job@test";
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "settings.json"),
            """{ "Engine": "Local", "CloudSyncLocal": true, "ShowWelcomeOnStartup": false }""");
        File.WriteAllText(Path.Combine(Data, "secrets.json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["Rallavik.AuthToken"] = await server.TokenForAsync(email) }));
        File.WriteAllText(Path.Combine(Data, "custom-words.json"), """[{ "word": "Dry", "heardAs": ["drei"] }]""");
        var wav = Path.Combine(_home, "tones.wav");
        var samples = Signal.Join(Signal.Tone(300, 0.5), Signal.Silence(0.6), Signal.Tone(450, 0.5), Signal.Silence(1.5));
        var pcm = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
        File.WriteAllBytes(wav, WavFile.Wav16FromFloat32(pcm, 16000));

        // No German model yet: the feed's start brings the model-missing card instead of dictating.
        Assert.Contains("Model missing prompt for German",
            await RunAsync("Model missing prompt", "--local-engine-wav", wav, "--language", "deu", "--dry-run"));

        var models = new ModelManager(Path.Combine(Data, "Models"), server.BaseUrl + "/api/desktop/models");
        await models.RefreshManifestAsync();
        await models.DownloadAsync(models.ModelForLanguage("deu")!);
        // 300 Hz and 450 Hz are the German model's third and sixth words; the feed stops by itself.
        Assert.Contains("DRY RUN, not inserting: Dry sechs",
            await RunAsync("On-device dictation synced", "--local-engine-wav", wav, "--language", "deu", "--dry-run"));

        var kept = await server.GetAsync("/test/local-recordings/" + email);
        Assert.Equal("Dry sechs", kept[0].GetProperty("processedText").GetString());
        Assert.Equal("deu", kept[0].GetProperty("languageCode").GetString());
    }
}
