using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;

namespace Melrilia.Controls;

/// <summary>
/// Minimize + Close buttons for borderless windows. Evenly split minimize/close
/// buttons (Close has red hover). Includes pixel-correct tooltips with a short
/// hold delay and fade animations.
/// </summary>
public sealed partial class CaptionButtons : UserControl
{
  /// <summary>
  /// The button whose tooltip is open or fading in; reset to null only once the popup has been
  /// closed.
  /// </summary>
  private Button? _tooltipOwner;

  public event EventHandler? MinimizeRequested;
  public event EventHandler? CloseRequested;

  /// <summary>
  /// AppWindow used for pixel-correct tooltip positioning (must be DPI-aware).
  /// </summary>
  public AppWindow? AppWindow { get; set; }

  /// <summary>
  /// Controls whether the minimize button is visible. Default is <c>true</c>.
  /// </summary>
  public bool ShowMinimizeButton
  {
    // This also reflects SetButtonsVisible, which sets the same Visibility.
    get => MinimizeButton.Visibility == Visibility.Visible;
    set => MinimizeButton.Visibility = ( _showMinimizeButton = value ) ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// The last ShowMinimizeButton value, so SetButtonsVisible does not bring back a hidden minimize.
  /// </summary>
  private bool _showMinimizeButton = true;

  /// <summary>
  /// Glyph color used for the idle (non-hover) state. Defaults to white.
  /// Set this to e.g. dark gray to match light titlebar backdrops.
  /// </summary>
  public Brush IdleGlyphBrush
  {
    get => _idleGlyphBrush;
    set
    {
      _idleGlyphBrush = value;
      // Re-apply the idle glyph to any buttons currently not hovered/pressed.
      ApplyGlyph(MinimizeButton, active: false);
      ApplyGlyph(CloseButton, active: false);
    }
  }

  /// <summary>
  /// Only Close switches to a white glyph when active, to show against its red background; Minimize
  /// always uses the idle brush.
  /// </summary>
  void ApplyGlyph(Button button, bool active)
  {
    if (button.Content is FontIcon icon)
    {
      icon.Foreground = (button == CloseButton && active)
        ? new SolidColorBrush(Microsoft.UI.Colors.White)
        : _idleGlyphBrush;
    }
  }

  private Brush _idleGlyphBrush = new SolidColorBrush(Microsoft.UI.Colors.White);

  // --- Timers ---
  readonly Dictionary<Button, DispatcherQueueTimer?> _showTimers = [];
  readonly Dictionary<Button, DispatcherQueueTimer?> _hideTimers = [];
  readonly HashSet<Button> _hovered = [];

  public CaptionButtons()
  {
    InitializeComponent();
  }

  void OnMinimizeClick(object sender, RoutedEventArgs e) =>
    MinimizeRequested?.Invoke(this, EventArgs.Empty);

  void OnCloseClick(object sender, RoutedEventArgs e) =>
    CloseRequested?.Invoke(this, EventArgs.Empty);

  /// <summary>
  /// Toggles visibility of both buttons together. When hiding, hover state is
  /// cleared so re-showing starts from the neutral state with no stuck tooltip.
  /// </summary>
  public void SetButtonsVisible( bool visible )
  {
    var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    MinimizeButton.Visibility = _showMinimizeButton ? visibility : Visibility.Collapsed;
    CloseButton.Visibility = visibility;

    if ( !visible )
    {
      _hovered.Clear();
      // A tooltip still waiting out its hold delay would open over a hidden button.
      CancelTimer( _showTimers, MinimizeButton );
      CancelTimer( _showTimers, CloseButton );
      // This does nothing if no tooltip is open, so hiding while idle is harmless.
      FadeOutTooltip();
    }
  }

  void OnButtonPointerEntered( object sender, PointerRoutedEventArgs e )
  {
    if ( sender is not Button button )
      return;

    // Re-entering within the 30 ms exit delay cancels the pending reset, so hover state and an
    // open tooltip survive a brief exit/enter flicker.
    CancelTimer( _hideTimers, button );

    // Still in _hovered means the exit reset never ran, so the background is already in its hover
    // state.
    if ( _hovered.Contains( button ) )
    {
      // Hover was already registered — just ensure the show timer is running
      // if we're switching away from another button's tooltip.
      if ( _tooltipOwner != button && !HasActiveTimer( _showTimers, button ) )
        StartShowTimer( button );
      return;
    }

    _hovered.Add( button );
    SetButtonBackground( button, hover: true );
    StartShowTimer( button );
  }

  void OnButtonPointerExited( object sender, PointerRoutedEventArgs e )
  {
    if ( sender is not Button button )
      return;

    // Cancel the show timer if the cursor left before the delay elapsed.
    CancelTimer( _showTimers, button );

    // Small delay before clearing state to handle pointer re-triggering.
    var timer = DispatcherQueue.CreateTimer();
    // The exit is only committed after 30 ms; an enter arriving before then cancels it.
    timer.Interval = TimeSpan.FromMilliseconds( 30 );
    timer.IsRepeating = false;
    timer.Tick += ( _, _ ) =>
    {
      _hovered.Remove( button );
      SetButtonBackground( button, hover: false );
      if ( _tooltipOwner == button )
        FadeOutTooltip();
    };
    timer.Start();
    _hideTimers[button] = timer;
  }

  void OnButtonPointerPressed( object sender, PointerRoutedEventArgs e )
  {
    if ( sender is Button button )
      SetButtonBackground( button, pressed: true );
  }

  void OnButtonPointerReleased( object sender, PointerRoutedEventArgs e )
  {
    if ( sender is Button button )
      SetButtonBackground( button, hover: true );
  }

  void StartShowTimer( Button button )
  {
    var timer = DispatcherQueue.CreateTimer();
    // 400 ms hold before the tooltip shows; leaving the button earlier cancels it.
    timer.Interval = TimeSpan.FromMilliseconds( 400 );
    timer.IsRepeating = false;
    timer.Tick += ( _, _ ) => ShowTooltip( button );
    timer.Start();
    _showTimers[button] = timer;
  }

  void ShowTooltip( Button button )
  {
    if ( !IsLoaded || XamlRoot is null ) return;

    // Dismiss any other tooltip that might still be open on another button.
    if ( _tooltipOwner != null && _tooltipOwner != button )
    {
      TooltipPopup.IsOpen = false;
      _tooltipOwner = null;
    }

    _tooltipOwner = button;
    // The text comes from the XAML Tag; a non-string Tag gives an empty tooltip.
    TooltipText.Text = button.Tag as string ?? "";

    var child = (FrameworkElement)TooltipPopup.Child!;
    // Measuring with unbounded space gives the tooltip's natural size before it opens, which
    // positioning needs.
    child.Measure( new( double.PositiveInfinity, double.PositiveInfinity ) );
    var size = child.DesiredSize;

    var buttonPos = button.TransformToVisual( this ).TransformPoint( new( 0, 0 ) );
    var (x, y) = CalculateTooltipPosition( button, buttonPos, size );

    TooltipPopup.HorizontalOffset = x;
    TooltipPopup.VerticalOffset = y;
    // Opacity is zeroed before opening so the popup never flashes fully visible ahead of the
    // fade-in.
    child.Opacity = 0;
    TooltipPopup.IsOpen = true;

    AnimateOpacity( child, 0, 1, 300, EasingMode.EaseOut );
  }

  void FadeOutTooltip()
  {
    // Bail if the control has been detached from its XamlRoot (e.g. the
    // owning window is closing) — otherwise the popup can linger as a
    // small orphaned surface at the window origin.
    if ( !IsLoaded || XamlRoot is null || !TooltipPopup.IsOpen ) return;
    var child = (FrameworkElement)TooltipPopup.Child!;
    // Fading from the current opacity lets an interrupted fade-in shrink smoothly instead of
    // jumping to full first.
    AnimateOpacity( child, child.Opacity, 0, 150, EasingMode.EaseIn, () =>
    {
      TooltipPopup.IsOpen = false;
      _tooltipOwner = null;
    } );
  }

  (double X, double Y) CalculateTooltipPosition( Button button, Point buttonPos, Size tipSize )
  {
    // Centred over the button; a 46-wide button with a 60-wide tip gives x = buttonPos.X - 7.
    var x = buttonPos.X + ( button.ActualWidth - tipSize.Width ) / 2;
    var y = buttonPos.Y - tipSize.Height - 1; // Tooltip above button

    // Without an AppWindow the tooltip goes above the button with no screen clamping or flipping.
    if ( AppWindow == null )
      return ( x, y );

    // AppWindow.Position and WorkArea are in physical pixels, so DIPs are scaled; at 1.5 a 60 DIP
    // tip is 90 px wide.
    var dpiScale = XamlRoot?.RasterizationScale ?? 1.0;
    var workArea = DisplayArea.GetFromWindowId( AppWindow.Id, DisplayAreaFallback.Nearest ).WorkArea;
    var screenOrigin = AppWindow.Position;
    var buttonScreen = button.TransformToVisual( null ).TransformPoint( new( 0, 0 ) );

    // Clamp horizontally.
    var tooltipScreenX = screenOrigin.X + (int) ( buttonScreen.X * dpiScale )
      + (int) ( ( button.ActualWidth - tipSize.Width ) / 2 * dpiScale );
    var tooltipWidth = (int) ( tipSize.Width * dpiScale );
    // The overshoot in pixels is converted back to DIPs; 30 px past the left edge at scale 1.5
    // moves x right by 20.
    if ( tooltipScreenX < workArea.X )
      x += ( workArea.X - tooltipScreenX ) / dpiScale;
    else if ( tooltipScreenX + tooltipWidth > workArea.X + workArea.Width )
      x -= ( tooltipScreenX + tooltipWidth - workArea.X - workArea.Width ) / dpiScale;

    // Flip below if not enough room above.
    var tooltipScreenY = screenOrigin.Y + (int) ( buttonScreen.Y * dpiScale );
    var tooltipHeight = (int) ( tipSize.Height * dpiScale );
    // If the tip would pass the work-area top, it goes 1 DIP below the button instead.
    if ( tooltipScreenY - tooltipHeight < workArea.Y )
      y = buttonPos.Y + button.ActualHeight + 1;

    return ( x, y );
  }

  void SetButtonBackground( Button button, bool hover = false, bool pressed = false )
  {
    var active = hover || pressed;
    ApplyGlyph( button, active );

    // Walk the visual tree once to find the inner Border.
    if ( VisualTreeHelper.GetChildrenCount( button ) == 0 )
      return;
    if ( VisualTreeHelper.GetChild( button, 0 ) is not Border border )
      return;

    var isClose = ( button == CloseButton );
    // The idle colours have zero alpha, so the button is transparent until hovered or pressed.
    border.Background = new SolidColorBrush(
      pressed
        ? ( isClose ? Color.FromArgb( 255, 199, 80, 69 ) : Color.FromArgb( 15, 255, 255, 255 ) )
        : hover
          ? ( isClose ? Color.FromArgb( 255, 196, 43, 28 ) : Color.FromArgb( 25, 255, 255, 255 ) )
          : ( isClose ? Color.FromArgb( 0, 196, 43, 28 ) : Color.FromArgb( 0, 255, 255, 255 ) ) );
  }

  // --- Timer helpers ---

  static void CancelTimer( Dictionary<Button, DispatcherQueueTimer?> timers, Button button )
  {
    if ( timers.TryGetValue( button, out var timer ) )
    {
      timer?.Stop();
      // The key stays but its value is set to null, which HasActiveTimer reads as inactive.
      timers[button] = null;
    }
  }

  /// <summary>
  /// An entry counts as active until cancelled, even after a non-repeating timer has fired.
  /// </summary>
  static bool HasActiveTimer( Dictionary<Button, DispatcherQueueTimer?> timers, Button button ) =>
    timers.TryGetValue( button, out var timer ) && timer != null;

  // --- Animation helper ---

  static void AnimateOpacity(
    FrameworkElement target, double from, double to,
    int durationMs, EasingMode easing, Action? onCompleted = null )
  {
    var animation = new DoubleAnimation
    {
      From = from,
      To = to,
      Duration = new( TimeSpan.FromMilliseconds( durationMs ) ),
      EasingFunction = new CubicEase { EasingMode = easing },
    };

    Storyboard.SetTarget( animation, target );
    Storyboard.SetTargetProperty( animation, "Opacity" );

    var sb = new Storyboard();
    sb.Children.Add( animation );

    if ( onCompleted != null )
      sb.Completed += ( _, _ ) => onCompleted();

    sb.Begin();
  }
}
