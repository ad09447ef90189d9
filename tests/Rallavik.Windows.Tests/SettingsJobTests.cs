using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using Rallavik.Windows.Views;
using SharpHook.Native;
using Xunit;

namespace Rallavik.Windows.Tests;

[Collection(SerialJobs.Name)]
public class SettingsJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private static T Control<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().First(match);

    private static T Labelled<T>(Window window, string start) where T : ContentControl =>
        Control<T>(window, c => c.Content is string text && text.StartsWith(start));

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void ShortcutCapturedInSettingsIsKeptAndTakesEffectAtOnce()
    {
        var hotkeys = new HotkeyManager(action => action());
        var window = new SettingsWindow(hotkeys);
        var changed = 0;
        EventHandler count = (_, _) => changed++;
        ShortcutStore.Shared.Changed += count;
        try
        {
            var button = Labelled<Button>(window, "Ctrl+Shift+Space");
            Click(button);
            hotkeys.OnKeyDown(KeyCode.VcLeftControl, false);
            hotkeys.OnKeyDown(KeyCode.VcLeftAlt, false);
            hotkeys.OnKeyDown(KeyCode.VcD, false);
            // The app re-registers its hotkeys on this event, so the new one works without a restart.
            Assert.Equal(1, changed);
            Assert.Equal("Ctrl+Alt+D", button.Content);
            SerialJobs.Restart();
            Assert.Equal("Ctrl+Alt+D", ShortcutStore.Shared.Get(ShortcutAction.Paste).Display);

            Click(Labelled<Button>(window, "Reset"));
            Assert.True(ShortcutStore.Shared.IsDefault(ShortcutAction.Paste));
        }
        finally
        {
            ShortcutStore.Shared.Changed -= count;
            ShortcutStore.Shared.Reset(ShortcutAction.Paste);
        }
    }

    [AvaloniaFact]
    public void GeneralControlsChangeWhatTheyNameAndAreKeptAfterRestart()
    {
        var window = new SettingsWindow();
        try
        {
            Labelled<RadioButton>(window, "On this PC").IsChecked = true;
            Control<ComboBox>(window, c => c.Items.Contains("System default")).SelectedIndex = 1;
            Labelled<CheckBox>(window, "Show the welcome guide").IsChecked = false;
            Labelled<CheckBox>(window, "Open Rallavik when you sign in").IsChecked = true;

            SerialJobs.Restart();
            Assert.Equal(EngineSelection.Local, EngineSelectionExtensions.Load());
            Assert.Equal(AudioDevices.InputDevices()[0].Name, AudioInputSelection.Shared.PreferredName);
            Assert.False(Settings.ShowWelcomeOnStartup);
            Assert.True(LaunchAtLogin.IsEnabled);
            // Through the dotnet host the entry has to name the program as well, or it starts nothing.
            var exec = File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "rallavik.desktop"))
                .Single(l => l.StartsWith("Exec="));
            if (Environment.ProcessPath!.EndsWith("dotnet")) Assert.EndsWith(".dll\"", exec);
        }
        finally
        {
            App.AppState.Engine = EngineSelection.Cloud;
            AudioInputSelection.Shared.PreferredName = null;
            Settings.ShowWelcomeOnStartup = true;
            LaunchAtLogin.Set(false);
        }
    }

    [AvaloniaFact]
    public async Task AModelDownloadThatBreaksOffSaysSoInItsRow()
    {
        // The connection drops half-way through the German model's archive.
        await server.PostAsync("/test/models/drop?id=streaming-zipformer-de");
        await ModelManager.Shared.RefreshManifestAsync();
        var window = new SettingsWindow();
        var name = Control<TextBlock>(window, t => t.Text == "Deutsch (streaming)");
        Click(((Grid)((StackPanel)name.Parent!).Parent!).Children.OfType<Button>().Single());
        await Wait.Until(() => Control<TextBlock>(window, t => t.Text?.StartsWith("Download failed") == true) != null);
    }

    [AvaloniaFact]
    public void SyncChoiceOpensUpWhenSigningInWhileSettingsAreOpen()
    {
        var window = new SettingsWindow();
        var sync = Labelled<CheckBox>(window, "Also send on-device dictations");
        Assert.False(sync.IsEnabled);
        App.AppState.IsAuthenticated = true;
        try
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(sync.IsEnabled);
        }
        finally
        {
            App.AppState.IsAuthenticated = false;
        }
    }

    [AvaloniaFact]
    public void TrayItemsChangeWhatTheyName()
    {
        var state = new AppState();
        var tray = new TrayIconService();
        tray.Initialize(state);
        var quit = 0;
        tray.QuitRequested += (_, _) => quit++;
        void Pick(string header) => ((INativeMenuItemExporterEventsImplBridge)SerialJobs.TrayItem(header)).RaiseClicked();
        try
        {
            Pick("Recognise on this PC");
            Assert.Equal(EngineSelection.Local, state.Engine);
            Dispatcher.UIThread.RunJobs();
            Assert.True(SerialJobs.TrayItem("Recognise on this PC").IsChecked);

            var compact = state.ResultAnchorEnabled;
            Pick("Compact countdown");
            Assert.Equal(!compact, state.ResultAnchorEnabled);
            SerialJobs.Restart();
            Assert.Equal(!compact, Settings.GetBool("ResultAnchorEnabled", true));

            Pick("Quit");
            Assert.Equal(1, quit);
        }
        finally
        {
            state.Engine = EngineSelection.Cloud;
            state.ResultAnchorEnabled = true;
        }
    }

    [AvaloniaFact]
    public void FloaterMenusPickTheLanguageAndTheMicrophone()
    {
        var state = new AppState { Engine = EngineSelection.Cloud };
        var chip = new Button();
        var window = new Window { Content = chip };
        window.Show();
        LanguageOption? asked = null;
        state.LanguageRequested += (_, language) => asked = language;
        try
        {
            var languages = FloaterMenus.ShowLanguageMenu(chip, state);
            languages.Items.OfType<MenuItem>().Single(i => i.Header as string == "French")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.Equal("fra", asked?.Code);
            languages.Hide();

            var microphone = AudioDevices.InputDevices()[0].Name;
            var microphones = FloaterMenus.ShowMicrophoneMenu(chip, state);
            microphones.Items.OfType<MenuItem>().Single(i => i.Header as string == microphone)
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.Equal(microphone, AudioInputSelection.Shared.PreferredName);
            microphones.Hide();
        }
        finally
        {
            AudioInputSelection.Shared.PreferredName = null;
            window.Close();
        }
    }
}
