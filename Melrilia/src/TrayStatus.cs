namespace Melrilia;

/// <summary>
/// The high-level state the tray status indicator represents.
/// </summary>
public enum TrayStatus
{
    /// <summary>Nothing in progress.</summary>
    Idle,

    /// <summary>A recording is in progress.</summary>
    Recording,

    /// <summary>One or more recordings are uploading.</summary>
    Uploading,
}
