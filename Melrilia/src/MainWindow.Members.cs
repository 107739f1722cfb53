/*
 * Main window members for sign-in, the camera preview, hotkeys, the viewer-role refusal and the
 * self-drawn caption. The constructor signals App that the window exists before it resolves any
 * service. It then restores the saved frame, builds the camera preview, display highlight,
 * countdown sounds, tray icon and hotkey manager, and hooks them and the recorder to handlers on
 * this window. An auth link runs HandleAuthAsync, which signs in, adopts the account's quick-mode
 * choice when none is set here, switches panels and starts devices and the preview. A Win32
 * subclass applies the height limits kept in _minWindowHeightLogical and _maxWindowHeightLogical,
 * and events that may come from other threads are queued onto DispatcherQueue before they touch
 * controls.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using RecordKit.Sources;
using Windows.Graphics;
using Melrilia.Core.Api;
using Melrilia.Core.Models;
using Melrilia.Core.Recording;
using Melrilia.Core.Services;
using Melrilia.Core.Upload;
using Melrilia.Services;
using Melrilia.Services.DisplayHighlight;
using Melrilia.ViewModels;

namespace Melrilia;

/// <summary>What the Melrilia library dialog decided.</summary>
public enum DamagedMelriliaWarningResult
{
    /// <summary>
    /// Returned when the user picks Open anyway.
    /// </summary>
    Continue,
    /// <summary>
    /// Returned for Select another or any other dismissal, and whenever no dialog can be shown at
    /// all.
    /// </summary>
    SelectAnotherMelrilia,
    /// <summary>
    /// Returned when the user picks the dialog's Sign in button.
    /// </summary>
    SignIn,
}

public sealed partial class MainWindow : Window
{
    private const string CameraStoppedWarningTitle = "Camera stopped";
    private const string MicDegradedWarningTitle = "Microphone losing audio";
    private const string DefaultBrowserFallbackMessage = "Copy this link and paste it into your browser to continue.";
    private const double MiniGap = 8;
    /// <summary>
    /// Role name passed to RoleRequestClient both when reading the request state and when asking
    /// for access.
    /// </summary>
    private const string CreatorRole = "creator";

    // Window size for a first start or a saved frame that no longer fits, in DIPs.
    private const int DefaultWidthLogical = 400;
    private const int DefaultHeightLogical = 460;

    /// <summary>
    /// Win32 ShowWindow commands: minimize, minimize without activating, and restore.
    /// </summary>
    private const int SW_MINIMIZE = 6;
    private const int SW_SHOWMINNOACTIVE = 7;
    private const int SW_RESTORE = 9;
    /// <summary>
    /// Windows sends this to ask a window for its size limits; MinMaxProc rewrites the answer.
    /// </summary>
    private const uint WM_GETMINMAXINFO = 0x0024;
    // Tells this window's min/max subclass apart from the hotkey manager's on the same window.
    private const nuint MinMaxSubclassId = 0x4D4D;

    private readonly ILogger<MainWindow> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Assigned from the container in the constructor; HandleAuthAsync and
    /// ApplyDesiredPreviewStateAsync still test it for null.
    /// </summary>
    private readonly AuthService? _authService;
    private readonly FeatureFlagsService? _featureFlags;
    private readonly IRecorder _recorder;
    private readonly MainWindowViewModel _viewModel;
    private readonly MelriliaApiClient _apiClient;
    private readonly RoleRequestClient _roleRequests;
    private readonly UploadInspectorState _uploadState;
    private readonly AppWindow _appWindow;
    private readonly CameraPreviewService _cameraPreview;
    private readonly CountdownSoundService? _countdownSounds;
    private readonly TrayIconService? _trayIcon;
    private readonly GlobalHotkeyManager? _hotkeyManager;
    /// <summary>
    /// Initial and maximum count of one, so it admits a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _quickModeSyncGate = new(1, 1);
    // Native code holds only a pointer to this delegate; the field keeps it from being collected.
    private readonly NativeMethods.SubclassProc _minMaxProc;
    /// <summary>
    /// Built in the constructor with DimNonSelected copied from the saved setting.
    /// </summary>
    private DisplayHighlightService? _displayHighlight;

    // Window and mini mode
    private bool _isMiniMode;
    /// <summary>
    /// Recomputed from the presenter on every AppWindow change; while true, SaveWindowFrame writes
    /// nothing.
    /// </summary>
    private bool _minimized;
    /// <summary>
    /// While true, ApplyDesiredPreviewStateAsync stops the camera preview instead of starting it.
    /// </summary>
    private bool _hiddenToTray;
    /// <summary>
    /// Set by ExitApp just before Close().
    /// </summary>
    private bool _reallyExiting;
    private bool _windowActive;
    private int _miniResizeGeneration;
    private int _controlsHiddenBy;
    private int? _normalHeightPhysical;
    private int? _pendingHeightPhysical;
    /// <summary>
    /// Starts at the normal minimum; MinMaxProc applies it only when above zero.
    /// </summary>
    private int _minWindowHeightLogical = WindowSizing.NormalMinHeight;
    /// <summary>
    /// Zero until set, which MinMaxProc treats as no maximum.
    /// </summary>
    private int _maxWindowHeightLogical;

    // Recording
    private RecordingState _previousState;
    private DateTime _recordingStartedAt;
    private int _lastCountdownSecond;
    private int _startSessionGeneration;
    private bool _restartingRecording;
    private bool _previewWasShared;
    private bool _multiClipEnabled;
    private bool _isOnboarding;
    private bool _devicesInitialized;

    // Per-recording warnings; the mic flag is written on the audio thread.
    private volatile bool _everDetectedMicSound;
    private bool _noSoundWarningShown;
    private bool _suppressNoSoundWarning;
    private bool _micDegradedWarningShown;
    private bool _cameraStoppedNotified;
    private (string Title, string Message, InfoBarSeverity Severity)? _cameraWarningCovered;

    // Browser launches
    private int _blockingBrowserLaunch;
    private int _browserLaunchSeq;

    // Viewer role
    private bool _isViewer;
    /// <summary>
    /// When the role request state was last fetched, compared against ViewerRefreshInterval.
    /// </summary>
    private DateTime _viewerCheckedAt;
    private RoleRequestState _viewerRequestState;

    // Dialogs and other windows
    private ContentDialog? _restartRecordingDialog;
    private ContentDialog? _startOverDialog;
    private Window? _releaseNotesWindow;
    private SpeakerNotesWindow? _speakerNotesWindow;
    private string? _pendingNotesHtml;
    /// <summary>
    /// Token whose profile LoadProfileAsync last loaded; cleared on sign-out so a new session loads
    /// again.
    /// </summary>
    private string? _profileToken;

    /// <summary>
    /// False when feature flags are missing or window capture is not enabled.
    /// </summary>
    private bool WindowCaptureAvailable => _featureFlags?.WindowCaptureEnabled ?? false;

    public MainWindow()
    {
        InitializeComponent();

        // RKSources, and everything built on it, waits for this signal; resolving any of them
        // first would deadlock the UI thread.
        App.SignalWindowReady(this);

        // Services come from the application's container; each GetRequiredService throws if its
        // registration is missing.
        var services = ((App)Application.Current).Services;
        _loggerFactory = services.GetRequiredService<ILoggerFactory>();
        _logger = services.GetRequiredService<ILogger<MainWindow>>();
        _authService = services.GetRequiredService<AuthService>();
        _featureFlags = services.GetRequiredService<FeatureFlagsService>();
        _apiClient = services.GetRequiredService<MelriliaApiClient>();
        _uploadState = services.GetRequiredService<UploadInspectorState>();
        _recorder = services.GetRequiredService<IRecorder>();
        _viewModel = services.GetRequiredService<MainWindowViewModel>();
        var sources = services.GetRequiredService<RKSources>();
        // When no RoleRequestClient is registered, one is built here over the same API client.
        _roleRequests = services.GetService<RoleRequestClient>()
            ?? new RoleRequestClient(_apiClient, services.GetRequiredService<ILogger<RoleRequestClient>>());
        // Resolving the update service starts its update timer.
        var updateService = services.GetRequiredService<UpdateService>();

        // The window draws its own caption: the preview area is the drag region and
        // CaptionButtons replaces the system buttons.
        _appWindow = AppWindow;
        ExtendsContentIntoTitleBar = true;
        if (_appWindow.Presenter is OverlappedPresenter presenter)
        {
            // The first argument keeps the border, the second drops the system title bar.
            presenter.SetBorderAndTitleBar(true, false);
            // Maximizing is disabled; the window's height comes from mini mode and the limits in
            // MinMaxProc.
            presenter.IsMaximizable = false;
        }
        SetTitleBar(PreviewArea);
        CaptionButtons.AppWindow = _appWindow;

        // The native handle serves the subclass, the DPI lookups and the hotkey manager.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // Assigned before SetWindowSubclass, so the delegate handed to native code is the one the
        // field keeps alive.
        _minMaxProc = MinMaxProc;
        // If subclassing fails, the window still opens, only without the height limits.
        if (!NativeMethods.SetWindowSubclass(hwnd, _minMaxProc, MinMaxSubclassId, 0))
            _logger.LogWarning("Could not subclass the window; its height limits will not apply");
        // Sets size and position before any service is built, and may switch _isMiniMode on.
        RestoreWindowFrame();

        // The preview reports problems through ShowError and HideError, and the last argument lets
        // it read the recorder's state as text.
        _cameraPreview = new CameraPreviewService(
            DispatcherQueue,
            ShowError,
            HideError,
            _viewModel.Settings,
            services.GetRequiredService<ILogger<CameraPreviewService>>(),
            () => _recorder.State.ToString());
        _cameraPreview.SetPreviewElements(
            CameraPreviewImage, CameraPlaceholder, CameraPreviewHost, CameraSwapChainPanel, BarBlurPanel);

        // The dim choice is copied once here; later changes of the setting raise
        // HighlightThemePreferenceChanged, handled by OnHighlightThemePreferenceChanged.
        _displayHighlight = new DisplayHighlightService(sources, _viewModel.DeviceSelection, _loggerFactory)
        {
            DimNonSelected = _viewModel.Settings.DimAroundSelectedScreen
        };

        _countdownSounds = new CountdownSoundService();
        _countdownSounds.Initialize();

        _trayIcon = new TrayIconService(services.GetRequiredService<ILogger<TrayIconService>>());
        // Quit goes through ExitApp, which marks the exit as real before closing the window.
        _trayIcon.ShowRequested += (_, _) => ShowFromTray();
        _trayIcon.QuitRequested += (_, _) => ExitApp();
        _trayIcon.PreviewVideoRequested += async (_, _) => await TryPreviewAsync();

        // Hotkeys are registered against this window's handle.
        _hotkeyManager = new GlobalHotkeyManager(
            hwnd, _viewModel.Settings, _featureFlags, services.GetRequiredService<ILogger<GlobalHotkeyManager>>());
        _hotkeyManager.HotkeyPressed += OnHotkeyPressed;
        // Registers the saved bindings now; any that fail are only logged.
        ReapplyHotkeys();

        // Assigned as callbacks, not subscribed: the recorder holds a single handler for each.
        _recorder.CountdownRequested = RunCountdownRequestedAsync;
        _recorder.CountdownFinishing = FinishCountdownRequestedAsync;
        _recorder.StateChanged += OnRecorderStateChanged;
        _recorder.PropertyChanged += OnRecorderPropertyChanged;
        _recorder.RecordingCompleted += OnRecordingCompleted;
        _recorder.StoryTargetChanged += OnStoryTargetChanged;
        _recorder.AudioLevelChanged += OnAudioLevelChanged;

        updateService.UpdateReady += OnUpdateReady;
        _viewModel.DeviceSelection.SelectionChanged += OnPreviewDevicesChanged;
        sources.Cameras.Current.CollectionChanged += OnAvailableCamsChanged;
        sources.Microphones.Current.CollectionChanged += OnAvailableMicsChanged;
        sources.SystemAudio.Current.CollectionChanged += OnAvailableSystemAudioChanged;
        _viewModel.Settings.HighlightThemePreferenceChanged += OnHighlightThemePreferenceChanged;
        // FlagsUpdated and Changed may be raised off the UI thread (upload counts come from the
        // uploading thread), so both handlers are queued.
        _featureFlags.FlagsUpdated += (_, _) => DispatcherQueue.TryEnqueue(ApplyFeatureFlagGates);
        _uploadState.Changed += (_, _) => DispatcherQueue.TryEnqueue(UpdateTrayStatus);

        // Closed and Activated each get two handlers.
        Closed += OnWindowClosed;
        Closed += OnMainWindowClosed;
        Activated += OnActivated;
        Activated += OnWindowActivated;
        _appWindow.Closing += OnAppWindowClosing;
        _appWindow.Changed += OnAppWindowChanged;
    }

    #region Window frame

    private void RestoreWindowFrame()
    {
        // GetDpiForWindow gives 96 at 100% scaling, so at 144 DPI the scale is 1.5 and the default
        // 400×460 DIPs become 600×690 pixels.
        var scale = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        int defaultWidth = (int)Math.Round(DefaultWidthLogical * scale);
        int defaultHeight = (int)Math.Round(DefaultHeightLogical * scale);

        // The frame is saved as "x,y,width,height" in physical pixels.
        var parts = LoadWindowFrameSetting().Split(',');
        // Anything but four integers, including an empty setting that splits into a single part,
        // gives the default size and leaves the position to the system.
        if (parts.Length != 4 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
        {
            _appWindow.Resize(new SizeInt32(defaultWidth, defaultHeight));
            return;
        }

        // Passed by reference, so a repaired y, width and height carry on into the anchor check
        // and MoveAndResize.
        WindowSizing.TryRepairDegenerateSize(ref y, ref width, ref height, defaultWidth, defaultHeight);

        // The frame is anchored at its bottom-left corner (mini mode grows and shrinks upward), so
        // that corner must still be on a display.
        var workArea = DisplayArea.GetFromPoint(new PointInt32(x, y + height), DisplayAreaFallback.Nearest).WorkArea;
        // With x=100, y=500 and height=460 the anchor is (100, 960); if IsAnchorOnScreen rejects
        // it against the nearest work area, the default size is used instead.
        if (!WindowSizing.IsAnchorOnScreen(x, y + height, workArea.X, workArea.Y, workArea.Width, workArea.Height))
        {
            _appWindow.Resize(new SizeInt32(defaultWidth, defaultHeight));
            return;
        }

        // A height only the mini strip produces: the window starts as mini, so leaving mini mode
        // later grows it to the default height instead of keeping the strip's.
        if (WindowSizing.IsPlausibleSavedMiniHeight((int)Math.Round(height / scale)))
            _isMiniMode = true;

        // Position and size are restored together, both in physical pixels.
        _appWindow.MoveAndResize(new RectInt32(x, y, width, height));
    }

    private void SaveWindowFrame()
    {
        // A minimized window reports an off-screen position that must not be restored.
        if (_minimized) return;
        // Physical pixels, matching what RestoreWindowFrame parses.
        var pos = _appWindow.Position;
        var size = _appWindow.Size;
        // Invariant formatting keeps the output readable by the invariant-culture TryParse on
        // restore, for example "-8,120,600,690".
        SaveWindowFrameSetting(FormattableString.Invariant($"{pos.X},{pos.Y},{size.Width},{size.Height}"));
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Recomputed on every change, so it turns false again once the window is restored.
        _minimized = sender.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized };
        // Hidden to the tray the app may end without the window closing, so the frame is saved on
        // the way out of sight.
        if (args.DidVisibilityChange && !sender.IsVisible)
            SaveWindowFrame();
    }

    // Applies the height limits mini mode sets (min = max pins the strip's height) while the user
    // resizes the window.
    private nint MinMaxProc(nint hwnd, uint msg, nuint wParam, nint lParam, nuint subclassId, nuint refData)
    {
        // The default handler runs first so the structure holds the system's limits; only the
        // heights are overridden afterwards, and widths stay as the system set them.
        var result = NativeMethods.DefSubclassProc(hwnd, msg, wParam, lParam);
        if (msg == WM_GETMINMAXINFO)
        {
            // Logical heights scale with this window's DPI, so a 120 DIP limit becomes 180 pixels
            // at 144 DPI.
            var scale = GetDpiForWindow(hwnd) / 96.0;
            // lParam points to the MINMAXINFO; it is copied out, changed and written back in
            // place.
            var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            if (_minWindowHeightLogical > 0)
                info.MinTrackSize.Y = (int)Math.Round(_minWindowHeightLogical * scale);
            if (_maxWindowHeightLogical > 0)
                info.MaxTrackSize.Y = (int)Math.Round(_maxWindowHeightLogical * scale);
            // fDeleteOld is false because the structure holds only integers and nothing to free.
            Marshal.StructureToPtr(info, lParam, false);
            // Zero tells Windows the message was handled.
            return 0;
        }
        // Every other message returns the default handler's result unchanged.
        return result;
    }

    private void OnMainWindowClosed(object sender, WindowEventArgs args)
    {
        // The frame is saved once more, then hotkeys, the tray icon and the preview are released
        // before the app exits.
        SaveWindowFrame();
        _hotkeyManager?.Dispose();
        _trayIcon?.Dispose();
        _cameraPreview.Dispose();
        // Closing the main window ends the app, also when speaker notes or release notes are open.
        Application.Current.Exit();
    }

    private void ExitApp()
    {
        _reallyExiting = true;
        Close();
    }

    #endregion

    #region Sign-in

    private void UpdateAuthUI(bool isAuthenticated)
    {
        LoginPanel.Visibility = isAuthenticated ? Visibility.Collapsed : Visibility.Visible;
        RecordingPanel.Visibility = isAuthenticated ? Visibility.Visible : Visibility.Collapsed;
        // The drag region follows whichever panel is visible, so the login panel drags the window
        // while signed out.
        SetTitleBar(isAuthenticated ? PreviewArea : LoginPanel);

        // A finished sign-in ends a workspace switch; a new session may have another role.
        WorkspaceSwitchOverlay.Visibility = Visibility.Collapsed;
        // Cleared on every call, so a refusal from an earlier session does not carry into this
        // one.
        _isViewer = false;
        ViewerOverlay.Visibility = Visibility.Collapsed;

        if (!isAuthenticated)
        {
            AccountProfilePopup.IsOpen = false;
            _profileToken = null;
            // The sign-in page needs the full window.
            if (_isMiniMode) ApplyMiniMode(false);
        }

        // Runs last, once panel visibility is final, because passthrough rects are measured only
        // from visible elements.
        PopulateWorkspaceMenu();
        UpdatePassthroughRegions();
    }

    private void StartSplashAnimation()
    {
        // Shows the login panel first; the fade then raises its opacity from 0 to 1 over 400 ms.
        UpdateAuthUI(false);

        var fade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, LoginPanel);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(fade);
        storyboard.Begin();
    }

    private async Task HandleAuthAsync(string token)
    {
        if (_authService == null) return;

        try
        {
            // A refused token is rolled back inside SignInAsync and rethrown; any exception ends
            // in the catch below.
            await _authService.SignInAsync(token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sign-in from the auth link failed");
            WorkspaceSwitchOverlay.Visibility = Visibility.Collapsed;
            // While a session is still loaded, the failure goes to the error bar; otherwise it
            // goes to the login panel's status text.
            if (_authService.IsAuthenticated)
            {
                ShowError("Sign-in failed. Please try again.");
            }
            else
            {
                LoginStatusText.Text = "Sign-in failed. Please try again.";
                LoginStatusText.Visibility = Visibility.Visible;
            }
            return;
        }

        LoginStatusText.Visibility = Visibility.Collapsed;
        // Quick mode is settled before the panels switch and the devices start.
        await AdoptServerQuickModeAsync();
        UpdateAuthUI(true);
        // Applies the saved device choices on first sign-in, then refreshes the UI and the camera
        // preview.
        await InitializeDevicesAsync();
    }

    // A quick-mode choice made on this machine wins; only an unset one takes the account's.
    private async Task AdoptServerQuickModeAsync()
    {
        var settings = _viewModel.Settings;
        if (settings.QuickMode is not null) return;

        try
        {
            var session = await _apiClient.GetSessionAsync();
            // A null from the server leaves the setting unset; only a definite value is saved.
            if (session.QuickModeEnabled is { } quickMode)
            {
                settings.QuickMode = quickMode;
                settings.Save();
            }
        }
        catch (Exception ex)
        {
            // The failure is only logged, so sign-in goes on with quick mode still unset.
            _logger.LogWarning(ex, "Could not read quick mode from the server; it stays unset");
        }
    }

    // Loads once per token: reopening the popup in the same session shows what was loaded.
    private async Task LoadProfileAsync(string token)
    {
        // On failure _profileToken stays unchanged, so the next open tries the server again;
        // meanwhile the cached CurrentUser is shown.
        if (token == _profileToken) return;

        UserInfo? user;
        try
        {
            (user, _) = await _apiClient.GetMeAsync();
            _profileToken = token;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load the account profile");
            user = _authService?.CurrentUser;
        }

        if (user == null) return;
        // The name falls back to the email, then to empty text.
        AccountNameText.Text = user.Name ?? user.Email ?? "";
        AccountEmailText.Text = user.Email ?? "";
        AccountPicture.DisplayName = user.Name ?? user.Email ?? "";
        // An avatar that is missing or not an absolute URI clears the picture instead of throwing.
        AccountPicture.ProfilePicture = Uri.TryCreate(user.AvatarUrl, UriKind.Absolute, out var avatar)
            ? new BitmapImage(avatar)
            : null;
    }

    #endregion

    #region Devices and settings

    private async Task InitializeDevicesAsync()
    {
        // The saved on/off choices are applied once; a later sign-in keeps the current selection.
        if (!_devicesInitialized)
        {
            _devicesInitialized = true;
            // Runs only on the first InitializeDevicesAsync call of this window.
            _viewModel.DeviceSelection.InitializeFromSettings();
        }

        ApplyFeatureFlagGates();
        UpdateDeviceUI();
        UpdateSettingsUI();
        UpdateUIForState(_recorder.State);
        // Runs last, after the selection and UI are current, so it sees the selected camera.
        await ApplyDesiredPreviewStateAsync();
    }

    private void ApplyFeatureFlagGates()
    {
        // Missing flags mean multiple clips are off.
        _multiClipEnabled = _featureFlags?.MultiClipEnabled ?? false;
        ApplyAnimatedCursorGate();
        // The pause hotkey is registered only while pausing is allowed.
        ReapplyHotkeys();
        // The window selection is checked only while Idle; a selection kept during a recording is
        // checked again when this runs later in Idle.
        if (_recorder.State == RecordingState.Idle)
            ApplyWindowCaptureGate();
        PopulateDeviceFlyouts();
        UpdateStoryTargetUI(_recorder.State);
    }

    // A window selection is dropped (back to its display) once window capture is not offered.
    private void ApplyWindowCaptureGate()
    {
        if (!WindowCaptureAvailable && _viewModel.SelectedWindow != null)
            _viewModel.DeviceSelection.ClearWindowSelection();
    }

    private void UpdateDeviceUI()
    {
        // Devices that disappeared are replaced before the menus are rebuilt from the selection.
        _viewModel.DeviceSelection.ValidateSelectedDevices();
        PopulateDeviceFlyouts();

        // Half opacity marks an input that is off.
        MicIcon.Opacity = _viewModel.SelectedMic != null ? 1.0 : 0.5;
        CamIcon.Opacity = _viewModel.SelectedCam != null ? 1.0 : 0.5;
        ScreenIcon.Opacity = _viewModel.IsScreenOn ? 1.0 : 0.5;
        ToolTipService.SetToolTip(MicButton, _viewModel.SelectedMic?.Name ?? "Microphone off");
        ToolTipService.SetToolTip(CamButton, _viewModel.SelectedCam?.Name ?? "Camera off");
        // A selected window's title wins over the display name.
        ToolTipService.SetToolTip(ScreenButton,
            _viewModel.SelectedWindow?.Title ?? _viewModel.SelectedDisplay?.Name ?? "Screen off");
    }

    private void UpdateSettingsUI()
    {
        var settings = _viewModel.Settings;
        ScreenQualityLabel.Text = settings.ScreenQualityLevel.GetScreenCompactLabel();
        CameraQualityLabel.Text = settings.CameraQualityLevel.GetCameraCompactLabel();
        ApplyAnimatedCursorGate();

        SystemAudioButton.IsChecked = settings.CapturesAudio;
        SystemAudioIcon.Glyph = settings.CapturesAudio ? "\uE767" : "\uE74F";
        SystemAudioIcon.Opacity = settings.CapturesAudio ? 1.0 : 0.5;

        // Quick mode may have changed in the settings panel.
        UpdateStoryTargetUI(_recorder.State);
    }

    // The preview runs only while the window is shown to a signed-in user with a camera selected;
    // during a recording the recorder owns the camera and the preview follows its state instead.
    private async Task ApplyDesiredPreviewStateAsync()
    {
        if (_recorder.State != RecordingState.Idle) return;

        var camera = _viewModel.SelectedCam;
        // With no camera, the window hidden to the tray, or the user signed out, any preview still
        // running or holding a camera id is stopped.
        if (camera == null || _hiddenToTray || _authService?.IsAuthenticated != true)
        {
            if (_cameraPreview.IsPreviewActive || _cameraPreview.CurrentCameraId != null)
                await _cameraPreview.StopPreviewAsync();
            return;
        }

        // Already showing the selected camera and not marked for rebuild, so there is nothing to
        // do.
        if (_cameraPreview.IsPreviewActive && _cameraPreview.CurrentCameraId == camera.Id && !_cameraPreview.PreviewNeedsRebuild)
            return;

        // The old camera is released before the new one is opened.
        if (_cameraPreview.IsPreviewActive)
            await _cameraPreview.StopPreviewAsync();
        await _cameraPreview.StartPreviewAsync(camera, nameof(ApplyDesiredPreviewStateAsync));
    }

    private IReadOnlyList<HotkeyAction> ReapplyHotkeys()
    {
        if (_hotkeyManager == null) return [];
        // Returns the actions whose registration failed; an empty list means every binding
        // registered.
        var failed = _hotkeyManager.RegisterHotkeys();
        if (failed.Count > 0)
            _logger.LogWarning("Hotkeys not registered: {Actions}", string.Join(", ", failed));
        return failed;
    }

    private void OnHotkeyPressed(object? sender, HotkeyAction action)
    {
        // Each press is queued onto the UI thread because the cases touch controls and the
        // recorder.
        DispatcherQueue.TryEnqueue(async () =>
        {
            switch (action)
            {
                // Start/stop goes only where the record button could be pressed.
                case HotkeyAction.StartStop when RecordingPanel.Visibility == Visibility.Visible && RecordButton.IsEnabled:
                    RecordButton_Click(this, new RoutedEventArgs());
                    break;
                // Pause works only while recording or paused; a key whose guard fails matches no
                // case and is ignored.
                case HotkeyAction.PauseResume when _recorder.State is RecordingState.Recording or RecordingState.Paused:
                    PauseButton_Click(this, new RoutedEventArgs());
                    break;
                case HotkeyAction.Cancel when _recorder.State != RecordingState.Idle:
                    await _recorder.CancelRecordingAsync();
                    break;
                // Restart, speaker notes and preview have no guard here; the methods they call
                // decide.
                case HotkeyAction.Restart:
                    await RestartRecordingAsync();
                    break;
                case HotkeyAction.SpeakerNotes:
                    OpenSpeakerNotes();
                    break;
                case HotkeyAction.Preview:
                    await TryPreviewAsync();
                    break;
            }
        });
    }

    private void UpdateTrayStatus()
    {
        if (_trayIcon == null) return;
        // Pending uploads show as Uploading only while Idle; Saving also shows Uploading, and
        // every other state shows Recording.
        _trayIcon.Status = _recorder.State switch
        {
            RecordingState.Idle when _uploadState.PendingCount > 0 => TrayStatus.Uploading,
            RecordingState.Idle => TrayStatus.Idle,
            RecordingState.Saving => TrayStatus.Uploading,
            _ => TrayStatus.Recording,
        };
    }

    #endregion

    #region Deep link targets

    /// <summary>
    /// A missing title becomes empty text, and the fourth StoryTarget value is passed as null.
    /// </summary>
    private void HandleAddClip(string storyId, int sceneCount, string? storyTitle) =>
        _recorder.SetStoryTarget(new StoryTarget.AddClip(storyId, sceneCount, storyTitle ?? "", null));

    private void HandleReplaceClip(string storyId, string clipId, string? storyTitle) =>
        _recorder.SetStoryTarget(new StoryTarget.ReplaceClip(storyId, clipId, storyTitle ?? ""));

    #endregion

    #region Viewer role

    // The service refuses a viewer's recording, leaving the recorder Idle/Refused: from then on
    // starts are refused here until the creator role request is approved.
    private void UpdateViewerUI()
    {
        // Idle with reason Refused is how the recorder reports that the service turned the start
        // down.
        if (_recorder.State == RecordingState.Idle && _recorder.IdleReason == IdleReason.Refused)
        {
            // Not awaited, so the overlay appears once the role state has been fetched.
            _ = ShowViewerRefusalAsync();
        }
        else if (_recorder.State == RecordingState.Recording)
        {
            // A recording that really started shows the role allows it, so any viewer block lifts.
            _isViewer = false;
            HideViewerOverlay();
        }
    }

    private async Task ShowViewerRefusalAsync()
    {
        _isViewer = true;
        _viewerCheckedAt = DateTime.UtcNow;
        // Fetched before the overlay shows, so its text and button match a pending request.
        _viewerRequestState = await _roleRequests.GetStateAsync(CreatorRole);
        ShowViewerOverlay();
    }

    private async Task<bool> RefuseStartForViewerAsync()
    {
        if (!_isViewer) return false;

        // The state is fetched again at most once per ViewerRefreshInterval; between refreshes,
        // starts are refused from the cached state.
        if (DateTime.UtcNow - _viewerCheckedAt >= ViewerRefreshInterval)
        {
            _viewerCheckedAt = DateTime.UtcNow;
            _viewerRequestState = await _roleRequests.GetStateAsync(CreatorRole);
            // An approved request may have changed the role, so the service decides again.
            if (_viewerRequestState == RoleRequestState.Approved)
            {
                _isViewer = false;
                HideViewerOverlay();
                return false;
            }
        }

        // The start is refused and the overlay shown again, even if the user had closed it.
        ShowViewerOverlay();
        return true;
    }

    private void ShowViewerOverlay()
    {
        var pending = _viewerRequestState == RoleRequestState.Pending;
        ViewerStatusText.Text = pending
            ? "Your request for creator access is waiting for an admin."
            : "Ask an admin for creator access to record here.";
        // A request that is already pending cannot be sent a second time.
        ViewerRequestButton.IsEnabled = !pending;
        ViewerOverlay.Visibility = Visibility.Visible;
        UpdateMiniMode();
        UpdatePassthroughRegions();
    }

    private void HideViewerOverlay()
    {
        if (ViewerOverlay.Visibility != Visibility.Visible) return;
        ViewerOverlay.Visibility = Visibility.Collapsed;
        UpdateMiniMode();
        UpdatePassthroughRegions();
    }

    private async void ViewerRequestAccess_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the request runs, so it is sent only once.
        ViewerRequestButton.IsEnabled = false;
        var result = await _roleRequests.RequestAsync(CreatorRole);
        ViewerStatusText.Text = result switch
        {
            RoleRequestResult.Sent => "Request sent. You can record once an admin approves it.",
            RoleRequestResult.AlreadyPending => "You already asked; an admin hasn't answered yet.",
            _ => "The request couldn't be sent. Please try again.",
        };
        // Sent and AlreadyPending both mean a request is now waiting, so the state becomes
        // Pending.
        if (result != RoleRequestResult.Failed)
            _viewerRequestState = RoleRequestState.Pending;
        // Enabled again only after a failure, so the user can retry.
        ViewerRequestButton.IsEnabled = result == RoleRequestResult.Failed;
    }

    private void ViewerClose_Click(object sender, RoutedEventArgs e) => HideViewerOverlay();

    #endregion

    #region Dialogs and layout

    private async Task<DamagedMelriliaWarningResult> ConfirmDamagedMelriliaAsync()
    {
        // Only one ContentDialog can be open per XamlRoot; without one nothing happens.
        if (Content?.XamlRoot == null || _restartRecordingDialog != null)
            return DamagedMelriliaWarningResult.SelectAnotherMelrilia;

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style,
            RequestedTheme = ElementTheme.Dark,
            Title = "This library may be damaged",
            Content = new TextBlock
            {
                Text = "Melrilia couldn't read this library. You can open it anyway, sign in to open it from your account, or pick another one.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Open anyway",
            SecondaryButtonText = "Sign in",
            CloseButtonText = "Select another",
            DefaultButton = ContentDialogButton.Close
        };

        // Primary is Open anyway and Secondary is Sign in; Close or any other dismissal means
        // select another.
        return await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => DamagedMelriliaWarningResult.Continue,
            ContentDialogResult.Secondary => DamagedMelriliaWarningResult.SignIn,
            _ => DamagedMelriliaWarningResult.SelectAnotherMelrilia,
        };
    }

    // With the content drawn into the title bar, every interactive element over the drag region
    // has to be declared as passthrough to receive input.
    private void UpdatePassthroughRegions()
    {
        // With no XamlRoot, nothing has been laid out yet, so there is nothing to measure.
        if (Content?.XamlRoot is not { } root) return;
        // Element bounds are in DIPs but the regions are physical pixels, so a 32×32 button at
        // scale 1.5 covers 48×48.
        var scale = root.RasterizationScale;
        var rects = new List<RectInt32>();

        void Add(FrameworkElement element)
        {
            // Hidden or unmeasured elements are skipped, so they leave no dead spot in the drag
            // region.
            if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0 || element.ActualHeight <= 0) return;
            // TransformToVisual(null) maps the element's bounds into window coordinates.
            var bounds = element.TransformToVisual(null)
                .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
            rects.Add(new RectInt32(
                (int)Math.Round(bounds.X * scale), (int)Math.Round(bounds.Y * scale),
                (int)Math.Round(bounds.Width * scale), (int)Math.Round(bounds.Height * scale)));
        }

        Add(CaptionButtons);
        if (LoginPanel.Visibility == Visibility.Visible)
            Add(LoginContent);
        if (RecordingPanel.Visibility == Visibility.Visible)
        {
            if (MainContent.Visibility == Visibility.Visible)
            {
                Add(MenuButton);
                Add(ClipStatusPill);
                Add(AccountButton);
                Add(BottomControls);
            }
            else if (SettingsPanel.Visibility == Visibility.Visible && SettingsPanel.TitleBarElement is Panel header)
            {
                foreach (var control in header.Children.OfType<Control>())
                    Add(control);
            }
        }
        // The overlays are added on every call; Add skips them while they are collapsed.
        Add(WorkspaceSwitchOverlay);
        Add(ViewerOverlay);
        Add(BrowserFallbackOverlay);

        // Replaces the whole passthrough set each time, so rects from an earlier layout go away.
        InputNonClientPointerSource.GetForWindowId(_appWindow.Id)
            .SetRegionRects(NonClientRegionKind.Passthrough, rects.ToArray());
    }

    #endregion

    #region Win32

    /// <summary>
    /// Same layout as the Win32 POINT: two 32-bit integers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Same layout as the Win32 MINMAXINFO, field for field, so Marshal can copy it through lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        /// <summary>
        /// MinMaxProc changes only the Y values of the two track sizes.
        /// </summary>
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>
    /// Returns the window's DPI, which is 96 at 100% scaling.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint uType);

    #endregion
}
