// Stand-in for RecordKit's hardware encoder probe. No encoder is probed here: the stand-in
// recorder writes no video, so this machine reports neither H.264 nor HEVC hardware.
using Microsoft.Extensions.Logging;

namespace RecordKit.Probing;

public static class EncoderHardwareProbe
{
    public static Task<EncoderHardwareAvailability> DetectAsync(ILoggerFactory loggerFactory)
    {
        var availability = new EncoderHardwareAvailability(H264Hardware: false, HevcHardware: false);
        loggerFactory.CreateLogger(typeof(EncoderHardwareProbe).FullName!).LogInformation(
            "Encoder probe: H.264 hardware {H264}, HEVC hardware {Hevc}",
            availability.H264Hardware, availability.HevcHardware);
        return Task.FromResult(availability);
    }
}
