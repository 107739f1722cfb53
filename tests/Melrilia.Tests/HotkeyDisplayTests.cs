/*
 * Checks the text shown for hotkey chords and action names: modifiers print in a fixed order,
 * whichever flags are set, and a key code with no name prints as its hex value.
 */
using Melrilia.Controls;
using Melrilia.Core.Models;

namespace Melrilia.Tests;

public class HotkeyDisplayTests
{
    [Theory]
    [InlineData(HotkeyModifiers.Shift | HotkeyModifiers.Control, 0x78u, "Ctrl+Shift+F9")]
    [InlineData(HotkeyModifiers.Win | HotkeyModifiers.Alt, 0x41u, "Alt+Win+A")]
    [InlineData(HotkeyModifiers.None, 0x65u, "Num 5")]
    [InlineData(HotkeyModifiers.Control, 0xDCu, "Ctrl+\\")]
    [InlineData(HotkeyModifiers.Control, 0x07u, "Ctrl+Key 0x07")]
    public void ChordsReadInAFixedModifierOrder(HotkeyModifiers modifiers, uint key, string expected)
    {
        Assert.Equal(expected, HotkeyDisplay.Describe(new HotkeyBinding { Modifiers = modifiers, Key = key }));
    }

    [Fact]
    public void EveryActionHasAFriendlyLabel()
    {
        // A label that equals the enum member's own name counts as missing.
        foreach (var action in Enum.GetValues<HotkeyAction>())
            Assert.NotEqual(action.ToString(), HotkeyDisplay.ActionLabel(action));
    }
}
