/*
 * Code-behind for a settings panel that copies values from a SettingsService into its controls,
 * writes user edits back and usually saves after each change. Initialize must run first: it stores
 * the service and raises _isInitializing so that change handlers ignore the selections it makes
 * itself. It may also start a background encoder probe that refreshes the fps and encoder rows
 * later through the dispatcher. Navigation between the root list and two sub-pages shares _subPage
 * and _navStoryboard so overlapping animations end in a consistent state. Hotkey recorders, a
 * debounced audio-delay save and a registry-backed launch-at-login toggle complete the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using RecordKit;
using RecordKit.Internal;
using RecordKit.Probing;
using RecordKit.Recorders;
using RecordKit.Recorders.Input;
using Melrilia.Core.Models;
using Melrilia.Core.Services;
using Melrilia.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Windows.Globalization.NumberFormatting;

namespace Melrilia.Views;

public sealed partial class SettingsPanel : UserControl
{
    /// <summary>
    /// Null until Initialize runs; every handler that touches settings returns early while it is
    /// null.
    /// </summary>
    private SettingsService? _settings;
    /// <summary>
    /// True while code assigns control values, so the SelectionChanged and Toggled handlers raised
    /// by those assignments neither write back nor save; QuickMode_Changed also sets it while it
    /// re-syncs its combo.
    /// </summary>
    private bool _isInitializing;

    /// <summary>
    /// Keeps a second probe from starting while one is still running.
    /// </summary>
    private bool _isProbing;

    /// <summary>
    /// The sub-page being shown, or null at the root; animation callbacks compare against it to
    /// detect that navigation has moved on since they started.
    /// </summary>
    private ScrollViewer? _subPage;
    /// <summary>
    /// Built on the first InitializeShortcutRecorders call only, so recorder events are subscribed
    /// once even if Initialize runs again.
    /// </summary>
    private Dictionary<HotkeyAction, KeyboardShortcutRecorder>? _recorders;
    /// <summary>
    /// The navigation storyboard in progress, stopped before a new one starts.
    /// </summary>
    private Storyboard? _navStoryboard;
    public event EventHandler? BackRequested;
    public event EventHandler? CameraQualityChanged;

    private ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;

    public UIElement TitleBarElement => HeaderBar;

    /// <summary>
    /// Host callback that re-registers hotkeys and returns the actions whose registration failed.
    /// </summary>
    public Func<IReadOnlyList<HotkeyAction>>? ReapplyHotkeysRequested { get; set; }

    /// <summary>
    /// Invoked when a recorder starts capturing keys; the matching reapply runs when capture ends.
    /// </summary>
    public Action? SuspendHotkeysRequested { get; set; }

    /// <summary>
    /// This and the three flags below are read during Initialize, so they need to be set before it
    /// is called to take effect there.
    /// </summary>
    public bool PausingSurfaceEnabled { get; set; }

    public bool AnimatedCursorEnabled { get; set; }

    public bool MultiClipEnabled { get; set; }

    public bool KeyboardRecordingEnabled { get; set; }

    public event EventHandler? TopDebugControlsChanged;

    /// <summary>
    /// Invoked with true for the Quick item and false for MultipleClips; the combo is then
    /// re-synced from settings, so it reverts if the stored mode did not change.
    /// </summary>
    public Action<bool>? QuickModeChangeRequested { get; set; }

    /// <summary>
    /// Read only in ApplyMicrophoneUi during Initialize; null hides the whole microphone section.
    /// </summary>
    public string? MicrophoneId { get; set; }

    public string? MicrophoneName { get; set; }

    public SettingsPanel()
    {
        InitializeComponent();
        // Shows whole milliseconds; a value such as 12.5 is displayed as 13 because halves round
        // away from zero.
        AudioDelayNumberBox.NumberFormatter = new DecimalFormatter
        {
            FractionDigits = 0,
            NumberRounder = new IncrementNumberRounder
            {
                Increment = 1,
                RoundingAlgorithm = Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfAwayFromZero
            }
        };
    }

    /// <summary>
    /// Takes a null logger factory as the no-op factory, then fills every control inside the
    /// _isInitializing guard.
    /// </summary>
    public void Initialize(SettingsService settings, ILoggerFactory? loggerFactory = null)
    {
        _settings = settings;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;

        _isInitializing = true;

        // The probe runs only when either codec's availability is still unknown; it is not
        // awaited, and its results reach the UI later through the dispatcher.
        if (!settings.H264HardwareAvailable.HasValue ||
            !settings.HevcHardwareAvailable.HasValue)
        {
            _ = ProbeAndUpdateHardwareUiAsync();
        }

        // Index order assumes the combo lists Low, Medium, High, Ultra; any other stored value
        // selects Medium.
        ScreenQualityCombo.SelectedIndex = settings.ScreenQualityLevel switch
        {
            QualityLevel.Low => 0,
            QualityLevel.Medium => 1,
            QualityLevel.High => 2,
            QualityLevel.Ultra => 3,
            _ => 1
        };

        // Can clear and save the stored fps values when a hardware encoder has been detected.
        ApplyFpsUiState();

        // The animate choice is hidden and disabled unless the feature flag is on; the selected
        // mode comes from CursorModes.Resolve with the same flag.
        CursorModeAnimateItem.Visibility =
            AnimatedCursorEnabled ? Visibility.Visible : Visibility.Collapsed;
        CursorModeAnimateItem.IsEnabled = AnimatedCursorEnabled;
        SelectComboItemByTag(
            CursorModeCombo,
            CursorModes.Resolve(settings.CursorMode, AnimatedCursorEnabled).ToString());

        var keystrokes = settings.Keystrokes;
        // The row shows when the feature is enabled or when a non-Off mode is already stored, so
        // an existing choice stays visible.
        KeystrokesRow.Visibility = KeyboardRecordingEnabled || (keystrokes is not null && keystrokes != KeystrokeMode.Off)
            ? Visibility.Visible
            : Visibility.Collapsed;
        SelectComboItemByTag(
            KeystrokesCombo,
            SettingsService.ResolveKeystrokes(true, keystrokes).ToString());
        SystemAudioToggle.IsOn = settings.CapturesAudio;

        QuickModeRow.Visibility = MultiClipEnabled ? Visibility.Visible : Visibility.Collapsed;
        // The quick-mode row is hidden unless multi-clip is enabled, and the combo shows the mode
        // resolved against that flag.
        ApplyQuickModeUi(settings.ResolveQuickMode(MultiClipEnabled));

        CameraQualityCombo.SelectedIndex = settings.CameraQualityLevel switch
        {
            QualityLevel.Low => 0,
            QualityLevel.Medium => 1,
            QualityLevel.High => 2,
            QualityLevel.Ultra => 3,
            _ => 1
        };

        ApplyMicrophoneUi(settings);

        CountdownToggle.IsOn = settings.CountDownEnabled;
        CountdownSoundsToggle.IsOn = settings.CountdownSound;
        // The sounds row is dimmed and disabled while the countdown is off; Countdown_Toggled
        // keeps the same rule.
        CountdownSoundsRow.Opacity = settings.CountDownEnabled ? 1.0 : 0.4;
        CountdownSoundsToggle.IsEnabled = settings.CountDownEnabled;

        HidesAppRow.Visibility = Visibility.Collapsed;
        DimAroundSelectedScreenToggle.IsOn = settings.DimAroundSelectedScreen;
        // Launch-at-login is read from the registry, not from SettingsService.
        LaunchAtLoginToggle.IsOn = GetLaunchAtLogin();

        InitializeShortcutRecorders(settings);
        // Non-animated, so any running storyboard is stopped and both sub-pages are reset
        // immediately.
        ShowSettingsRoot(animated: false);

        ApplyEncoderUiState();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version is not null
            ? $"v{version.Major}.{version.Minor}.{version.Build}"
            : "";

        _isInitializing = false;
    }

    /// <summary>
    /// Back first closes an open sub-page; only at the root is BackRequested raised to the host.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (TryGoBack()) return;
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true when a sub-page was open and navigation back to the root has started.
    /// </summary>
    public bool TryGoBack()
    {
        if (_subPage is null) return false;
        ShowSettingsRoot(animated: true);
        return true;
    }

    private void KeyboardShortcutsRow_Tapped(object sender, TappedRoutedEventArgs e)
        => ShowSubPage(ShortcutsPage, "Keyboard shortcuts");

    private void MicrophoneAdvancedRow_Tapped(object sender, TappedRoutedEventArgs e)
        => ShowSubPage(MicrophonePage, "Advanced settings");

    /// <summary>
    /// A new array is built on each access.
    /// </summary>
    private ScrollViewer[] SubPages => [ShortcutsPage, MicrophonePage];

    /// <summary>
    /// Other sub-pages are reset first so only one can be visible; the root stays visible until the
    /// forward animation completes.
    /// </summary>
    private void ShowSubPage(ScrollViewer page, string title)
    {
        foreach (var other in SubPages)
            if (other != page) ResetSubPage(other);

        _subPage = page;
        HeaderTitle.Text = title;

        page.Visibility = Visibility.Visible;
        page.IsHitTestVisible = true;
        AnimateNavigation(page, forward: true, onCompleted: () =>
        {
            // Only hide the root once the page has actually arrived, so a fast
            // double-activation doesn't leave the view showing neither page.
            if (_subPage == page)
                MainScroll.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// The root is made visible at once beneath the sliding-out page, which stops taking input
    /// while it animates.
    /// </summary>
    private void ShowSettingsRoot(bool animated)
    {
        var page = _subPage;
        _subPage = null;
        HeaderTitle.Text = "Settings";
        MainScroll.Visibility = Visibility.Visible;

        // Without animation or without an open page, everything is reset synchronously.
        if (!animated || page is null)
        {
            _navStoryboard?.Stop();
            _navStoryboard = null;
            foreach (var other in SubPages)
                ResetSubPage(other);
            return;
        }

        page.IsHitTestVisible = false;
        AnimateNavigation(page, forward: false, onCompleted: () =>
        {
            // If the same page was opened again before this animation finished, _subPage points at
            // it and resetting would hide the page now showing.
            if (_subPage == page) return;
            ResetSubPage(page);
        });
    }

    /// <summary>
    /// Returns a sub-page to its idle state: collapsed, unshifted, opaque and hit-testable. The
    /// cast requires each page's RenderTransform to be a TranslateTransform.
    /// </summary>
    private static void ResetSubPage(ScrollViewer page)
    {
        page.Visibility = Visibility.Collapsed;
        ((TranslateTransform)page.RenderTransform).X = 0;
        page.Opacity = 1;
        page.IsHitTestVisible = true;
    }

    /// <summary>
    /// Slides the page by half the panel width, falling back to 320 before layout, while fading it.
    /// With ActualWidth 800, forward moves X from 400 to 0 and opacity from 0 to 1 over 250 ms;
    /// backward runs the reverse.
    /// </summary>
    private void AnimateNavigation(ScrollViewer page, bool forward, Action onCompleted)
    {
        _navStoryboard?.Stop();

        var width = ActualWidth > 0 ? ActualWidth : 320;
        var distance = width * 0.5;

        var slide = new DoubleAnimation
        {
            From = forward ? distance : 0,
            To = forward ? 0 : distance,
            Duration = new Duration(TimeSpan.FromMilliseconds(250)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(slide, page.RenderTransform);
        Storyboard.SetTargetProperty(slide, "X");

        var fade = new DoubleAnimation
        {
            From = forward ? 0 : 1,
            To = forward ? 1 : 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(250))
        };
        Storyboard.SetTarget(fade, page);
        Storyboard.SetTargetProperty(fade, "Opacity");

        var sb = new Storyboard();
        sb.Children.Add(slide);
        sb.Children.Add(fade);
        // A newer storyboard may already be in the field, so it is cleared only if it still refers
        // to this one; onCompleted runs in both cases.
        sb.Completed += (_, _) =>
        {
            if (ReferenceEquals(_navStoryboard, sb))
                _navStoryboard = null;
            onCompleted();
        };
        _navStoryboard = sb;
        sb.Begin();
    }

    /// <summary>
    /// Maps each hotkey action to its recorder control and subscribes to recorder events on the
    /// first call only.
    /// </summary>
    private void InitializeShortcutRecorders(SettingsService settings)
    {
        if (_recorders is null)
        {
            _recorders = new Dictionary<HotkeyAction, KeyboardShortcutRecorder>
            {
                [HotkeyAction.StartStop] = StartStopRecorder,
                [HotkeyAction.PauseResume] = PauseResumeRecorder,
                [HotkeyAction.Restart] = RestartRecorder,
                [HotkeyAction.Cancel] = CancelRecorder,
                [HotkeyAction.SpeakerNotes] = SpeakerNotesRecorder,
                [HotkeyAction.Preview] = PreviewRecorder
            };

            foreach (var (action, recorder) in _recorders)
            {
                recorder.Label = HotkeyDisplay.ActionLabel(action);
                recorder.RecordCompleted += OnRecorderRecordCompleted;
                recorder.ClearRequested += OnRecorderClearRequested;
                recorder.CaptureStarted += OnRecorderCaptureStarted;
                recorder.CaptureEnded += OnRecorderCaptureEnded;
            }
        }

        // Every call clears status messages and reloads each binding from settings.
        foreach (var (action, recorder) in _recorders)
        {
            recorder.SetStatus(null);
            recorder.SetBinding(GetBindingSetting(settings, action));
        }

        // Recorders for features that are off are hidden; FindActionUsing also skips those
        // actions.
        PauseResumeRecorder.Visibility =
            PausingSurfaceEnabled ? Visibility.Visible : Visibility.Collapsed;
        PreviewRecorder.Visibility =
            MultiClipEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Handles a captured combination. If another visible action already uses it, the recorder is
    /// reset to the saved binding and shows the conflicting action's label; otherwise the binding
    /// is stored, saved and displayed. Hotkeys are not reapplied here.
    /// </summary>
    private void OnRecorderRecordCompleted(object? sender, HotkeyBinding candidate)
    {
        if (_settings is null || sender is not KeyboardShortcutRecorder recorder)
            return;

        var action = recorder.Action;
        if (FindActionUsing(candidate, exclude: action) is { } conflict)
        {
            recorder.SetBinding(GetBindingSetting(_settings, action));
            recorder.SetStatus($"Already used by “{HotkeyDisplay.ActionLabel(conflict)}”.");
            return;
        }

        SetBindingSetting(_settings, action, candidate);
        _settings.Save();
        recorder.SetBinding(candidate);
        recorder.SetStatus(null);
    }

    /// <summary>
    /// Clearing stores null, saves, and reapplies hotkeys; the list of failed actions returned by
    /// the host is ignored here.
    /// </summary>
    private void OnRecorderClearRequested(object? sender, EventArgs e)
    {
        if (_settings is null || sender is not KeyboardShortcutRecorder recorder)
            return;

        SetBindingSetting(_settings, recorder.Action, null);
        _settings.Save();
        recorder.SetBinding(null);
        recorder.SetStatus(null);
        ReapplyHotkeysRequested?.Invoke();
    }

    private void OnRecorderCaptureStarted(object? sender, EventArgs e)
        => SuspendHotkeysRequested?.Invoke();

    private void OnRecorderCaptureEnded(object? sender, EventArgs e)
    {
        if (sender is not KeyboardShortcutRecorder recorder)
            return;

        // The returned list holds the actions whose hotkeys could not be registered. If it contains
        // this recorder's action, the combination was taken elsewhere.
        var failedActions = ReapplyHotkeysRequested?.Invoke();
        if (failedActions is not null && failedActions.Contains(recorder.Action))
        {
            recorder.SetStatus("This combo is already in use by another app.");
        }
    }

    /// <summary>
    /// Walks every HotkeyAction in enum order and returns the first one, other than the excluded
    /// action, whose stored binding equals the candidate under HotkeyBinding's == operator. Actions
    /// hidden by feature flags are skipped, so their bindings never block a new combination.
    /// </summary>
    private HotkeyAction? FindActionUsing(HotkeyBinding candidate, HotkeyAction exclude)
    {
        if (_settings is null)
            return null;

        foreach (HotkeyAction action in Enum.GetValues(typeof(HotkeyAction)))
        {
            if (action == exclude) continue;
            if (action == HotkeyAction.PauseResume && !PausingSurfaceEnabled) continue;
            if (action == HotkeyAction.Preview && !MultiClipEnabled) continue;

            if (GetBindingSetting(_settings, action) == candidate)
                return action;
        }

        return null;
    }

    /// <summary>
    /// Actions without a matching case yield null.
    /// </summary>
    private static HotkeyBinding? GetBindingSetting(SettingsService s, HotkeyAction action) => action switch
    {
        HotkeyAction.StartStop => s.StartStopHotkey,
        HotkeyAction.PauseResume => s.PauseResumeHotkey,
        HotkeyAction.Cancel => s.CancelHotkey,
        HotkeyAction.Restart => s.RestartHotkey,
        HotkeyAction.SpeakerNotes => s.SpeakerNotesHotkey,
        HotkeyAction.Preview => s.PreviewHotkey,
        _ => null
    };

    /// <summary>
    /// Actions without a matching case are ignored and nothing is stored.
    /// </summary>
    private static void SetBindingSetting(SettingsService s, HotkeyAction action, HotkeyBinding? binding)
    {
        switch (action)
        {
            case HotkeyAction.StartStop: s.StartStopHotkey = binding; break;
            case HotkeyAction.PauseResume: s.PauseResumeHotkey = binding; break;
            case HotkeyAction.Cancel: s.CancelHotkey = binding; break;
            case HotkeyAction.Restart: s.RestartHotkey = binding; break;
            case HotkeyAction.SpeakerNotes: s.SpeakerNotesHotkey = binding; break;
            case HotkeyAction.Preview: s.PreviewHotkey = binding; break;
        }
    }

    /// <summary>
    /// Selects the combo item by tag and sets the matching description line.
    /// </summary>
    private void ApplyQuickModeUi(bool quickMode)
    {
        SelectComboItemByTag(QuickModeCombo, quickMode ? "Quick" : "MultipleClips");
        QuickModeDescription.Text = quickMode
            ? "Each recording opens its share link"
            : "Record clips into one video, then preview";
    }

    /// <summary>
    /// After asking the host to change the mode, the combo is re-synced from the resolved stored
    /// mode inside the guard, so the re-selection does not call this handler's logic again.
    /// </summary>
    private void QuickMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;

        if (QuickModeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;

        QuickModeChangeRequested?.Invoke(tag == "Quick");

        _isInitializing = true;
        try { ApplyQuickModeUi(_settings.ResolveQuickMode(MultiClipEnabled)); }
        finally { _isInitializing = false; }
    }

    /// <summary>
    /// Stores the tagged level and saves; unknown tags fall back to Medium.
    /// </summary>
    private void ScreenQuality_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;

        _settings.ScreenQualityLevel = tag switch
        {
            "Low" => QualityLevel.Low,
            "Medium" => QualityLevel.Medium,
            "High" => QualityLevel.High,
            "Ultra" => QualityLevel.Ultra,
            _ => QualityLevel.Medium
        };
        _settings.Save();
    }

    /// <summary>
    /// When a hardware encoder was detected, any custom screen and camera fps values are cleared
    /// and saved, and both combos are disabled. The text beside each combo shows the default fps
    /// from RKEncoderDefaults once the probe has a result, and is empty while it is unknown.
    /// </summary>
    private void ApplyFpsUiState()
    {
        if (_settings is null) return;

        var hardwareProbed = _settings.HardwareEncoderDetected.HasValue;
        var hardwareEncoder = _settings.HardwareEncoderDetected == true;

        if (hardwareEncoder && (_settings.ScreenFps.HasValue || _settings.CameraFps.HasValue))
        {
            _settings.ScreenFps = null;
            _settings.CameraFps = null;
            _settings.Save();
        }

        ScreenFpsCombo.SelectedIndex = FpsToComboIndex(_settings.ScreenFps);
        ScreenFpsCombo.IsEnabled = !hardwareEncoder;
        ScreenFpsResolvedText.Text = hardwareProbed
            ? $"({RKEncoderDefaults.ScreenFor(hardwareEncoder)} fps)"
            : "";

        CameraFpsCombo.SelectedIndex = FpsToComboIndex(_settings.CameraFps);
        CameraFpsCombo.IsEnabled = !hardwareEncoder;
        CameraFpsResolvedText.Text = hardwareProbed
            ? $"({RKEncoderDefaults.CameraFor(hardwareEncoder)} fps)"
            : "";
    }

    /// <summary>
    /// Runs detection on the thread pool, stores both codec results plus the combined flag, saves,
    /// then posts the fps and encoder UI refresh to the dispatcher. An exception leaves the
    /// availability values unset, so the next Initialize starts another probe.
    /// </summary>
    private async Task ProbeAndUpdateHardwareUiAsync()
    {
        if (_isProbing || _settings is null) return;
        _isProbing = true;

        try
        {
            var availability = await Task.Run(() => EncoderHardwareProbe.DetectAsync(_loggerFactory));
            _settings.H264HardwareAvailable = availability.H264Hardware;
            _settings.HevcHardwareAvailable = availability.HevcHardware;
            _settings.HardwareEncoderDetected = availability.AnyHardware;
            _settings.Save();

            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyFpsUiState();
                ApplyEncoderUiState();
            });
        }
        catch
        {
            // ignore
        }
        finally
        {
            _isProbing = false;
        }
    }

    /// <summary>
    /// An encoder item is disabled only when the probe reported false; an unknown result keeps it
    /// selectable.
    /// </summary>
    private void ApplyEncoderUiState()
    {
        if (_settings is null) return;

        var hevcAvail = _settings.HevcHardwareAvailable;
        var h264Avail = _settings.H264HardwareAvailable;
        HevcEncoderItem.IsEnabled = !(hevcAvail == false);
        H264EncoderItem.IsEnabled = !(h264Avail == false);

        SelectEncoderComboByTag(_settings.VideoEncoder);
        UpdateEncoderResolvedText();
    }

    /// <summary>
    /// Matches the item whose Tag equals the enum name; reassignment is skipped when it is already
    /// selected, and no match selects index 0.
    /// </summary>
    private void SelectEncoderComboByTag(VideoEncoderSelection selection)
    {
        var tag = selection.ToString();
        foreach (var item in VideoEncoderCombo.Items)
        {
            if (item is ComboBoxItem cbi && cbi.Tag is string t && t == tag)
            {
                if (!ReferenceEquals(VideoEncoderCombo.SelectedItem, cbi))
                    VideoEncoderCombo.SelectedItem = cbi;
                return;
            }
        }

        VideoEncoderCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Auto shows the codec that ResolvePreferredAuto picks from the stored availability. An
    /// explicit HEVC or H.264 choice known to be unavailable shows a warning. Otherwise the text is
    /// empty.
    /// </summary>
    private void UpdateEncoderResolvedText()
    {
        if (_settings is null) return;
        var hevcUnavailable = _settings.VideoEncoder == VideoEncoderSelection.Hevc && _settings.HevcHardwareAvailable == false;
        var h264Unavailable = _settings.VideoEncoder == VideoEncoderSelection.H264 && _settings.H264HardwareAvailable == false;
        var unavailable = hevcUnavailable || h264Unavailable;

        if (_settings.VideoEncoder == VideoEncoderSelection.Auto)
        {
            var choice = EncoderHardwareAvailability.ResolvePreferredAuto(
                _settings.H264HardwareAvailable,
                _settings.HevcHardwareAvailable);
            var label = choice switch
            {
                VideoEncoderChoice.Hevc => "HEVC",
                VideoEncoderChoice.H264 => "H.264",
                VideoEncoderChoice.Software => "software",
                _ => (string?)null
            };
            VideoEncoderResolvedText.Text = label is null ? "" : $"Using {label}";
        }
        else if (unavailable)
        {
            VideoEncoderResolvedText.Text = "Not available on this device";
        }
        else
        {
            VideoEncoderResolvedText.Text = "";
        }
    }

    /// <summary>
    /// A null fps comes from an empty or non-numeric tag.
    /// </summary>
    private void ScreenFps_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        _settings.ScreenFps = ComboTagToFps(sender);
        _settings.Save();
    }

    private void CameraFps_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        _settings.CameraFps = ComboTagToFps(sender);
        _settings.Save();
    }

    /// <summary>
    /// Assumes combo order default, 30, 20, 15, 10, 5: 15 maps to index 3, while null or an
    /// unlisted rate such as 24 maps to 0.
    /// </summary>
    private static int FpsToComboIndex(int? fps) => fps switch { 5 => 5, 10 => 4, 15 => 3, 20 => 2, 30 => 1, _ => 0 };

    /// <summary>
    /// Returns null for anything other than a combo item with a numeric string tag, for example the
    /// empty-tagged item.
    /// </summary>
    private static int? ComboTagToFps(object sender)
    {
        if (sender is not ComboBox combo ||
            combo.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string tag ||
            string.IsNullOrEmpty(tag))
        {
            return null;
        }

        return int.TryParse(tag, out int fps) ? fps : null;
    }

    /// <summary>
    /// With no matching tag, the current selection is left unchanged.
    /// </summary>
    private static void SelectComboItemByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem comboItem && (comboItem.Tag as string) == tag)
            {
                combo.SelectedItem = comboItem;
                return;
            }
        }
    }

    private void CursorMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;

        // The tag is mapped to a cursor mode through CursorModes.FromTag, then saved.
        _settings.CursorMode = CursorModes.FromTag(tag);
        _settings.Save();
    }

    private void Keystrokes_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;

        // A tag that does not parse as a KeystrokeMode name is stored as Off.
        _settings.Keystrokes = Enum.TryParse<KeystrokeMode>(tag, out var parsed) ? parsed : KeystrokeMode.Off;
        _settings.Save();
    }

    private void SystemAudio_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        _settings.CapturesAudio = SystemAudioToggle.IsOn;
        _settings.Save();
    }

    /// <summary>
    /// Copied from MicrophoneId in ApplyMicrophoneUi, so later edits keep targeting the microphone
    /// shown at Initialize.
    /// </summary>
    private string? _microphoneId;
    /// <summary>
    /// Raised while ShowAudioDelay writes both controls, so their ValueChanged events do not
    /// re-enter OnAudioDelayEdited.
    /// </summary>
    private bool _isSyncingAudioDelay;
    /// <summary>
    /// One-shot debounce timer created on the first audio-delay edit.
    /// </summary>
    private DispatcherQueueTimer? _audioDelaySaveTimer;

    /// <summary>
    /// The stored delay is in seconds and shown in milliseconds; 0.25 displays as 250.
    /// </summary>
    private void ApplyMicrophoneUi(SettingsService settings)
    {
        _microphoneId = MicrophoneId;
        var present = _microphoneId is not null;
        MicrophoneSection.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        if (!present) return;

        MicrophoneNameText.Text = MicrophoneName ?? "";
        var entry = settings.MicrophoneSettingsFor(_microphoneId!);
        AudioDelayToggle.IsOn = entry.AudioDelayEnabled;
        AudioDelayAmountPanel.Visibility =
            entry.AudioDelayEnabled ? Visibility.Visible : Visibility.Collapsed;
        ShowAudioDelay(ToWholeMilliseconds(entry.AudioDelay * 1000.0));
    }

    /// <summary>
    /// The enabled flag is saved at once, and any pending debounced save is stopped because Save
    /// runs right away.
    /// </summary>
    private void AudioDelay_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _settings is null || _microphoneId is null) return;

        var enabled = AudioDelayToggle.IsOn;
        AudioDelayAmountPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

        var entry = _settings.MicrophoneSettingsFor(_microphoneId);
        _settings.SetMicrophoneSettings(_microphoneId, entry with { AudioDelayEnabled = enabled });
        _audioDelaySaveTimer?.Stop();
        _settings.Save();
    }

    private void AudioDelaySlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        => OnAudioDelayEdited(e.NewValue);

    private void AudioDelayNumberBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs e)
        => OnAudioDelayEdited(e.NewValue);

    /// <summary>
    /// Shared by the slider and the number box. A NaN value restores the stored delay. Otherwise
    /// the input is clamped, rounded and echoed to both controls: 1234.6 ms shows 1235 and is
    /// stored as 1.235 s. An unchanged value skips the store and save; a changed one is saved after
    /// the debounce.
    /// </summary>
    private void OnAudioDelayEdited(double milliseconds)
    {
        if (_isInitializing || _isSyncingAudioDelay || _settings is null || _microphoneId is null) return;

        var entry = _settings.MicrophoneSettingsFor(_microphoneId);
        var whole = double.IsNaN(milliseconds)
            ? ToWholeMilliseconds(entry.AudioDelay * 1000.0)
            : ToWholeMilliseconds(milliseconds);
        ShowAudioDelay(whole);

        var seconds = whole / 1000.0;
        if (entry.AudioDelay == seconds) return;

        _settings.SetMicrophoneSettings(_microphoneId, entry with { AudioDelay = seconds });
        ScheduleAudioDelaySave();
    }

    /// <summary>
    /// Clamps to between 0 and MaxAudioDelay, then rounds with Math.Round's default to-even rule,
    /// so 2.5 becomes 2 and 3.5 becomes 4; infinities also map to 0.
    /// </summary>
    private static int ToWholeMilliseconds(double milliseconds)
    {
        // NumberBox hands us NaN when the text cannot be read as a number (for
        // example, a field that the user cleared), and casting NaN yields an
        // arbitrary value.
        if (!double.IsFinite(milliseconds)) return 0;

        return (int)Math.Round(Math.Clamp(milliseconds, 0.0, SettingsService.MaxAudioDelay.TotalMilliseconds));
    }

    /// <summary>
    /// Writes the same value to both controls under the sync flag; the finally block clears the
    /// flag even if an assignment throws.
    /// </summary>
    private void ShowAudioDelay(int milliseconds)
    {
        _isSyncingAudioDelay = true;
        try
        {
            AudioDelaySlider.Value = milliseconds;
            AudioDelayNumberBox.Value = milliseconds;
        }
        finally
        {
            _isSyncingAudioDelay = false;
        }
    }

    /// <summary>
    /// Each edit restarts the 300 ms one-shot timer, so a burst of slider moves causes a single
    /// Save 300 ms after the last one.
    /// </summary>
    private void ScheduleAudioDelaySave()
    {
        if (_audioDelaySaveTimer is null)
        {
            _audioDelaySaveTimer = DispatcherQueue.CreateTimer();
            _audioDelaySaveTimer.Interval = TimeSpan.FromMilliseconds(300);
            _audioDelaySaveTimer.IsRepeating = false;
            _audioDelaySaveTimer.Tick += (_, _) => _settings?.Save();
        }

        _audioDelaySaveTimer.Stop();
        _audioDelaySaveTimer.Start();
    }

    /// <summary>
    /// Flushes a debounced audio-delay save that has not fired yet; does nothing when no save is
    /// pending.
    /// </summary>
    public void SavePendingChanges()
    {
        if (_audioDelaySaveTimer is not { IsRunning: true }) return;

        _audioDelaySaveTimer.Stop();
        _settings?.Save();
    }

    // --- Camera Quality ---
    private void CameraQuality_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;

        // Same mapping as screen quality; after saving, CameraQualityChanged notifies the host.
        _settings.CameraQualityLevel = tag switch
        {
            "Low" => QualityLevel.Low,
            "Medium" => QualityLevel.Medium,
            "High" => QualityLevel.High,
            "Ultra" => QualityLevel.Ultra,
            _ => QualityLevel.Medium
        };
        _settings.Save();
        CameraQualityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stores the flag and applies the same dim-and-disable rule to the sounds row that Initialize
    /// uses.
    /// </summary>
    private void Countdown_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        _settings.CountDownEnabled = CountdownToggle.IsOn;
        CountdownSoundsRow.Opacity = CountdownToggle.IsOn ? 1.0 : 0.4;
        CountdownSoundsToggle.IsEnabled = CountdownToggle.IsOn;
        _settings.Save();
    }

    private void CountdownSounds_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        _settings.CountdownSound = CountdownSoundsToggle.IsOn;
        _settings.Save();
    }

    private void DimAroundSelectedScreen_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        _settings.DimAroundSelectedScreen = DimAroundSelectedScreenToggle.IsOn;
        _settings.Save();
    }

    /// <summary>
    /// Per-user Run key under HKEY_CURRENT_USER; the value name below identifies this app's entry.
    /// </summary>
    private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupValueName = "Melrilia";

    /// <summary>
    /// Needs no settings service, since the state lives only in the registry.
    /// </summary>
    private void LaunchAtLogin_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        SetLaunchAtLogin(LaunchAtLoginToggle.IsOn);
    }

    /// <summary>
    /// Tags that do not parse as a VideoEncoderSelection are ignored; a valid choice is saved and
    /// the status text is refreshed.
    /// </summary>
    private void VideoEncoder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _settings is null) return;
        if (VideoEncoderCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;
        if (!Enum.TryParse<VideoEncoderSelection>(tag, out var selection))
            return;

        _settings.VideoEncoder = selection;
        _settings.Save();
        UpdateEncoderResolvedText();
    }

    /// <summary>
    /// Reports whether the value exists, without checking the path it holds; a missing key or any
    /// exception reads as false.
    /// </summary>
    private static bool GetLaunchAtLogin()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: false);
            return key?.GetValue(StartupValueName) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Enabling writes the quoted process path, or a fallback under the app base directory;
    /// disabling deletes the value without failing if it is absent. A missing key or any exception
    /// leaves the registry unchanged.
    /// </summary>
    private static void SetLaunchAtLogin(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: true);
            if (key is null) return;

            if (enable)
            {
                var exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "MelriliaWindows.exe");
                key.SetValue(StartupValueName, $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue(StartupValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
        }
    }
}
