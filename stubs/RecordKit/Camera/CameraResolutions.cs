// Stand-in for RecordKit's camera resolution table: the frame size each quality level asks a
// camera for (480p, 720p, 1080p, 4K).
namespace RecordKit.Recorders;

public static class CameraResolutions
{
    public static (int Width, int Height) GetCameraResolution(this QualityLevel quality) => quality switch
    {
        QualityLevel.Low => (848, 480),
        QualityLevel.Medium => (1280, 720),
        QualityLevel.High => (1920, 1080),
        QualityLevel.Ultra => (3840, 2160),
        _ => (1280, 720),
    };
}
