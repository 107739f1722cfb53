/*
 * Stores a hotkey as a key code plus modifier flags, with value equality.
 */
namespace Melrilia.Core.Models;

public sealed record HotkeyBinding
{
    public HotkeyModifiers Modifiers { get; init; }
    public uint Key { get; init; }

    /// <summary>
    /// Counts the set bits of the modifier value, so binary 0101 gives 2.
    /// </summary>
    public int ModifierCount => System.Numerics.BitOperations.PopCount((uint)Modifiers);
}
