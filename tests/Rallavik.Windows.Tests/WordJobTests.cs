using System.Runtime.Loader;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Rallavik.Windows.Services;
using Rallavik.Windows.Views;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// The word-fix jobs past finding the fix: the ask card's life in the floater, the word reaching
/// the next dictation and the account, and the words kept on this PC being there at the next start.
/// </summary>
public class WordJobTests
{
    [AvaloniaFact]
    public void TheAskCardClosesByItselfUnlessHoveredAndEscapeDismissesIt()
    {
        var app = new App();
        var state = App.AppState;
        AppInternals.Call(app, "InitializeWordFixes");

        AppInternals.Call(app, "OfferWordFix", new WordFix("Olvanne", "all van"), null);
        Assert.Equal(20, state.WordFixAskRemainingSeconds);
        state.WordFixAskRemainingSeconds = 2; // the end of its countdown
        state.NotifyWordFixAskHover(true);
        Pump(TimeSpan.FromSeconds(2.5));
        Assert.NotNull(state.WordFixAsk);

        state.NotifyWordFixAskHover(false);
        Pump(TimeSpan.FromSeconds(3));
        Assert.Null(state.WordFixAsk);

        AppInternals.Call(app, "OfferWordFix", new WordFix("Olvanne", "all van"), null);
        AppInternals.Call(app, "EscapePressed");
        Assert.Null(state.WordFixAsk);
    }

    [AvaloniaFact]
    public void ThePointerOnTheCardsTextHoldsTheCard()
    {
        var state = new ViewModels.AppState();
        var hovering = new List<bool>();
        state.WordFixAskHoverChanged += (_, on) => hovering.Add(on);
        var window = new Window { Content = new WordFixAskCard { DataContext = state }, Width = 480, Height = 60 };
        window.Show();
        state.WordFixAsk = new WordFix("Olvanne", "all van");
        Dispatcher.UIThread.RunJobs();

        var title = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text!.Contains("Olvanne"));
        var point = title.TranslatePoint(new Point(title.Bounds.Width / 2, title.Bounds.Height / 2), window)!.Value;
        window.MouseMove(point, RawInputModifiers.None);
        window.MouseMove(new Point(point.X + 1, point.Y), RawInputModifiers.None);
        Assert.Equal([true], hovering);
    }

    [Fact]
    public void AnAddedWordIsWhatTheNextOnDeviceDictationWrites()
    {
        var path = Path.Combine(Path.GetTempPath(), "rallavik-words-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var store = new CustomWordsStore(path);
            store.Learn("Quarnby", "corn bee");
            Assert.Equal("Ask Quarnby today.", CustomWordReplacer.Apply("Ask corn bee today.", store.Words));
            store.Learn("Olvanne", "all van");
            Assert.Equal("Quarnby met Olvanne.", CustomWordReplacer.Apply("corn-bee met All Van.", store.Words));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task AWordAddedSignedOutGoesToTheAccountAfterSignIn()
    {
        var server = StubServerFixture.Shared;
        var email = "words-" + Guid.NewGuid().ToString("N") + "@github.test";
        var token = await server.TokenForAsync(email);
        var path = Path.Combine(Path.GetTempPath(), "rallavik-words-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var api = new ApiService();
            var state = new ViewModels.AppState();
            var store = new CustomWordsStore(path);
            store.Attach(api, state, () => state.IsAuthenticated);
            store.Add("Quarnby", "corn bee");
            Assert.Empty(await AccountWords(server, email));

            api.SetAuthToken(token);
            state.IsAuthenticated = true;
            await Wait.Until(() => AccountWords(server, email).GetAwaiter().GetResult().SequenceEqual(["Quarnby"]), 10);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void TheWordsKeptOnThisPcAreTheSharedListAtTheNextStart()
    {
        // A fresh copy of the program's assembly, so its shared store starts now, as at a start.
        var file = Path.Combine(Settings.Folder, "custom-words.json");
        File.WriteAllText(file, """[{"word":"Tisshort","heardAs":["this short"]}]""");
        var context = new AssemblyLoadContext("next start", isCollectible: true);
        try
        {
            var store = context.LoadFromAssemblyPath(typeof(CustomWordsStore).Assembly.Location)
                .GetType(typeof(CustomWordsStore).FullName!)!.GetProperty("Shared")!.GetValue(null)!;
            var words = JsonSerializer.Serialize(store.GetType().GetProperty("Words")!.GetValue(store));
            Assert.Equal("""[{"Word":"Tisshort","HeardAs":["this short"]}]""", words);
        }
        finally
        {
            context.Unload();
            File.Delete(file);
        }
    }

    private static async Task<List<string>> AccountWords(StubServerFixture server, string email)
    {
        var account = await server.GetAsync("/test/accounts/" + Uri.EscapeDataString(email));
        return account.GetProperty("extra").TryGetProperty("customWords", out var words)
            ? words.EnumerateArray().Select(w => w.GetProperty("word").GetString()!).ToList()
            : [];
    }

    // Runs the UI thread, its timers included, for a time.
    private static void Pump(TimeSpan time) => Dispatcher.UIThread.MainLoop(new CancellationTokenSource(time).Token);
}
