/*
 * A round record button whose inner shape morphs between a large circle when idle and a small
 * rounded square while recording or paused, and which shrinks and dims when paused and brightens
 * its border ring and red glow under the pointer. The three dependency properties route through
 * static change callbacks into ApplyRecordingState, ApplyPauseState and UpdatePlusIcon. Until
 * OnLoaded has run, those methods write XAML properties directly. Afterwards, the shape changes
 * animate through storyboards, while scale and opacity animate as springs on RootGrid's
 * composition visual. The compositor, pointer handlers and glow visual are set up once, in
 * OnLoaded.
 */
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Melrilia.Controls;

public sealed partial class RecordButton : UserControl
{
    public static readonly DependencyProperty IsRecordingProperty =
        DependencyProperty.Register(nameof(IsRecording), typeof(bool), typeof(RecordButton),
            new PropertyMetadata(false, OnRecordingChanged));

    public static readonly DependencyProperty IsPausedProperty =
        DependencyProperty.Register(nameof(IsPaused), typeof(bool), typeof(RecordButton),
            new PropertyMetadata(false, OnPausedChanged));

    /// <summary>
    /// The plus icon shows only while the button is neither recording nor paused, so setting this
    /// during a recording has no visible effect until the stop shape goes away.
    /// </summary>
    public static readonly DependencyProperty ShowPlusIconProperty =
        DependencyProperty.Register(nameof(ShowPlusIcon), typeof(bool), typeof(RecordButton),
            new PropertyMetadata(false, OnPlusIconChanged));

    public bool IsRecording
    {
        get => (bool)GetValue(IsRecordingProperty);
        set => SetValue(IsRecordingProperty, value);
    }

    public bool IsPaused
    {
        get => (bool)GetValue(IsPausedProperty);
        set => SetValue(IsPausedProperty, value);
    }

    public bool ShowPlusIcon
    {
        get => (bool)GetValue(ShowPlusIconProperty);
        set => SetValue(ShowPlusIconProperty, value);
    }

    /// <summary>
    /// OnButtonClick re-raises the inner click with this control as sender and passes the original
    /// event args on unchanged.
    /// </summary>
    public event RoutedEventHandler? Click;

    /// <summary>
    /// Read by ApplyPauseState so that a paused button under the pointer keeps full opacity instead
    /// of dimming to 0.7.
    /// </summary>
    private bool _isHovering;
    /// <summary>
    /// Set in OnLoaded, and passed as the animate flag by the property callbacks, so any value
    /// assigned before loading is applied without animation.
    /// </summary>
    private bool _loaded;

    // Composition
    private Compositor? _compositor;
    /// <summary>
    /// RootGrid's composition visual; the animated pause scale and all spring-driven opacity
    /// changes are started on it.
    /// </summary>
    private Visual? _rootVisual;
    private SpriteVisual? _shadowVisual;
    private DropShadow? _shadow;

    // Recording shape dimensions
    private const double IdleSize = 36;
    private const double IdleRadius = 18;
    private const double RecordingSize = 18;
    private const double RecordingRadius = 4;
    /// <summary>
    /// Used by CenteredGlowOffset to centre the glow in this box; for example, a 36 by 36 shape
    /// gets offset (8, 8).
    /// </summary>
    private const double GlowHostSize = 52; // container size for centered glow

    public RecordButton()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        IsEnabledChanged += OnIsEnabledChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again when the control is re-added to the tree; the handlers and the glow
        // are set up once.
        if (_loaded) return;
        _loaded = true;
        _compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        _rootVisual = ElementCompositionPreview.GetElementVisual(RootGrid);

        RootGrid.PointerEntered += OnPointerEntered;
        RootGrid.PointerExited += OnPointerExited;

        InitializeShadow();
        ApplyAllState(animate: false);
    }

    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        Click?.Invoke(this, e);
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // A disabled button ignores hover entry, but OnPointerExited has no such check, so a hover
        // begun while enabled is still undone.
        if (!IsEnabled) return;
        _isHovering = true;
        AnimateBorderColor(hovering: true);
        UpdateShadow(hovering: true);
        if (IsPaused)
        {
            AnimateOpacity(1.0f);
        }
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        _isHovering = false;
        AnimateBorderColor(hovering: false);
        UpdateShadow(hovering: false);
        if (IsPaused)
        {
            // Matches the non-hovered paused opacity that ApplyPauseState computes.
            AnimateOpacity(0.7f);
        }
    }

    private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A disabled button is dimmed to 0.4 whatever its state. When enabled, a paused button
        // that is not hovered stays at 0.7. Once loaded, the opacity goes on the composition
        // visual that holds the pause opacity, so the two are not multiplied.
        ApplyPauseState(animate: _loaded);
    }

    // ── Dependency property callbacks ─────────────────────────────────────

    private static void OnRecordingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RecordButton rb)
        {
            rb.ApplyRecordingState(animate: rb._loaded);
        }
    }

    private static void OnPausedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RecordButton rb)
        {
            // Pausing changes the shape as well, because ApplyRecordingState treats IsPaused like
            // IsRecording, so both updates are needed here.
            rb.ApplyRecordingState(animate: rb._loaded);
            rb.ApplyPauseState(animate: rb._loaded);
        }
    }

    private static void OnPlusIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RecordButton rb)
        {
            rb.UpdatePlusIcon();
        }
    }

    // ── State application ─────────────────────────────────────────────────

    private void ApplyAllState(bool animate)
    {
        ApplyRecordingState(animate);
        ApplyPauseState(animate);
        UpdatePlusIcon();
    }

    private void ApplyRecordingState(bool animate)
    {
        // A button that is paused but not recording still shows the 18 by 18 square with corner
        // radius 4.
        bool showStop = IsRecording || IsPaused;
        double targetSize = showStop ? RecordingSize : IdleSize;
        double targetRadius = showStop ? RecordingRadius : IdleRadius;

        if (animate)
        {
            AnimateInnerShape(targetSize, targetRadius);
        }
        else
        {
            InnerShape.Width = targetSize;
            InnerShape.Height = targetSize;
            InnerShape.RadiusX = targetRadius;
            InnerShape.RadiusY = targetRadius;
        }

        // Refreshed here because the plus icon hides whenever the stop shape is shown.
        UpdatePlusIcon();
    }

    private void ApplyPauseState(bool animate)
    {
        float targetScale = IsPaused ? 0.85f : 1.0f;
        // The opacity resolves in order: paused and not hovered gives 0.7, otherwise 1.0, and
        // disabled overrides both with 0.4.
        float targetOpacity = (IsPaused && !_isHovering) ? 0.7f : 1.0f;
        if (!IsEnabled) targetOpacity = 0.4f;

        if (animate && _compositor != null && _rootVisual != null)
        {
            // Use composition spring animations for smooth, jiggle-free transitions
            var springAnim = _compositor.CreateSpringScalarAnimation();
            springAnim.DampingRatio = 0.85f;
            springAnim.Period = TimeSpan.FromMilliseconds(100);
            springAnim.FinalValue = targetScale;

            // Both scale axes pivot around (34, 34) in the visual's coordinates, so at 0.85 the
            // grid shrinks toward that point rather than toward its top-left corner.
            _rootVisual.CenterPoint = new System.Numerics.Vector3(34, 34, 0);
            _rootVisual.StartAnimation("Scale.X", springAnim);
            _rootVisual.StartAnimation("Scale.Y", springAnim);
            AnimateOpacity(targetOpacity);
            // Values set before Loaded sit on the XAML layer; they are reset so only the
            // composition visual holds the pause state.
            RootTransform.ScaleX = RootTransform.ScaleY = 1;
            // Without this reset, the XAML opacity would multiply with the composition opacity, so
            // a paused, unhovered button would show at 0.49 instead of 0.7.
            RootGrid.Opacity = 1;
        }
        else
        {
            // The non-animated path sets XAML properties, while the animated path drives the
            // composition visual and resets these.
            RootTransform.ScaleX = targetScale;
            RootTransform.ScaleY = targetScale;
            RootGrid.Opacity = targetOpacity;
        }
    }

    private void UpdatePlusIcon()
    {
        bool showStop = IsRecording || IsPaused;
        PlusIcon.Visibility = (!showStop && ShowPlusIcon) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Animations ────────────────────────────────────────────────────────

    private void AnimateInnerShape(double targetSize, double targetRadius)
    {
        // An amplitude of 0.35 makes the size and radius overshoot their targets slightly before
        // settling at them.
        var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };
        var duration = TimeSpan.FromMilliseconds(320);

        var sb = new Storyboard();
        AddDoubleAnim(sb, "Width", targetSize, duration, ease);
        AddDoubleAnim(sb, "Height", targetSize, duration, ease);
        AddDoubleAnim(sb, "RadiusX", targetRadius, duration, ease);
        AddDoubleAnim(sb, "RadiusY", targetRadius, duration, ease);
        sb.Begin();
    }

    private void AddDoubleAnim(Storyboard sb, string property, double to, TimeSpan duration, EasingFunctionBase ease)
    {
        // Width, Height and the radii are dependent properties, so their animations do not run
        // unless EnableDependentAnimation is true.
        var anim = new DoubleAnimation
        {
            To = to,
            Duration = duration,
            EasingFunction = ease,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(anim, InnerShape);
        Storyboard.SetTargetProperty(anim, property);
        sb.Children.Add(anim);
    }

    private void AnimateOpacity(float targetOpacity)
    {
        // Does nothing before OnLoaded has created the compositor; until then, opacity lives only
        // in RootGrid.Opacity through ApplyPauseState's non-animated path.
        if (_compositor == null || _rootVisual == null) return;

        var springAnim = _compositor.CreateSpringScalarAnimation();
        springAnim.DampingRatio = 0.85f;
        springAnim.Period = TimeSpan.FromMilliseconds(100);
        springAnim.FinalValue = targetOpacity;

        _rootVisual.StartAnimation("Opacity", springAnim);
    }

    private void AnimateBorderColor(bool hovering)
    {
        // The hovered ring animates to a pink-red, and the resting ring returns to opaque white.
        var targetColor = hovering ? Color.FromArgb(255, 255, 97, 116) : Color.FromArgb(255, 255, 255, 255);
        var anim = new ColorAnimation
        {
            To = targetColor,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };

        var sb = new Storyboard();
        Storyboard.SetTarget(anim, BorderRingBrush);
        Storyboard.SetTargetProperty(anim, "Color");
        sb.Children.Add(anim);
        sb.Begin();
    }


    // ── Glow (shadow) ─────────────────────────────────────────────────────

    private void InitializeShadow()
    {
        if (_compositor == null) return;
        _shadowVisual = _compositor.CreateSpriteVisual();
        _shadow = _compositor.CreateDropShadow();
        _shadow.Color = Color.FromArgb(77, 247, 74, 59); // #4DF74A3B
        _shadow.BlurRadius = 8;
        _shadow.Offset = Vector3.Zero;
        _shadowVisual.Shadow = _shadow;
        _shadowVisual.Size = new System.Numerics.Vector2(36, 36);
        _shadowVisual.Offset = CenteredGlowOffset(36, 36);
        // Attaches the glow as a child visual of BackgroundCircle, so it renders with that element
        // and not on top of the whole control.
        ElementCompositionPreview.SetElementChildVisual(BackgroundCircle, _shadowVisual);
        // Keeps the glow matched to InnerShape while it morphs; for example, at 18 by 18 the
        // offset becomes ((52 - 18) / 2, (52 - 18) / 2) = (17, 17).
        InnerShape.SizeChanged += (s, e) =>
        {
            if (_shadowVisual == null) return;
            var w = (float)e.NewSize.Width;
            var h = (float)e.NewSize.Height;
            _shadowVisual.Size = new System.Numerics.Vector2(w, h);
            _shadowVisual.Offset = CenteredGlowOffset(w, h);
        };
    }

    private static Vector3 CenteredGlowOffset(float w, float h) =>
        new Vector3(((float)GlowHostSize - w) / 2, ((float)GlowHostSize - h) / 2, 0);

    private void UpdateShadow(bool hovering)
    {
        if (_shadow == null) return;
        // Hovering raises the glow's alpha from 77 to 179 and widens its blur from 8 to 18,
        // keeping the same colour channels that InitializeShadow sets.
        _shadow.Color = Color.FromArgb(hovering ? (byte)179 : (byte)77, 247, 74, 59);
        _shadow.BlurRadius = hovering ? 18 : 8;
    }
}
