// Stand-in for Win2D's CanvasDevice: no GPU device is created. It only recognises device-lost
// codes and raises DeviceLost when asked to.
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas;

/// <summary>The device the canvas resources belong to.</summary>
public sealed class CanvasDevice : IDisposable
{
    // DXGI_ERROR_DEVICE_REMOVED, _DEVICE_HUNG, _DEVICE_RESET and _DRIVER_INTERNAL_ERROR: the
    // failures that mean the device itself is gone rather than one call.
    private static readonly int[] s_deviceLostCodes =
    {
        unchecked((int)0x887A0005), unchecked((int)0x887A0006),
        unchecked((int)0x887A0007), unchecked((int)0x887A0020),
    };

    public event TypedEventHandler<CanvasDevice, object>? DeviceLost;

    public bool IsDeviceLost(int hresult) => s_deviceLostCodes.Contains(hresult);

    public void RaiseDeviceLost() => DeviceLost?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
    }
}
