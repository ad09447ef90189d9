namespace Rallavik.Windows.Services;

/// <summary>What releasing the dictation hotkey means (see <see cref="HoldToTalk.Released"/>).</summary>
public enum HoldRelease
{
    Nothing,
    Stop,
    HandsFree
}
