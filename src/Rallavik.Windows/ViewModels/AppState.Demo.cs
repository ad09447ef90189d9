/*
 * Formats the demo countdown and handles demo expiry, keeps a short rolling list of audio levels,
 * and signals when the floating window should be shown or hidden. It also holds the commands for
 * signing in, upgrading, choosing an engine and closing prompts. Most commands that close a prompt
 * clear its flag first and then ask for the floater to be hidden. Sign-in goes through an
 * AuthService created for each attempt and stores the result on this state.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Rallavik.Windows.Services;

namespace Rallavik.Windows.ViewModels;

public partial class AppState
{
    /// <summary>
    /// The demo's countdown, as "2:30".
    /// </summary>
    public string DemoTimeFormatted
    {
        get
        {
            // For example, 150 seconds gives 2 minutes and 30 seconds, shown as "2:30". The
            // seconds are padded to two digits.
            var minutes = DemoSecondsRemaining / 60;
            var seconds = DemoSecondsRemaining % 60;
            return $"{minutes}:{seconds:D2}";
        }
    }

    partial void OnDemoSecondsRemainingChanged(int value) => OnPropertyChanged(nameof(DemoTimeFormatted));

    /// <summary>
    /// Called when the trial expires.
    /// </summary>
    public void HandleDemoExpired()
    {
        // Leaves demo mode and zeroes the countdown before showing the expired prompt, then
        // reports usage to InstallIdService.
        IsDemoMode = false;
        DemoSecondsRemaining = 0;
        ShowDemoExpired = true;
        InstallIdService.Shared.UpdateLocalUsage(300);
    }

    // ------------------------------------------------------------------ audio levels
    public void AddAudioLevel(float level)
    {
        AudioLevels.Add(level);
        // Keeps only the 14 most recent levels by removing the oldest entry from the front.
        if (AudioLevels.Count > 14)
        {
            AudioLevels.RemoveAt(0);
        }
    }

    // ------------------------------------------------------------------ window visibility
    /// <summary>Raised when the floating window should be shown.</summary>
    public event EventHandler? FloaterShowRequested;

    /// <summary>Raised when the floating window should be hidden.</summary>
    public event EventHandler? FloaterHideRequested;

    public void ShowFloater() => FloaterShowRequested?.Invoke(this, EventArgs.Empty);

    public void HideFloater() => FloaterHideRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? TryDemoRequested;

    // ------------------------------------------------------------------ navigation
    [RelayCommand]
    private async Task SignInWithGitHub()
    {
        // Closes the prompt and hides the floater before the sign-in flow begins.
        ShowLoginPrompt = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
        await SignInAsync("github");
    }

    [RelayCommand]
    private async Task SignInWithGoogle()
    {
        ShowLoginPrompt = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
        await SignInAsync("google");
    }

    private async Task SignInAsync(string provider)
    {
        // A new AuthService is created for each attempt and disposed when the method returns.
        using var authService = new AuthService();
        var result = await authService.SignInAsync(provider);

        if (result.Success)
        {
            AuthToken = result.Token;
            UserEmail = result.Email;
            IsAuthenticated = true;
            // The session is marked as signed in even with an empty token, but only a non-empty
            // token is saved to TokenStorage.
            if (!string.IsNullOrEmpty(result.Token))
            {
                TokenStorage.SaveToken(result.Token);
            }
            Console.WriteLine("[AppState] Signed in as " + result.Email);
        }
        else
        {
            // A failed sign-in is only logged; the auth state stays as it was.
            Console.WriteLine("[AppState] Sign in failed: " + result.Error);
        }
    }

    [RelayCommand]
    private void DismissLogin()
    {
        ShowLoginPrompt = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void OpenUpgrade()
    {
        OpenUrl(Config.WebUrl + "/dashboard/settings");
        ShowLimitReached = false;
        // Clears the stored limit month, so IsDictationLimitReached reads false until the limit is
        // noted again.
        ClearDictationLimit();
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so the commands that call this still go on to
            // clear their prompts.
            Console.WriteLine("[AppState] Failed to open URL: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ engine
    public event EventHandler? LocalEngineChosen;
    public event EventHandler? ModelMissingDownloadRequested;

    [RelayCommand]
    private void DownloadMissingModel()
    {
        ModelMissingDownloadRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void UseCloudForNow()
    {
        // Setting Engine saves the choice through OnEngineChanged.
        Engine = EngineSelection.Cloud;
        ShowModelMissing = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DismissModelMissing()
    {
        ShowModelMissing = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void UseLocalEngine()
    {
        // Clears all three blocking prompts, then hides the floater, and raises LocalEngineChosen
        // last, once the state is settled.
        Engine = EngineSelection.Local;
        ShowDemoExpired = false;
        ShowLimitReached = false;
        ShowLoginPrompt = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
        LocalEngineChosen?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DismissLimit()
    {
        ShowLimitReached = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DismissDemoExpired()
    {
        ShowDemoExpired = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void TryDemo()
    {
        ShowLoginPrompt = false;
        TryDemoRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task SignInFromDemoExpired(string provider)
    {
        // Closes the expired prompt before starting the same sign-in flow the login prompt uses.
        ShowDemoExpired = false;
        FloaterHideRequested?.Invoke(this, EventArgs.Empty);
        await SignInAsync(provider);
    }

    [ObservableProperty]
    private bool _showSettings;

    [RelayCommand]
    private void ToggleSettings()
    {
        ShowSettings = !ShowSettings;
    }
}
