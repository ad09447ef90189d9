// TEMPORARY — deleted at merge, the real types come from other branches.
// Minimal declarations of types other helpers write at the same time, only so the UI layer
// (AppState, the views, SettingsWindow, TrayIconService, ApiService) compiles and its XAML is
// checked on this branch. Nothing here is meant to work.

using Avalonia;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using Rallavik.Windows.Services.Voice;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows
{
    public partial class App : Application
    {
        public static AppState AppState { get; } = new();
        public override void Initialize() => AvaloniaXamlLoader.Load(this);
        public static void OpenWebSettings() { }
    }
}

namespace Rallavik.Windows.Services.Voice
{
    public class RegistrationReply
    {
        public string DeviceId { get; init; } = "";
        public PresenceGrant? Presence { get; init; }
        public bool ReceiveCalls { get; init; }
    }

    public enum VoiceRegistrationError { MalformedReply }

    public class VoiceRegistrationException(VoiceRegistrationError error, string? detail = null, int? status = null)
        : Exception(detail ?? error.ToString())
    {
        public int? Status { get; } = status;
    }

    public static class VoiceRegistrations
    {
        public static string DevicePath(string deviceId) => "/api/voice/v1/registrations/" + deviceId;
        public static string ReceiveCallsBody(bool receiveCalls) => "{}";
        public static VoiceRegistrationException ErrorFor(int? httpStatus, string? body, string? transportError) =>
            new(VoiceRegistrationError.MalformedReply, body ?? transportError, httpStatus);
        public static RegistrationReply? ParseReply(string json, out string? problem) { problem = null; return new RegistrationReply(); }
    }
}

namespace Rallavik.Windows.Services
{
    public class WordFix
    {
        public string Word { get; init; } = "";
        public string HeardAs { get; init; } = "";
    }

    public record CustomWord(string Word, IReadOnlyList<string> HeardAs);

    public class CustomWordsStore
    {
        public static CustomWordsStore Shared { get; } = new();
        public event EventHandler? Changed;
        public IReadOnlyList<CustomWord> Words { get; } = [];
        public string? SyncError => null;
        public void Add(string word, string heardAs) => Changed?.Invoke(this, EventArgs.Empty);
        public void Remove(CustomWord entry) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public enum ShortcutAction { Paste, Stream }

    public class KeyShortcut
    {
        public string Display => "Ctrl+Shift+Space";
    }

    public class ShortcutStore
    {
        public static ShortcutStore Shared { get; } = new();
        public event EventHandler? Changed;
        public KeyShortcut Get(ShortcutAction action) => new();
        public bool IsDefault(ShortcutAction action) => true;
        public ShortcutAction? Conflict(KeyShortcut shortcut, ShortcutAction forAction) => null;
        public void Set(KeyShortcut shortcut, ShortcutAction action) => Changed?.Invoke(this, EventArgs.Empty);
        public void Reset(ShortcutAction action) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public static class ShortcutActions
    {
        public static string Title(ShortcutAction action) => action.ToString();
        public static string ShortTitle(ShortcutAction action) => action.ToString();
    }

    public class HotkeyManager
    {
        public void BeginCapture(Action<KeyShortcut?> onCaptured) => onCaptured(null);
        public void CancelCapture() { }
    }

    public class ModelDescriptor
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public IReadOnlyList<string> Languages { get; init; } = [];
        public string LanguagesLabel { get; init; } = "";
        public string SizeLabel { get; init; } = "";
        public string License { get; init; } = "";
        public string Attribution { get; init; } = "";
        public string DownloadHost { get; init; } = "";
        public string? Source { get; init; }
        public bool IsThirdParty { get; init; }
    }

    public class ModelManager
    {
        public static ModelManager Shared { get; } = new();
        public event EventHandler? CatalogChanged;
        public event EventHandler? InstalledChanged;
        public event EventHandler<(string Id, double Progress)>? ProgressChanged;
        public IReadOnlyList<ModelDescriptor> Catalog { get; } = [];
        public string Root => "";
        public ModelDescriptor? ModelForLanguage(string? languageCode) => null;
        public bool IsInstalled(string modelId) => false;
        public bool IsDownloading(string modelId) => false;
        public double Progress(string modelId) => 0;
        public void Remove(string modelId) => InstalledChanged?.Invoke(this, EventArgs.Empty);
        public Task DownloadAsync(ModelDescriptor model, CancellationToken ct = default)
        {
            ProgressChanged?.Invoke(this, (model.Id, 1));
            return Task.CompletedTask;
        }
        public Task RefreshManifestAsync(CancellationToken ct = default)
        {
            CatalogChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }

    public enum CleanupRoute { Disabled, Rallavik, OwnKey }

    public static class CleanupPolicy
    {
        public static CleanupRoute Route(bool demoMode, bool authenticated, bool paidPlan, bool isLocal,
            bool cleanupModelReady, bool allowLocalAutomatically) => CleanupRoute.Disabled;
    }

    public enum CleanupProvider { Anthropic, OpenAI, XAI, Google }

    public record CleanupModel(string Id, string Name, string Tier);

    public sealed class CleanupSettings : ObservableObject
    {
        public static CleanupSettings Shared { get; } = new();
        public bool IsEnabled { get; set; }
        public bool IsReady => false;
        public CleanupProvider Provider { get; set; }
        public string Model { get; set; } = "";
        public bool HasApiKey => false;
        public string? ApiKey => null;
        public void SetApiKey(string value) { }
    }

    public static class CleanupProviders
    {
        public static string Title(CleanupProvider provider) => provider.ToString();
        public static IReadOnlyList<CleanupModel> Models(CleanupProvider provider) => [];
        public static string DefaultModel(CleanupProvider provider) => "";
        public static string KeyHint(CleanupProvider provider) => "";
    }

    public sealed class CleanupService
    {
        public static CleanupService Shared { get; } = new();
        public Task<string> TestAsync(CleanupProvider provider, string model, string apiKey) => Task.FromResult("");
    }

    public class Ringtone
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
    }

    public static class Ringtones
    {
        public static string ChosenId { get; set; } = "";
        public static IReadOnlyList<Ringtone> App { get; } = [];
        public static IReadOnlyList<Ringtone> System { get; } = [];
    }

    public class RingtonePreview
    {
        public event EventHandler? Changed;
        public string? PlayingId { get; private set; }
        public void Play(string id) { PlayingId = id; Changed?.Invoke(this, EventArgs.Empty); }
        public void Stop() { PlayingId = null; Changed?.Invoke(this, EventArgs.Empty); }
    }

    public record AudioInputDevice(string Name);

    public static class AudioDevices
    {
        public static IReadOnlyList<AudioInputDevice> InputDevices() => [];
    }

    public class AudioInputSelection
    {
        public static AudioInputSelection Shared { get; } = new();
        public string? PreferredName { get; set; }
        public string ShortName => PreferredName ?? "Default";
    }

    public class InstallIdService
    {
        public static InstallIdService Shared { get; } = new();
        public void UpdateLocalUsage(int totalUsedSeconds) { }
    }

    public class AuthResult
    {
        public bool Success { get; init; }
        public string? Token { get; init; }
        public string? Email { get; init; }
        public string? Error { get; init; }
    }

    public sealed class AuthService : IDisposable
    {
        public Task<AuthResult> SignInAsync(string provider) => Task.FromResult(new AuthResult { Error = "stand-in" });
        public void Dispose() { }
    }

    public static class TokenStorage
    {
        public static void SaveToken(string token) { }
    }

    public static class LanguageNames
    {
        public static IReadOnlyList<LanguageOption> All => AppState.TranscriptionLanguages;
        public static string Name(string code) => code;
    }
}
