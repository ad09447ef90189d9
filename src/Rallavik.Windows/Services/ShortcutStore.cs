using SharpHook.Native;

namespace Rallavik.Windows.Services;

/// <summary>What a dictation shortcut starts: pasting the result at the end, or typing it live.</summary>
public enum ShortcutAction
{
    Paste,
    Stream,
}

/// <summary>The names of the shortcut actions, as the settings window shows them.</summary>
public static class ShortcutActions
{
    public static string Title(ShortcutAction action) => action switch
    {
        ShortcutAction.Stream => "Dictate and type as you speak",
        _ => "Dictate and paste when done",
    };

    /// <summary>The short name for "Used by ...", which has to fit on the shortcut button.</summary>
    public static string ShortTitle(ShortcutAction action) => action switch
    {
        ShortcutAction.Stream => "Stream",
        _ => "Paste",
    };
}

/// <summary>
/// The user's shortcut for each action, with a default for each, kept in <see cref="Settings"/>.
/// The hotkey manager and the tray menu listen to <see cref="Changed"/> to follow a change.
/// </summary>
public sealed class ShortcutStore
{
    public static ShortcutStore Shared { get; } = new();

    public event EventHandler? Changed;

    private static KeyShortcut DefaultFor(ShortcutAction action) => action switch
    {
        ShortcutAction.Stream => new KeyShortcut(KeyCode.VcSpace, HotkeyModifiers.Control | HotkeyModifiers.Alt),
        _ => new KeyShortcut(KeyCode.VcSpace, HotkeyModifiers.Control | HotkeyModifiers.Shift),
    };

    private static string Key(ShortcutAction action) => "Shortcut." + action;

    public KeyShortcut Get(ShortcutAction action) =>
        KeyShortcut.Parse(Settings.GetString(Key(action))) ?? DefaultFor(action);

    public bool IsDefault(ShortcutAction action) => Get(action) == DefaultFor(action);

    /// <summary>The other action that already uses this shortcut, if any.</summary>
    public ShortcutAction? Conflict(KeyShortcut shortcut, ShortcutAction forAction)
    {
        foreach (var action in Enum.GetValues<ShortcutAction>())
            if (action != forAction && Get(action) == shortcut) return action;
        return null;
    }

    public void Set(KeyShortcut shortcut, ShortcutAction action)
    {
        if (Get(action) == shortcut) return;
        // The default is stored as no value, so a later change of the default reaches this user too.
        Settings.SetString(Key(action), shortcut == DefaultFor(action) ? null : shortcut.ToString());
        Console.WriteLine($"[ShortcutStore] {action} is now {shortcut.Display}");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Reset(ShortcutAction action) => Set(DefaultFor(action), action);
}
