/*
 * Handles the main window's menu, device, recording and warning events for a screen and camera
 * recorder. Button and menu handlers change the view model or call the recorder, then refresh the
 * device UI. Recorder events can arrive off the UI thread, so their handlers update UI through
 * DispatcherQueue.TryEnqueue. One error InfoBar is shared by the no-sound, mic-degraded,
 * camera-stopped, performance and error messages, so a later message replaces an earlier one. The
 * camera-stopped warning can save the banner it replaced and put it back later. Per-recording
 * flags such as _everDetectedMicSound and _cameraStoppedNotified are reset when the recorder moves
 * into Recording from Starting or Countdown.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RecordKit.Recorders.Camera;
using RecordKit.Sources;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using Melrilia.Core.Recording;
using Melrilia.Core.Services;
using Melrilia.Services;

namespace Melrilia;

public sealed partial class MainWindow : Window
{
    private async void HelpCenterMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await OpenInBrowserAsync("https://www.melrilia.example/help");
    }

    private async void ProductFeedbackMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await OpenInBrowserAsync("https://feedback.melrilia.example/features-and-improvements-request");
    }

    private void ShowLogsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenLogsFolder();
    }

    private void OpenLogsFolder()
    {
        try
        {
            // The directory is created before Explorer is launched, so the first open works even
            // when nothing has been logged yet. A system snapshot is written into the folder
            // before it opens.
            var logPath = AppFlavor.LogsDirectory;
            Directory.CreateDirectory(logPath);
            SystemInfo.LogSnapshot(_logger, logPath);
            // Only the Process object is disposed here; Explorer keeps running. Any failure in
            // these steps, including a failed launch, is logged and swallowed rather than thrown
            // to the click handler.
            Process.Start("explorer.exe", logPath)?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open the logs folder");
        }
    }

    private void PopulateWorkspaceMenu()
    {
        var orgs = _authService?.Orgs;
        // The workspace submenu is shown only when there are at least two orgs; with a null list
        // or a single org it is collapsed and left unbuilt.
        if (orgs is null || orgs.Length <= 1)
        {
            SwitchWorkspaceMenuItem.Visibility = Visibility.Collapsed;
            return;
        }

        // Items are cleared first so calling this again rebuilds the list instead of adding
        // duplicates.
        SwitchWorkspaceMenuItem.Items.Clear();
        var currentOrgId = _authService?.CurrentUser?.OrgId;
        foreach (var org in orgs)
        {
            var item = new MenuFlyoutItem { Text = org.DisplayName };
            // Only the org whose Id equals the current user's OrgId gets an icon; with no current
            // user, no item is marked.
            if (org.Id == currentOrgId)
            {
                item.Icon = new FontIcon { Glyph = "\uE73E" };
            }
            var orgId = org.Id;
            item.Click += async (_, _) =>
            {
                // A click while a browser launch is already running does nothing, so repeated
                // clicks cannot start overlapping switches.
                if (BrowserLaunchInFlight)
                {
                    return;
                }

                // The overlay is shown before the browser launch is awaited, and UpdateMiniMode is
                // called after every change to it.
                WorkspaceSwitchOverlay.Visibility = Visibility.Visible;
                UpdateMiniMode();

                if (_authService is not null)
                {
                    await LaunchBrowserAsync(
                        () => _authService.SwitchWorkspaceAsync(orgId),
                        _authService.GetSwitchWorkspaceUrl(orgId));
                }
            };
            SwitchWorkspaceMenuItem.Items.Add(item);
        }

        SwitchWorkspaceMenuItem.Visibility = Visibility.Visible;
    }

    private void CancelWorkspaceSwitch_Click(object sender, RoutedEventArgs e)
    {
        // This only hides the overlay and refreshes mini mode; it does not touch any launch
        // already in progress.
        WorkspaceSwitchOverlay.Visibility = Visibility.Collapsed;
        UpdateMiniMode();
    }

    private void MicToggle_Click(SplitButton sender, SplitButtonClickEventArgs args)
    {
        _viewModel.ToggleMicrophone();
        UpdateDeviceUI();
    }

    private void MicDeviceItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is RKMicrophone mic)
        {
            _viewModel.SelectMicrophone(mic);
            UpdateDeviceUI();
        }
    }

    private void CamToggle_Click(SplitButton sender, SplitButtonClickEventArgs args)
    {
        _viewModel.ToggleCamera();
        UpdateDeviceUI();
    }

    private async void CamDeviceItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is RKCamera cam)
        {
            // An active preview is stopped before the selection changes, so the old camera is
            // released before the new one is opened.
            if (_cameraPreview?.IsPreviewActive == true)
            {
                await _cameraPreview.StopPreviewAsync();
            }
            _viewModel.SelectCamera(cam);
            UpdateDeviceUI();
            await _cameraPreview.StartPreviewAsync(cam, "CamDeviceItem_Click");
        }
    }

    private void ScreenToggle_Click(SplitButton sender, SplitButtonClickEventArgs args)
    {
        _viewModel.ToggleScreen();
        UpdateDeviceUI();
    }

    private void DisplayDeviceItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is RKDisplay display)
        {
            _viewModel.SelectDisplay(display);
            UpdateDeviceUI();
        }
    }

    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        // Recording or Paused stops the recording and Idle starts one; clicks in any other state,
        // such as Countdown or Saving, are ignored.
        if (_recorder.State == RecordingState.Recording || _recorder.State == RecordingState.Paused)
        {
            await _recorder.StopRecordingAsync();
        }
        else if (_recorder.State == RecordingState.Idle)
        {
            await StartRecordingAsync();
        }
    }

    private async Task StartRecordingAsync()
    {
        // Each early return below leaves the recorder untouched. Only the closed-window and
        // no-source checks show an error.
        if (_isOnboarding)
        {
            _logger.LogInformation("Start ignored: keystrokes onboarding is showing");
            return;
        }

        if (await RefuseStartForViewerAsync())
        {
            return;
        }

        HideError();

        // After a closed-window fallback, the first press only acknowledges the fallback and
        // explains it. The next press reaches the checks below and records the screen.
        if (_viewModel.DeviceSelection.FellBackFromClosedWindow)
        {
            _viewModel.DeviceSelection.AcknowledgeClosedWindowFallback();
            ShowError("The window you were recording was closed — the screen is selected now. Press record again to record the screen.");
            return;
        }

        if (!_viewModel.IsScreenOn && _viewModel.SelectedCam == null)
        {
            ShowError("Please select a Screen or Camera to record");
            return;
        }

        // Settings are built before the preview is released, so they reflect the selection the
        // user saw.
        var recordingSettings = _viewModel.BuildRecordingSettings();

        // Release camera preview so the recorder can use the camera exclusively
        if (_cameraPreview != null)
        {
            await _cameraPreview.ReleaseForRecordingAsync();
        }

        // Remember whether the preview is still live and stamp the auth session
        // the recording starts in.
        _previewWasShared = _cameraPreview?.IsPreviewActive ?? false;
        if (_recorder.State == RecordingState.Idle && _authService != null)
        {
            // The session stamp is taken only from Idle and only when an auth service exists. It
            // is written with Volatile.Write so a read on another thread sees the new value.
            Volatile.Write(ref _startSessionGeneration, _authService.SessionGeneration);
        }

        await _recorder.StartRecordingAsync(recordingSettings);
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_recorder.State == RecordingState.Paused)
        {
            _recorder.ResumeRecording();
        }
        else
        {
            _recorder.PauseRecording();
        }
    }

    private async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        await _recorder.CancelRecordingAsync();
    }

    private async void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        await RestartRecordingAsync();
    }

    private async Task RestartRecordingAsync()
    {
        // _restartingRecording blocks a second restart while the confirmation dialog is open.
        // Restart only applies to a running or paused recording.
        if (_restartingRecording ||
            _recorder.State is not (RecordingState.Recording or RecordingState.Paused))
        {
            return;
        }

        // This reference is kept only to check identity after the dialog; the new recording is
        // built from the view model's current settings by StartRecordingAsync.
        var recordingSettings = _recorder.CurrentSettings;
        _restartingRecording = true;

        try
        {
            var confirmed = await ConfirmRestartRecordingAsync();

            // While the dialog was open, the recording may have stopped or been replaced by a new
            // one with different settings. In those cases nothing is canceled.
            if (!confirmed ||
                _recorder.State is not (RecordingState.Recording or RecordingState.Paused) ||
                !ReferenceEquals(_recorder.CurrentSettings, recordingSettings))
            {
                return;
            }

            await _recorder.CancelRecordingAsync();

            // A new start happens only if cancellation actually returned the recorder to Idle with
            // the Canceled reason.
            if (_recorder.State == RecordingState.Idle && _recorder.IdleReason == IdleReason.Canceled)
            {
                await StartRecordingAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart recording");
            ShowError("Could not restart recording. Please try again.");
        }
        finally
        {
            // The guard is cleared on every path, including an early return or an exception, so
            // later restarts are not blocked.
            _restartingRecording = false;
        }
    }

    private void OnRecordingCompleted(object? sender, RecordingCompletedEventArgs e)
    {
        var url = e.OpenUrl;
        if (url is null)
        {
            return;
        }

        // Opening the browser and touching the window are queued onto the UI thread because this
        // event may be raised elsewhere.
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (await ExternalBrowser.TryOpenAsync(url, _logger))
            {
                // Minimizing happens only in multi-clip mode and only when the recorder is still
                // Idle after a completed recording. A recording started in the meantime keeps the
                // window up.
                if (_multiClipEnabled && _recorder.State == RecordingState.Idle && _recorder.IdleReason == IdleReason.Completed)
                {
                    MinimizeForBrowser();
                }
            }
            else
            {
                ShowFromTray();
                // If the browser could not be opened, the window is brought back from the tray and
                // the link is shown for manual copying.
                ShowBrowserFallback(url, "Your recording is ready. Copy this link and paste it into your browser to open it.");
            }
        });
    }

    private void OnStoryTargetChanged(object? sender, StoryTarget target)
    {
        DispatcherQueue.TryEnqueue(() => UpdateStoryTargetUI(_recorder.State));
    }

    // Drives the record button's plus icon, the clip status pill and the preview
    // affordances off the recorder's current story target.
    private void UpdateStoryTargetUI(RecordingState state)
    {
        var target = _recorder.CurrentTarget;
        // canPreview comes from the quick-mode setting, resolved against whether multi-clip is
        // enabled.
        var canPreview = _viewModel.Settings.ResolveQuickMode(_multiClipEnabled);

        RecordButton.ShowPlusIcon = StoryTargetPresentation.ShowsPlusIcon(state, target);

        var pillText = StoryTargetPresentation.PillText(target);
        // The pill needs three things: multi-clip enabled, the presentation rules allowing it for
        // this state and target, and non-null text. A null text gives an empty label and a
        // collapsed pill.
        var showPill = _multiClipEnabled && StoryTargetPresentation.IsPillShown(state, target) && pillText != null;
        ClipStatusText.Text = pillText ?? "";
        ToolTipService.SetToolTip(ClipStatusPill, pillText);
        ClipStatusPill.Visibility = showPill ? Visibility.Visible : Visibility.Collapsed;
        PreviewClipsMenuItem.Visibility = StoryTargetPresentation.PillOffersPreview(target)
            ? Visibility.Visible
            : Visibility.Collapsed;

        var (showPreviewButton, previewEnabled) = StoryTargetPresentation.PreviewButton(state, canPreview, target);

        PreviewButton.Visibility = showPreviewButton ? Visibility.Visible : Visibility.Collapsed;
        PreviewButton.IsEnabled = previewEnabled;

        if (_trayIcon != null)
        {
            _trayIcon.PreviewVideoVisible = _multiClipEnabled;
            // Item2 of the Preview tuple is the enabled flag, the same value TryPreviewAsync
            // checks before asking the recorder for a URL.
            _trayIcon.PreviewVideoEnabled = StoryTargetPresentation.Preview(state, target).Item2;
        }

        // Passthrough regions are recomputed in a later dispatcher pass, after the visibility
        // changes above.
        DispatcherQueue.TryEnqueue(UpdatePassthroughRegions);
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        await TryPreviewAsync();
    }

    // Nothing to preview at all only beeps.
    private async Task TryPreviewAsync()
    {
        // The URL stays null when multi-clip is off, when previewing is not enabled for the
        // current state and target, or when the recorder returns no URL.
        var url = _multiClipEnabled && StoryTargetPresentation.Preview(_recorder.State, _recorder.CurrentTarget).Item2
            ? _recorder.Preview()
            : null;

        if (url == null)
        {
            MessageBeep(0);
            return;
        }

        if (await ExternalBrowser.TryOpenAsync(url, _logger))
        {
            MinimizeForBrowser();
        }
        else
        {
            ShowFromTray();
            ShowBrowserFallback(url, "Copy this link and paste it into your browser to preview your video.");
        }
    }

    private void OnRecorderStateChanged(object? sender, RecordingState state)
    {
        // isRecording is true for Starting, Countdown, Recording and Paused, and false for Idle,
        // Stopping and Saving.
        var isRecording = state is not (RecordingState.Idle or RecordingState.Stopping or RecordingState.Saving);

        DispatcherQueue.TryEnqueue(() =>
        {
            if (_displayHighlight != null)
                _displayHighlight.IsRecording = isRecording;

            UpdateViewerUI();
        });

        if (state == RecordingState.Countdown)
        {
            // Resetting to 0 lets the first countdown second play its sound, even if it matches
            // the last second of an earlier countdown.
            _lastCountdownSecond = 0;
        }

        // The per-recording flags are reset only on entry from Starting or Countdown. Resuming
        // from Paused keeps them, so warnings already shown are not repeated.
        if (state == RecordingState.Recording && _previousState is RecordingState.Starting or RecordingState.Countdown)
        {
            _recordingStartedAt = DateTime.UtcNow;
            _everDetectedMicSound = false;
            _noSoundWarningShown = false;
            _micDegradedWarningShown = false;
            _cameraStoppedNotified = false;
            _cameraWarningCovered = null;
        }

        // _previousState is updated right away, not in the queued work, so the next event compares
        // against this state.
        _previousState = state;

        DispatcherQueue.TryEnqueue(async () =>
        {
            UpdateUIForState(state);
            UpdateTrayStatus();

            if (_recorder.CameraStopped && state is RecordingState.Recording or RecordingState.Paused)
            {
                ShowCameraStoppedWarning();
            }

            var selectedCam = _viewModel.SelectedCam;
            // When recording begins with a camera selected and no live preview, the preview shows
            // the recorder's own camera frames instead of reopening the device.
            if (state == RecordingState.Recording && selectedCam != null && _cameraPreview != null && !_cameraPreview.IsPreviewActive)
            {
                if (_recorder.RecorderCameraFrameSource is { } recorderCamSource)
                {
                    await _cameraPreview.StartRecorderPreviewAsync(recorderCamSource);
                }
            }
            else if (state == RecordingState.Stopping && _cameraPreview != null && !_previewWasShared)
            {
                await _cameraPreview.StopRecorderPreviewAsync();
            }
            else if (state == RecordingState.Idle)
            {
                // On Idle, the preview is put back to whatever the current selection wants.
                await ApplyDesiredPreviewStateAsync();
            }
        });
    }

    private void OnRecorderPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(IRecorder.RecordingDuration):
                    var dur = _recorder.RecordingDuration;
                    // Minutes are not wrapped into hours. For example, 125 seconds shows as "2:05"
                    // and 65 minutes as "65:00".
                    DurationText.Text = $"{(int)dur.TotalMinutes}:{dur.Seconds:D2}";
                    break;

                case nameof(IRecorder.CountdownSeconds):
                    var cd = _recorder.CountdownSeconds;
                    CountdownText.Text = cd.ToString();

                    if (_displayHighlight is not null && _displayHighlight.IsCountingDown)
                        _displayHighlight.CountdownNumber = cd > 0 ? cd : null;

                    // The sound plays once for each new positive second. Repeated notifications of
                    // the same value and the final 0 stay silent.
                    if (cd != _lastCountdownSecond && cd > 0)
                    {
                        _lastCountdownSecond = cd;
                        PlayCountdownSound(cd);
                    }
                    break;

                case nameof(IRecorder.ErrorMessage):
                    if (!string.IsNullOrEmpty(_recorder.ErrorMessage))
                    {
                        // When the recorder reports a stall, the stall view is shown instead of
                        // the raw error text.
                        if (_recorder.LastStall is { } stall)
                        {
                            ShowStallError(stall);
                        }
                        else
                        {
                            ShowError(_recorder.ErrorMessage);
                        }
                    }
                    break;

                case nameof(IRecorder.CameraDegraded):
                    UpdateStatusText();
                    break;

                case nameof(IRecorder.CameraStopped):
                    UpdateStatusText();
                    if (_recorder.CameraStopped && _recorder.State is RecordingState.Recording or RecordingState.Paused)
                    {
                        ShowCameraStoppedWarning();
                    }
                    else
                    {
                        ClearCameraStoppedWarning();
                    }
                    break;

                case nameof(IRecorder.MicDegraded):
                    UpdateStatusText();
                    // The mic-degraded banner is shown at most once per recording.
                    // UpdateStatusText still reflects every change.
                    if (_recorder.MicDegraded && !_micDegradedWarningShown &&
                        _recorder.State is RecordingState.Recording or RecordingState.Paused)
                    {
                        _micDegradedWarningShown = true;
                        ShowMicDegradedWarning();
                    }
                    break;

                case nameof(IRecorder.PerformanceWarning):
                    if (!string.IsNullOrEmpty(_recorder.PerformanceWarning))
                    {
                        ShowPerformanceWarning(_recorder.PerformanceWarning);
                    }
                    break;
            }
        });
    }

    private void OnAudioLevelChanged(object? sender, double level)
    {
        // The first positive level marks the mic as working and closes a no-sound warning that is
        // already showing.
        if (level > 0 && !_everDetectedMicSound)
        {
            _everDetectedMicSound = true;
            if (_noSoundWarningShown)
                DispatcherQueue.TryEnqueue(HideNoSoundWarning);
        }

        // The warning needs a live recording, not paused, with a selected mic, and no sound for at
        // least 5 seconds. For example, at 4.9 s nothing happens and at 5.0 s it is shown once.
        if (_recorder.State == RecordingState.Recording &&
            _viewModel.SelectedMic != null &&
            !_suppressNoSoundWarning &&
            !_noSoundWarningShown &&
            !_everDetectedMicSound &&
            (DateTime.UtcNow - _recordingStartedAt).TotalSeconds >= 5)
        {
            // The flag is set before the UI work is queued, so another level event arriving first
            // cannot queue a second warning.
            _noSoundWarningShown = true;
            DispatcherQueue.TryEnqueue(ShowNoSoundWarning);
        }
    }

    private void ShowNoSoundWarning()
    {
        ErrorInfoBar.Severity = InfoBarSeverity.Warning;
        ErrorInfoBar.Title = "No sound detected";
        ErrorInfoBar.Message = "Check that the right microphone is selected.";
        ErrorInfoBar.IsOpen = true;
        NotifyIfWindowInactive("No sound detected", "Check that the right microphone is selected.");
    }

    private void HideNoSoundWarning()
    {
        // The title check keeps this from closing a different banner that has since replaced the
        // no-sound warning.
        if (ErrorInfoBar.IsOpen && ErrorInfoBar.Title == "No sound detected")
            ErrorInfoBar.IsOpen = false;
    }

    private void ShowCameraStoppedWarning()
    {
        // Only save what the warning would overwrite.
        if (ErrorInfoBar.IsOpen && ErrorInfoBar.Title != CameraStoppedWarningTitle)
        {
            // If the camera warning is already showing, the earlier saved banner is kept rather
            // than replaced by the camera warning itself.
            _cameraWarningCovered = (ErrorInfoBar.Title, ErrorInfoBar.Message ?? string.Empty, ErrorInfoBar.Severity);
        }

        ErrorInfoBar.Severity = InfoBarSeverity.Warning;
        ErrorInfoBar.Title = CameraStoppedWarningTitle;
        var message = $"Your camera stopped sending video, so the camera track is frozen. {DescribeSurvivingTracks()}";
        ErrorInfoBar.Message = message;
        ErrorInfoBar.IsOpen = true;

        // The banner text refreshes on every call, but the tray notification is sent only once
        // until ClearCameraStoppedWarning or a new recording resets the flag.
        if (!_cameraStoppedNotified)
        {
            _cameraStoppedNotified = true;
            NotifyIfWindowInactive(CameraStoppedWarningTitle, message);
        }
    }

    // Which of the other tracks are still being recorded now that the camera is gone.
    private string DescribeSurvivingTracks()
    {
        // Without current settings, the tracks cannot be described, so a generic message is
        // returned.
        var settings = _recorder.CurrentSettings;
        if (settings is null)
        {
            return "Your other tracks are unaffected.";
        }

        var hasScreen = settings.CaptureSource is not null;
        // Audio counts as recording when either a microphone id is set or CapturesAudio is true.
        var hasAudio = settings.MicrophoneId is not null || settings.CapturesAudio;
        return (hasScreen, hasAudio) switch
        {
            (true, true) => "Screen and audio are still recording.",
            (true, false) => "Your screen is still recording.",
            (false, true) => "Audio is still recording.",
            _ => "Nothing else is being recorded — stop and start again once the camera is working."
        };
    }

    // Only clear the banner the camera warning raised, and put back the warning it
    // covered if that one still applies.
    private void ClearCameraStoppedWarning()
    {
        _cameraStoppedNotified = false;

        // If the banner no longer shows the camera warning, something else has replaced it. The
        // saved banner is then dropped and the current one is left alone.
        if (!ErrorInfoBar.IsOpen || ErrorInfoBar.Title != CameraStoppedWarningTitle)
        {
            _cameraWarningCovered = null;
            return;
        }

        var covered = _cameraWarningCovered;
        _cameraWarningCovered = null;

        // The saved banner is restored only if it still applies; otherwise the banner is simply
        // closed.
        if (covered is { } warning && IsWarningStillRelevant(warning.Title))
        {
            ErrorInfoBar.Severity = warning.Severity;
            ErrorInfoBar.Title = warning.Title;
            ErrorInfoBar.Message = warning.Message;
            ErrorInfoBar.IsOpen = true;
        }
        else
        {
            ErrorInfoBar.IsOpen = false;
        }
    }

    // Whether a covered warning still describes the current state.
    private bool IsWarningStillRelevant(string title) => title switch
    {
        MicDegradedWarningTitle => _recorder.MicDegraded,
        "No sound detected" => !_everDetectedMicSound,
        _ => true
    };

    private void ShowMicDegradedWarning()
    {
        ErrorInfoBar.Severity = InfoBarSeverity.Warning;
        ErrorInfoBar.Title = MicDegradedWarningTitle;
        ErrorInfoBar.Message = "Try a different microphone, or turn off audio enhancements.";
        ErrorInfoBar.IsOpen = true;
        NotifyIfWindowInactive(MicDegradedWarningTitle, "Try a different microphone, or turn off audio enhancements.");
    }

    private void NotifyIfWindowInactive(string title, string message)
    {
        // A user already looking at the window knows; a minimized one doesn't.
        if (_windowActive)
        {
            return;
        }

        // A null feature-flag service counts as disabled, so no tray warning is sent.
        if (!(_featureFlags?.RecordingInputStallWarningEnabled ?? false))
        {
            return;
        }

        _trayIcon?.ShowWarning(title, message);
    }

    private void ShowPerformanceWarning(string message)
    {
        ErrorInfoBar.Severity = InfoBarSeverity.Warning;
        ErrorInfoBar.Title = "Recording may strain your graphics hardware";
        ErrorInfoBar.Message = message;
        ErrorInfoBar.IsOpen = true;
    }

    private void UpdateStatusText()
    {
        // While recording or paused, device problems take priority over the state text: mic
        // degraded first, then camera stopped, then camera degraded.
        if (_recorder.State is RecordingState.Recording or RecordingState.Paused)
        {
            if (_recorder.MicDegraded)
            {
                StatusText.Text = "Microphone losing audio";
                return;
            }
            if (_recorder.CameraStopped)
            {
                StatusText.Text = CameraStoppedWarningTitle;
                return;
            }
            if (_recorder.CameraDegraded)
            {
                StatusText.Text = "Camera paused";
                return;
            }
        }

        // Countdown and Recording leave the text blank; any state not listed shows "Ready".
        StatusText.Text = _recorder.State switch
        {
            RecordingState.Idle => "Ready",
            RecordingState.Starting => "Starting...",
            RecordingState.Countdown => "",
            RecordingState.Recording => "",
            RecordingState.Paused => "Paused",
            RecordingState.Stopping => "Stopping...",
            RecordingState.Saving => "Saving...",
            _ => "Ready"
        };
    }
}
