// Stand-in for SharpHook's event data types (SharpHook.Data): what a hook event carries.
using SharpHook.Native;

namespace SharpHook.Data;

public enum MouseButton { NoButton, Button1, Button2, Button3, Button4, Button5 }

public enum UioHookResult { Success, Failure }

public readonly record struct KeyboardEventData(KeyCode KeyCode, ushort RawCode);

public readonly record struct MouseEventData(MouseButton Button, short X, short Y);
