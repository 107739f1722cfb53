/*
 * Event handlers for the main window that route UI-level notifications into the window's existing
 * update routines. Size changes of the preview, login panel, overlay, main content and
 * pass-through layout recompute the pass-through regions, while bar and blur-host size changes
 * recompute the bar blur layout. Update, device and theme notifications that touch controls are
 * queued onto the window's dispatcher before they run. Closing the window disposes the display
 * highlight and clears the field, and activation changes keep a flag of whether the window is
 * active.
 */
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Concurrency = Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Melrilia.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Melrilia.Services;
using Foundation = Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Melrilia;

/// <summary>
/// WinUI 3 main window.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static readonly TimeSpan ViewerRefreshInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BrowserLaunchGuardTimeout = TimeSpan.FromSeconds(10);

    private void OnPreviewAreaSizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdatePassthroughRegions();

    private void OnLoginPanelSizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdatePassthroughRegions();

    private void OnWorkspaceOverlaySizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdatePassthroughRegions();

    private void OnMainContentSizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdatePassthroughRegions();

    private void OnBarBlurHostSizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateBarBlurLayout();

    private void OnBarSizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateBarBlurLayout();

    private void OnPassthroughLayoutChanged(object sender, SizeChangedEventArgs e) =>
        UpdatePassthroughRegions();

    private string LoadWindowFrameSetting()
    {
        // Settings are loaded before the frame is read, so each call returns the value from the
        // settings just loaded.
        _viewModel.Settings.Load();
        return _viewModel.Settings.WindowFrame;
    }

    private void SaveWindowFrameSetting(string frame)
    {
        // The frame is assigned before Save so the saved settings include the new value.
        _viewModel.Settings.WindowFrame = frame;
        _viewModel.Settings.Save();
    }

    // ----- Update-available strip -----
    private void OnUpdateReady(global::Melrilia.Services.UpdateReadyInfo info)
    {
        // The strip and button are controls, so the update is queued onto the window's dispatcher
        // rather than run on the caller's thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateBar.Severity = InfoBarSeverity.Informational;
            UpdateBar.Title = "Update available";
            UpdateBar.Message = $"Version {info.Version} is ready. Restart to update.";
            UpdateBar.IsOpen = true;
            _pendingNotesHtml = info.NotesHtml;
            // The What's New button shows only when the notes have visible text; null, empty or
            // whitespace-only notes collapse it.
            UpdateWhatsNewButton.Visibility = !string.IsNullOrWhiteSpace(info.NotesHtml)
                ? Visibility.Visible
                : Visibility.Collapsed;
        });
    }

    private void OnPreviewDevicesChanged(object? sender, EventArgs e)
    {
        // The steps run in order on the dispatcher. The device UI is refreshed first, then preview
        // surfaces are hidden when no camera is selected, then mini mode is updated. The desired
        // preview state is awaited last, after the selection has settled.
        DispatcherQueue.TryEnqueue(async () =>
        {
            UpdateDeviceUI();
            if (_viewModel.SelectedCam == null)
            {
                _cameraPreview?.HidePreviewSurfaces();
            }
            UpdateMiniMode();
            await ApplyDesiredPreviewStateAsync();
        });
    }

    private void OnAvailableCamsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        UpdateDeviceUI();

    private void OnAvailableMicsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        UpdateDeviceUI();

    private void OnAvailableSystemAudioChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        UpdateDeviceUI();

    private void OnHighlightThemePreferenceChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            // The highlight can be null after the window closes, because OnWindowClosed disposes
            // it and sets the field to null.
            if (_displayHighlight != null)
                _displayHighlight.DimNonSelected = _viewModel.Settings.DimAroundSelectedScreen;
        });

    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        _displayHighlight?.Dispose();
        _displayHighlight = null;
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any state other than Deactivated counts as active, so both code and pointer activation
        // set the flag true.
        _windowActive = args.WindowActivationState != WindowActivationState.Deactivated;
    }
}
