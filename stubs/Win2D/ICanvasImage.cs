// Stand-in for Win2D's ICanvasImage: marks what a drawing session can draw (bitmaps, effects).
namespace Microsoft.Graphics.Canvas;

/// <summary>Something a <see cref="CanvasDrawingSession"/> can draw.</summary>
public interface ICanvasImage
{
}
