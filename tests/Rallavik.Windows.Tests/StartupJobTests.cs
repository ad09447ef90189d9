using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using SharpHook.Native;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// Tests that change the program's one set of settings, shortcuts and single-instance lock run by
/// themselves, so that no other test sees their values half-way.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class SerialJobs
{
    public const string Name = "Jobs on the program's own settings";

    /// <summary>Forgets the settings read so far, as a new start of the program would, so the next
    /// read comes from the file on disk.</summary>
    public static void Restart()
    {
        var type = typeof(Settings);
        lock (type.GetField("Gate", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            type.GetField("_values", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }

    /// <summary>The tray menu's item whose header starts with the text given.</summary>
    public static NativeMenuItem TrayItem(string header) =>
        TrayIcon.GetIcons(Application.Current!)!.Last().Menu!.Items.OfType<NativeMenuItem>()
            .Single(i => i.Header?.StartsWith(header) == true);
}

[Collection(SerialJobs.Name)]
public class StartupJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public void SecondStartFromAnotherSessionBringsTheFirstForwardAndExits()
    {
        // The pipe lives in the temporary folder; the run's own keeps it from other runs.
        using var run = new ProgramRun();
        var before = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(run.Folder, "tmp"));
        using var activated = new ManualResetEventSlim();
        Assert.True(SingleInstanceService.TryAcquire(out _));
        try
        {
            SingleInstanceService.ListenForActivation(activated.Set);
            // setsid: a second start from another terminal is in another Unix session.
            var start = run.StartInfo("Rallavik.Windows.dll");
            start.ArgumentList.Insert(0, start.FileName);
            start.FileName = "setsid";
            using var second = Process.Start(start)!;
            var exited = second.WaitForExit(15000);
            if (!exited) second.Kill(entireProcessTree: true);
            Assert.True(exited, "the second start kept running");
            Assert.Contains("Asked the running instance to come forward", second.StandardOutput.ReadToEnd());
            Assert.True(activated.Wait(5000));
            // The listener has opened its next pipe in the test's folder by now.
            Thread.Sleep(300);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", before);
            SingleInstanceService.Release();
        }
    }

    [AvaloniaFact]
    public void WelcomeGuideStaysOffOnceUntickedAndShowsTheShortcutsAsSetNow()
    {
        var guide = new OnboardingWindow();
        guide.Show();
        var showAtStart = guide.FindControl<CheckBox>("ShowAtStart")!;
        Assert.True(showAtStart.IsChecked);
        showAtStart.IsChecked = false;
        SerialJobs.Restart();
        Assert.False(Settings.ShowWelcomeOnStartup);

        // The tray brings the same guide forward later: it shows what the settings say by then.
        var f8 = new KeyShortcut(KeyCode.VcF8, HotkeyModifiers.Control);
        ShortcutStore.Shared.Set(f8, ShortcutAction.Paste);
        Settings.ShowWelcomeOnStartup = true;
        try
        {
            guide.Activate();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Ctrl+F8", guide.FindControl<TextBlock>("PasteKeys")!.Text);
            Assert.True(showAtStart.IsChecked);
        }
        finally
        {
            ShortcutStore.Shared.Reset(ShortcutAction.Paste);
            guide.Close();
        }
    }

    [AvaloniaFact]
    public void TrayShowsTheSignedInEmailAndClearsItOnSignOut()
    {
        var state = new AppState();
        new TrayIconService().Initialize(state);
        state.UserEmail = "ada@github.test";
        state.IsAuthenticated = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(SerialJobs.TrayItem("ada@github.test").IsVisible);
        Assert.True(SerialJobs.TrayItem("Sign out").IsVisible);
        Assert.False(SerialJobs.TrayItem("Sign in").IsVisible);

        state.IsAuthenticated = false;
        state.UserEmail = null;
        Dispatcher.UIThread.RunJobs();
        Assert.True(SerialJobs.TrayItem("Not signed in").IsVisible);
        Assert.False(SerialJobs.TrayItem("Sign out").IsVisible);
    }

    [AvaloniaFact]
    public async Task NewerVersionOnTheStandInShowsTheTrayNotice()
    {
        var tray = new TrayIconService();
        tray.Initialize(new AppState());
        Assert.False(SerialJobs.TrayItem("Update available").IsVisible);

        await server.PostAsync("/test/update?version=9.9.9");
        try
        {
            // The check the program makes at its start.
            var app = new App();
            AppInternals.Set(app, "_trayIcon", tray);
            await (Task)AppInternals.Call(app, "CheckForUpdatesAsync", true)!;
            await Wait.Until(() => SerialJobs.TrayItem("Update available: v9.9.9").IsVisible);
        }
        finally
        {
            await server.PostAsync($"/test/update?version={Config.Version}");
        }
    }

    [Fact]
    public async Task DesignPreviewsShowTheCardTheyName()
    {
        foreach (var (name, card) in new[] { ("incoming", "IncomingCallCard"), ("limit", "LimitReachedView"), ("wordfix", "WordFixAskCard") })
        {
            using var run = new ProgramRun();
            run.Start("--floater-preview", name);
            await Wait.Until(() => ProgramRun.Log().Contains("[FloatingWindow] Showing " + card), 30);
        }
    }
}
