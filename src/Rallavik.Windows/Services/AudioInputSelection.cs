using NAudio.CoreAudioApi;

namespace Rallavik.Windows.Services;

/// <summary>
/// Which microphone dictation and meetings record from: the one the user picked by name, kept in the
/// settings, or the system default when none is picked or the picked one is not plugged in.
/// </summary>
public sealed class AudioInputSelection
{
    private const string SettingKey = "PreferredMicrophone";

    // WinMM's device number for "whatever the system default input is".
    private const int SystemDefault = -1;

    public static AudioInputSelection Shared { get; } = new();

    /// <summary>Raised when the user picks another microphone, so an open capture can move to it.</summary>
    public event EventHandler? Changed;

    /// <summary>The microphone the user picked, or null for the system default.</summary>
    public string? PreferredName
    {
        get => Settings.GetString(SettingKey);
        set
        {
            if (value == PreferredName) return;
            Settings.SetString(SettingKey, value);
            Console.WriteLine($"[AudioInputSelection] Microphone is now {value ?? "the system default"}");
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The device number a capture opens: the picked microphone while it is present, else the default.</summary>
    public int ResolvedDeviceNumber =>
        PreferredName is { } name && AudioDevices.InputDevices().FirstOrDefault(d => d.Name == name) is { } device
            ? device.Number
            : SystemDefault;

    /// <summary>The name of the microphone a capture opened now would record from.</summary>
    public string CurrentName
    {
        get
        {
            var number = ResolvedDeviceNumber;
            if (number != SystemDefault) return PreferredName!;
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                return device.FriendlyName;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AudioInputSelection] Reading the default microphone failed: {ex.Message}");
                return "System default";
            }
        }
    }

    /// <summary>
    /// <see cref="CurrentName"/> short enough for the microphone chip: Windows names a microphone
    /// "Microphone (the hardware)", and the part in brackets is what tells two apart. WinMM cuts
    /// names at 31 characters, so the closing bracket may be missing.
    /// </summary>
    public string ShortName
    {
        get
        {
            var name = CurrentName;
            var open = name.IndexOf('(');
            var close = name.LastIndexOf(')');
            if (close < open) close = name.Length;
            if (open >= 0 && close > open + 1) name = name[(open + 1)..close].Trim();
            return name.Length > 24 ? name[..23].TrimEnd() + "…" : name;
        }
    }
}
