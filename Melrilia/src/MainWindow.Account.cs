/*
 * Wires the account menu, sign-in and sign-up buttons to browser pages, asks before a recording
 * restart, routes deep links, runs first-activation startup, and shows the release-notes window.
 * The restart dialog and the release-notes window are tracked in fields, so only one of each is
 * open at a time. On first activation the saved session is restored before any pending deep link
 * is handled, and the signed-in state is checked only after both steps.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using Melrilia.Core.Services;
using Melrilia.Services;
using Windows.Graphics;
using Windows.UI;
using Uri = System.Uri;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Win32;
using Composition = Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Hosting;
using Velopack.Sources;
using Microsoft.UI.Xaml.Documents;

namespace Melrilia;

public sealed partial class MainWindow : Window
{
    #region Account Links

    private async void AccountMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var rootUrl = ((Microsoft.UI.Xaml.Application.Current as App)?.Services.GetService<MelriliaConfig>())?.RootUrl
            ?? "https://www.melrilia.example";
        await OpenInBrowserAsync(rootUrl + "/account");
    }

    private async void LiveChatMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var rootUrl = ((Microsoft.UI.Xaml.Application.Current as App)?.Services.GetService<MelriliaConfig>())?.RootUrl
            ?? "https://www.melrilia.example";
        // The query is a bare flag with no value: root plus "/videos?livechat".
        await OpenInBrowserAsync(rootUrl + "/videos?livechat");
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        // Copying the field to a local means the null check and both uses refer to the same
        // instance.
        var authService = _authService;
        if (authService == null) return;
        // The service's open method and its URL are both passed to LaunchBrowserAsync.
        await LaunchBrowserAsync(authService.OpenLoginPageAsync, authService.LoginUrl);
    }

    private async void SignUpButton_Click(object sender, RoutedEventArgs e)
    {
        var authService = _authService;
        if (authService == null) return;
        await LaunchBrowserAsync(authService.OpenSignupPageAsync, authService.SignupUrl);
    }

    #endregion

    #region Restart Recording

    /// <summary>
    /// Asks before the current clip is thrown away and a new recording starts.
    /// Returns true when the restart should go ahead.
    /// </summary>
    private async Task<bool> ConfirmRestartRecordingAsync()
    {
        // With the setting on, no dialog is shown and the restart goes ahead.
        if (_viewModel.Settings.SuppressRestartRecordingConfirmation) return true;
        // Returns false when there is no XamlRoot to host the dialog or another dialog is already
        // open, because WinUI allows only one ContentDialog to be open at a time.
        if (Content?.XamlRoot == null || _startOverDialog != null || _restartRecordingDialog != null) return false;

        var dontAskAgain = new CheckBox { Content = "Don't ask again" };
        var panel = new StackPanel { Spacing = MiniGap };
        panel.Children.Add(new TextBlock
        {
            Text = "This clip will be deleted and a new recording will start.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(dontAskAgain);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["DefaultContentDialogStyle"] as Style,
            RequestedTheme = ElementTheme.Dark,
            Title = "Restart recording?",
            Content = panel,
            PrimaryButtonText = "Restart",
            CloseButtonText = "Keep recording",
            DefaultButton = ContentDialogButton.Primary
        };
        // The field is set before UpdateMiniMode runs and cleared in the finally before it runs
        // again, so those two calls bracket the dialog's lifetime.
        _restartRecordingDialog = dialog;
        ShowFromTray();
        UpdateMiniMode();

        try
        {
            // Pressing "Keep recording" or Escape gives a result other than Primary, so no restart
            // happens.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;

            // The preference is saved only when the restart is confirmed. A ticked box on a
            // cancelled dialog is ignored.
            if (dontAskAgain.IsChecked == true)
            {
                _viewModel.Settings.SuppressRestartRecordingConfirmation = true;
                _viewModel.Settings.Save();
            }
            return true;
        }
        finally
        {
            // The finally runs on every path, including exceptions from ShowAsync, so the guard in
            // the open check is always released.
            _restartRecordingDialog = null;
            UpdateMiniMode();
        }
    }

    #endregion

    #region Deep Links

    internal async Task HandleDeepLinkAsync(string url)
    {
        // Unparseable links are dropped without bringing the window forward.
        var action = ProtocolHandler.Parse(url);
        if (action == null) return;

        ShowFromTray();

        switch (action)
        {
            case DeepLinkAction.Auth auth:
                await HandleAuthAsync(auth.Token);
                break;
            case DeepLinkAction.AddClip addClip:
                HandleAddClip(addClip.StoryId, addClip.SceneCount, addClip.StoryTitle);
                var notes = addClip.Notes;
                if (notes != null)
                {
                    // The notes window is opened first so ReplaceNotes has a target. The
                    // null-conditional covers the case where it still does not exist.
                    OpenSpeakerNotes();
                    _speakerNotesWindow?.ReplaceNotes(notes);
                }
                break;
            case DeepLinkAction.ReplaceClip replaceClip:
                HandleReplaceClip(replaceClip.StoryId, replaceClip.ClipId, replaceClip.StoryTitle);
                break;
            case DeepLinkAction.Open:
                // Showing the window is all that's needed
                break;
        }
    }

    /// <summary>
    /// Runs once on first activation: restores the session, handles a pending deep link,
    /// then either shows the signed-in UI or the splash.
    /// </summary>
    private async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Unsubscribing before the first await means later activations do not repeat startup.
        Activated -= OnActivated;

        var pendingDeepLink = App.PendingDeepLink;
        // This is a plain substring test. A null pending link counts as not auth.
        var isAuthDeepLink = pendingDeepLink?.Contains("melrilia://auth") ?? false;
        var restored = false;

        // An auth deep link brings its own token, so don't restore the old session first
        if (_authService != null && !isAuthDeepLink)
        {
            restored = await _authService.TryRestoreSessionAsync();
        }

        if (!string.IsNullOrEmpty(pendingDeepLink))
        {
            await HandleDeepLinkAsync(pendingDeepLink);
        }

        // The second check covers an auth deep link that signed the user in even though no restore
        // was attempted.
        if (restored || (_authService != null && _authService.IsAuthenticated))
        {
            await AdoptServerQuickModeAsync();
            UpdateAuthUI(true);
            await InitializeDevicesAsync();
        }
        else
        {
            // With no session after restore and deep-link handling, the splash is shown instead of
            // the signed-in UI.
            StartSplashAnimation();
        }
    }

    #endregion

    #region Release Notes

    private async Task ShowReleaseNotesAsync(string html)
    {
        // When a release-notes window already exists, it is only brought to the front and the new
        // html is ignored.
        if (_releaseNotesWindow != null)
        {
            _releaseNotesWindow.Activate();
            return;
        }

        var webView = new WebView2();
        var restartButton = new Button { Content = "Restart to update" };
        var laterButton = new Button { Content = "Later" };

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = MiniGap
        };
        buttonPanel.Children.Add(laterButton);
        buttonPanel.Children.Add(restartButton);

        var grid = new Grid
        {
            Padding = new Thickness(16),
            RowSpacing = MiniGap
        };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(webView, 0);
        Grid.SetRow(buttonPanel, 1);
        grid.Children.Add(webView);
        grid.Children.Add(buttonPanel);

        var window = new Window { Title = "What's new", Content = grid };

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        // GetDpiForWindow reports 96 at 100% scaling, and Resize takes physical pixels. At 144 DPI
        // the scale is 1.5, which gives 825×600.
        var scale = GetDpiForWindow(hwnd) / 96d;
        Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId)
            .Resize(new SizeInt32((int)(550 * scale), (int)(400 * scale)));

        laterButton.Click += (_, _) => window.Close();
        restartButton.Click += (_, _) =>
        {
            // The notes window closes whatever the restart result is.
            var result = RestartToUpdate();
            window.Close();
            // Restart didn't happen: bring the app back if it was hidden
            if (result == UpdateApplyResult.Failed && _hiddenToTray)
            {
                ShowFromTray();
            }
        };

        // The closure captures this flag, which the Closed handler sets, so the code after the
        // WebView2 await can tell the user closed the window meanwhile.
        var closed = false;
        window.Closed += (_, _) =>
        {
            closed = true;
            _releaseNotesWindow = null;
        };

        _releaseNotesWindow = window;
        window.Activate();

        try
        {
            await webView.EnsureCoreWebView2Async();
            // Navigation is skipped if the window was closed during initialization.
            if (closed) return;
            webView.CoreWebView2.NavigateToString(html);
        }
        catch (Exception ex)
        {
            // Closing during initialization is expected, so it is logged at information level and
            // no fallback text is shown.
            if (closed)
            {
                _logger.LogInformation(ex, "Release notes window closed during WebView2 initialization");
                return;
            }

            _logger.LogError(ex, "Failed to show release notes");
            // A message goes into row 0 in place of the failed WebView2, while the buttons in row
            // 1 stay usable.
            grid.Children.Remove(webView);
            // Errors from Close are swallowed so the fallback message is still added.
            try { webView.Close(); } catch { }

            var message = new TextBlock
            {
                Text = "The release notes couldn't be shown.",
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(message, 0);
            grid.Children.Add(message);
        }
    }

    #endregion
}
