using System.Runtime.InteropServices;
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

    [AvaloniaFact]
    public async Task CloudResultCardRewritesTheTextInTheOtherApplicationAndCountsDown()
    {
        var api = new ApiService();
        api.SetAuthToken(await server.TokenForAsync("result@server.test"));
        await server.PostAsync("/test/accounts/result%40server.test/tier?value=pro");

        using var run = new ProgramRun();
        // The UI automation stand-in in this process reaches TextTarget's field through its file.
        Environment.SetEnvironmentVariable("RALLAVIK_TEXTTARGET_FILE", run.TextTargetFile);
        var window = await run.StartTextTargetAsync();
        try
        {
            Assert.True(SetForegroundWindow(window));
            var paste = new PasteService();
            var automation = new UIAutomationService();
            await Wait.Until(() => { paste.CapturePreviousWindow(); return paste.IsTargetFocused(); }, what: () => "TextTarget has no focus");
            // What a cloud dictation left in the field, after the user's own words.
            const string dictated = "hello thanks team";
            Assert.True(automation.SetFullTextSmooth("Note: " + dictated, paste.PreviousWindowHandle, 23));

            App.AppState.IsAuthenticated = true;
            App.AppState.SubscriptionTier = "pro";
            App.AppState.LastDictationWasLocal = false;
            App.AppState.LearnWordsFromFixes = true;
            App.AppState.ResultAnchorEnabled = false;
            var app = new App();
            AppInternals.Set(app, "_apiService", api);
            AppInternals.Set(app, "_pasteService", paste);
            AppInternals.Set(app, "_uiAutomation", automation);
            AppInternals.Call(app, "InitializeWordFixes");

            AppInternals.Call(app, "FinishWithSuggestions", dictated, false, false, "Inserted", false);
            await Wait.Until(() => App.AppState.IsSuggestionCardVisible, what: () => "no result card after a cloud dictation");
            Assert.Equal(dictated, App.AppState.ResultPreview);
            Assert.Equal(8, App.AppState.SuggestionDismissRemainingSeconds);

            // A translation, picked once the card has been read, replaces the dictated text in place;
            // the user's own words stay, and the program's own rewrite is no word fixed by hand.
            await Task.Delay(3000);
            var translated = await api.TransformTextAsync(dictated, "translate", targetLanguage: "German");
            AppInternals.Call(app, "ApplySuggestion", "translate", null, "German");
            await Wait.Until(() => run.TargetText() == "Note: " + translated && !App.AppState.IsApplyingSuggestion, what: () => "the translation did not replace the text");
            Assert.Equal(translated, App.AppState.ResultPreview);
            Assert.False(await Wait.For(() => App.AppState.WordFixAsk != null, 6), "a rewrite was taken for a word fixed by hand");

            // A template of the account shapes the text the card now holds.
            var email = (await api.FetchModesAsync()).Single(mode => mode.Slug == "email");
            var shaped = await api.TransformTextAsync(translated!, "template", email.Id);
            AppInternals.Call(app, "ApplySuggestion", "template", email.Id, null);
            await Wait.Until(() => run.TargetText() == "Note: " + shaped && !App.AppState.IsApplyingSuggestion, what: () => "the template did not apply");

            // Hovering holds the countdown; leaving it lets the card close when it runs out.
            AppInternals.Call(app, "OnSuggestionBarHover", true);
            App.AppState.SuggestionDismissRemainingSeconds = 1;
            await Task.Delay(1500);
            Assert.True(App.AppState.ShowSuggestions);
            AppInternals.Call(app, "OnSuggestionBarHover", false);
            await Wait.Until(() => !App.AppState.ShowSuggestions, what: () => "the countdown did not close the card");
            Assert.Equal("", App.AppState.ResultPreview);
        }
        finally
        {
            App.AppState.IsAuthenticated = false;
            App.AppState.SubscriptionTier = null;
            App.AppState.LearnWordsFromFixes = false;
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

            // A rewrite of dictation that itself asks something is the user's text, not the model asking.
            Assert.Equal("Could you send it.", await CleanupService.Shared.TransformAsync("could you send it", "improve", null, "en", settings));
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
