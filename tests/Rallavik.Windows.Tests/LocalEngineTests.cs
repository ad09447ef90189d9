using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// The on-device engine through the sherpa-onnx stand-in, on model folders made here: a tone of
/// 200 + 50·n Hz is the model's word n.
/// </summary>
public sealed class LocalEngineTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"rallavik-models-{Guid.NewGuid():N}");
    private readonly List<DictationPartial> _partials = new();
    private readonly LocalStreamingEngine _engine = new();
    private string? _final;

    public LocalEngineTests()
    {
        _engine.PartialTranscriptionReceived += (_, partial) => { lock (_partials) _partials.Add(partial); };
        _engine.FinalTranscriptionReceived += (_, text) => _final = text;
    }

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_folder, true);
    }

    private InstalledModel Model(string id, string prefix)
    {
        var folder = Path.Combine(_folder, id);
        Directory.CreateDirectory(folder);
        foreach (var part in new[] { "encoder", "decoder", "joiner" })
            File.WriteAllText(Path.Combine(folder, part + ".int8.onnx"), "placeholder");
        File.WriteAllLines(Path.Combine(folder, "tokens.txt"), Enumerable.Range(0, 10).Select(i => prefix + i));
        return new InstalledModel(id, ModelFiles.Find(folder)!);
    }

    private async Task SendAsync(params float[][] parts)
    {
        foreach (var chunk in WavFile.Chunks(Signal.Join(parts), 1600))
            await _engine.SendAudioAsync(chunk);
    }

    private async Task<string?> FinishAsync()
    {
        await _engine.CommitAsync();
        Assert.True(await _engine.WaitForFinalAsync(5000));
        return _final;
    }

    [Fact]
    public async Task SwitchingModelsKeepsTheTextSoFarAsACommittedPrefix()
    {
        await _engine.StartAsync(Model("en", "a"));
        await SendAsync(Signal.Tone(200, 0.3), Signal.Silence(0.3));
        await _engine.SwitchModelAsync(Model("de", "b"));

        Assert.Equal("de", _engine.LoadedModelId);
        lock (_partials) Assert.Equal(new DictationPartial("a0", true), _partials[^1]);
        await SendAsync(Signal.Tone(250, 0.3));
        Assert.Equal("a0 b1", await FinishAsync());
    }

    [Fact]
    public async Task AFailedSwitchKeepsRecordingOnTheOldModel()
    {
        await _engine.StartAsync(Model("en", "a"));
        await SendAsync(Signal.Tone(200, 0.3), Signal.Silence(0.3));
        var broken = Model("fr", "c");
        File.Delete(broken.Files.Joiner);

        await Assert.ThrowsAsync<FileNotFoundException>(() => _engine.SwitchModelAsync(broken));
        Assert.Equal("en", _engine.LoadedModelId);
        await SendAsync(Signal.Tone(300, 0.3));
        Assert.Equal("a0 a2", await FinishAsync());
    }

    [Fact]
    public async Task ModelsInstallFromTheCatalogueRecognizeAndRemoveAndAutoMeansEnglish()
    {
        var manifest = StubServerFixture.Shared.BaseUrl + "/api/desktop/models";
        var manager = new ModelManager(Path.Combine(_folder, "store"), manifest);
        var progress = new List<double>();
        manager.ProgressChanged += (_, e) => progress.Add(e.Progress);
        await manager.RefreshManifestAsync();

        var english = manager.ModelForLanguage(null)!;
        Assert.Contains("eng", english.Languages);
        Assert.Null(manager.ModelForLanguage("est"));
        Assert.Null(manager.InstalledModelForLanguage(null));

        await manager.DownloadAsync(english);
        Assert.True(manager.IsInstalled(english.Id));
        Assert.Equal(1.0, progress[^1]);
        // The server's English model has the words one to ten: 300 Hz is "three".
        await _engine.StartAsync(manager.InstalledModelForLanguage("eng")!);
        await SendAsync(Signal.Tone(300, 0.3));
        Assert.Equal("three", await FinishAsync());

        manager.Remove(english.Id);
        Assert.False(manager.IsInstalled(english.Id));
        Assert.Null(manager.InstalledModelForLanguage(null));
    }
}
