// Stand-in for RecordKit's camera format picker: chooses the stream format closest to the asked
// size (at or above it first), then the highest frame rate, then an uncompressed subtype over
// MJPG, skipping subtypes the blocklist holds for the camera.
using Windows.Media.MediaProperties;

namespace RecordKit.Sources.Internal;

public static class VideoFormatPicker
{
    // Uncompressed subtypes need no decoding, so they come first at equal size and rate.
    private static readonly string[] s_subtypeOrder = { "NV12", "YUY2", "MJPG" };

    public static VideoEncodingProperties? PickBestForCamera(IReadOnlyList<VideoEncodingProperties> formats,
        int requestedWidth, int requestedHeight, string cameraId, ref string? note)
    {
        if (formats.Count == 0) return null;

        var usable = formats.Where(f => !CameraFormatBlocklist.IsBlocked(cameraId, f.Subtype)).ToList();
        if (usable.Count == 0)
        {
            // Every subtype failed on this camera before; one of them still has to be tried.
            note = "every format of this camera is blocklisted — picking among all of them";
            usable = formats.ToList();
        }
        else if (usable.Count < formats.Count)
        {
            note = "skipping blocklisted " + string.Join(", ",
                formats.Except(usable).Select(f => f.Subtype).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        return usable
            .OrderBy(f => f.Height < requestedHeight ? 1 : 0)
            .ThenBy(f => Math.Abs((int)f.Height - requestedHeight))
            .ThenBy(f => Math.Abs((int)f.Width - requestedWidth))
            .ThenByDescending(Fps)
            .ThenBy(f => SubtypeRank(f.Subtype))
            .First();
    }

    /// <summary>One entry per distinct size, subtype and rate, largest first.</summary>
    public static string Summarize(IReadOnlyList<VideoEncodingProperties> formats) =>
        string.Join(", ", formats
            .OrderByDescending(f => f.Height).ThenByDescending(f => f.Width).ThenByDescending(Fps)
            .Select(f => $"{f.Width}x{f.Height} {f.Subtype} {Fps(f):0.##}")
            .Distinct());

    /// <summary>Why the picked subtype won among the formats of the same size and rate.</summary>
    public static string ExplainSubtype(VideoEncodingProperties picked, IReadOnlyList<VideoEncodingProperties> all)
    {
        var rivals = all
            .Where(f => f.Width == picked.Width && f.Height == picked.Height && Fps(f) == Fps(picked))
            .Select(f => f.Subtype)
            .Where(s => !string.Equals(s, picked.Subtype, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return rivals.Count == 0
            ? $"only {picked.Subtype} offers this size and rate"
            : $"{picked.Subtype} preferred over {string.Join(", ", rivals)}";
    }

    private static double Fps(VideoEncodingProperties f) =>
        (double)f.FrameRate.Numerator / Math.Max(f.FrameRate.Denominator, 1u);

    private static int SubtypeRank(string subtype)
    {
        var i = Array.FindIndex(s_subtypeOrder, s => string.Equals(s, subtype, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? s_subtypeOrder.Length : i;
    }
}
