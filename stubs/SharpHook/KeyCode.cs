// Stand-in for SharpHook's KeyCode (SharpHook.Native): the virtual key codes the hook reports and
// the simulator sends. Each code carries the X11 keysym it is found under on this machine.
namespace SharpHook.Native;

public enum KeyCode
{
    VcUndefined,
    VcEscape, VcEnter, VcNumPadEnter, VcSpace, VcTab, VcBackspace, VcDelete, VcInsert,
    VcHome, VcEnd, VcPageUp, VcPageDown, VcLeft, VcRight, VcUp, VcDown, VcCapsLock,
    VcLeftShift, VcRightShift, VcLeftControl, VcRightControl, VcLeftAlt, VcRightAlt, VcLeftMeta, VcRightMeta,
    VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
    Vc0, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,
    VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
    VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
    VcMinus, VcEquals, VcComma, VcPeriod, VcSlash, VcSemicolon, VcQuote, VcBackquote,
    VcOpenBracket, VcCloseBracket, VcBackslash,
}

internal static class KeySyms
{
    /// <summary>The X11 keysym of each key code (X11's keysymdef.h values).</summary>
    public static uint Of(KeyCode code) => code switch
    {
        KeyCode.VcEscape => 0xff1b, KeyCode.VcEnter => 0xff0d, KeyCode.VcNumPadEnter => 0xff8d,
        KeyCode.VcSpace => 0x20, KeyCode.VcTab => 0xff09, KeyCode.VcBackspace => 0xff08,
        KeyCode.VcDelete => 0xffff, KeyCode.VcInsert => 0xff63, KeyCode.VcHome => 0xff50,
        KeyCode.VcEnd => 0xff57, KeyCode.VcPageUp => 0xff55, KeyCode.VcPageDown => 0xff56,
        KeyCode.VcLeft => 0xff51, KeyCode.VcUp => 0xff52, KeyCode.VcRight => 0xff53, KeyCode.VcDown => 0xff54,
        KeyCode.VcCapsLock => 0xffe5,
        KeyCode.VcLeftShift => 0xffe1, KeyCode.VcRightShift => 0xffe2,
        KeyCode.VcLeftControl => 0xffe3, KeyCode.VcRightControl => 0xffe4,
        KeyCode.VcLeftAlt => 0xffe9, KeyCode.VcRightAlt => 0xffea,
        KeyCode.VcLeftMeta => 0xffeb, KeyCode.VcRightMeta => 0xffec,
        >= KeyCode.VcF1 and <= KeyCode.VcF12 => 0xffbe + (uint)(code - KeyCode.VcF1),
        >= KeyCode.Vc0 and <= KeyCode.Vc9 => '0' + (uint)(code - KeyCode.Vc0),
        >= KeyCode.VcA and <= KeyCode.VcZ => 'a' + (uint)(code - KeyCode.VcA),
        KeyCode.VcMinus => '-', KeyCode.VcEquals => '=', KeyCode.VcComma => ',', KeyCode.VcPeriod => '.',
        KeyCode.VcSlash => '/', KeyCode.VcSemicolon => ';', KeyCode.VcQuote => '\'', KeyCode.VcBackquote => '`',
        KeyCode.VcOpenBracket => '[', KeyCode.VcCloseBracket => ']', KeyCode.VcBackslash => '\\',
        _ => 0,
    };
}
