using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using RecordKit.Recorders;
using RecordKit.Recorders.Input;

namespace Melrilia.Core.Services;

/// <summary>
/// The user's settings, kept as JSON in settings.json under AppFlavor.DataRoot. Changes stay in
/// memory until Save(); Load() replaces them with what the file holds.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // Computed members such as HotkeyBinding.ModifierCount are not settings.
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly string FilePath = Path.Combine(AppFlavor.DataRoot, "settings.json");

    private readonly ILogger<SettingsService> _logger;
    private readonly object _fileLock = new();
    private SettingsState _state = new();

    public SettingsService(ILogger<SettingsService>? logger = null)
    {
        _logger = logger ?? NullLogger<SettingsService>.Instance;
        Load();
    }

    /// <summary>
    /// The settings panel's audio-delay slider ends at 1000 ms.
    /// </summary>
    public static TimeSpan MaxAudioDelay { get; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Raised when DimAroundSelectedScreen changes, so the display highlight can restyle.
    /// </summary>
    public event EventHandler? HighlightThemePreferenceChanged;

    public bool MicEnabled { get => _state.MicEnabled; set => _state.MicEnabled = value; }
    public bool CamEnabled { get => _state.CamEnabled; set => _state.CamEnabled = value; }
    public bool ScreenEnabled { get => _state.ScreenEnabled; set => _state.ScreenEnabled = value; }

    public string[]? PreferredMicrophones { get => _state.PreferredMicrophones; set => _state.PreferredMicrophones = value; }
    public string[]? PreferredCameras { get => _state.PreferredCameras; set => _state.PreferredCameras = value; }
    public DisplayPreferenceEntry[]? PreferredDisplays { get => _state.PreferredDisplays; set => _state.PreferredDisplays = value; }

    public QualityLevel ScreenQualityLevel { get => _state.ScreenQualityLevel; set => _state.ScreenQualityLevel = value; }
    public QualityLevel CameraQualityLevel { get => _state.CameraQualityLevel; set => _state.CameraQualityLevel = value; }

    /// <summary>Null means the library default for the detected encoder.</summary>
    public int? ScreenFps { get => _state.ScreenFps; set => _state.ScreenFps = value; }
    public int? CameraFps { get => _state.CameraFps; set => _state.CameraFps = value; }

    public VideoEncoderSelection VideoEncoder { get => _state.VideoEncoder; set => _state.VideoEncoder = value; }

    /// <summary>Null until the encoder probe has run.</summary>
    public bool? H264HardwareAvailable { get => _state.H264HardwareAvailable; set => _state.H264HardwareAvailable = value; }
    public bool? HevcHardwareAvailable { get => _state.HevcHardwareAvailable; set => _state.HevcHardwareAvailable = value; }
    public bool? HardwareEncoderDetected { get => _state.HardwareEncoderDetected; set => _state.HardwareEncoderDetected = value; }

    /// <summary>Null until the user picks one; CursorModes.Resolve supplies the default.</summary>
    public CursorMode? CursorMode { get => _state.CursorMode; set => _state.CursorMode = value; }
    public KeystrokeMode? Keystrokes { get => _state.Keystrokes; set => _state.Keystrokes = value; }
    public bool CapturesAudio { get => _state.CapturesAudio; set => _state.CapturesAudio = value; }

    /// <summary>Null until the user chooses between quick mode and multiple clips.</summary>
    public bool? QuickMode { get => _state.QuickMode; set => _state.QuickMode = value; }

    public bool CountDownEnabled { get => _state.CountDownEnabled; set => _state.CountDownEnabled = value; }
    public bool CountdownSound { get => _state.CountdownSound; set => _state.CountdownSound = value; }

    public bool DimAroundSelectedScreen
    {
        get => _state.DimAroundSelectedScreen;
        set
        {
            if (_state.DimAroundSelectedScreen == value) return;
            _state.DimAroundSelectedScreen = value;
            HighlightThemePreferenceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool SuppressRestartRecordingConfirmation { get => _state.SuppressRestartRecordingConfirmation; set => _state.SuppressRestartRecordingConfirmation = value; }

    /// <summary>The main window's saved frame, as MainWindow writes it; empty when none.</summary>
    public string WindowFrame { get => _state.WindowFrame; set => _state.WindowFrame = value; }

    public HotkeyBinding? StartStopHotkey { get => _state.StartStopHotkey; set => _state.StartStopHotkey = value; }
    public HotkeyBinding? PauseResumeHotkey { get => _state.PauseResumeHotkey; set => _state.PauseResumeHotkey = value; }
    public HotkeyBinding? CancelHotkey { get => _state.CancelHotkey; set => _state.CancelHotkey = value; }
    public HotkeyBinding? RestartHotkey { get => _state.RestartHotkey; set => _state.RestartHotkey = value; }
    public HotkeyBinding? SpeakerNotesHotkey { get => _state.SpeakerNotesHotkey; set => _state.SpeakerNotesHotkey = value; }
    public HotkeyBinding? PreviewHotkey { get => _state.PreviewHotkey; set => _state.PreviewHotkey = value; }

    /// <summary>
    /// Without multiple clips every recording is a quick one; with them, an unset choice means
    /// multiple clips.
    /// </summary>
    public bool ResolveQuickMode(bool multiClipEnabled) =>
        !multiClipEnabled || (QuickMode ?? false);

    /// <summary>
    /// Keystrokes are recorded only when the feature is enabled; an unset choice is Off.
    /// </summary>
    public static KeystrokeMode ResolveKeystrokes(bool enabled, KeystrokeMode? stored) =>
        enabled ? stored ?? KeystrokeMode.Off : KeystrokeMode.Off;

    /// <summary>A microphone with nothing stored gets a default entry (no delay).</summary>
    public MicrophoneSettingsEntry MicrophoneSettingsFor(string microphoneId) =>
        _state.Microphones.TryGetValue(microphoneId, out var entry) ? entry : new MicrophoneSettingsEntry();

    public void SetMicrophoneSettings(string microphoneId, MicrophoneSettingsEntry entry) =>
        _state.Microphones[microphoneId] = entry;

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public void Load()
    {
        lock (_fileLock)
        {
            try
            {
                _state = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<SettingsState>(File.ReadAllText(FilePath), JsonOptions) ?? new SettingsState()
                    : new SettingsState();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger.LogWarning(ex, "Could not read {Path}; using default settings", FilePath);
                _state = new SettingsState();
            }
        }
    }

    /// <summary>
    /// A failed write is logged; the settings stay in memory.
    /// </summary>
    public void Save()
    {
        lock (_fileLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_state, JsonOptions));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not write {Path}", FilePath);
            }
        }
    }

    // What settings.json holds; the initialisers are the defaults for a fresh install.
    private sealed class SettingsState
    {
        public bool MicEnabled { get; set; } = true;
        public bool CamEnabled { get; set; } = true;
        public bool ScreenEnabled { get; set; } = true;
        public string[]? PreferredMicrophones { get; set; }
        public string[]? PreferredCameras { get; set; }
        public DisplayPreferenceEntry[]? PreferredDisplays { get; set; }
        public QualityLevel ScreenQualityLevel { get; set; } = QualityLevel.Medium;
        public QualityLevel CameraQualityLevel { get; set; } = QualityLevel.Medium;
        public int? ScreenFps { get; set; }
        public int? CameraFps { get; set; }
        public VideoEncoderSelection VideoEncoder { get; set; }
        public bool? H264HardwareAvailable { get; set; }
        public bool? HevcHardwareAvailable { get; set; }
        public bool? HardwareEncoderDetected { get; set; }
        public CursorMode? CursorMode { get; set; }
        public KeystrokeMode? Keystrokes { get; set; }
        public bool CapturesAudio { get; set; }
        public bool? QuickMode { get; set; }
        public bool CountDownEnabled { get; set; } = true;
        public bool CountdownSound { get; set; } = true;
        public bool DimAroundSelectedScreen { get; set; }
        public bool SuppressRestartRecordingConfirmation { get; set; }
        public string WindowFrame { get; set; } = "";
        public HotkeyBinding? StartStopHotkey { get; set; }
        public HotkeyBinding? PauseResumeHotkey { get; set; }
        public HotkeyBinding? CancelHotkey { get; set; }
        public HotkeyBinding? RestartHotkey { get; set; }
        public HotkeyBinding? SpeakerNotesHotkey { get; set; }
        public HotkeyBinding? PreviewHotkey { get; set; }
        public Dictionary<string, MicrophoneSettingsEntry> Microphones { get; set; } = new();
    }
}
