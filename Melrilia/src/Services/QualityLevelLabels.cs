using RecordKit.Recorders;

namespace Melrilia.Services;

/// <summary>
/// Short labels for the quick-preference quality buttons. Screen and camera levels stand for
/// different resolutions, so each source has its own wording.
/// </summary>
public static class QualityLevelLabels
{
    public static string GetScreenCompactLabel(this QualityLevel level) => level switch
    {
        QualityLevel.Low => "720p",
        QualityLevel.Medium => "1080p",
        QualityLevel.High => "1440p",
        QualityLevel.Ultra => "4K",
        _ => level.ToString()
    };

    public static string GetCameraCompactLabel(this QualityLevel level) => level switch
    {
        QualityLevel.Low => "480p",
        QualityLevel.Medium => "720p",
        QualityLevel.High => "1080p",
        QualityLevel.Ultra => "4K",
        _ => level.ToString()
    };
}
