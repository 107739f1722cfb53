// Stand-in for RecordKit's device sources: the device descriptions Melrilia reads. Nothing here
// talks to real hardware.
using System.Drawing;

namespace RecordKit.Sources;

public sealed class RKMicrophone
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Endpoint { get; init; }
}

public enum CameraBackend
{
    MediaFoundation,
    DirectShow,
}

public sealed class RKCamera
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public CameraBackend Backend { get; init; }
}

public sealed class RKDisplay
{
    public required ulong Id { get; init; }
    public required string SerialNumber { get; init; }
    public required string Name { get; init; }

    /// <summary>The display's area in virtual-screen pixels.</summary>
    public Rectangle Bounds { get; init; }

    /// <summary>Pixels per logical pixel, e.g. 1.5 at 150 %.</summary>
    public double ScaleFactor { get; init; } = 1.0;
}

/// <summary>
/// A top-level window. A refreshed entry for the same window is a new object with the same Key.
/// </summary>
public sealed class RKWindow
{
    public required nint Handle { get; init; }
    public required uint ProcessId { get; init; }
    public string Title { get; init; } = "";
    public string ProcessName { get; init; } = "";
    public bool IsCaptureable { get; init; } = true;

    public string Key => $"{ProcessId}:{Handle}";
}

/// <summary>A device whose output can be recorded as system audio.</summary>
public sealed class RKSystemAudio
{
    public required string Id { get; init; }
    public required string Name { get; init; }
}
