namespace Rallavik.Windows.Services;

/// <summary>Reads one text field of another application, the one a dictation went into.</summary>
public interface ITextFieldReader : IDisposable
{
    string Description { get; }
    string? ReadText(int maxLength);
    int? CaretOffset(int maxLength);
}
