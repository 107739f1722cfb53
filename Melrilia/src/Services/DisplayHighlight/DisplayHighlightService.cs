using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Sources;

namespace Melrilia.Services.DisplayHighlight;

/// <summary>
/// Keeps one <see cref="DisplayHighlightWindow"/> per connected display: the display chosen for
/// capture is outlined, the others dimmed, and the countdown drawn. Follows the display list and
/// the device selection itself. Create and use it on the UI thread, which owns the overlays.
/// </summary>
internal sealed class DisplayHighlightService : IDisposable
{
    private readonly RKSources _sources;
    private readonly DeviceSelectionService _deviceSelection;
    private readonly ILogger _logger;
    private readonly ILogger _windowLogger;

    // DisplayHighlightWindow has no display getter, so the id each window stands for is kept here.
    private readonly Dictionary<ulong, DisplayHighlightWindow> _windows = new();

    private bool _isRecording;
    private bool _isCountingDown;
    private int? _countdownNumber;
    private ulong? _countdownOnlyDisplayId;
    private bool _dimNonSelected = true;
    private bool _disposed;

    public DisplayHighlightService(RKSources sources, DeviceSelectionService deviceSelection, ILoggerFactory loggerFactory)
    {
        _sources = sources;
        _deviceSelection = deviceSelection;
        _logger = loggerFactory.CreateLogger<DisplayHighlightService>();
        _windowLogger = loggerFactory.CreateLogger<DisplayHighlightWindow>();

        _sources.Displays.Current.CollectionChanged += OnDisplaysChanged;
        _deviceSelection.PropertyChanged += OnSelectionChanged;
        SyncWindows();
    }

    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            _isRecording = value;
            foreach (var window in _windows.Values) window.IsRecording = value;
        }
    }

    public bool IsCountingDown
    {
        get => _isCountingDown;
        set
        {
            _isCountingDown = value;
            foreach (var window in _windows.Values) window.IsCountingDown = value;
        }
    }

    public int? CountdownNumber
    {
        get => _countdownNumber;
        set
        {
            _countdownNumber = value;
            foreach (var window in _windows.Values) window.CountdownNumber = value;
        }
    }

    /// <summary>
    /// The display that shows the countdown although it is not the selected one (a window is
    /// being captured there); null leaves the countdown to the selected display.
    /// </summary>
    public ulong? CountdownOnlyDisplayId
    {
        get => _countdownOnlyDisplayId;
        set
        {
            _countdownOnlyDisplayId = value;
            ApplyState();
        }
    }

    public bool DimNonSelected
    {
        get => _dimNonSelected;
        set
        {
            _dimNonSelected = value;
            ApplyState();
        }
    }

    /// <summary>
    /// A display is selected only when the screen is on and a display, not a window, is captured.
    /// </summary>
    private ulong? SelectedDisplayId =>
        _deviceSelection.CaptureType == ScreenCaptureType.Display ? _deviceSelection.SelectedDisplay?.Id : null;

    /// <summary>The display holding most of the window, or null when it is on none (e.g. minimized).</summary>
    public ulong? FindDisplayForWindow(nint hwnd)
    {
        if (!GetWindowRect(hwnd, out var rect)) return null;

        ulong? best = null;
        long bestArea = 0;
        foreach (var display in _sources.Displays.Current)
        {
            var b = display.Bounds;
            long w = Math.Min(rect.Right, b.X + b.Width) - Math.Max(rect.Left, b.X);
            long h = Math.Min(rect.Bottom, b.Y + b.Height) - Math.Max(rect.Top, b.Y);
            if (w <= 0 || h <= 0 || w * h <= bestArea) continue;
            bestArea = w * h;
            best = display.Id;
        }
        return best;
    }

    private void OnDisplaysChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncWindows();

    private void OnSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DeviceSelectionService.SelectedDisplay) or nameof(DeviceSelectionService.SelectedWindow))
            ApplyState();
    }

    /// <summary>
    /// Disposes the windows of displays that are gone, moves the others to their current bounds
    /// and opens one for each new display.
    /// </summary>
    private void SyncWindows()
    {
        if (_disposed) return;
        var displays = _sources.Displays.Current.ToList();

        foreach (var id in _windows.Keys.Where(id => displays.All(d => d.Id != id)).ToList())
        {
            _windows[id].Dispose();
            _windows.Remove(id);
        }

        var selectedId = SelectedDisplayId;
        foreach (var display in displays)
        {
            if (_windows.TryGetValue(display.Id, out var window))
            {
                window.UpdateDisplay(display);
                continue;
            }
            try
            {
                _windows[display.Id] = new DisplayHighlightWindow(display, display.Id == selectedId, _windowLogger);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "No highlight overlay for display {Name}", display.Name);
            }
        }
        ApplyState();
    }

    private void ApplyState()
    {
        if (_disposed) return;
        var selectedId = SelectedDisplayId;
        foreach (var (id, window) in _windows)
        {
            window.IsSelected = id == selectedId;
            window.IsCountdownTarget = id == _countdownOnlyDisplayId;
            // Dimming darkens the screens around the selected one; with none selected nothing is dimmed.
            window.DimNonSelected = _dimNonSelected && selectedId != null;
            window.IsRecording = _isRecording;
            window.IsCountingDown = _isCountingDown;
            window.CountdownNumber = _countdownNumber;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _sources.Displays.Current.CollectionChanged -= OnDisplaysChanged;
        _deviceSelection.PropertyChanged -= OnSelectionChanged;
        foreach (var window in _windows.Values) window.Dispose();
        _windows.Clear();
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeMethods.RECT rect);
}
