// Stand-in for Win2D's CanvasDrawingSession: there is no renderer, so the drawing calls draw
// nothing.
using System.Numerics;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

/// <summary>Draws onto a swap chain or render target until disposed.</summary>
public sealed class CanvasDrawingSession : IDisposable
{
    internal CanvasDrawingSession()
    {
    }

    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    public void Clear(Color color)
    {
    }

    public void DrawImage(ICanvasImage image)
    {
    }

    public void FillRectangle(float x, float y, float w, float h, Color color)
    {
    }

    public void Dispose()
    {
    }
}
