using System.Collections.Immutable;

namespace Melrilia.Core.Models;

/// <summary>Recording-control actions that a global shortcut can be bound to.</summary>
public enum HotkeyAction
{
    /// <summary>Start a new recording when idle; stop the active one otherwise.</summary>
    StartStop = 1,

    /// <summary>Pause an active recording, or resume a paused one.</summary>
    PauseResume,

    /// <summary>Stop and discard the active recording.</summary>
    Cancel,

    /// <summary>Stop and discard the active recording, then start a fresh one.</summary>
    Restart,

    /// <summary>Open or close the Speaker Notes window.</summary>
    SpeakerNotes,

    /// <summary>Open the preview window.</summary>
    Preview,
}

/// <summary>
/// Win32 modifier mask for a global hotkey, matching <c>RegisterHotKey</c>'s <c>fsModifiers</c>.
/// </summary>
[Flags]
public enum HotkeyModifiers : uint
{
    /// <summary>
    /// Values must stay these exact bits because the mask is handed to RegisterHotKey as
    /// fsModifiers; combine with bitwise OR, e.g. Control | Shift is 0x0006.
    /// </summary>
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
}
