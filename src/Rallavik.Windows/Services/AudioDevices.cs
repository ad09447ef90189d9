using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Rallavik.Windows.Services;

/// <summary>A microphone as WinMM numbers it, which is the number a capture is opened with.</summary>
public sealed record AudioInputDevice(int Number, string Name);

/// <summary>The machine's audio devices, as far as the pickers and the meeting recorder need them.</summary>
public static class AudioDevices
{
    /// <summary>The microphones in WinMM order; empty when none can be listed.</summary>
    public static IReadOnlyList<AudioInputDevice> InputDevices()
    {
        var devices = new List<AudioInputDevice>();
        try
        {
            for (var number = 0; number < WaveInEvent.DeviceCount; number++)
                devices.Add(new AudioInputDevice(number, WaveInEvent.GetCapabilities(number).ProductName));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AudioDevices] Listing microphones failed: {ex.Message}");
        }
        return devices;
    }

    /// <summary>
    /// A note for the meeting pill when the others may be recorded badly, or null. A Bluetooth headset
    /// switches to its hands-free profile while its microphone is open, and that profile carries the
    /// playback at telephone quality, which is what the system track then records.
    /// </summary>
    public static string? MeetingAudioHint()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var output = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var name = output.FriendlyName;
            if (name.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase))
                return $"The others play through {name}. In its hands-free mode they are recorded at telephone quality; headphones on a cable or the speakers sound better.";
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AudioDevices] Reading the playback device failed: {ex.Message}");
            return null;
        }
    }
}
