// Stand-in for RecordKit's camera start exceptions.
using RecordKit.Internal;
using Windows.Media.Capture.Frames;

namespace RecordKit.Recorders.Camera;

/// <summary>A frame reader's StartAsync returned something other than Success.</summary>
public sealed class CameraReaderStartException : Exception
{
    public CameraReaderStartException(MediaFrameReaderStartStatus status)
        : base($"Camera frame reader did not start: {status}")
    {
        Status = status;
        // An HRESULT that the failure codes classify the same way as the status.
        HResult = unchecked((int)(status switch
        {
            MediaFrameReaderStartStatus.ExclusiveControlNotAvailable => CameraFailureCodes.DevicePreempted,
            MediaFrameReaderStartStatus.DeviceNotAvailable => 0x8007048Fu,       // ERROR_DEVICE_NOT_CONNECTED
            MediaFrameReaderStartStatus.OutputFormatNotSupported => 0xC00D36B4u, // MF_E_INVALIDMEDIATYPE
            _ => 0x80004005u,                                                    // E_FAIL
        }));
    }

    public MediaFrameReaderStartStatus Status { get; }
}

/// <summary>The camera opened but delivered no frames.</summary>
public sealed class CameraNotStreamingException : Exception
{
    public CameraNotStreamingException(string message) : base(message)
    {
    }
}
