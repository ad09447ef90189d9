namespace Rallavik.Windows.Services;

/// <summary>
/// Notices when the cloud leaves speech unanswered. The microphone level says when the person
/// is speaking; every message from the server counts as an answer. Speech that has gone four
/// seconds without any answer means the connection has stalled.
/// </summary>
public sealed class CloudStallWatch
{
    /// <summary>The level (0..1, from -40 dB to 0 dB) above which the microphone hears speech.</summary>
    public const float SpeechLevel = 0.3f;

    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(4);

    private DateTime? _unansweredSince;

    /// <summary>Whether any speech was heard since the last reset.</summary>
    public bool HeardSpeech { get; private set; }

    public void Level(float level, DateTime now)
    {
        if (level < SpeechLevel) return;
        HeardSpeech = true;
        _unansweredSince ??= now;
    }

    public void ServerMessage() => _unansweredSince = null;

    public bool IsStalled(DateTime now) => _unansweredSince is { } since && now - since >= Patience;

    public void Reset()
    {
        _unansweredSince = null;
        HeardSpeech = false;
    }
}
