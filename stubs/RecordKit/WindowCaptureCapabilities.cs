// Stand-in for RecordKit's window-capture capability probe: no capture API is probed here, so the
// state is always Unknown.
namespace RecordKit.Recorders.Screen;

public enum SecondaryWindowsState
{
    Unknown,
    Supported,
    Unsupported,
}

public static class WindowCaptureCapabilities
{
    public static SecondaryWindowsState SecondaryWindows => SecondaryWindowsState.Unknown;
}
