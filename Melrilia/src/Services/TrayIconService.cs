using System.Drawing;
using H.NotifyIcon.Core;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace Melrilia.Services;

/// <summary>
/// The notification-area icon. Its tooltip tells the current state, its menu brings the window
/// back, previews the video or quits, and it carries the balloon warnings.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly ILogger<TrayIconService> _logger;
    private readonly TrayIconWithContextMenu _trayIcon;
    private readonly PopupMenuItem _previewVideoItem;
    private readonly Icon? _icon;
    // The icon runs its own message thread, so menu clicks arrive there. They are passed on to the
    // thread that created this service, where the window's handlers can touch the UI.
    private readonly DispatcherQueue? _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
    private bool _disposed;

    public event EventHandler? ShowRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? PreviewVideoRequested;

    public TrayIconService(ILogger<TrayIconService> logger)
    {
        _logger = logger;

        _previewVideoItem = new PopupMenuItem("Preview video", (_, _) => Raise(PreviewVideoRequested))
        {
            Visible = false,
        };

        // The exe's own icon, so no image file has to ship beside it.
        _icon = Environment.ProcessPath is { } exePath ? Icon.ExtractAssociatedIcon(exePath) : null;

        _trayIcon = new TrayIconWithContextMenu
        {
            Icon = _icon?.Handle ?? 0,
            ToolTip = ToolTipFor(TrayStatus.Idle),
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Show Melrilia", (_, _) => Raise(ShowRequested)),
                    _previewVideoItem,
                    new PopupMenuSeparator(),
                    new PopupMenuItem("Quit", (_, _) => Raise(QuitRequested)),
                },
            },
        };
        // A left click brings the window back; the right click menu is the icon's own.
        _trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            if (args.MouseEvent == MouseEvent.IconLeftMouseUp)
                Raise(ShowRequested);
        };
        _trayIcon.Create();
    }

    public TrayStatus Status
    {
        set => _trayIcon.UpdateToolTip(ToolTipFor(value));
    }

    public bool PreviewVideoVisible
    {
        get => _previewVideoItem.Visible;
        set => _previewVideoItem.Visible = value;
    }

    public bool PreviewVideoEnabled
    {
        get => _previewVideoItem.Enabled;
        set => _previewVideoItem.Enabled = value;
    }

    public void ShowWarning(string title, string message)
    {
        try
        {
            _trayIcon.ShowNotification(title, message, NotificationIcon.Warning);
        }
        catch (InvalidOperationException ex)
        {
            // The icon may not exist yet (it is created on its own thread) or may be gone while
            // Explorer restarts; the warning is then only logged.
            _logger.LogWarning(ex, "Tray warning not shown: {Title}: {Message}", title, message);
        }
    }

    private static string ToolTipFor(TrayStatus status) => status switch
    {
        TrayStatus.Recording => "Melrilia – Recording",
        TrayStatus.Uploading => "Melrilia – Uploading",
        _ => "Melrilia",
    };

    private void Raise(EventHandler? handler)
    {
        if (handler is null) return;
        if (_dispatcherQueue is null)
            handler(this, EventArgs.Empty);
        else
            _dispatcherQueue.TryEnqueue(() => handler(this, EventArgs.Empty));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _trayIcon.Dispose();
        _icon?.Dispose();
    }
}
