using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// After a dictation: the result card and its rewrites through the App's own methods, with TextTarget
/// as the other application and the cloud stand-in behind it; on-device cleanup with the user's key;
/// the compact countdown beside the text.
/// </summary>
[Collection(nameof(ResultJobTests))]
public class ResultJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    // The card's handlers are the App's private methods, called here as its buttons call them.
    private static object? Call(App app, string name, params object?[] args) =>
        typeof(App).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, args);

    private static void Set(App app, string field, object value) =>
        typeof(App).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(app, value);

    private static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done(), what);
    }

    private static string? TargetText(string file)
    {
        try { return JsonNode.Parse(File.ReadAllText(file))?["text"]?.GetValue<string>(); }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException) { return null; }
    }

    [AvaloniaFact]
    public async Task CloudResultCardRewritesTheTextInTheOtherApplicationAndCountsDown()
    {
        var api = new ApiService();
        api.SetAuthToken(await server.TokenForAsync("result@server.test"));
        await server.PostAsync("/test/accounts/result%40server.test/tier?value=pro");

        var file = Path.Combine(Path.GetTempPath(), $"texttarget-{Guid.NewGuid():N}.json");
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "TextTarget.dll")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["RALLAVIK_TEXTTARGET_FILE"] = file;
        Environment.SetEnvironmentVariable("RALLAVIK_TEXTTARGET_FILE", file);
        using var target = Process.Start(start)!;
        target.BeginOutputReadLine();
        target.BeginErrorReadLine();
        try
        {
            await Until(() => TargetText(file) != null, "TextTarget did not start");
            var window = JsonNode.Parse(File.ReadAllText(file))!["window"]!.GetValue<long>();
            Assert.True(SetForegroundWindow((nint)window));
            var paste = new PasteService();
            var automation = new UIAutomationService();
            await Until(() => { paste.CapturePreviousWindow(); return paste.IsTargetFocused(); }, "TextTarget has no focus");
            // What a cloud dictation left in the field, after the user's own words.
            const string dictated = "this short is test";
            Assert.True(automation.SetFullTextSmooth("Note: " + dictated, paste.PreviousWindowHandle, 24));

            App.AppState.IsAuthenticated = true;
            App.AppState.SubscriptionTier = "pro";
            App.AppState.LastDictationWasLocal = false;
            App.AppState.LearnWordsFromFixes = false;
            App.AppState.ResultAnchorEnabled = false;
            var app = new App();
            Set(app, "_apiService", api);
            Set(app, "_pasteService", paste);
            Set(app, "_uiAutomation", automation);

            Call(app, "FinishWithSuggestions", dictated, false, false, "Inserted", false);
            await Until(() => App.AppState.IsSuggestionCardVisible, "no result card after a cloud dictation");
            Assert.Equal(dictated, App.AppState.ResultPreview);
            Assert.Equal(8, App.AppState.SuggestionDismissRemainingSeconds);

            // Shorten replaces the dictated text in place; the user's own words stay.
            var shortened = await api.TransformTextAsync(dictated, "shorten");
            Call(app, "ApplySuggestion", "shorten", null, null);
            await Until(() => TargetText(file) == "Note: " + shortened && !App.AppState.IsApplyingSuggestion, "Shorten did not replace the text");
            Assert.Equal(shortened, App.AppState.ResultPreview);

            // A template of the account shapes the text the card now holds.
            var email = (await api.FetchModesAsync()).Single(mode => mode.Slug == "email");
            var shaped = await api.TransformTextAsync(shortened!, "template", email.Id);
            Call(app, "ApplySuggestion", "template", email.Id, null);
            await Until(() => TargetText(file) == "Note: " + shaped && !App.AppState.IsApplyingSuggestion, "the template did not apply");

            // Hovering holds the countdown; leaving it lets the card close when it runs out.
            Call(app, "OnSuggestionBarHover", true);
            App.AppState.SuggestionDismissRemainingSeconds = 1;
            await Task.Delay(1500);
            Dispatcher.UIThread.RunJobs();
            Assert.True(App.AppState.ShowSuggestions);
            Call(app, "OnSuggestionBarHover", false);
            await Until(() => !App.AppState.ShowSuggestions, "the countdown did not close the card");
            Assert.Equal("", App.AppState.ResultPreview);
        }
        finally
        {
            App.AppState.IsAuthenticated = false;
            App.AppState.SubscriptionTier = null;
            target.Kill();
            File.Delete(file);
        }
    }

    [Fact]
    public async Task OnDeviceCleanupUsesTheOwnKeyAndARefusedKeyLeavesTheRawText()
    {
        await server.PostAsync("/test/providers/keys?provider=openai&key=sk-own-good");
        var settings = CleanupSettings.Shared;
        settings.IsEnabled = true;
        settings.Provider = CleanupProvider.OpenAI;
        var state = new AppState { LastDictationWasLocal = true, AutoCleanup = true };
        const string raw = "one two two three";
        // The App's own step after an on-device dictation (HandleStopLocalAsync).
        Task<string> Cleaned() => CleanupService.WithFallbackAsync(raw, () => CleanupService.Shared.CleanUpAsync(raw, "en", settings));
        try
        {
            settings.SetApiKey("sk-own-wrong");
            Assert.Equal(CleanupRoute.OwnKey, state.AutomaticCleanupRoute);
            Assert.Equal(raw, await Cleaned());

            settings.SetApiKey("sk-own-good");
            Assert.Equal("One two three.", await Cleaned());
        }
        finally
        {
            settings.SetApiKey("");
            settings.IsEnabled = false;
        }
    }

    [AvaloniaFact]
    public void CompactCountdownSitsBesideTheTextAndFollowsIt()
    {
        var state = new AppState { ResultAnchorEnabled = true };
        var window = new FloatingWindow();
        window.SetAppState(state);
        state.ShowSuggestions = true;
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<ResultAnchorView>(window.FindControl<ContentControl>("ContentHost")!.Content);

        window.TrackResultAnchor(7, (300, 200, 1, 17));
        var beside = window.Position;
        // The text moves (the window scrolled or was moved): the anchor goes with it.
        window.TrackResultAnchor(7, (340, 230, 1, 17));
        Assert.Equal(beside + new Avalonia.PixelPoint(40, 30), window.Position);
    }
}

/// <summary>TextTarget takes the display's focus: these tests run alone, after the others.</summary>
[CollectionDefinition(nameof(ResultJobTests), DisableParallelization = true)]
public class ResultJobCollection;
