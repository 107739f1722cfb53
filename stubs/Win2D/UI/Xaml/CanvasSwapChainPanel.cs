// Stand-in for Win2D's CanvasSwapChainPanel: a XAML panel that holds the swap chain it is given;
// with no renderer it shows nothing of it.
using Microsoft.UI.Xaml.Controls;

namespace Microsoft.Graphics.Canvas.UI.Xaml;

/// <summary>The XAML element that shows a <see cref="CanvasSwapChain"/>.</summary>
public class CanvasSwapChainPanel : Grid
{
    public CanvasSwapChain? SwapChain { get; set; }
}
