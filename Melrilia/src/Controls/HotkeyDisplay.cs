/*
 * Turns hotkey actions and key chords into display text. Describe writes a modifier prefix in a
 * fixed order, then asks KeyName for the key, which checks numeric ranges first, then the Named
 * table, and falls back to a hex label.
 */
using Melrilia.Core.Models;

namespace Melrilia.Controls;

/// <summary>
/// Formatting for hotkey chords and action names.
/// </summary>
public static class HotkeyDisplay
{
  /// <summary>
  /// Friendly label for a <see cref="HotkeyAction"/>.
  /// </summary>
  public static string ActionLabel( HotkeyAction action ) => action switch
  {
    HotkeyAction.StartStop => "Start / stop recording",
    HotkeyAction.PauseResume => "Pause / resume recording",
    HotkeyAction.Cancel => "Cancel recording",
    HotkeyAction.Restart => "Restart recording",
    HotkeyAction.SpeakerNotes => "Open speaker notes",
    HotkeyAction.Preview => "Preview video",
    _ => action.ToString(),
  };

  /// <summary>
  /// Human readable form of a {modifiers, vk} chord (e.g. "Ctrl+F9").
  /// </summary>
  public static string Describe( HotkeyBinding binding )
  {
    var sb = new System.Text.StringBuilder();
    // Modifiers always come out as Ctrl, Alt, Shift, Win in that order, whatever combination of
    // flags is set; with no flags the result is just the key name.
    if ( ( binding.Modifiers & HotkeyModifiers.Control ) != 0 ) sb.Append( "Ctrl+" );
    if ( ( binding.Modifiers & HotkeyModifiers.Alt ) != 0 ) sb.Append( "Alt+" );
    if ( ( binding.Modifiers & HotkeyModifiers.Shift ) != 0 ) sb.Append( "Shift+" );
    if ( ( binding.Modifiers & HotkeyModifiers.Win ) != 0 ) sb.Append( "Win+" );
    sb.Append( KeyName( binding.Key ) );
    return sb.ToString();
  }

  /// <summary>
  /// Only consulted after KeyName's ranges miss, so codes inside those ranges never reach this
  /// table.
  /// </summary>
  static readonly Dictionary<uint, string> Named = new()
  {
    [0x08] = "Backspace",
    [0x09] = "Tab",
    [0x0D] = "Enter",
    [0x13] = "Pause",
    [0x1B] = "Esc",
    [0x20] = "Space",
    [0x21] = "Page Up",
    [0x22] = "Page Down",
    [0x23] = "End",
    [0x24] = "Home",
    [0x25] = "Left",
    [0x26] = "Up",
    [0x27] = "Right",
    [0x28] = "Down",
    [0x2C] = "PrtScn",
    [0x2D] = "Insert",
    [0x2E] = "Delete",
    [0x6A] = "Num *",
    [0x6B] = "Num +",
    [0x6D] = "Num -",
    [0x6E] = "Num .",
    [0x6F] = "Num /",
    [0xBA] = ";",
    [0xBB] = "=",
    [0xBC] = ",",
    [0xBD] = "-",
    [0xBE] = ".",
    [0xBF] = "/",
    [0xC0] = "`",
    [0xDB] = "[",
    [0xDC] = "\\",
    [0xDD] = "]",
    [0xDE] = "'",
  };

  static string KeyName( uint vk )
  {
    // Letter and digit codes equal their character codes, so the cast is enough: 0x46 gives "F".
    if ( vk is >= 0x41 and <= 0x5A ) return ( (char) vk ).ToString();
    if ( vk is >= 0x30 and <= 0x39 ) return ( (char) vk ).ToString();
    // Subtracting 0x6F numbers the keys from one: 0x70 gives "F1", 0x87 gives "F24".
    if ( vk is >= 0x70 and <= 0x87 ) return "F" + ( vk - 0x6F );
    // 0x65 minus 0x60 gives "Num 5".
    if ( vk is >= 0x60 and <= 0x69 ) return "Num " + ( vk - 0x60 );
    // Any other code, such as 0x07, becomes "Key 0x07", padded to at least two uppercase hex
    // digits.
    return Named.TryGetValue( vk, out var name ) ? name : $"Key 0x{vk:X2}";
  }
}
