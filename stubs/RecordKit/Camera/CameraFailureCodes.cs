// Stand-in for RecordKit's camera failure classification: sorts the HRESULTs and messages of
// failed camera starts into "access blocked", "in use elsewhere" and "format to blame".
using Windows.Media.Capture.Frames;

namespace RecordKit.Internal;

public static class CameraFailureCodes
{
    internal const uint AccessDenied = 0x80070005;          // E_ACCESSDENIED (privacy settings)
    internal const uint SharingViolation = 0x80070020;      // ERROR_SHARING_VIOLATION
    internal const uint HwMftFailedStartStreaming = 0xC00D3704; // the camera's stream is held elsewhere
    internal const uint DevicePreempted = 0xC00DABE4;       // another app took exclusive control

    public static bool IsAccessDenied(uint hresult, string? message) =>
        hresult == AccessDenied
        || (message?.Contains("access is denied", StringComparison.OrdinalIgnoreCase) ?? false);

    public static bool IsInUse(uint hresult, string? message) =>
        hresult is SharingViolation or HwMftFailedStartStreaming or DevicePreempted
        || (message?.Contains("in use", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// A reader that refused the output format, or failed for no stated reason, points at the
    /// format; a missing or taken device does not.
    /// </summary>
    public static bool ReaderStartFailureBlamesFormat(MediaFrameReaderStartStatus status) =>
        status is MediaFrameReaderStartStatus.OutputFormatNotSupported or MediaFrameReaderStartStatus.UnknownFailure;
}
