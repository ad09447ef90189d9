using Rallavik.Windows.Services;
using Xunit;

namespace Rallavik.Windows.Tests;

public class AccountTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task SigningInThroughTheBrowserBringsBackTheAccountsToken()
    {
        _ = server.BaseUrl;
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
