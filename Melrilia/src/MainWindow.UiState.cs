/*
 * Drives the main window's visible state from the recorder's state: which controls are shown or
 * enabled, error and warning banners, the countdown, key shortcuts and the camera preview's blur
 * layout. UpdateUIForState is the hub. It rewrites the controls for the given state, then queues
 * the passthrough-region and mini-mode updates on the dispatcher. Mini mode resizes the window
 * upward from a fixed bottom edge, and those resizes share _miniResizeGeneration,
 * _pendingHeightPhysical and _controlsHiddenBy, so a delayed resize from an earlier call gives way
 * to a newer one. The countdown runs in two steps: RunCountdownRequestedAsync posts 3, 2, 1 a
 * second apart, and FinishCountdownRequestedAsync clears the display and completes only after the
 * begin sound.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RecordKit.Recorders.Camera;
using RecordKit.Sources;
using Windows.Graphics;
using Windows.UI.Core;
using Melrilia.Core;
using Melrilia.Core.Models;
using Melrilia.Services;
using Melrilia.Services.DisplayHighlight;
using Melrilia.Views;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using VideoFrame = Windows.Media.VideoFrame;
using WinRT.Interop;

namespace Melrilia
{
    public sealed partial class MainWindow
    {
        #region UI State

        /// <summary>
        /// Most assignments below are written for every state rather than toggled, so calling this
        /// again with the same state gives the same result; a few steps (closing settings, hiding
        /// dialogs, the stall warning) act only on particular states.
        /// </summary>
        private void UpdateUIForState(RecordingState state)
        {
            // Selection may change before recording starts.
            if (state == RecordingState.Idle)
                ApplyWindowCaptureGate();

            DeviceButtons.Visibility = state == RecordingState.Idle ? Visibility.Visible : Visibility.Collapsed;
            RecordingControls.Visibility = state == RecordingState.Idle ? Visibility.Collapsed : Visibility.Visible;

            // Pause and restart stay disabled through Countdown and Starting, until frames are
            // actually being recorded.
            bool isStarting = state == RecordingState.Countdown || state == RecordingState.Starting;
            PauseButton.IsEnabled = !isStarting;
            RestartButton.IsEnabled = !isStarting;

            bool isRecordingState = state == RecordingState.Recording || state == RecordingState.Paused;
            RecordButton.IsRecording = state == RecordingState.Recording || state == RecordingState.Paused;
            RecordButton.IsPaused = state == RecordingState.Paused;

            UpdateStoryTargetUI(state);

            // The timer shows from the countdown through Paused; during Countdown and Starting it
            // is reset to 0:00 so it does not show a value it last held.
            bool showDurationText = state == RecordingState.Countdown
                || state == RecordingState.Starting
                || isRecordingState;
            DurationText.Visibility = showDurationText ? Visibility.Visible : Visibility.Collapsed;
            if (state == RecordingState.Countdown || state == RecordingState.Starting)
            {
                DurationText.Text = "0:00";
            }

            StatusText.Visibility = state == RecordingState.Idle ? Visibility.Collapsed : Visibility.Visible;

            // Display highlight
            // With the screen on, the countdown number is shown on the display overlay.
            bool isCountingDown = _viewModel.Settings.CountDownEnabled
                && (state == RecordingState.Countdown || state == RecordingState.Starting);
            // With the screen on, the number goes to the display-highlight overlay; otherwise the
            // in-window CountdownOverlay shows it. Example: countdown enabled, state Countdown,
            // screen off gives CountdownOverlay visible and IsCountingDown false.
            var screenOn = _viewModel.IsScreenOn;
            bool showCountdownNumberOverlay = isCountingDown && screenOn;
            CountdownOverlay.Visibility = (isCountingDown && !screenOn)
                ? Visibility.Visible : Visibility.Collapsed;

            if (_displayHighlight != null)
            {
                // The highlight is limited to the display holding the selected window, and only
                // while the number overlay is shown; otherwise the id is cleared to null.
                _displayHighlight.CountdownOnlyDisplayId = showCountdownNumberOverlay && _viewModel.SelectedWindow != null
                    ? _displayHighlight.FindDisplayForWindow(_viewModel.SelectedWindow.Handle)
                    : null;

                _displayHighlight.IsCountingDown = showCountdownNumberOverlay;
                if (!showCountdownNumberOverlay)
                {
                    // Clears any number left over so the overlay does not keep showing it once
                    // counting stops.
                    _displayHighlight.CountdownNumber = null;
                }
            }

            // Entering Countdown blanks both number displays; RunCountdownRequestedAsync fills
            // them in second by second.
            if (state == RecordingState.Countdown)
            {
                CountdownText.Text = "";

                if (_displayHighlight != null)
                {
                    _displayHighlight.CountdownNumber = null;
                }
            }


            // Pause state visual feedback
            bool isPaused = state == RecordingState.Paused;

            // Dim the timer while paused.
            DurationText.Foreground = isPaused
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)) // 0x99 = 60% alpha
                : new SolidColorBrush(Microsoft.UI.Colors.White);

            PausedDimOverlay.Visibility = isPaused ? Visibility.Visible : Visibility.Collapsed;


            PauseIconBox.Visibility = isPaused ? Visibility.Collapsed : Visibility.Visible;
            ResumeIconBox.Visibility = isPaused ? Visibility.Visible : Visibility.Collapsed;
            PauseText.Text = isPaused ? "Resume" : "Pause";
            UpdateStatusText();

            // The record button is disabled in Countdown, Starting and any other state that is not
            // Idle, Recording or Paused, so it cannot be pressed twice while starting.
            RecordButton.IsEnabled = state is RecordingState.Idle or RecordingState.Recording or RecordingState.Paused;


            // Hide the menu during recording
            var isIdle = state == RecordingState.Idle;
            MenuButton.Visibility = isIdle ? Visibility.Visible : Visibility.Collapsed;
            AppTitleText.Visibility = isIdle ? Visibility.Visible : Visibility.Collapsed;
            MenuButton.IsEnabled = state == RecordingState.Idle;

            // Close settings panel if recording started while settings are open
            if (state != RecordingState.Idle && SettingsPanel.Visibility == Visibility.Visible)
            {
                // Pending settings edits are saved before the panel collapses, then the main
                // content, caption buttons and settings UI are restored as if the panel had been
                // closed normally.
                SettingsPanel.SavePendingChanges();
                SettingsPanel.Visibility = Visibility.Collapsed;
                MainContent.Visibility = Visibility.Visible;
                CaptionButtons.SetButtonsVisible(true);
                UpdateSettingsUI();
            }

            if (state != RecordingState.Idle)
            {
                HideBrowserFallback();
                _startOverDialog?.Hide();
            }

            // The restart dialog only makes sense while a recording exists, so it is hidden in
            // every other state.
            if (state is not RecordingState.Recording
                and not RecordingState.Paused)
            {
                _restartRecordingDialog?.Hide();
            }

            // This warning appears only when the recorder fell back to Idle because of a stall in
            // mid-recording while adding a clip; the camera hint is added only when LastStall is
            // set.
            if (state == RecordingState.Idle
                && _recorder.IdleReason == IdleReason.StallMidRecording
                && _recorder.CurrentTarget is StoryTarget.AddClip)
            {
                ErrorInfoBar.Severity = InfoBarSeverity.Warning;
                ErrorInfoBar.Title = "";
                ErrorInfoBar.Message =
                    "Recording was interrupted, but your clip was saved. Record another clip to continue."
                    + (_recorder.LastStall != null ? " Try a different camera." : "");
                ErrorInfoBar.IsOpen = true;
            }

            // Device, quality, cursor and audio choices can be changed only while idle, so
            // settings cannot change under a running recording.
            var controlsEnabled = state == RecordingState.Idle;
            MicButton.IsEnabled = controlsEnabled;
            CamButton.IsEnabled = controlsEnabled;
            ScreenButton.IsEnabled = controlsEnabled;
            ScreenQualityButton.IsEnabled = controlsEnabled;
            CameraQualityButton.IsEnabled = controlsEnabled;
            CursorModeButton.IsEnabled = controlsEnabled;
            SystemAudioButton.IsEnabled = controlsEnabled;

            // Posted rather than called so they run after this method returns, with all the
            // visibility changes above already in place.
            DispatcherQueue.TryEnqueue(UpdatePassthroughRegions);
            DispatcherQueue.TryEnqueue(UpdateMiniMode);
        }

        // Mini mode: with no camera selected and nothing else open, the window shrinks
        // to the recording controls.
        private void UpdateMiniMode()
        {
            // Mini mode is evaluated only while the recording panel is showing; otherwise the
            // current size is left as is.
            if (RecordingPanel.Visibility != Visibility.Visible) return;

            // A non-null dialog field counts as an open dialog, so any open dialog or overlay
            // keeps the full-height window.
            bool mini = _viewModel.SelectedCam == null
                && SettingsPanel.Visibility != Visibility.Visible
                && WorkspaceSwitchOverlay.Visibility != Visibility.Visible
                && BrowserFallbackOverlay.Visibility != Visibility.Visible
                && ViewerOverlay.Visibility != Visibility.Visible
                && _startOverDialog == null
                && _restartRecordingDialog == null;

            ApplyMiniMode(mini);
        }

        private void ApplyMiniMode(bool mini)
        {
            if (_appWindow == null) return;

            // A minimised window is left alone.
            if (_minimized) return;

            // Each call takes a new generation; timers started by earlier calls compare against it
            // and skip their resize when a newer call has run.
            int generation = ++_miniResizeGeneration;

            // An earlier resize that has not yet been applied leaves its target here; it is taken
            // and cleared so the non-mini branch can use it as the real intended height.
            var pendingHeight = _pendingHeightPhysical;
            _pendingHeightPhysical = null;

            // Heights are kept in physical pixels; at scale 1.5 the slack is 30 pixels.
            double scale = Content?.XamlRoot?.RasterizationScale ?? 1.0;
            var pos = _appWindow.Position;
            var size = _appWindow.Size;
            // The bottom edge stays fixed, so the window grows and shrinks upward.
            int bottom = pos.Y + size.Height;
            int slack = (int)Math.Round(20 * scale);

            int targetHeight;
            if (mini)
            {
                // Example: controls 134 high give 44 + 134 + 8 = 186 logical, which is 279
                // physical at scale 1.5.
                targetHeight = (int)Math.Round(Math.Round(ComputeMiniContentHeightLogical()) * scale);
                // Remember the normal height so leaving mini mode can restore it.
                if (!_isMiniMode && size.Height > targetHeight + slack)
                    _normalHeightPhysical = size.Height;
                CameraPreview.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Leaving mini restores the saved normal height, or else the default; if the
                // window was not in mini mode, it uses a pending height from an interrupted
                // resize, or else the current height.
                targetHeight = !_isMiniMode ? pendingHeight ?? size.Height : _normalHeightPhysical ?? (int)Math.Round(DefaultHeightLogical * scale);
                CameraPreview.Visibility = Visibility.Visible;
            }

            _isMiniMode = mini;

            // In mini mode, WindowSizing.ShouldKeepMiniHeight decides with the slack; in normal
            // mode the resize is skipped only on an exact match, and a skipped restore drops the
            // saved normal height.
            bool ignore = mini
                ? WindowSizing.ShouldKeepMiniHeight(size.Height, targetHeight, slack)
                : targetHeight == size.Height;
            if (ignore && !mini)
                _normalHeightPhysical = null;

            int heightPhys = ignore ? size.Height : targetHeight;
            if (mini)
            {
                // Mini mode locks the height by setting min and max to the same logical value,
                // e.g. 279 / 1.5 = 186; normal mode puts back NormalMinHeight and a max of 0.
                _minWindowHeightLogical = _maxWindowHeightLogical = (int)Math.Round(heightPhys / scale);
            }
            else
            {
                _minWindowHeightLogical = WindowSizing.NormalMinHeight;
                _maxWindowHeightLogical = 0;
            }

            // Nothing left to do: the height already fits.
            if (ignore) return;

            // The top is set so the bottom edge stays put. Example: Y 500, height 600, bottom
            // 1100; a 279 target gives y 821 before clamping.
            var rect = ClampToWorkArea(pos.X, bottom - targetHeight, size.Width, targetHeight);

            // Shrinking: resize after a short delay.
            if (targetHeight < size.Height)
            {
                var shrinkTimer = DispatcherQueue.CreateTimer();
                shrinkTimer.Interval = TimeSpan.FromMilliseconds(32);
                shrinkTimer.IsRepeating = false;
                _pendingHeightPhysical = heightPhys;
                shrinkTimer.Tick += (t, _) =>
                {
                    t.Stop();
                    if (generation != _miniResizeGeneration) return;
                    _pendingHeightPhysical = null;
                    _appWindow.MoveAndResize(rect);
                    if (!mini) _normalHeightPhysical = null;
                };
                shrinkTimer.Start();
                return;
            }

            // Growing: hide the controls until the new size has been laid out.
            BottomControls.Opacity = 0;
            _controlsHiddenBy = generation;

            _pendingHeightPhysical = heightPhys;
            var backstop = DispatcherQueue.CreateTimer();
            backstop.Interval = TimeSpan.FromMilliseconds(32);
            backstop.IsRepeating = false;
            backstop.Tick += (t, _) =>
            {
                t.Stop();
                // A stale timer reveals the controls only if its own generation still holds them
                // hidden; if a newer call hid them, nothing happens.
                if (generation != _miniResizeGeneration)
                {
                    ShowBottomControlsIfHiddenBy(generation);
                    return;
                }
                _pendingHeightPhysical = null;
                // The reveal handler is hooked before MoveAndResize so the size change the resize
                // causes is not missed.
                RevealBottomControlsAfterResize(generation);
                _appWindow.MoveAndResize(rect);
                if (!mini) _normalHeightPhysical = null;
            };
            backstop.Start();
        }

        /// <summary>
        /// Reveals the controls on the root content's next SizeChanged, with a 250 ms timer as
        /// fallback; whichever fires first unhooks the other. If the content is not a
        /// FrameworkElement, the controls are shown at once.
        /// </summary>
        private void RevealBottomControlsAfterResize(int generation)
        {
            if (Content is not FrameworkElement rootContent)
            {
                ShowBottomControlsIfHiddenBy(generation);
                return;
            }

            var fallback = DispatcherQueue.CreateTimer();
            SizeChangedEventHandler? reveal = null;
            reveal = (_, _) =>
            {
                rootContent.SizeChanged -= reveal!;
                fallback.Stop();
                // Posted to the dispatcher so the controls appear after the new layout rather than
                // during the size change.
                DispatcherQueue.TryEnqueue(() => ShowBottomControlsIfHiddenBy(generation));
            };

            // Wait for the content size change before revealing.
            rootContent.SizeChanged += reveal;

            fallback.Interval = TimeSpan.FromMilliseconds(250);
            fallback.IsRepeating = false;
            fallback.Tick += (_, _) =>
            {
                rootContent.SizeChanged -= reveal!;
                ShowBottomControlsIfHiddenBy(generation);
            };
            fallback.Start();
        }

        private void ShowBottomControlsIfHiddenBy(int generation)
        {
            // Only the generation that hid the controls can reveal them; the reset to 0 stops a
            // later stale call from matching.
            if (_controlsHiddenBy != generation) return;
            _controlsHiddenBy = 0;
            BottomControls.Opacity = 1;
        }

        private double ComputeMiniContentHeightLogical()
        {
            double controlsH = BottomControls.ActualHeight;
            // ActualHeight is 0 before the first layout pass, so a fixed estimate stands in.
            if (controlsH <= 0) controlsH = 134; // first-frame fallback
            return 44 + controlsH + 8; // caption bar + controls + panel margins
        }

        // Keeps the rectangle inside the work area of the nearest display.
        private RectInt32 ClampToWorkArea(int x, int y, int w, int h)
        {
            // Clamps the right edge first, then the left, so a window wider than the work area
            // ends up aligned to its left edge; the bottom and top are clamped the same way.
            // Example: work area Y 0, height 1040; y 821 with h 279 gives 1100 > 1040, so y
            // becomes 761.
            var display = DisplayArea.GetFromWindowId(_appWindow!.Id, DisplayAreaFallback.Nearest);
            var workArea = display.WorkArea;

            if (x + w > workArea.X + workArea.Width) x = workArea.X + workArea.Width - w;
            if (x < workArea.X) x = workArea.X;
            if (y + h > workArea.Y + workArea.Height) y = workArea.Y + workArea.Height - h;
            if (y < workArea.Y) y = workArea.Y;

            return new RectInt32(x, y, w, h);
        }

        #endregion

        #region Error Info Bar

        private void ShowError(string message)
        {
            ErrorInfoBar.Severity = InfoBarSeverity.Error;
            ErrorInfoBar.Title = "Error";
            ErrorInfoBar.Message = message;
            ErrorInfoBar.IsClosable = true;
            ErrorInfoBar.IsOpen = true;
        }

        private void HideError()
        {
            ErrorInfoBar.IsOpen = false;
        }

        /// <summary>
        /// Shows a fixed encoder-failure message; the stall details are not put into the text.
        /// </summary>
        private void ShowStallError(StallEventArgs stall)
        {
            ErrorInfoBar.Severity = InfoBarSeverity.Error;
            ErrorInfoBar.Title = "Camera recording failed";
            ErrorInfoBar.IsClosable = true;
            ErrorInfoBar.Message = "The video encoder stopped unexpectedly. Try a different camera.";
            ErrorInfoBar.IsOpen = true;
        }

        #endregion

        #region Countdown Sound

        /// <summary>
        /// A tick plays only when countdown sound is enabled and a sound player exists; a value of
        /// zero or less plays nothing.
        /// </summary>
        private void PlayCountdownSound(int second)
        {
            if (!_viewModel.Settings.CountdownSound || _countdownSounds == null) return;

            if (second > 0)
                _countdownSounds.PlayTick();
        }

        /// <summary>
        /// Posts 3, 2 and 1 one second apart, about three seconds in all; each number is copied so
        /// the queued lambda sees its own value. A cancelled token ends the loop with
        /// OperationCanceledException from either the check or the delay.
        /// </summary>
        private async Task RunCountdownRequestedAsync(CancellationToken token)
        {
            var second = 3;
            while (second > 0)
            {
                token.ThrowIfCancellationRequested();
                var capturedSecond = second;
                DispatcherQueue.TryEnqueue(() =>
                {
                    CountdownText.Text = capturedSecond.ToString();
                    // The display overlay number is set only while the highlight is counting down,
                    // which matches the screen-on case set up in UpdateUIForState.
                    if (_displayHighlight is { IsCountingDown: true } displayHighlight)
                    {
                        displayHighlight.CountdownNumber = capturedSecond;
                    }

                    PlayCountdownSound(capturedSecond);
                    AnimateCountdownTick();
                });

                await Task.Delay(1000, token);
                second--;
            }
        }

        // Each number starts at 1.06× and settles back to 1.0, with a gentle opacity
        // pulse on the numeral alone. Fires once per tick ("3","2","1").
        private void AnimateCountdownTick()
        {
            // One storyboard per tick scales the CountdownScale transform from 1.06 to 1.0 over
            // 240 ms and fades CountdownNumberHost from 0.55 to 1.0 over 150 ms.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var storyboard = new Storyboard();

            foreach (var prop in new[] { "ScaleX", "ScaleY" })
            {
                var scale = new DoubleAnimation
                {
                    From = 1.06,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(240),
                    EasingFunction = ease
                };
                Storyboard.SetTarget(scale, CountdownScale);
                Storyboard.SetTargetProperty(scale, prop);
                storyboard.Children.Add(scale);
            }

            var opacity = new DoubleAnimation
            {
                From = 0.55,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = ease
            };
            Storyboard.SetTarget(opacity, CountdownNumberHost);
            Storyboard.SetTargetProperty(opacity, "Opacity");
            storyboard.Children.Add(opacity);

            storyboard.Begin();
        }

        /// <summary>
        /// The returned task finishes only after the UI is cleared and the begin sound has played.
        /// The finally block completes it even on failure, and it completes at once if the work
        /// could not be queued, so the caller never waits indefinitely.
        /// </summary>
        private Task FinishCountdownRequestedAsync()
        {
            var tcs = new TaskCompletionSource();
            var uiEnqueued = DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    CountdownText.Text = string.Empty;
                    CountdownOverlay.Visibility = Visibility.Collapsed;
                    if (_displayHighlight is { } displayHighlight)
                    {
                        displayHighlight.CountdownNumber = null;
                        displayHighlight.IsCountingDown = false;
                    }

                    // Play the begin cue and wait for it before the task completes.
                    if (_viewModel.Settings.CountdownSound && _countdownSounds != null)
                        await _countdownSounds.PlayBeginAndWaitAsync(100);
                }
                catch
                {
                    // Fall through to the TCS so recording can never wait forever on a UI/audio failure.
                }
                finally
                {
                    tcs.TrySetResult();
                }
            });

            if (!uiEnqueued)
                tcs.TrySetResult();

            return tcs.Task;
        }

        #endregion

        #region Window Keyboard Handler

        /// <summary>
        /// The handler is async void, so each e.Handled is set before any await; after an await the
        /// routed event has already finished processing.
        /// </summary>
        private async void OnWindowKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // While the browser fallback overlay is open it takes every key: Escape closes it, and
            // no other shortcut runs.
            if (BrowserFallbackOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == VirtualKey.Escape)
                {
                    e.Handled = true;
                    HideBrowserFallback();
                }
                return;
            }

            if (e.Key == VirtualKey.Escape)
            {
                // Escape cancels only during Starting or Countdown; it does nothing to a recording
                // in progress.
                if (_recorder.State == RecordingState.Starting || _recorder.State == RecordingState.Countdown)
                {
                    e.Handled = true;
                    await _recorder.CancelRecordingAsync();
                }
            }

            if (e.Key == VirtualKey.Escape && SettingsPanel.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                // Escape first steps back within settings sub-pages; only when there is nothing to
                // go back to does it close the panel.
                if (!SettingsPanel.TryGoBack())
                    SettingsPanel_BackRequested(this, EventArgs.Empty);
            }

            // Ctrl+, (comma) — open settings
            if ((int)e.Key == 188 // VK_OEM_COMMA
                && InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                    .HasFlag(CoreVirtualKeyStates.Down)
                && _recorder.State == RecordingState.Idle
                && RecordingPanel.Visibility == Visibility.Visible
                && SettingsPanel.Visibility != Visibility.Visible)
            {
                e.Handled = true;
                SettingsMenuItem_Click(this, e);
            }
        }

        #endregion

        #region Screen Blur Overlay


        // Pass the preview and bar sizes to the camera preview for the bar blur.
        private void UpdateBarBlurLayout()
        {
            // Without a camera preview there is nothing to lay out; sizes are passed in DIPs
            // together with the scale so the preview can convert them.
            if (_cameraPreview == null) return;
            _cameraPreview.UpdateBarBlurLayout(
                PreviewArea.ActualWidth,
                PreviewArea.ActualHeight,
                BarBlurPanel.ActualWidth,
                BarBlurPanel.ActualHeight,
                GetDpiScale());
        }

        // XamlRoot.RasterizationScale is the per-monitor scale the XAML content is
        // rendered at — the right value to convert DIPs to physical pixels.
        private double GetDpiScale()
        {
            // Reading the XAML scale can fail before content is ready; the fallback divides the
            // window's DPI by 96, e.g. 144 / 96 = 1.5.
            try
            {
                var rootScale = Content?.XamlRoot?.RasterizationScale;
                if (rootScale is double s)
                    return s;
            }
            catch { }
            // Fallback: still report the host HWND scale (e.g. if XamlRoot not ready).
            return GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        }

        #endregion
    }
}
