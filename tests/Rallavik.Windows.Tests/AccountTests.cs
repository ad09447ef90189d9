using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

public class AccountTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task SigningInThroughTheBrowserBringsBackTheAccountsToken()
    {
        using var auth = new AuthService();
        var result = await auth.SignInAsync("github");

        Assert.True(result.Success, result.Error);
        Assert.Equal("user@github.test", result.Email);
        var account = await server.GetAsync("/test/accounts/user@github.test");
        Assert.Equal(account.GetProperty("token").GetString(), result.Token);
    }

    [Fact]
    public async Task UpdateCheckOffersNewerVersionsAndRequiresOnlyWhenTheFeedSaysSo()
    {
        await server.PostAsync("/test/update?version=99.1.0");
        var available = await UpdateService.CheckForUpdatesAsync();
        Assert.Equal(UpdateStatus.UpdateAvailable, available.Status);
        Assert.Equal("99.1.0", available.LatestVersion);
        Assert.EndsWith("/downloads/Rallavik-99.1.0-setup.exe", available.DownloadUrl);

        await server.PostAsync("/test/update?version=99.2.0&required=true");
        Assert.Equal(UpdateStatus.UpdateRequired, (await UpdateService.CheckForUpdatesAsync()).Status);

        // A required flag on a version that is not newer than this one asks nothing of it.
        await server.PostAsync($"/test/update?version={Config.Version}&required=true");
        Assert.Equal(UpdateStatus.UpToDate, (await UpdateService.CheckForUpdatesAsync()).Status);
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
    private static byte[] Audio(params double[] tones)
    {
        var samples = new List<float>();
        foreach (var hz in tones)
        {
            for (var i = 0; i < 4800; i++) samples.Add(hz == 0 ? 0f : 0.5f * (float)Math.Sin(2 * Math.PI * hz * i / 16000));
            samples.AddRange(new float[4800]);
        }
        var bytes = new byte[samples.Count * sizeof(float)];
        Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
        return bytes;
    }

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
    public async Task DemoEndsAfterFiveMinutesInAllAndStaysEnded()
    {
        var installId = Guid.NewGuid().ToString("N");
        await server.PostAsync($"/test/demo/{installId}?used=299");

        using var demo = new TranscriptionService(Config.TranscriptionWebSocketUrl);
        var status = new TaskCompletionSource<DemoStatusEventArgs>();
        var expired = new TaskCompletionSource();
        demo.DemoStatusReceived += (_, e) => status.TrySetResult(e);
        demo.DemoExpired += (_, _) => expired.TrySetResult();
        await demo.ConnectDemoAsync(installId);
        Assert.Equal(1, (await status.Task.WaitAsync(Wait)).RemainingSeconds);

        await SendAsync(demo, Audio(200, 250));
        await expired.Task.WaitAsync(Wait);

        using var again = new TranscriptionService(Config.TranscriptionWebSocketUrl);
        var expiredAgain = new TaskCompletionSource();
        again.DemoExpired += (_, _) => expiredAgain.TrySetResult();
        await again.ConnectDemoAsync(installId);
        await expiredAgain.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task FreeAccountIsStoppedWhenItsMinutesRunOut()
    {
        const string email = "limit@server.test";
        var token = await server.TokenForAsync(email);
        await server.PostAsync($"/test/accounts/{email}/minutes?used=1999.99&free=2000");

        using var cloud = new TranscriptionService(Config.TranscriptionWebSocketUrl);
        var limit = new TaskCompletionSource<string>();
        cloud.LimitReached += (_, message) => limit.TrySetResult(message);
        await cloud.ConnectAsync(token);
        await SendAsync(cloud, Audio(200, 250));

        Assert.Contains("2000 free minutes", await limit.Task.WaitAsync(Wait));
        Assert.True(cloud.EndedForLimit);
        Assert.False(await cloud.WaitForFinalAsync(100));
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

    [Fact]
    public async Task TierAndDictationAccessFollowTheAccount()
    {
        const string email = "tier@server.test";
        var api = new ApiService();
        api.SetAuthToken(await server.TokenForAsync(email));
        Assert.Equal("free", await api.FetchSubscriptionTierAsync());

        await server.PostAsync($"/test/accounts/{email}/minutes?used=2000");
        Assert.False(await api.FetchHasDictationMinutesAsync(Wait));

        await server.PostAsync($"/test/accounts/{email}/tier?value=pro");
        Assert.Equal("pro", await api.FetchSubscriptionTierAsync());
        Assert.True(await api.FetchHasDictationMinutesAsync(Wait));
    }

    [Fact]
    public async Task TransformRewritesTheUsersOwnWords()
    {
        var api = new ApiService();
        api.SetAuthToken(await server.TokenForAsync("transform@server.test"));

        Assert.Equal("We are going to send the notes.", await api.TransformTextAsync("um we're gonna send the the notes", "formal"));
        Assert.Equal("- Hello team\n- Send the notes", await api.TransformTextAsync("hello team. send the notes", "template", "66a0c0de00000000000000b2"));
        Assert.Equal("Hallo Team.", await api.TransformTextAsync("hello team", "translate", targetLanguage: "German"));
    }
}
