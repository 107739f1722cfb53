/*
 * Tests that SettingsService round-trips its values through settings.json and falls back to
 * defaults on a missing or broken file, plus how quick mode and keystroke settings resolve. The
 * device tests build the chain the app uses: RKSources lists devices, RKUserPreferred records
 * choices through SettingsPreferenceStore into the same SettingsService, DeviceSelectionService
 * tracks the current picks, and MainWindowViewModel turns them into recording settings. A later
 * launch is simulated by constructing a new SettingsService, which loads whatever an earlier
 * instance saved. Every test here shares one file, so each one that needs a clean start deletes it
 * first.
 */
using Melrilia.Core.Api;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using Melrilia.Core.Services;
using Melrilia.Services;
using Melrilia.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Recorders;
using RecordKit.Recorders.Input;
using RecordKit.Sources;

namespace Melrilia.Tests;

/// <summary>
/// SettingsService through settings.json under AppFlavor.DataRoot (a temp folder in test runs),
/// and device selection as App wires it: RecordKit sources, RKUserPreferred over the app's
/// SettingsPreferenceStore, DeviceSelectionService and the main window's view model.
/// </summary>
[Collection("settings.json")]
public sealed class SettingsAndDevicesTests
{
    /// <summary>
    /// One path shared by every test in the class; the collection attribute keeps these tests from
    /// running alongside others that touch the same file.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppFlavor.DataRoot, "settings.json");

    /// <summary>
    /// The file is deleted before construction because the constructor loads from it, so the new
    /// instance starts from defaults.
    /// </summary>
    private static SettingsService FreshSettings()
    {
        DeleteSettingsFile();
        return new SettingsService();
    }

    private static void DeleteSettingsFile()
    {
        // The folder is created first because File.Delete throws when the directory is missing,
        // though not when only the file is.
        Directory.CreateDirectory(AppFlavor.DataRoot);
        File.Delete(SettingsPath);
    }

    [Fact]
    public void Settings_SurviveSaveAndLoadThroughTheFile()
    {
        var settings = FreshSettings();
        settings.MicEnabled = false;
        settings.ScreenQualityLevel = QualityLevel.Ultra;
        settings.ScreenFps = 15;
        settings.CursorMode = CursorMode.Hide;
        settings.Keystrokes = KeystrokeMode.All;
        settings.QuickMode = true;
        settings.VideoEncoder = VideoEncoderSelection.Hevc;
        settings.StartStopHotkey = new HotkeyBinding { Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Shift, Key = 0x52 };
        settings.PreferredDisplays = [new DisplayPreferenceEntry { Id = 7, SerialNumber = "SN7" }];
        settings.SetMicrophoneSettings("mic-1", new MicrophoneSettingsEntry { AudioDelayEnabled = true, AudioDelay = 0.25 });
        settings.Save();

        // A second instance reads only what Save wrote, so these asserts check the file round trip
        // rather than the first instance's memory.
        var reloaded = new SettingsService();

        Assert.False(reloaded.MicEnabled);
        // CamEnabled was never set; it must come back as its default of true.
        Assert.True(reloaded.CamEnabled);
        Assert.Equal(QualityLevel.Ultra, reloaded.ScreenQualityLevel);
        Assert.Equal(15, reloaded.ScreenFps);
        Assert.Equal(CursorMode.Hide, reloaded.CursorMode);
        Assert.Equal(KeystrokeMode.All, reloaded.Keystrokes);
        Assert.True(reloaded.QuickMode);
        Assert.Equal(VideoEncoderSelection.Hevc, reloaded.VideoEncoder);
        Assert.Equal(settings.StartStopHotkey, reloaded.StartStopHotkey);
        Assert.Equal("SN7", Assert.Single(reloaded.PreferredDisplays!).SerialNumber);
        Assert.Equal(new MicrophoneSettingsEntry { AudioDelayEnabled = true, AudioDelay = 0.25 },
            reloaded.MicrophoneSettingsFor("mic-1"));
        // An id with no stored entry yields a default entry, not null.
        Assert.Equal(new MicrophoneSettingsEntry(), reloaded.MicrophoneSettingsFor("other-mic"));

        // Load re-reads what another instance saved since.
        settings.WindowFrame = "10,20,400,300";
        settings.Save();
        reloaded.Load();
        Assert.Equal("10,20,400,300", reloaded.WindowFrame);
    }

    /// <summary>
    /// The cases are no file at all, truncated JSON, and valid JSON that is an array rather than an
    /// object; each must give the same defaults.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"micEnabled\": false,")]
    [InlineData("[1, 2]")]
    public void Settings_MissingOrUnreadableFileGivesDefaults(string? fileText)
    {
        DeleteSettingsFile();
        // With null, nothing is written, so the file stays deleted.
        if (fileText is not null)
            File.WriteAllText(SettingsPath, fileText);

        var settings = new SettingsService();

        Assert.True(settings.MicEnabled);
        Assert.True(settings.CamEnabled);
        Assert.True(settings.ScreenEnabled);
        Assert.True(settings.CountDownEnabled);
        Assert.True(settings.CountdownSound);
        Assert.Null(settings.CursorMode);
        Assert.Null(settings.Keystrokes);
        Assert.Null(settings.QuickMode);
        Assert.Null(settings.ScreenFps);
        Assert.Null(settings.CameraFps);
    }

    /// <summary>
    /// Without multi-clip the result is true whatever is stored. With multi-clip it is the stored
    /// value, and null counts as false.
    /// </summary>
    [Theory]
    [InlineData(false, null, true)]
    [InlineData(false, false, true)]
    [InlineData(true, null, false)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void ResolveQuickMode_IsAlwaysOnWithoutMultiClipElseTheStoredChoice(
        bool multiClipEnabled, bool? stored, bool expected)
    {
        var settings = new SettingsService { QuickMode = stored };

        Assert.Equal(expected, settings.ResolveQuickMode(multiClipEnabled));
    }

    /// <summary>
    /// Disabled gives Off even when All is stored. Enabled with nothing stored also gives Off.
    /// </summary>
    [Theory]
    [InlineData(false, KeystrokeMode.All, KeystrokeMode.Off)]
    [InlineData(true, null, KeystrokeMode.Off)]
    [InlineData(true, KeystrokeMode.Shortcuts, KeystrokeMode.Shortcuts)]
    [InlineData(true, KeystrokeMode.All, KeystrokeMode.All)]
    public void ResolveKeystrokes_IsOffUnlessEnabledElseTheStoredMode(
        bool enabled, KeystrokeMode? stored, KeystrokeMode expected)
    {
        Assert.Equal(expected, SettingsService.ResolveKeystrokes(enabled, stored));
    }

    [Fact]
    public async Task TogglesAndSelections_PersistAndAreRestoredOnTheNextLaunch()
    {
        var sources = await NewSourcesAsync();
        var secondMic = sources.Microphones.Current[1];
        var secondDisplay = sources.Displays.Current[1];

        // Fresh settings hold no preferences, so initialization picks the first microphone in the
        // source list.
        var first = NewSelection(sources, FreshSettings());
        first.Selection.InitializeFromSettings();
        Assert.Equal("standin-mic", first.Selection.SelectedMic?.Id);

        // These calls are not followed by Save, yet the next instance sees their effects, so
        // selecting and toggling persist on their own.
        first.Selection.SelectMicrophone(secondMic);
        first.Selection.SelectDisplay(secondDisplay);
        first.Selection.ToggleCamera();

        // Another launch: settings read from the file, preferences through a new RKUserPreferred.
        var next = NewSelection(sources, new SettingsService());
        next.Selection.InitializeFromSettings();
        var recording = new MainWindowViewModel(next.Selection, next.Settings, sources, NewFeatureFlags())
            .BuildRecordingSettings();

        Assert.Equal("standin-headset-mic", recording.MicrophoneId);
        Assert.Same(secondDisplay, recording.CaptureSource);
        Assert.Null(recording.CameraId);
        Assert.False(next.Settings.CamEnabled);
        // Only the explicitly picked microphone is stored as a preference, not the one chosen at
        // initialization.
        Assert.Equal(new[] { "standin-headset-mic" }, next.Settings.PreferredMicrophones!);

        // Picking the first microphone again puts it in front; toggling off is remembered too.
        next.Selection.SelectMicrophone(sources.Microphones.Current[0]);
        next.Selection.ToggleMicrophone();
        // A third instance rereads the file: the newest pick comes first, and the toggle-off is
        // stored too.
        var third = new SettingsService();
        Assert.Equal(new[] { "standin-mic", "standin-headset-mic" }, third.PreferredMicrophones!);
        Assert.False(third.MicEnabled);
    }

    [Fact]
    public async Task ValidateSelectedDevices_RepicksAVanishedDeviceAndTakesTheRefreshedWindow()
    {
        var sources = await NewSourcesAsync();
        var usbMic = new RKMicrophone { Id = "usb-mic", Name = "USB Microphone" };
        var window = new RKWindow { Handle = 0x1234, ProcessId = 42, Title = "Draft" };
        sources.Microphones.Current.Add(usbMic);
        sources.Windows.Current.Add(window);
        var (selection, _) = NewSelection(sources, FreshSettings());
        selection.SelectMicrophone(usbMic);
        selection.SelectWindow(window);
        // The handler is attached after the initial picks, so only changes made by validation are
        // counted.
        var changes = 0;
        selection.SelectionChanged += (_, _) => changes++;

        sources.Microphones.Current.Remove(usbMic);
        var refreshed = new RKWindow { Handle = 0x1234, ProcessId = 42, Title = "Draft - saved" };
        // The replacement window has the same handle and process id but a new title, so it should
        // be matched rather than treated as gone.
        sources.Windows.Current[0] = refreshed;
        selection.ValidateSelectedDevices();

        Assert.Equal("standin-mic", selection.SelectedMic?.Id);
        Assert.Same(refreshed, selection.SelectedWindow);
        // Two selections changed, yet the event fired once for the whole validation.
        Assert.Equal(1, changes);

        // Nothing vanished: no change is reported. (A window missing from the list is checked
        // against user32, which only Windows has.)
        selection.ValidateSelectedDevices();
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task BuildRecordingSettings_ReflectsTheSelectionAndSettings()
    {
        var sources = await NewSourcesAsync();
        var window = new RKWindow { Handle = 0x99, ProcessId = 7, Title = "Slides" };
        sources.Windows.Current.Add(window);
        var (selection, settings) = NewSelection(sources, FreshSettings());
        selection.InitializeFromSettings();
        settings.CameraQualityLevel = QualityLevel.High;
        settings.CameraFps = 30;
        settings.CapturesAudio = true;
        // Both stay gated while the feature flags are off.
        settings.CursorMode = CursorMode.Animate;
        settings.Keystrokes = KeystrokeMode.All;
        settings.SetMicrophoneSettings("standin-mic", new MicrophoneSettingsEntry { AudioDelayEnabled = true, AudioDelay = 0.25 });
        // The flags service is only constructed and never loaded, and the asserts below expect the
        // cursor and keystroke options to stay gated.
        var viewModel = new MainWindowViewModel(selection, settings, sources, NewFeatureFlags());

        var all = viewModel.BuildRecordingSettings();
        Assert.Same(sources.Displays.Current[0], all.CaptureSource);
        Assert.Equal("standin-camera", all.CameraId);
        Assert.Equal("standin-mic", all.MicrophoneId);
        Assert.True(all.CapturesAudio);
        Assert.Equal(QualityLevel.High, all.CameraQuality);
        Assert.Equal(30, all.CameraFps);
        Assert.Equal(CursorMode.Show, all.CursorMode);
        Assert.Equal(KeystrokeMode.Off, all.Keystrokes);
        // The stored delay of 0.25 is turned into 250 milliseconds.
        Assert.Equal(TimeSpan.FromMilliseconds(250), all.AudioDelay);

        // RefreshWindows fills the view model's list from the sources; it holds only the window
        // added above.
        viewModel.RefreshWindows();
        viewModel.SelectWindow(Assert.Single(viewModel.Windows));
        Assert.Same(window, viewModel.BuildRecordingSettings().CaptureSource);

        // Turning off the screen and microphone leaves a camera-only recording.
        viewModel.ToggleScreen();
        viewModel.ToggleMicrophone();
        var cameraOnly = viewModel.BuildRecordingSettings();
        Assert.Null(cameraOnly.CaptureSource);
        Assert.Null(cameraOnly.MicrophoneId);
        // With no microphone the per-microphone delay no longer applies, so it drops to zero.
        Assert.Equal(TimeSpan.Zero, cameraOnly.AudioDelay);
        Assert.Equal("standin-camera", cameraOnly.CameraId);
    }

    private static async Task<RKSources> NewSourcesAsync()
    {
        // The stand-in neither uses the dispatcher queue nor the window handle.
        var sources = RKSources.CreateForApp(null!, NullLoggerFactory.Instance, 0);
        // InitializeAsync fills the Current lists that the tests index into.
        await sources.InitializeAsync();
        return sources;
    }

    /// <summary>
    /// The store wraps the given settings instance, so preferences and toggles land in the same
    /// object, which is returned for the asserts.
    /// </summary>
    private static (DeviceSelectionService Selection, SettingsService Settings) NewSelection(
        RKSources sources, SettingsService settings)
    {
        var store = new SettingsPreferenceStore(settings, NullLogger<SettingsPreferenceStore>.Instance);
        var preferred = new RKUserPreferred(sources, store, NullLogger<RKUserPreferred>.Instance);
        return (new DeviceSelectionService(sources, preferred, settings), settings);
    }

    private static FeatureFlagsService NewFeatureFlags()
    {
        // Configuration comes from the environment.
        var config = MelriliaConfig.FromEnvironment();
        var api = new MelriliaApiClient(new HttpClient(), config, new TokenStorage(config),
            NullLogger<MelriliaApiClient>.Instance);
        return new FeatureFlagsService(api, config, NullLogger<FeatureFlagsService>.Instance);
    }
}
