/*
 * Builds and handles the main window's popup menus and overlays, as one part of the partial
 * `MainWindow` class. Device flyouts are rebuilt from the view model's device and window lists,
 * and a click sends the chosen item back to the view model. Browser launches share a
 * sequence-numbered guard so only one launch blocks at a time, and a failed launch opens a
 * copy-link overlay, unless recording is under way. Quick preference menus write each change
 * straight into settings and save at once. The remaining handlers manage hiding to the tray, the
 * update InfoBar, switching to the settings panel, and placing the account popup inside the
 * window.
 */
namespace Melrilia;

using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RecordKit.Sources;
using Melrilia.Services;

public sealed partial class MainWindow : Window
{
    // -------------------------------------------------------------------
    // Device popups
    // -------------------------------------------------------------------

    private void PopulateDeviceFlyouts()
    {
        // The current selections are read before the flyouts are rebuilt, and items are matched to
        // them by Id rather than by reference, so a freshly fetched device list still marks the
        // device that was selected.
        var previousMic = _viewModel.SelectedMic;
        var previousCam = _viewModel.SelectedCam;
        var previousDisplay = _viewModel.SelectedDisplay;

        // Each call clears the flyout and creates new items with one Click handler each, so
        // repeated rebuilds neither duplicate entries nor stack handlers.
        MicFlyout.Items.Clear();
        foreach (var mic in _viewModel.Microphones)
        {
            // The endpoint is appended only when it is non-empty; for example, Name "USB Mic" with
            // Endpoint "Headset" gives "USB Mic - Headset", and an empty Endpoint gives just "USB
            // Mic".
            var label = string.IsNullOrEmpty(mic.Endpoint) ? mic.Name : $"{mic.Name} - {mic.Endpoint}";
            var item = new MenuFlyoutItem
            {
                Text = label,
                Tag = mic,
                Icon = previousMic?.Id == mic.Id ? new FontIcon { Glyph = "\uE73E" } : null
            };
            item.Click += MicDeviceItem_Click;
            MicFlyout.Items.Add(item);
        }

        CamFlyout.Items.Clear();
        foreach (var cam in _viewModel.Cameras)
        {
            var item = new MenuFlyoutItem
            {
                Text = cam.Name,
                Tag = cam,
                Icon = previousCam?.Id == cam.Id ? new FontIcon { Glyph = "\uE73E" } : null
            };
            item.Click += CamDeviceItem_Click;
            CamFlyout.Items.Add(item);
        }

        ScreenFlyout.Items.Clear();

        // Displays and windows share one flyout, but only one group can carry the selection mark:
        // no display is marked when the capture type is Window, and a window is marked only in
        // that case.
        var preferWindow = _viewModel.CaptureType == Melrilia.Services.ScreenCaptureType.Window;

        foreach (var display in _viewModel.Displays)
        {
            var item = new MenuFlyoutItem
            {
                Text = display.Name,
                Tag = display,
                Icon = !preferWindow && previousDisplay?.Id == display.Id ? new FontIcon { Glyph = "\uE73E" } : null
            };
            item.Click += DisplayDeviceItem_Click;
            ScreenFlyout.Items.Add(item);
        }

        // The window section, with its separator, appears only when window capture is available;
        // an empty window list gets a disabled placeholder so the section is not blank.
        if (WindowCaptureAvailable)
        {
            var previousWindow = _viewModel.SelectedWindow;
            ScreenFlyout.Items.Add(new MenuFlyoutSeparator());
            if (_viewModel.Windows.Count == 0)
            {
                ScreenFlyout.Items.Add(new MenuFlyoutItem
                {
                    Text = "No windows available",
                    IsEnabled = false
                });
            }
            else
            {
                foreach (var window in _viewModel.Windows)
                {
                    // A blank or whitespace title falls back to the process name. Windows that
                    // can't be captured stay listed with a suffix but are disabled, so they never
                    // raise Click.
                    var title = string.IsNullOrWhiteSpace(window.Title) ? window.ProcessName : window.Title;
                    var item = new MenuFlyoutItem
                    {
                        Text = window.IsCaptureable
                            ? title
                            : $"{title} — can't be recorded",
                        Tag = window,
                        IsEnabled = window.IsCaptureable,
                        Icon = preferWindow && previousWindow?.Key == window.Key
                            ? new FontIcon { Glyph = "\uE73E" }
                            : null
                    };
                    item.Click += WindowDeviceItem_Click;
                    ScreenFlyout.Items.Add(item);
                }
            }
        }
    }

    private void WindowDeviceItem_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the RKWindow attached when the flyout was built; a click from anything
        // else is ignored, and window capture availability is checked again at click time.
        if (sender is not MenuFlyoutItem item || item.Tag is not RKWindow window)
            return;
        if (!WindowCaptureAvailable) return;
        _viewModel.SelectWindow(window);
        UpdateDeviceUI();
    }

    private void ScreenFlyout_Opening(object sender, object e)
    {
        // The window list is refreshed each time the screen flyout opens, and `UpdateDeviceUI` is
        // then called.
        if (!WindowCaptureAvailable) return;
        _viewModel.RefreshWindows();
        UpdateDeviceUI();
    }

    // -------------------------------------------------------------------
    // Sign-up / Login (non-MSIX: open in browser)
    // -------------------------------------------------------------------

    private bool BrowserLaunchInFlight => _blockingBrowserLaunch != 0;

    private async System.Threading.Tasks.Task LaunchBrowserAsync(
        Func<System.Threading.Tasks.Task<bool>> launch, string fallbackUrl)
    {
        // `_blockingBrowserLaunch` holds the sequence number of the launch that currently blocks
        // others, or 0 when none does; while it is set, new requests return at once.
        if (BrowserLaunchInFlight) return;

        // Each launch takes a new number from `_browserLaunchSeq`, which later lets a stale launch
        // recognise that a newer one has started.
        var seq = ++_browserLaunchSeq;
        _blockingBrowserLaunch = seq;
        try
        {
            var launchTask = launch();
            var timeoutTask = System.Threading.Tasks.Task.Delay(BrowserLaunchGuardTimeout);
            // The launch races the guard timeout. If the timeout wins, the guard is released early
            // so new launches are accepted, but this call still waits for its own launch to
            // finish.
            if (await System.Threading.Tasks.Task.WhenAny(launchTask, timeoutTask) != launchTask)
            {
                _logger.LogWarning(
                    "Browser launch for {Url} still pending after {Timeout}; accepting new launches",
                    fallbackUrl, BrowserLaunchGuardTimeout);
                ReleaseBrowserLaunch(seq);
            }

            // The fallback appears only for the most recent launch. For example, launch 1 hangs
            // past the timeout, the user retries as launch 2, and launch 1 then returns false: 1
            // differs from 2, so no overlay appears for the stale URL.
            if (!await launchTask && seq == _browserLaunchSeq)
                ShowBrowserFallback(fallbackUrl, DefaultBrowserFallbackMessage);
        }
        finally
        {
            // Releasing by number means a late finish of launch 1 cannot clear the guard now held
            // by launch 2; this also runs when `launch` throws.
            ReleaseBrowserLaunch(seq);
        }
    }

    /// <summary>
    /// The guard is cleared only if it still belongs to `seq`, so the early release on timeout and
    /// the release in `finally` can both run without harm.
    /// </summary>
    private void ReleaseBrowserLaunch(int seq)
    {
        if (_blockingBrowserLaunch == seq)
            _blockingBrowserLaunch = 0;
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // With no auth service there is no login URL, so the click does nothing.
        if (_authService == null) return;
        await OpenInBrowserAsync(_authService.LoginUrl);
    }

    private async void SignOutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The camera preview is stopped first if it is active or still holds a camera id; the
        // local sign-out steps that follow run even when there is no auth service.
        if (_cameraPreview != null && (_cameraPreview.IsPreviewActive || _cameraPreview.CurrentCameraId != null))
        {
            await _cameraPreview.StopPreviewAsync();
        }

        UpdateAuthUI(false);
        // A fresh New story target is set on the recorder, so no story chosen while signed in is
        // carried over.
        _recorder.SetStoryTarget(new Melrilia.Core.Models.StoryTarget.New());

        var auth = _authService;
        if (auth == null) return;

        // A false result from logout shows the logout URL in the overlay, so the user can finish
        // signing out by hand.
        if (!await auth.LogoutAsync())
        {
            ShowBrowserFallback(auth.LogoutUrl,
                "To finish signing out on the web, paste this link into your browser.");
        }
    }

    /// <summary>
    /// The same URL serves as both the launch target and the link offered in the overlay if the
    /// launch fails.
    /// </summary>
    private System.Threading.Tasks.Task OpenInBrowserAsync(string url) =>
        LaunchBrowserAsync(
            () => Melrilia.Core.Services.ExternalBrowser.TryOpenAsync(url, _logger),
            url);

    private void ShowBrowserFallback(string url,
        string message = "Copy this link and paste it into your browser to continue.")
    {
        // The overlay is never shown while the recorder is not Idle; the request is logged and
        // dropped instead.
        if (_recorder.State != Melrilia.Core.Models.RecordingState.Idle)
        {
            _logger.LogWarning("Not showing browser fallback for {Url}: recorder is {State}",
                url, _recorder.State);
            return;
        }

        BrowserFallbackMessage.Text = message;
        BrowserFallbackUrl.Text = url;
        // The copy button's glyph and label are reset because an earlier showing may have left
        // them at "Copied".
        BrowserFallbackCopyIcon.Glyph = "\uE8C8";
        BrowserFallbackCopyText.Text = "Copy link";

        BrowserFallbackOverlay.Visibility = Visibility.Visible;
        // The scroll position returns to the top so a new message starts in view.
        BrowserFallbackScroll.ChangeView(null, 0, null, disableAnimation: true);
        if (RecordingPanel.Visibility == Visibility.Visible)
            UpdateMiniMode();
        else if (_isMiniMode)
            ApplyMiniMode(false); // honor the overlay's must-stay-visible rule

        // Work that needs measured layout is queued at Low priority. The overlay may already be
        // hidden when it runs, hence the visibility check. `UpdateLayout` runs before the
        // passthrough regions are recomputed so they use the overlay's real bounds, and the
        // live-region event lets screen readers announce the message.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (BrowserFallbackOverlay.Visibility != Visibility.Visible) return;
            BrowserFallbackOverlay.UpdateLayout();
            UpdatePassthroughRegions();
            BrowserFallbackCopyButton.Focus(FocusState.Programmatic);
            Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(BrowserFallbackMessage)
                ?.RaiseAutomationEvent(Microsoft.UI.Xaml.Automation.Peers.AutomationEvents.LiveRegionChanged);
        });
    }

    private void HideBrowserFallback(bool updateMiniMode = true)
    {
        // Hiding is a no-op when the overlay is already hidden; passing false lets a caller skip
        // the mini-mode update, for example when it will update mini mode itself.
        if (BrowserFallbackOverlay.Visibility != Visibility.Visible) return;
        BrowserFallbackOverlay.Visibility = Visibility.Collapsed;
        UpdatePassthroughRegions();
        if (updateMiniMode) UpdateMiniMode();
    }

    private void BrowserFallbackCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(BrowserFallbackUrl.Text);
            // If the clipboard write throws, the URL box is focused instead, and its GotFocus
            // handler selects all of the text so the user can copy it by hand; the button label
            // stays unchanged.
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy URL to clipboard");
            BrowserFallbackUrl.Focus(FocusState.Programmatic);
            return;
        }

        BrowserFallbackCopyIcon.Glyph = "\uE73E";
        BrowserFallbackCopyText.Text = "Copied";

        // `Flush` keeps the copied text on the clipboard after the app closes; a failure here is
        // only logged, since the text has already been placed.
        try { Windows.ApplicationModel.DataTransfer.Clipboard.Flush(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to flush clipboard"); }
    }

    private void BrowserFallbackUrl_GotFocus(object sender, RoutedEventArgs e)
    {
        // Selecting the text is deferred at Low priority so it runs after the focus change
        // finishes.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () => BrowserFallbackUrl.SelectAll());
    }

    private void BrowserFallbackClose_Click(object sender, RoutedEventArgs e) =>
        HideBrowserFallback();

    /// <summary>
    /// Scrolling moves the overlay's content, so the passthrough regions are recomputed on every
    /// view change.
    /// </summary>
    private void BrowserFallbackScroll_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e) =>
        UpdatePassthroughRegions();

    private void ScreenQuality_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem item || item.Tag is not string tag)
        {
            return;
        }

        // The menu item's Tag string decides the level; the setting is saved at once, and the
        // compact label is updated to match.
        var level = ParseQualityTag(tag);
        _logger.LogInformation(
            "User changed screen quality via QuickPreferences: {Old} → {New}",
            _viewModel.Settings.ScreenQualityLevel, level);
        _viewModel.Settings.ScreenQualityLevel = level;
        ScreenQualityLabel.Text = level.GetScreenCompactLabel();
        _viewModel.Settings.Save();
    }

    private void CameraQuality_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem item || item.Tag is not string tag)
        {
            return;
        }

        var level = ParseQualityTag(tag);
        _logger.LogInformation(
            "User changed camera quality via QuickPreferences: {Old} → {New}",
            _viewModel.Settings.CameraQualityLevel, level);
        _viewModel.Settings.CameraQualityLevel = level;
        CameraQualityLabel.Text = level.GetCameraCompactLabel();
        _viewModel.Settings.Save();
        // Unlike screen quality, a camera change also asks the live preview to reapply its
        // quality, so the new level takes effect without restarting the preview.
        _cameraPreview?.ReapplyCurrentQualityAsync();
    }

    private static RecordKit.Recorders.QualityLevel ParseQualityTag(string tag)
    {
        // Matching is exact and case-sensitive, and unknown tags fall back to Medium; for example,
        // "high" and "Max" both give Medium.
        return tag switch
        {
            "Ultra" => RecordKit.Recorders.QualityLevel.Ultra,
            "High" => RecordKit.Recorders.QualityLevel.High,
            "Medium" => RecordKit.Recorders.QualityLevel.Medium,
            "Low" => RecordKit.Recorders.QualityLevel.Low,
            _ => RecordKit.Recorders.QualityLevel.Medium,
        };
    }

    private void CursorMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem item || item.Tag is not string tag)
        {
            return;
        }

        // The mode is saved before the UI is updated, so the icons reflect the stored value.
        var mode = Melrilia.Core.Models.CursorModes.FromTag(tag);
        _viewModel.Settings.CursorMode = mode;
        _viewModel.Settings.Save();
        UpdateCursorModeUI(mode);
    }

    private void UpdateCursorModeUI(Melrilia.Core.Models.CursorMode mode)
    {
        var isHidden = mode == Melrilia.Core.Models.CursorMode.Hide;
        var isAnimated = mode == Melrilia.Core.Models.CursorMode.Animate;

        // Exactly one icon is visible, and the Show icon covers every mode other than Hide and
        // Animate. The Show item is checked only for Show itself, so any other mode shows the Show
        // icon with no item checked.
        CursorModeIconHide.Visibility = isHidden ? Visibility.Visible : Visibility.Collapsed;
        CursorModeIconAnimate.Visibility = isAnimated ? Visibility.Visible : Visibility.Collapsed;
        CursorModeIconShow.Visibility = (isHidden || isAnimated) ? Visibility.Collapsed : Visibility.Visible;

        CursorModeHide.IsChecked = isHidden;
        CursorModeShow.IsChecked = mode == Melrilia.Core.Models.CursorMode.Show;
        CursorModeAnimate.IsChecked = isAnimated;
    }

    /// <summary>
    /// The menu's Animate item is visible only when the feature flag
    /// enables win-animated-cursor. The settings panel applies the same gate.
    /// </summary>
    private void ApplyAnimatedCursorGate()
    {
        // Missing feature flags count as disabled.
        var enabled = _featureFlags?.AnimatedCursorEnabled ?? false;
        _logger.LogDebug("Animated cursor gate applied: winAnimatedCursor={Enabled}", enabled);
        CursorModeAnimate.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // The icons and checks reflect `Resolve(stored mode, enabled)` rather than the stored
        // mode; the saved setting itself is not rewritten here.
        UpdateCursorModeUI(Melrilia.Core.Models.CursorModes.Resolve(_viewModel.Settings.CursorMode, enabled));
    }

    /// <summary>
    /// Persists the quick-mode choice while the recorder is idle, syncs it to the
    /// server when signed in, starts a new story target for quick mode, and
    /// refreshes the story target UI.
    /// </summary>
    private void ApplyQuickModeChoice(bool quickMode)
    {
        var settings = _viewModel.Settings;
        // A choice is accepted only when multi-clip is enabled and the recorder is idle. Otherwise
        // nothing is saved, but the story target UI is still refreshed from the unchanged
        // settings.
        if (_multiClipEnabled && _recorder.State == Melrilia.Core.Models.RecordingState.Idle)
        {
            var wasQuickMode = settings.QuickMode;
            if (wasQuickMode != quickMode)
            {
                _logger.LogInformation("User chose {Mode} (was {Previous})",
                    quickMode ? "quick mode" : "multiple clips",
                    wasQuickMode?.ToString() ?? "unset");
                settings.QuickMode = quickMode;
                settings.Save();
                if (_authService?.IsAuthenticated == true)
                    _ = SyncQuickModeToServerAsync();
                if (quickMode)
                    _recorder.SetStoryTarget(new Melrilia.Core.Models.StoryTarget.New());
            }
        }

        UpdateStoryTargetUI(_recorder.State);
    }

    /// <summary>Pushes the local quick-mode choice to the server. Calls are serialized
    /// so concurrent changes are applied in order; failures keep the local value.</summary>
    private async System.Threading.Tasks.Task SyncQuickModeToServerAsync()
    {
        // The setting is read after the gate is taken, so each queued call sends the value current
        // at that moment, not the value when it was started; a null setting sends nothing.
        await _quickModeSyncGate.WaitAsync();
        try
        {
            if (_viewModel.Settings.QuickMode is not { } mode) return;
            // The API client is resolved from the app's service provider on each call.
            var client = ((App)Application.Current).Services
                .GetRequiredService<Melrilia.Core.Api.MelriliaApiClient>();
            await client.PatchSessionAsync(mode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sync quick mode to the server; keeping the local value");
        }
        finally
        {
            _quickModeSyncGate.Release();
        }
    }

    private void SystemAudioButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        // The toggle's checked state is the source of truth, and a null `IsChecked` counts as off;
        // when off, the icon glyph changes and is dimmed to half opacity.
        var capturesAudio = SystemAudioButton.IsChecked == true;
        _viewModel.Settings.CapturesAudio = capturesAudio;

        SystemAudioIcon.Glyph = capturesAudio ? "\uE767" : "\uE74F";
        SystemAudioIcon.Opacity = capturesAudio ? 1.0 : 0.5;

        _viewModel.Settings.Save();
    }

    // Caption-button actions.
    private void CaptionMinimize_Click(object sender, EventArgs e)
    {
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // Minimizing uses Win32 `ShowWindow` on this window's native handle.
        ShowWindow(hwnd, SW_MINIMIZE);
    }

    private void MinimizeForBrowser()
    {
        // A window hidden to the tray is left alone. `SW_SHOWMINNOACTIVE` minimizes without
        // activating, so focus can stay with the browser.
        if (_hiddenToTray) return;
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        ShowWindow(hwnd, SW_SHOWMINNOACTIVE);
    }

    /// <summary>
    /// The caption close button only hides the window to the tray.
    /// </summary>
    private void CaptionClose_Click(object sender, EventArgs e) => HideToTray();

    private void HideToTray()
    {
        _appWindow.Hide();
        // The tray flag is set before `ApplyDesiredPreviewStateAsync` runs, and in `ShowFromTray`
        // it is cleared before that call.
        _hiddenToTray = true;
        ApplyDesiredPreviewStateAsync();
    }

    private void ShowFromTray()
    {
        _appWindow.Show();
        // A window that was minimized when it was hidden is also restored with `SW_RESTORE` before
        // it is activated.
        if (_minimized)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            ShowWindow(hwnd, SW_RESTORE);
        }
        Activate();
        _hiddenToTray = false;
        ApplyDesiredPreviewStateAsync();
    }

    private void OnAppWindowClosing(Microsoft.UI.Windowing.AppWindow sender,
        Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // Unless `_reallyExiting` is set, the close is cancelled and turned into a hide to the
        // tray.
        if (_reallyExiting) return;   // allow a genuine exit
        args.Cancel = true;
        HideToTray();
    }

    // Update InfoBar.
    private void UpdateBar_RestartClick(object sender, RoutedEventArgs e)
    {
        RestartToUpdate();
    }

    private UpdateApplyResult RestartToUpdate()
    {

        // A missing `UpdateService` counts as NoUpdate. Only Failed and Blocked change the
        // InfoBar; any other result leaves it as it is and is returned to the caller.
        var result = ((App)Application.Current).Services
            .GetService<UpdateService>()
            ?.ApplyUpdateAndRestart() ?? UpdateApplyResult.NoUpdate;

        switch (result)
        {
            case UpdateApplyResult.Failed:
                UpdateBar.Severity = InfoBarSeverity.Warning;
                UpdateBar.Title = "Update failed";
                UpdateBar.Message = "Melrilia couldn't restart to install the update. Please try again later.";
                UpdateBar.IsOpen = true;
                break;

            case UpdateApplyResult.Blocked:
                UpdateBar.Severity = InfoBarSeverity.Informational;
                UpdateBar.Title = "Update available";
                UpdateBar.Message = "Finish your recording to restart and update.";
                UpdateBar.IsOpen = true;
                break;
        }

        return result;
    }

    private async void UpdateBar_WhatsNewClick(object sender, RoutedEventArgs e)
    {
        // The release notes open only when pending notes HTML exists.
        if (_pendingNotesHtml == null) return;
        await ShowReleaseNotesAsync(_pendingNotesHtml);
    }

    private void DevSimulateUpdate_Click(object sender, RoutedEventArgs e)
    {
    }

    // -------------------------------------------------------------------
    // Settings panel navigation
    // -------------------------------------------------------------------
    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Callbacks, feature flags and the microphone details are assigned before `Initialize`, so
        // the panel has them when it sets itself up. The suspend callback unregisters hotkeys, and
        // the reapply callback restores them.
        SettingsPanel.ReapplyHotkeysRequested = ReapplyHotkeys;
        SettingsPanel.SuspendHotkeysRequested = () => _hotkeyManager?.UnregisterHotkeys();
        SettingsPanel.QuickModeChangeRequested = ApplyQuickModeChoice;
        SettingsPanel.PausingSurfaceEnabled = _hotkeyManager?.PausingEnabled ?? false;
        SettingsPanel.AnimatedCursorEnabled = _featureFlags?.AnimatedCursorEnabled ?? false;
        SettingsPanel.MultiClipEnabled = _multiClipEnabled;
        SettingsPanel.KeyboardRecordingEnabled = _featureFlags?.KeyboardRecordingEnabled ?? false;
        SettingsPanel.MicrophoneId = _viewModel.SelectedMic?.Id;
        SettingsPanel.MicrophoneName = _viewModel.SelectedMic?.Name;
        SettingsPanel.Initialize(_viewModel.Settings, _loggerFactory);
        // The settings panel takes over the title bar area and hides the caption buttons until
        // `SettingsPanel_BackRequested` restores both.
        MainContent.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Visible;
        SetTitleBar(SettingsPanel.TitleBarElement);
        CaptionButtons.SetButtonsVisible(false);
        UpdateMiniMode(); // settings page lives in the preview area — expand past mini
    }

    private void SettingsPanel_BackRequested(object sender, EventArgs e)
    {
        // Pending changes are saved before `UpdateSettingsUI` reads the settings, so the main UI
        // shows what the panel edited.
        SettingsPanel.SavePendingChanges();
        SettingsPanel.Visibility = Visibility.Collapsed;
        MainContent.Visibility = Visibility.Visible;
        SetTitleBar(PreviewArea);
        CaptionButtons.SetButtonsVisible(true);
        UpdateSettingsUI();
        UpdateMiniMode();
    }

    private void SettingsPanel_CameraQualityChanged(object sender, EventArgs e)
    {
        // The settings panel has already changed the level; this handler logs it and reapplies it
        // to the live preview.
        _logger.LogInformation(
            "User changed camera quality via Settings panel: now {New}",
            _viewModel.Settings.CameraQualityLevel);
        _cameraPreview?.ReapplyCurrentQualityAsync();
    }

    private void SettingsPanel_TopDebugControlsChanged(object sender, EventArgs e)
    {
    }

    private void SpeakerNotesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenSpeakerNotes();
    }

    private void OpenSpeakerNotes()
    {
        // Only one speaker-notes window exists at a time: an open one is reactivated, and its
        // Closed handler clears the field so the next call creates a new window.
        if (_speakerNotesWindow == null)
        {
            _speakerNotesWindow = new SpeakerNotesWindow();
            _speakerNotesWindow.Closed += (s, args) =>
            {
                _speakerNotesWindow = null;
            };
            _speakerNotesWindow.Activate();
        }
        else
        {
            _speakerNotesWindow.Activate();
        }
    }

    private async void MelriliaLibraryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Signed-in users go straight to the dashboard.
        if (_authService?.IsAuthenticated == true)
        {
            await OpenInBrowserAsync(_authService.DashboardUrl);
        }
        else
        {
            // Only a selected story with Id "self" triggers the confirmation dialog; any other
            // selection proceeds as Continue.
            var result = _viewModel.SelectedStory is { Id: "self" }
                ? await ConfirmDamagedMelriliaAsync()
                : DamagedMelriliaWarningResult.Continue;

            switch (result)
            {
                case DamagedMelriliaWarningResult.Continue:
                    // Continue opens a deep link built from the dashboard URL, which may be null
                    // here, and the active session id. SelectAnotherMelrilia does nothing, and any
                    // other result opens the login URL.
                    await OpenInBrowserAsync(Melrilia.Core.MelriliaDeepLink.ForSession(
                        _authService?.DashboardUrl, _recorder.ActiveSession?.Id));
                    break;
                case DamagedMelriliaWarningResult.SelectAnotherMelrilia:
                    break;
                default:
                    await OpenInBrowserAsync(_authService!.LoginUrl);
                    break;
            }
        }
    }

    private async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        // Try loading profile if we have a token
        if (!string.IsNullOrEmpty(_authService?.Token))
        {
            // The profile is loaded first, so the panel holds its data before it is measured.
            await LoadProfileAsync(_authService.Token);
        }

        // The panel is made visible and laid out so its `ActualWidth` and `ActualHeight` are valid
        // for the placement math below.
        AccountProfilePanel.Visibility = Visibility.Visible;
        AccountProfilePanel.UpdateLayout();

        var buttonBounds = AccountButton.TransformToVisual(Content).TransformBounds(new Windows.Foundation.Rect(0, 0, AccountButton.ActualWidth, AccountButton.ActualHeight));
        // Popup offsets are relative to the window's content, so the window's origin is 0,0.
        var windowOrigin = new Windows.Foundation.Point(0, 0);
        var windowSize = new Windows.Foundation.Size(AppWindow.Size.Width, AppWindow.Size.Height);

        // The width is the larger of the measured width and `MinWidth`, or `Width` when `MinWidth`
        // is 0. `Math.Max` returns NaN if `Width` is NaN, so NaN or anything under 200 falls back
        // to 280.
        double popupWidth = Math.Max(AccountProfilePanel.ActualWidth, AccountProfilePanel.MinWidth > 0 ? AccountProfilePanel.MinWidth : AccountProfilePanel.Width);
        if (double.IsNaN(popupWidth) || popupWidth < 200)
        {
            popupWidth = 280; // Default based on typical panel size
        }
        // The height is the larger of the measured height and `Height`, with 240 used when
        // `Height` is NaN.
        var popupHeight = Math.Max(AccountProfilePanel.ActualHeight, double.IsNaN(AccountProfilePanel.Height) ? 240 : AccountProfilePanel.Height);

        // The popup's right edge lines up with the button's right edge, 12 pixels below it; for
        // example, a button right edge at 380 with a 280-wide popup gives left 100.
        var popupLeft = windowOrigin.X + buttonBounds.Right - popupWidth;
        var popupTop = windowOrigin.Y + buttonBounds.Bottom + 12;

        // The popup is clamped to a 12-pixel margin inside the window. The Max keeps the left
        // margin winning when the popup is wider than the window. For example, a window 400 wide
        // and a popup 280 wide give a range of 12 to 108.
        var maxLeft = Math.Max(windowOrigin.X + 12, windowOrigin.X + windowSize.Width - popupWidth - 12);
        popupLeft = Math.Min(Math.Max(popupLeft, windowOrigin.X + 12), maxLeft);

        // Vertical clamping mirrors the horizontal case. For example, a window 300 high and a
        // popup 240 high give a top range of 12 to 48, so a requested top of 60 becomes 48, even
        // if the popup then overlaps the button.
        var maxTop = Math.Max(windowOrigin.Y + 12, windowOrigin.Y + windowSize.Height - popupHeight - 12);
        popupTop = Math.Min(Math.Max(popupTop, windowOrigin.Y + 12), maxTop);

        AccountProfilePopup.HorizontalOffset = popupLeft;
        AccountProfilePopup.VerticalOffset = popupTop;
        AccountProfilePopup.IsOpen = true;
    }
}
