using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using Xunit;

namespace Rallavik.Windows.Tests;

public class AccountTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [AvaloniaFact]
    public async Task TheLoginCardsGitHubButtonSignsInThroughTheBrowser()
    {
        var state = new AppState { ShowLoginPrompt = true };
        var card = new LoginPromptView { DataContext = state };
        new Window { Content = card }.Show();

        // The browser is the xdg-open stand-in: it follows the sign-in page back to the program's callback.
        card.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "GitHub").Command!.Execute(null);
        try
        {
            await Wait.Until(() => state.IsAuthenticated, 30);
            Assert.False(state.ShowLoginPrompt);
            Assert.Equal("user@github.test", state.UserEmail);
            var account = await server.GetAsync("/test/accounts/user@github.test");
            Assert.Equal(account.GetProperty("token").GetString(), state.AuthToken);
            Assert.Equal(state.AuthToken, TokenStorage.LoadToken());
        }
        finally
        {
            TokenStorage.ClearToken();
        }
    }

    [Fact]
    public void InstallIdSurvivesARestartAndDemoUsageNeverGoesBack()
    {
        var restarted = new InstallIdService();
        Assert.False(string.IsNullOrEmpty(InstallIdService.Shared.InstallId));
        Assert.Equal(InstallIdService.Shared.InstallId, restarted.InstallId);

        var used = restarted.LocalUsedSeconds + 5;
        restarted.UpdateLocalUsage(used);
        restarted.UpdateLocalUsage(0);
        Assert.Equal(used, InstallIdService.Shared.LocalUsedSeconds);
    }
}

public class CloudDictationTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    // 0.3 s of each tone and 0.3 s of quiet after it; 0 Hz is 0.6 s of quiet. The cloud's words are
    // hello (200 Hz), world (250), um (950), thanks (1000).
    private static byte[] Audio(params double[] tones) =>
        Signal.Bytes(Signal.Join(tones.Select(hz => Signal.Join(hz == 0 ? Signal.Silence(0.3) : Signal.Tone(hz, 0.3), Signal.Silence(0.3))).ToArray()));

    // In 100 ms chunks, as the recorder delivers them.
    private static async Task SendAsync(TranscriptionService cloud, byte[] audio)
    {
        for (var i = 0; i < audio.Length; i += 6400)
            await cloud.SendAudioAsync(audio[i..Math.Min(audio.Length, i + 6400)]);
    }

    [Fact]
    public async Task DictationCommitsAtAPauseAndEndsWithTheFinalTextAndTheTemplate()
    {
        var token = await server.TokenForAsync("dictation@server.test");
        var api = new ApiService();
        api.SetAuthToken(token);
        await api.UpdateUserSettingsAsync(filterFillerWords: true, cleanRumbles: true, structuredOutputModeId: "66a0c0de00000000000000d3");
        // A mode the account does not have is refused, and the caller hears of it instead of taking it as saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.UpdateUserSettingsAsync(true, true, "66a0c0de00000000000000ff"));

        using var cloud = new TranscriptionService(Config.TranscriptionWebSocketUrl);
        var partials = new System.Collections.Concurrent.ConcurrentQueue<DictationPartial>();
        var structured = new TaskCompletionSource<string>();
        cloud.PartialTranscriptionReceived += (_, p) => partials.Enqueue(p);
        cloud.StructuredOutputReceived += (_, text) => structured.TrySetResult(text);
        await cloud.ConnectAsync(token, "en");

        await SendAsync(cloud, Audio(200, 950, 250, 0, 0, 1000));
        await cloud.CommitAsync();

        Assert.True(await cloud.WaitForFinalAsync(10000));
        Assert.Equal("Hello world thanks.", cloud.CurrentDisplayText);
        Assert.Contains(partials, p => p.IsCommitted && p.Text == "hello world");
        Assert.Equal("- [ ] Hello world thanks", await structured.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task UnknownTokenIsTurnedAway()
    {
        using var cloud = new TranscriptionService(Config.TranscriptionWebSocketUrl);
        var refused = new TaskCompletionSource();
        cloud.AuthenticationError += (_, _) => refused.TrySetResult();
        await cloud.ConnectAsync("not-a-token");
        await refused.Task.WaitAsync(Wait);
    }
}
