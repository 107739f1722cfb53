namespace Melrilia.Core.Recording;

/// <summary>How a recording session ended.</summary>
internal enum SessionOutcome
{
    /// <summary>
    /// Saved is the default value of an uninitialised outcome.
    /// </summary>
    Saved,
    Discarded,
    Refused,
    Failed,
}
