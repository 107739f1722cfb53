// Stand-in for RecordKit's encoder probe result and its Auto rule.
namespace RecordKit.Probing;

/// <summary>Which hardware video encoders the probe found.</summary>
public sealed record EncoderHardwareAvailability(bool H264Hardware, bool HevcHardware)
{
    public bool AnyHardware => H264Hardware || HevcHardware;

    /// <summary>
    /// The encoder Auto picks: HEVC when its hardware encoder is there, else H.264 hardware, else
    /// software. Unknown (null, not probed yet) counts as not there.
    /// </summary>
    public static VideoEncoderChoice ResolvePreferredAuto(bool? h264HardwareAvailable, bool? hevcHardwareAvailable)
    {
        if (hevcHardwareAvailable == true) return VideoEncoderChoice.Hevc;
        if (h264HardwareAvailable == true) return VideoEncoderChoice.H264;
        return VideoEncoderChoice.Software;
    }
}
