// Stand-in for RecordKit's default frame rates, used when no fixed rate is set.
namespace RecordKit.Internal;

public static class RKEncoderDefaults
{
    /// <summary>Screen frames per second: a hardware encoder keeps up with 30, software gets 15.</summary>
    public static int ScreenFor(bool hardwareEncoder) => hardwareEncoder ? 30 : 15;

    /// <summary>Camera frames per second: a hardware encoder keeps up with 30, software gets 20.</summary>
    public static int CameraFor(bool hardwareEncoder) => hardwareEncoder ? 30 : 20;
}
