namespace Rallavik.Windows.Services;

/// <summary>
/// A recognizer the microphone feeds while the user dictates: the cloud's
/// <see cref="TranscriptionService"/> or the on-device <see cref="LocalStreamingEngine"/>.
/// The app only hands audio to whichever one is recording; everything else it asks of them
/// through their own types.
/// </summary>
public interface IDictationEngine
{
    /// <summary>One chunk of 16 kHz mono float32 samples, as <see cref="AudioRecorder"/> raises them.</summary>
    Task SendAudioAsync(byte[] audioData);
}

/// <summary>
/// The running transcription an engine reports: everything recognized so far, and whether it ends on
/// a committed segment (one the engine will not revise any more) rather than on text still changing.
/// </summary>
public sealed record DictationPartial(string Text, bool IsCommitted);
