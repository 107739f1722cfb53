namespace Melrilia.Core.Models;

/// <summary>
/// How the cursor is drawn into a screen recording; the names are the settings panel's tags.
/// </summary>
public enum CursorMode
{
    Hide,
    Show,
    Animate,
}
