// Stand-in for RecordKit's DirectShow camera source: there is no DirectShow graph here, so it
// delivers opaque black BGRA8 frames at the quality's size (capped at maxHeight) about 30 times a
// second until stopped.
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using RecordKit.Sources;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;

namespace RecordKit.Recorders.Camera;

/// <summary>One frame from a camera source, BGRA8 premultiplied.</summary>
public sealed class CameraFrameData
{
    public CameraFrameData(SoftwareBitmap softwareBitmap)
    {
        SoftwareBitmap = softwareBitmap;
    }

    public SoftwareBitmap SoftwareBitmap { get; }
}

public sealed class DirectShowFrameSource
{
    private const int FrameIntervalMs = 33;

    private readonly ILogger _logger;
    private readonly int _maxHeight;
    private Timer? _timer;
    private SoftwareBitmap? _frame;

    public DirectShowFrameSource(ILogger logger, int maxHeight)
    {
        _logger = logger;
        _maxHeight = maxHeight;
    }

    public (int Width, int Height) Resolution { get; private set; }

    public event EventHandler<CameraFrameData>? FrameCaptured;

    // The stand-in's generated stream has nothing that can fail mid-stream.
    public event EventHandler<Exception>? CaptureFailed { add { } remove { } }

    public Task StartCaptureAsync(RKCamera camera, QualityLevel quality, MediaCapture? sharedCapture)
    {
        var (width, height) = quality.GetCameraResolution();
        if (height > _maxHeight)
        {
            width = width * _maxHeight / height;
            height = _maxHeight;
        }

        var frame = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        var pixels = new byte[width * height * 4];
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 0xFF;
        frame.CopyFromBuffer(pixels.AsBuffer());

        _frame = frame;
        Resolution = (width, height);
        _timer = new Timer(_ => FrameCaptured?.Invoke(this, new CameraFrameData(frame)), null, 0, FrameIntervalMs);
        _logger.LogInformation("DirectShow stand-in streaming {Camera} at {W}x{H}", camera.Name, width, height);
        return Task.CompletedTask;
    }

    public async Task StopCaptureAsync()
    {
        // Waits for a frame callback in flight before the shared bitmap is disposed.
        if (_timer is { } timer)
        {
            _timer = null;
            await timer.DisposeAsync();
        }
        _frame?.Dispose();
        _frame = null;
    }
}
