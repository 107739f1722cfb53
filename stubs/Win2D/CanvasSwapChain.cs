// Stand-in for Win2D's CanvasSwapChain: keeps its size and DPI; presenting shows nothing.
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

/// <summary>A surface a panel shows; its size is in DIPs.</summary>
public sealed class CanvasSwapChain : IDisposable
{
    public CanvasSwapChain(CanvasDevice device, float width, float height, float dpi)
    {
        Size = new Size(width, height);
        Dpi = dpi;
    }

    public Size Size { get; }

    public float Dpi { get; }

    public CanvasDrawingSession CreateDrawingSession(Color clearColor) => new();

    public void Present()
    {
    }

    public void Dispose()
    {
    }
}
