using System.ComponentModel;
using Windows.Media.Capture.Frames;
using RecordKit.Recorders.Camera;
using Melrilia.Core.Models;

namespace Melrilia.Core.Recording;

/// <summary>
/// The recording flow the window drives: Idle → Starting → Countdown → Recording ⇄ Paused →
/// Stopping → Saving → Idle. Events and property changes are raised on whichever thread changed
/// the state; subscribers marshal to their own thread.
/// </summary>
public interface IRecorder : INotifyPropertyChanged
{
    RecordingState State { get; }

    /// <summary>Why the recorder last went idle.</summary>
    IdleReason IdleReason { get; }

    /// <summary>The story the next (or running) recording lands in.</summary>
    StoryTarget CurrentTarget { get; }

    /// <summary>The settings of the running recording; null when none runs.</summary>
    RecordingSettings? CurrentSettings { get; }

    /// <summary>The session on the service of the running or last saved recording.</summary>
    RecordingSession? ActiveSession { get; }

    /// <summary>Time recorded so far, without paused time.</summary>
    TimeSpan RecordingDuration { get; }

    int CountdownSeconds { get; }

    string? ErrorMessage { get; }

    StallEventArgs? LastStall { get; }

    bool CameraDegraded { get; }

    bool CameraStopped { get; }

    bool MicDegraded { get; }

    string? PerformanceWarning { get; }

    /// <summary>The recorder's camera frames, for a preview that shares the camera; null when none.</summary>
    MediaFrameSource? RecorderCameraFrameSource { get; }

    Task StartRecordingAsync(RecordingSettings settings);

    Task StopRecordingAsync();

    void PauseRecording();

    void ResumeRecording();

    Task CancelRecordingAsync();

    /// <summary>The page showing the current story's clips so far; null unless adding to a story.</summary>
    string? Preview();

    void SetStoryTarget(StoryTarget target);

    event EventHandler<RecordingState>? StateChanged;

    event EventHandler<RecordingCompletedEventArgs>? RecordingCompleted;

    event EventHandler<StoryTarget>? StoryTargetChanged;

    /// <summary>Microphone level, 0 to 1; raised on the audio thread.</summary>
    event EventHandler<double>? AudioLevelChanged;

    /// <summary>Runs the countdown the user sees; cancelled when the recording is cancelled.</summary>
    Func<CancellationToken, Task>? CountdownRequested { get; set; }

    /// <summary>Runs once the countdown is over, before recording begins.</summary>
    Func<Task>? CountdownFinishing { get; set; }
}
