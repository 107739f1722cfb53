using RecordKit.Recorders;
using RecordKit.Recorders.Input;

namespace Melrilia.Core.Models;

/// <summary>
/// What one recording captures, fixed when it starts: the selected sources and the settings read
/// at that moment, so later changes in Settings don't reach a running recording.
/// </summary>
public sealed record RecordingSettings
{
    /// <summary>The display or window to capture; null when the screen is off.</summary>
    public object? CaptureSource { get; init; }

    public string? CameraId { get; init; }

    public string? MicrophoneId { get; init; }

    /// <summary>System audio is recorded alongside the microphone.</summary>
    public bool CapturesAudio { get; init; }

    public QualityLevel ScreenQuality { get; init; }

    public QualityLevel CameraQuality { get; init; }

    public int? ScreenFps { get; init; }

    public int? CameraFps { get; init; }

    public VideoEncoderSelection VideoEncoder { get; init; }

    public CursorMode CursorMode { get; init; }

    public KeystrokeMode Keystrokes { get; init; }

    /// <summary>Delay applied to the microphone track; zero when the microphone has none.</summary>
    public TimeSpan AudioDelay { get; init; }
}
