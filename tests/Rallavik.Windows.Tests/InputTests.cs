using Rallavik.Windows.Services;
using SharpHook.Native;
using Xunit;

namespace Rallavik.Windows.Tests;

public class InputTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TypewriterSpreadsTheBacklogAndFinishesAtTheDeadline()
    {
        var typewriter = new Typewriter();
        typewriter.Aim("hello world", T0);
        Assert.Equal("he", typewriter.Step("", T0));
        Assert.Equal("hello world", typewriter.Step("he", T0 + Typewriter.CatchUp));
        Assert.Null(typewriter.Target);
        Assert.Null(typewriter.Step("hello world", T0 + Typewriter.CatchUp));
    }

    [Fact]
    public void TypewriterShowsAShrunkTargetOutrightAndNeverSplitsASurrogatePair()
    {
        var typewriter = new Typewriter();
        typewriter.Aim("abc", T0);
        Assert.Equal("abc", typewriter.Step("abcdef", T0));

        typewriter.Aim("a😀b", T0);
        Assert.Equal("a", typewriter.Step("", T0));
        Assert.Equal("a😀", typewriter.Step("a", T0));
    }

    [Fact]
    public void ShortcutsPersistRefuseConflictsAndReset()
    {
        var store = ShortcutStore.Shared;
        Assert.Null(store.Conflict(store.Get(ShortcutAction.Paste), ShortcutAction.Paste));
        Assert.True(store.IsDefault(ShortcutAction.Stream));
        var changes = 0;
        store.Changed += (_, _) => changes++;
        try
        {
            var f9 = new KeyShortcut(KeyCode.VcF9, HotkeyModifiers.Control | HotkeyModifiers.Alt);
            store.Set(f9, ShortcutAction.Stream);
            Assert.Equal("Ctrl+Alt+F9", store.Get(ShortcutAction.Stream).Display);
            Assert.Equal(f9, KeyShortcut.Parse(Settings.GetString("Shortcut.Stream")));
            Assert.False(store.IsDefault(ShortcutAction.Stream));
            Assert.Equal(ShortcutAction.Stream, store.Conflict(f9 with { }, ShortcutAction.Paste));
            Assert.Equal(1, changes);
        }
        finally
        {
            store.Reset(ShortcutAction.Stream);
        }
        Assert.True(store.IsDefault(ShortcutAction.Stream));
        Assert.Null(Settings.GetString("Shortcut.Stream"));
    }

    [Fact]
    public void HotkeyFiresOnceWithItsModifiersAndReleasesOnItsKey()
    {
        var log = new List<string>();
        var hotkeys = new HotkeyManager(action => action());
        hotkeys.UserKeyPressed += key => log.Add("user " + key);
        hotkeys.Register(new KeyShortcut(KeyCode.VcSpace, HotkeyModifiers.Control | HotkeyModifiers.Shift),
            () => log.Add("down"), () => log.Add("up"), null, false);

        Assert.False(hotkeys.OnKeyDown(KeyCode.VcSpace, false)); // without modifiers: the user's own key
        hotkeys.OnKeyUp(KeyCode.VcSpace);
        hotkeys.OnKeyDown(KeyCode.VcLeftControl, false);
        hotkeys.OnKeyDown(KeyCode.VcRightShift, false);
        hotkeys.OnKeyDown(KeyCode.VcSpace, false);
        hotkeys.OnKeyDown(KeyCode.VcSpace, false); // a held key repeats
        hotkeys.OnKeyUp(KeyCode.VcLeftControl);
        hotkeys.OnKeyUp(KeyCode.VcSpace);
        hotkeys.OnKeyDown(KeyCode.VcV, true); // this program's own Ctrl+V

        Assert.Equal(["user VcSpace", "down", "up"], log);
    }

    [Fact]
    public void EscapeIsSwallowedOnlyWhileActiveAndCaptureTakesTheNextCombination()
    {
        var active = false;
        var pressed = 0;
        KeyCode? typed = null;
        var hotkeys = new HotkeyManager(action => action());
        hotkeys.UserKeyPressed += key => typed = key;
        hotkeys.Register(new KeyShortcut(KeyCode.VcEscape, HotkeyModifiers.None), () => pressed++, null, () => active, true);

        Assert.False(hotkeys.OnKeyDown(KeyCode.VcEscape, false));
        hotkeys.OnKeyUp(KeyCode.VcEscape);
        Assert.Equal(KeyCode.VcEscape, typed);
        active = true;
        Assert.True(hotkeys.OnKeyDown(KeyCode.VcEscape, false));
        hotkeys.OnKeyUp(KeyCode.VcEscape);
        Assert.Equal(1, pressed);

        var captured = new List<KeyShortcut?>();
        hotkeys.BeginCapture(captured.Add);
        Assert.True(hotkeys.OnKeyDown(KeyCode.VcEscape, false)); // Esc alone cancels the capture
        hotkeys.OnKeyUp(KeyCode.VcEscape);
        hotkeys.BeginCapture(captured.Add);
        hotkeys.OnKeyDown(KeyCode.VcLeftAlt, false);
        hotkeys.OnKeyDown(KeyCode.VcF2, false);
        Assert.Equal([null, new KeyShortcut(KeyCode.VcF2, HotkeyModifiers.Alt)], captured);
        Assert.Equal(1, pressed);
    }

    [Theory]
    [InlineData("ms-teams", "Microsoft Teams")]
    [InlineData("discordptb", "Discord")]
    [InlineData("teamsx", null)]
    public void CallAppsMatchExactlyOrByPrefix(string appId, string? name) => Assert.Equal(name, MeetingApps.CallApp(appId));

    [Theory]
    [InlineData("Meet – abc-defg-hij", "Google Meet")]
    [InlineData("Weekly sync | Zoom - Chrome", "Zoom")]
    [InlineData("Bazooming gadgets - YouTube", null)]
    [InlineData("Calls / X", "X Calls")]
    [InlineData("Call mum", null)]
    public void BrowserTabsAreRecognisedByTitle(string title, string? site) => Assert.Equal(site, MeetingApps.Site(title));
}
