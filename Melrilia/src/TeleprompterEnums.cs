namespace Melrilia;

/// <summary>
/// The speed at which the teleprompter scrolls.
/// </summary>
public enum TeleprompterSpeed
{
    Slow,
    Medium,
    Fast,
    /// <summary>
    /// Natural is listed as a speed alongside the fixed speeds.
    /// </summary>
    Natural
}

/// <summary>
/// The teleprompter's colour.
/// </summary>
public enum TeleprompterColor
{
    Blue,
    Pink,
    Yellow
}

/// <summary>
/// The size of the on-screen script text.
/// </summary>
public enum TeleprompterTextSize
{
    Small,
    Medium,
    Large
}

/// <summary>
/// The teleprompter's current state.
/// </summary>
public enum TeleprompterState
{
    Idle,
    Active,
    Completed
}
