namespace Melrilia.Core.Models;

// ===================================================================
// WindowSizing
//
// Pure decision helpers for the capture window's sizing — no UI or
// Win32 dependencies, so they can be unit-tested directly.
// ===================================================================
public static class WindowSizing
{
    // Below this a saved dimension is treated as degenerate.
    public const int MinSaneSize = 100;

    // Minimum height of the window in its normal (non-mini) state.
    public const int NormalMinHeight = 204;

    /// <summary>
    /// Allows a current height up to 2 pixels short of the mini target, e.g. target 150 keeps 148
    /// or more.
    /// </summary>
    private const int RoundingTolerance = 2;

    // Was the saved height one that only a mini-sized window could have
    // produced (at least MinSaneSize but below NormalMinHeight)?
    public static bool IsPlausibleSavedMiniHeight(int savedHeight) =>
        savedHeight >= MinSaneSize && savedHeight < NormalMinHeight;

    // Keep the mini height when the current height is at most
    // RoundingTolerance below target or at most `slop` above it.
    public static bool ShouldKeepMiniHeight(int current, int target, int slop) =>
        current >= target - RoundingTolerance && current <= target + slop;

    // Replaces a saved width or height below MinSaneSize with the default.
    // When the height is replaced, y is shifted so the window's bottom
    // edge stays where it was. Returns whether anything was repaired.
    public static bool TryRepairDegenerateSize(
        ref int y,
        ref int width,
        ref int height,
        int defaultWidth,
        int defaultHeight)
    {
        bool repaired = false;
        // Width changes leave x alone, so the window grows rightward from its left edge.
        if (width < MinSaneSize) { width = defaultWidth; repaired = true; }
        // Shift y by the height difference before overwriting height, e.g. y 500, height 40,
        // default 300 gives y 240, so the bottom stays at 540.
        if (height < MinSaneSize) { y += height - defaultHeight; height = defaultHeight; repaired = true; }
        return repaired;
    }

    // The saved-mini-anchor-on-screen test; x+width is not checked.
    public static bool IsAnchorOnScreen(
        int left, int bottom, int screenX, int screenY, int screenWidth, int screenHeight) =>
        left >= screenX && left < screenX + screenWidth &&
        bottom > screenY && bottom <= screenY + screenHeight;
}
