namespace Melrilia.Services;

/// <summary>
/// Selects what the screen recorder captures.
/// </summary>
public enum ScreenCaptureType
{
    /// <summary>A whole monitor.</summary>
    Display,

    /// <summary>A single application window.</summary>
    Window
}
