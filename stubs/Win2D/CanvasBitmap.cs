// Stand-in for Win2D's CanvasBitmap: holds the pixel bytes it is given (4 bytes a pixel, as the
// B8G8R8A8 format the preview uses) without a GPU texture.
using Windows.Graphics.DirectX;

namespace Microsoft.Graphics.Canvas;

/// <summary>A bitmap of fixed size whose pixels can be replaced.</summary>
public class CanvasBitmap : ICanvasImage, IDisposable
{
    private readonly byte[] _pixels;

    protected CanvasBitmap(int widthInPixels, int heightInPixels)
    {
        _pixels = new byte[widthInPixels * heightInPixels * 4];
    }

    public static CanvasBitmap CreateFromBytes(
        CanvasDevice device, byte[] bytes, int widthInPixels, int heightInPixels, DirectXPixelFormat format)
    {
        var bitmap = new CanvasBitmap(widthInPixels, heightInPixels);
        bitmap.SetPixelBytes(bytes);
        return bitmap;
    }

    public void SetPixelBytes(byte[] pixels)
    {
        // A buffer of another size is a caller error, as it is for the real bitmap.
        if (pixels.Length != _pixels.Length)
            throw new ArgumentException($"Expected {_pixels.Length} bytes, got {pixels.Length}.", nameof(pixels));
        Buffer.BlockCopy(pixels, 0, _pixels, 0, _pixels.Length);
    }

    public void Dispose()
    {
    }
}

/// <summary>A bitmap that can be drawn into; its size is in DIPs at the given DPI.</summary>
public sealed class CanvasRenderTarget : CanvasBitmap
{
    public CanvasRenderTarget(CanvasDevice device, float width, float height, float dpi)
        : base((int)Math.Ceiling(width * dpi / 96f), (int)Math.Ceiling(height * dpi / 96f))
    {
    }

    public CanvasDrawingSession CreateDrawingSession() => new();
}
