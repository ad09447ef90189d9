namespace Rallavik.Windows.ViewModels;

/// <summary>How a dictation reaches the other application: pasted at the end, or typed live.</summary>
public enum InputMode
{
    Paste,
    Streaming
}
