namespace Melrilia.Services;

/// <summary>
/// Result of applying a pending update: nothing to apply, blocked, or failed to start the installer.
/// </summary>
public enum UpdateApplyResult
{
    /// <summary>
    /// NoUpdate means there was nothing pending to apply.
    /// </summary>
    NoUpdate,
    Blocked,
    Failed
}
