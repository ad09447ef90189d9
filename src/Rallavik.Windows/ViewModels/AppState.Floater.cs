using CommunityToolkit.Mvvm.ComponentModel;

namespace Rallavik.Windows.ViewModels;

/// <summary>
/// What the floater's cards show that no other part of the state holds.
/// </summary>
public partial class AppState
{
    /// <summary>
    /// The start of the inserted text, on the result card beside the refine buttons.
    /// </summary>
    [ObservableProperty]
    private string _resultPreview = "";

    /// <summary>
    /// How long the recording has run, as "1:05". Audio levels arrive many times a second
    /// while recording, so the clock moves on with them.
    /// </summary>
    public string ElapsedFormatted
    {
        get
        {
            var seconds = RecordingStartTime is { } start
                ? Math.Max(0, (int)(DateTime.UtcNow - start).TotalSeconds)
                : 0;
            return $"{seconds / 60}:{seconds % 60:D2}";
        }
    }

    /// <summary>
    /// The microphone's latest level as a percentage, empty before the first one.
    /// </summary>
    public string CurrentMicLevel =>
        AudioLevels.Count == 0 ? "" : $"Mic {(int)Math.Round(Math.Clamp(AudioLevels[^1], 0f, 1f) * 100)}%";

    /// <summary>
    /// Starting or uploading: the meeting card waits rather than offering to close.
    /// </summary>
    public bool MeetingIsBusy => MeetingPhase is MeetingPhase.Starting or MeetingPhase.Uploading;

    public string MeetingResultTitle => MeetingPhase switch
    {
        MeetingPhase.Starting => "Starting the recording…",
        MeetingPhase.Uploading => "Saving the meeting…",
        MeetingPhase.Saved => "Meeting saved",
        MeetingPhase.Failed => "Meeting not saved",
        _ => MeetingLabel,
    };

    public string MeetingResultBody => MeetingPhase switch
    {
        MeetingPhase.Saved => MeetingSavedText,
        MeetingPhase.Failed => MeetingMessage ?? "",
        _ => "",
    };

    partial void OnRecordingStartTimeChanged(DateTime? value) => OnPropertyChanged(nameof(ElapsedFormatted));

    partial void OnMeetingMessageChanged(string? value) => OnPropertyChanged(nameof(MeetingResultBody));

    private void OnAudioLevelsChanged()
    {
        OnPropertyChanged(nameof(CurrentMicLevel));
        OnPropertyChanged(nameof(ElapsedFormatted));
    }
}
