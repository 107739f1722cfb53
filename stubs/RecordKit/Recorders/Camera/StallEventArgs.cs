// Stand-in for RecordKit's camera stall notice: the camera track stopped and could not go on.
namespace RecordKit.Recorders.Camera;

public sealed class StallEventArgs : EventArgs
{
    public StallEventArgs(string? cameraId)
    {
        CameraId = cameraId;
    }

    public string? CameraId { get; }
}
