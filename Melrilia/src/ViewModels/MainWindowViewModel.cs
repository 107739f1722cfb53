using Melrilia.Core.Models;
using Melrilia.Core.Services;
using Melrilia.Services;
using RecordKit.Sources;

namespace Melrilia.ViewModels;

/// <summary>
/// What the main window shows and starts a recording from: the device lists, the current
/// selection (kept by DeviceSelectionService) and the settings.
/// </summary>
public sealed class MainWindowViewModel
{
    private readonly RKSources _sources;
    private readonly FeatureFlagsService _featureFlags;

    public MainWindowViewModel(
        DeviceSelectionService deviceSelection,
        SettingsService settings,
        RKSources sources,
        FeatureFlagsService featureFlags)
    {
        DeviceSelection = deviceSelection;
        Settings = settings;
        _sources = sources;
        _featureFlags = featureFlags;
    }

    public DeviceSelectionService DeviceSelection { get; }

    public SettingsService Settings { get; }

    public IEnumerable<RKMicrophone> Microphones => _sources.Microphones.Current;

    public IEnumerable<RKCamera> Cameras => _sources.Cameras.Current;

    public IEnumerable<RKDisplay> Displays => _sources.Displays.Current;

    /// <summary>
    /// The windows as of the last RefreshWindows, so a menu built from it doesn't change under
    /// the user.
    /// </summary>
    public IReadOnlyList<RKWindow> Windows { get; private set; } = [];

    /// <summary>The story the next clip goes to, once MainWindow has one.</summary>
    public StoryInfo? SelectedStory { get; set; }

    public RKMicrophone? SelectedMic => DeviceSelection.SelectedMic;

    public RKCamera? SelectedCam => DeviceSelection.SelectedCam;

    public RKDisplay? SelectedDisplay => DeviceSelection.SelectedDisplay;

    public RKWindow? SelectedWindow => DeviceSelection.SelectedWindow;

    public ScreenCaptureType CaptureType => DeviceSelection.CaptureType;

    public bool IsScreenOn => DeviceSelection.IsScreenOn;

    public void ToggleMicrophone() => DeviceSelection.ToggleMicrophone();

    public void ToggleCamera() => DeviceSelection.ToggleCamera();

    public void ToggleScreen() => DeviceSelection.ToggleScreen();

    public void SelectMicrophone(RKMicrophone mic) => DeviceSelection.SelectMicrophone(mic);

    public void SelectCamera(RKCamera cam) => DeviceSelection.SelectCamera(cam);

    public void SelectDisplay(RKDisplay display) => DeviceSelection.SelectDisplay(display);

    public void SelectWindow(RKWindow window) => DeviceSelection.SelectWindow(window);

    public void RefreshWindows() => Windows = _sources.Windows.Current.ToArray();

    /// <summary>
    /// Fixes the current selection and settings for one recording. The feature flags gate the
    /// animated cursor and keystrokes as the settings panel does.
    /// </summary>
    public RecordingSettings BuildRecordingSettings()
    {
        var micId = SelectedMic?.Id;
        var micSettings = micId is null ? null : Settings.MicrophoneSettingsFor(micId);
        return new RecordingSettings
        {
            CaptureSource = CaptureType == ScreenCaptureType.Window ? SelectedWindow : SelectedDisplay,
            CameraId = SelectedCam?.Id,
            MicrophoneId = micId,
            CapturesAudio = Settings.CapturesAudio,
            ScreenQuality = Settings.ScreenQualityLevel,
            CameraQuality = Settings.CameraQualityLevel,
            ScreenFps = Settings.ScreenFps,
            CameraFps = Settings.CameraFps,
            VideoEncoder = Settings.VideoEncoder,
            CursorMode = CursorModes.Resolve(Settings.CursorMode, _featureFlags.AnimatedCursorEnabled),
            Keystrokes = SettingsService.ResolveKeystrokes(_featureFlags.KeyboardRecordingEnabled, Settings.Keystrokes),
            // The entry keeps the delay in seconds.
            AudioDelay = micSettings is { AudioDelayEnabled: true } ? TimeSpan.FromSeconds(micSettings.AudioDelay) : TimeSpan.Zero,
        };
    }
}
