// Stand-in for RecordKit's frame-source helpers: picks the colour stream a reader should use and
// describes frame sources and frames for the log.
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;

namespace RecordKit.Sources.Internal;

/// <summary>The order of stream types a colour source is preferred in.</summary>
public sealed class ColorFrameSourceWeighting
{
    private readonly MediaStreamType[] _preferred;

    public ColorFrameSourceWeighting(params MediaStreamType[] preferred)
    {
        _preferred = preferred;
    }

    internal int Rank(MediaStreamType type)
    {
        var i = Array.IndexOf(_preferred, type);
        return i < 0 ? _preferred.Length : i;
    }
}

public static class ColorFrameSourceSelector
{
    /// <summary>
    /// The preview applies its format to the record stream, so that stream comes first.
    /// </summary>
    public static ColorFrameSourceWeighting ForPreview { get; } =
        new(MediaStreamType.VideoRecord, MediaStreamType.VideoPreview);

    /// <summary>The best colour source that offers any format, or null.</summary>
    public static MediaFrameSource? Find(MediaCapture capture, ColorFrameSourceWeighting weighting) =>
        capture.FrameSources.Values
            .Where(s => s.Info.SourceKind == MediaFrameSourceKind.Color && s.SupportedFormats.Count > 0)
            .OrderBy(s => weighting.Rank(s.Info.MediaStreamType))
            .FirstOrDefault();

    public static string DescribeAll(MediaCapture capture) =>
        string.Join("; ", capture.FrameSources.Values.Select(s =>
            $"{s.Info.Id} {s.Info.SourceKind}/{s.Info.MediaStreamType} ({s.SupportedFormats.Count} formats)"));
}

public static class CameraFrameDiagnostics
{
    /// <summary>What a frame without a SoftwareBitmap carries instead.</summary>
    public static string DescribeUndisplayable(MediaFrameReference frame)
    {
        var format = frame.Format;
        var video = frame.VideoMediaFrame;
        var content = video is null ? "no video frame"
            : video.Direct3DSurface is not null ? "GPU surface only"
            : "no image";
        return $"{frame.SourceKind} {format?.Subtype} {format?.VideoFormat?.Width}x{format?.VideoFormat?.Height}: {content}";
    }
}
