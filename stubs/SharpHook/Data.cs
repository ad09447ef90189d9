// Stand-in for SharpHook's event data types (SharpHook.Data): what a hook event carries.
using SharpHook.Native;

namespace SharpHook.Data;

public enum UioHookResult { Success, Failure }

public readonly record struct KeyboardEventData(KeyCode KeyCode);
