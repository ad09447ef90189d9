namespace Rallavik.Windows.Services;

/// <summary>Why the cloud transcription could not start or carry on; see <see cref="TranscriptionException"/>.</summary>
public enum TranscriptionErrorType
{
    InvalidUrl,
    ConnectionTimeout,
    NotConnected,
    NotAuthenticated,
    ConnectionFailed,
}
