namespace Melrilia.Core.Models;

/// <summary>Where the recorder is in its flow, from idle through saving.</summary>
public enum RecordingState
{
    Idle,
    Starting,
    Countdown,
    Recording,
    Paused,
    Stopping,
    Saving,
}
