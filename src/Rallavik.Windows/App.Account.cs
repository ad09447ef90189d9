using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.Views;

namespace Rallavik.Windows;

/// <summary>The account's settings, the welcome guide, the settings window, and quitting.</summary>
public partial class App
{
    /// <summary>Asks the account for its settings and plan, and takes them over without echoing them back.</summary>
    private async Task LoadUserSettingsAsync()
    {
        if (_apiService is not ApiService api) return;
        try
        {
            var settings = await api.FetchUserSettingsAsync();
            var tier = await api.FetchSubscriptionTierAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _isSyncingFromBackend = true;
                try
                {
                    if (settings != null)
                    {
                        AppState.FilterFillerWords = settings.FilterFillerWords;
                        AppState.CleanRumbles = settings.CleanRumbles;
                        AppState.StructuredOutputModeId = settings.StructuredOutputModeId;
                    }
                    AppState.SubscriptionTier = tier;
                }
                finally
                {
                    _isSyncingFromBackend = false;
                }
            });
            Console.WriteLine($"[App] Account settings loaded (plan: {tier ?? "unknown"})");
            await ReloadModesAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[App] Account settings could not be loaded: " + ex.Message);
        }
    }

    /// <summary>Sends a change made on this PC to the account, and to the open transcription socket.</summary>
    private async Task SyncUserSettingsAsync()
    {
        if (_isSyncingFromBackend || !AppState.IsAuthenticated || _apiService is not ApiService api) return;
        var filler = AppState.FilterFillerWords;
        var rumbles = AppState.CleanRumbles;
        var mode = AppState.StructuredOutputModeId;
        try
        {
            await api.UpdateUserSettingsAsync(filler, rumbles, mode);
            if (_transcriptionService != null) await _transcriptionService.UpdateSettingsAsync(filler, rumbles);
            Console.WriteLine("[App] Account settings saved");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[App] Account settings could not be saved: " + ex.Message);
        }
    }

    private void ShowOnboardingIfNeeded()
    {
        // Test and preview starts drive the floater themselves; a guide on top would be in the way.
        var driven = Program.Args.Any(arg => arg is "--floater-preview" or "--meeting-test" or "--meeting-file-test"
            or "--wordfix-test" or "--local-engine-wav" or "--settings");
        if (Settings.ShowWelcomeOnStartup && !driven) ShowOnboarding();
    }

    private void ShowOnboarding()
    {
        if (_onboardingWindow != null)
        {
            _onboardingWindow.Activate();
            return;
        }
        _onboardingWindow = new OnboardingWindow();
        _onboardingWindow.Closed += (_, _) => _onboardingWindow = null;
        _onboardingWindow.Show();
        Console.WriteLine("[App] Welcome guide shown");
    }

    private void OpenSettings(SettingsTab tab)
    {
        SettingsWindowController.Show(tab, _hotkeyManager!);
    }

    /// <summary>"--settings [tab]" opens the settings window at the start, on the tab named.</summary>
    private void OpenSettingsIfRequested()
    {
        var index = Array.IndexOf(Program.Args, "--settings");
        if (index < 0) return;
        var tab = index + 1 < Program.Args.Length && Enum.TryParse<SettingsTab>(Program.Args[index + 1], true, out var named)
            ? named
            : SettingsTab.General;
        OpenSettings(tab);
    }

    /// <summary>The account's own settings page on the website.</summary>
    internal static void OpenWebSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Config.WebUrl + "/dashboard/settings") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Console.WriteLine("[App] Could not open the settings page: " + ex.Message);
        }
    }

    private void Shutdown()
    {
        Console.WriteLine("[App] Quitting");
        _updateCheckTimer?.Dispose();
        _meetingDetector?.Dispose();
        _voiceClient?.Teardown();
        _trayIcon?.Dispose();
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
