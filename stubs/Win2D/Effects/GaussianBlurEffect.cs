// Stand-in for Win2D's Gaussian blur effect: keeps its settings; nothing is rendered.
namespace Microsoft.Graphics.Canvas.Effects;

public enum EffectBorderMode
{
    Soft,
    Hard,
}

/// <summary>Blurs its source when drawn.</summary>
public sealed class GaussianBlurEffect : ICanvasImage, IDisposable
{
    public ICanvasImage? Source { get; set; }

    public float BlurAmount { get; set; }

    public EffectBorderMode BorderMode { get; set; }

    public void Dispose()
    {
    }
}
