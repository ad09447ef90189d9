namespace Rallavik.Windows.ViewModels;

/// <summary>Where a meeting recording stands. A finished, uploaded meeting is <see cref="Saved"/>.</summary>
public enum MeetingPhase
{
    Idle,
    Setup,
    Starting,
    Recording,
    Paused,
    Ending,
    Uploading,
    Saved,
    Failed
}

/// <summary>The meeting's phone line. Member 0 is the line that is not open.</summary>
public enum BridgePhase
{
    Off,
    Connecting,
    Live,
    Failed
}

/// <summary>Where a phone call stands. Member 0 is no call at all.</summary>
public enum CallPhase
{
    Idle,
    Picking,
    Dialing,
    Live,
    Hanging,
    Ended,
    Failed
}
