using SharpHook.Native;

namespace Rallavik.Windows.Services;

/// <summary>The modifier keys a shortcut needs held; left and right keys count alike.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Control = 1,
    Shift = 2,
    Alt = 4,
    Win = 8,
}

/// <summary>
/// One key with the modifiers held with it. A record, so that two shortcuts for the same
/// combination compare equal, which is what the conflict check in <see cref="ShortcutStore"/> needs.
/// </summary>
public sealed record KeyShortcut(KeyCode Key, HotkeyModifiers Modifiers)
{
    /// <summary>As the settings window and the tray menu show it, e.g. "Ctrl+Shift+Space".</summary>
    public string Display
    {
        get
        {
            var parts = new List<string>();
            if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
            var key = Key.ToString()["Vc".Length..];
            parts.Add(key.StartsWith("NumPad") ? "Num " + key["NumPad".Length..] : key);
            return string.Join("+", parts);
        }
    }

    /// <summary>The modifier a key is, or None for any other key.</summary>
    public static HotkeyModifiers ModifierOf(KeyCode key) => key switch
    {
        KeyCode.VcLeftControl or KeyCode.VcRightControl => HotkeyModifiers.Control,
        KeyCode.VcLeftShift or KeyCode.VcRightShift => HotkeyModifiers.Shift,
        KeyCode.VcLeftAlt or KeyCode.VcRightAlt => HotkeyModifiers.Alt,
        KeyCode.VcLeftMeta or KeyCode.VcRightMeta => HotkeyModifiers.Win,
        _ => HotkeyModifiers.None,
    };

    /// <summary>Stored as "Modifiers|Key" by name, so the setting survives a change in the key numbering.</summary>
    public override string ToString() => $"{Modifiers}|{Key}";

    public static KeyShortcut? Parse(string? text)
    {
        var parts = text?.Split('|');
        return parts is [var modifiers, var key]
            && Enum.TryParse<HotkeyModifiers>(modifiers, out var mods)
            && Enum.TryParse<KeyCode>(key, out var code) && code != KeyCode.VcUndefined
            ? new KeyShortcut(code, mods)
            : null;
    }
}
