using System;

namespace Melrilia.Core.Models;

// ===================================================================
// CursorModes
//
// Cursor modes are sent to the API as "hide", "show" or "animate".
// Stored tags that don't parse as a CursorMode fall back to Show.
// ===================================================================
public static class CursorModes
{
    // When the animated cursor is disabled, a stored Animate falls back
    // to Show; a missing value defaults to Animate when enabled and to
    // Show otherwise.
    public static CursorMode Resolve(CursorMode? stored, bool animatedCursorEnabled)
    {
        if (animatedCursorEnabled)
            return stored ?? CursorMode.Animate;
        // Animate is never returned here; a stored Hide or Show passes through unchanged.
        return stored == CursorMode.Animate ? CursorMode.Show : (stored ?? CursorMode.Show);
    }

    /// <summary>
    /// Parsing is case-sensitive and also accepts numeric text, so "2" parses as a mode; null or
    /// unknown tags give Show.
    /// </summary>
    public static CursorMode FromTag(string? tag) =>
        Enum.TryParse<CursorMode>(tag, out var mode) ? mode : CursorMode.Show;

    /// <summary>
    /// Any value outside the three named modes maps to "hide".
    /// </summary>
    public static string ToApiString(this CursorMode mode) => mode switch
    {
        CursorMode.Hide => "hide",
        CursorMode.Show => "show",
        CursorMode.Animate => "animate",
        _ => "hide",
    };
}
