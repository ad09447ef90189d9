using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using Xunit;
using RecentCall = Rallavik.Windows.Services.ApiService.RecentCall;
using Contact = Rallavik.Windows.Services.ApiService.Contact;

[assembly: AvaloniaTestApplication(typeof(Rallavik.Windows.Tests.ViewTestApp))]

namespace Rallavik.Windows.Tests;

/// <summary>
/// The app's theme and floater styles without the app itself, which would start the tray,
/// the hotkeys and the rest of the program.
/// </summary>
public class ViewTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ViewTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://Rallavik.Windows/"))
        {
            Source = new Uri("avares://Rallavik.Windows/Rallavik.Windows/Views/FloaterStyles.axaml"),
        });
    }
}

public class ViewTests
{
    private static object? Card(FloatingWindow window)
    {
        Dispatcher.UIThread.RunJobs();
        return window.FindControl<ContentControl>("ContentHost")!.Content;
    }

    private static Button ButtonNamed(Control root, string automationName) =>
        root.GetVisualDescendants().OfType<Button>()
            .Single(b => Avalonia.Automation.AutomationProperties.GetName(b) == automationName);

    [AvaloniaFact]
    public void FloaterShowsTheCardForTheState()
    {
        var state = new AppState();
        var window = new FloatingWindow();
        window.SetAppState(state);

        state.ShowLoginPrompt = true;
        Assert.IsType<LoginPromptView>(Card(window));

        // A sign-in prompt outranks a recording; once it is gone the recording shows.
        state.IsRecording = true;
        Assert.IsType<LoginPromptView>(Card(window));
        state.ShowLoginPrompt = false;
        Assert.IsType<ListeningPill>(Card(window));

        state.IsRecording = false;
        state.CallPhase = CallPhase.Live;
        Assert.IsType<CallPill>(Card(window));
        state.CallPhase = CallPhase.Ended;
        Assert.IsType<CallResultCard>(Card(window));
        state.CallPhase = CallPhase.Idle;
        Assert.False(state.CallIsActive);

        state.MeetingPhase = MeetingPhase.Failed;
        Assert.IsType<MeetingResultCard>(Card(window));
    }

    [AvaloniaFact]
    public void StopFinishesTheDictationAndKeepRecordingOnlyClosesTheQuestion()
    {
        var state = new AppState { IsRecording = true };
        var stops = 0;
        state.RecordingStopRequested += (_, _) => stops++;
        var pill = new ListeningPill { DataContext = state };
        new Window { Content = pill }.Show();
        ButtonNamed(pill, "Stop dictation").Command!.Execute(null);
        Assert.Equal(1, stops);

        // "Keep recording" on the meeting-over question must not end (and delete) the meeting.
        var dismissed = 0;
        var asked = 0;
        state.MeetingDismissRequested += (_, _) => dismissed++;
        state.MeetingAskDismissRequested += (_, _) => asked++;
        var meeting = new MeetingPill { DataContext = state };
        new Window { Content = meeting }.Show();
        ButtonNamed(meeting, "Keep recording").Command!.Execute(null);
        Assert.Equal((0, 1), (dismissed, asked));
    }

    [Fact]
    public void AStripKeepsItsTopEdgeWhenTheCardAboveItGrows()
    {
        var work = new PixelRect(0, 0, 1920, 1080);
        // A 200-pixel card over a 44-pixel strip starts 156 pixels higher.
        Assert.Equal(new PixelPoint(100, 344),
            FloaterPlacement.AtStrip(new PixelPoint(100, 500), new PixelSize(340, 200), work, 1));
        // Near the top of the screen it stays inside the working area instead.
        Assert.Equal(new PixelPoint(8, 8),
            FloaterPlacement.AtStrip(new PixelPoint(-50, 60), new PixelSize(340, 200), work, 1));
    }

    [Fact]
    public void AnOpenCallBackOutranksFrequentRecentCalls()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var calls = new List<RecentCall>
        {
            new("+44 7700 900111", true, false, now.AddMinutes(-20), false),
            new("+44 7700 900111", true, false, now.AddHours(-3), false),
            new("+44 7700 900111", true, false, now.AddHours(-5), false),
            new("+44 7700 900222", false, true, now.AddDays(-2), true),
        };
        var contacts = new[] { new Contact("1", "07700900222", "Ben") };

        var ranked = AppState.RankSuggested(calls, contacts, now);

        Assert.Equal(new[] { "Ben", "+44 7700 900111" }, ranked.Select(p => p.Label));
        Assert.Equal(new[] { "Call back", "3 calls · last 20m ago" }, ranked.Select(p => p.Reason));
    }
}
