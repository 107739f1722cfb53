namespace Melrilia.Core.Models;

/// <summary>
/// Why the recorder last went idle; mirrors how a session ends, plus a stall that cut a recording
/// short.
/// </summary>
public enum IdleReason
{
    Completed,
    Canceled,
    Refused,
    Failed,
    StallMidRecording,
}
