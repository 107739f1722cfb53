using System;
using System.Linq;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using RecordKit.Sources;
using Melrilia.Core.Services;

namespace Melrilia.Services;

public partial class DeviceSelectionService : ObservableObject
{
    private readonly RKSources _rkSources;
    private readonly RKUserPreferred _preferred;
    private readonly SettingsService _settings;

    [ObservableProperty]
    private RKMicrophone? _selectedMic;

    [ObservableProperty]
    private RKCamera? _selectedCam;

    [ObservableProperty]
    private RKDisplay? _selectedDisplay;

    [ObservableProperty]
    private RKWindow? _selectedWindow;

    /// <summary>
    /// A selected window takes precedence. SelectedDisplay may stay set next to it as the fallback
    /// target.
    /// </summary>
    public ScreenCaptureType CaptureType =>
        SelectedWindow != null ? ScreenCaptureType.Window : ScreenCaptureType.Display;

    public bool IsScreenOn => SelectedWindow != null || SelectedDisplay != null;

    public DeviceSelectionService(
        RKSources rkSources,
        RKUserPreferred preferred,
        SettingsService settings)
    {
        _rkSources = rkSources;
        _preferred = preferred;
        _settings = settings;
    }

    public event EventHandler? SelectionChanged;

    public void InitializeFromSettings()
    {
        // A device is restored only if its enabled flag was saved as true. The concrete device
        // then comes from RK's preferred choice, not from a stored selection.
        SelectedMic = _settings.MicEnabled ? _rkSources.Microphones.GetPreferred() : null;
        SelectedCam = _settings.CamEnabled ? _rkSources.Cameras.GetPreferred() : null;
        SelectedDisplay = _settings.ScreenEnabled ? _rkSources.Displays.GetPreferred() : null;
        // Window selection is intentionally not restored on launch.
    }

    /// <summary>
    /// Raises SelectionChanged at most once, after all checks, and only if a selection was
    /// replaced. Sources that are off (null) stay off.
    /// </summary>
    public void ValidateSelectedDevices()
    {
        var changed = false;

        // Re-pick any selected device that is no longer in the current
        // collection.
        if (SelectedMic != null && !_rkSources.Microphones.Current.Any(m => m.Id == SelectedMic.Id))
        {
            SelectedMic = _rkSources.Microphones.GetPreferred();
            changed = true;
        }

        if (SelectedCam != null && !_rkSources.Cameras.Current.Any(c => c.Id == SelectedCam.Id))
        {
            SelectedCam = _rkSources.Cameras.GetPreferred();
            changed = true;
        }

        if (SelectedDisplay != null && !_rkSources.Displays.Current.Any(d => d.Id == SelectedDisplay.Id))
        {
            SelectedDisplay = _rkSources.Displays.GetPreferred();
            changed = true;
        }

        // Refresh the selected window from the Current collection by Key.
        // If the match goes away and we have evidence the window is gone
        // for good, fall back to the display.
        if (SelectedWindow != null)
        {
            var refreshed = _rkSources.Windows.Current.FirstOrDefault(w => w.Key == SelectedWindow.Key);
            // An entry with the same Key but a different instance replaces the old one, so the
            // selection carries the current object.
            if (refreshed != null && refreshed != SelectedWindow)
            {
                SelectedWindow = refreshed;
                changed = true;
            }
            else if (refreshed is null && IsWindowGoneForGood(SelectedWindow))
            {
                FallBackToDisplay();
                changed = true;
            }
        }

        if (changed)
            SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Toggling persists only the enabled flag. RK's preferred list is updated only by
    /// SelectMicrophone.
    /// </summary>
    public void ToggleMicrophone()
    {
        if (SelectedMic != null)
        {
            _settings.MicEnabled = false;
            SelectedMic = null;
        }
        else
        {
            SelectedMic = _rkSources.Microphones.GetPreferred();
            _settings.MicEnabled = true;
        }
        _settings.Save();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleCamera()
    {
        if (SelectedCam != null)
        {
            _settings.CamEnabled = false;
            SelectedCam = null;
        }
        else
        {
            SelectedCam = _rkSources.Cameras.GetPreferred();
            _settings.CamEnabled = true;
        }
        _settings.Save();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleScreen()
    {
        // The window is cleared first, so the on/off decision below rests on SelectedDisplay
        // alone. A window with a display behind it counts as on and turns off.
        SelectedWindow = null;
        FellBackFromClosedWindow = false;

        if (IsScreenOn)
        {
            _settings.ScreenEnabled = false;
            SelectedDisplay = null;
        }
        else
        {
            SelectedDisplay = _rkSources.Displays.GetPreferred();
            _settings.ScreenEnabled = true;
        }
        _settings.Save();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectMicrophone(RKMicrophone device)
    {
        // An explicit pick also enables the device and records it in RK's user-preferred list.
        SelectedMic = device;
        _settings.MicEnabled = true;
        _settings.Save();
        _preferred.UpdateMicrophone(device.Id);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectCamera(RKCamera device)
    {
        SelectedCam = device;
        _settings.CamEnabled = true;
        _settings.Save();
        _preferred.UpdateCamera(device.Id);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectDisplay(RKDisplay display)
    {
        SelectedDisplay = display;
        SelectedWindow = null;
        FellBackFromClosedWindow = false;
        _settings.ScreenEnabled = true;
        _settings.Save();
        _preferred.UpdateDisplay(display.Id, display.SerialNumber);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The window is not recorded in RK's preferred list or in settings. Together with
    /// InitializeFromSettings, this means a window choice lasts only for the session.
    /// </summary>
    public void SelectWindow(RKWindow window)
    {
        SelectedWindow = window;
        FellBackFromClosedWindow = false;
        _settings.ScreenEnabled = true;
        // Keep a display target on hand as a fallback in case the window
        // closes mid-operation. The capture gate recognizes the active
        // window and ignores the underlying display.
        SelectedDisplay ??= _rkSources.Displays.GetPreferred();
        _settings.Save();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This is a user-initiated clear. It reuses FallBackToDisplay but resets the flag that method
    /// raises, so no closed-window notice appears.
    /// </summary>
    public void ClearWindowSelection()
    {
        if (SelectedWindow == null) return;
        FallBackToDisplay();
        FellBackFromClosedWindow = false;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Set when ValidateSelectedDevices swapped a closed window for its
    /// display. Lets the UI tell "user picked screen" from "window
    /// vanished during recording." Cleared on the next explicit selection.
    /// </summary>
    public bool FellBackFromClosedWindow { get; private set; }

    /// <summary>
    /// Clear the "fell back from a closed window" flag once the UI has
    /// surfaced the notice.
    /// </summary>
    public void AcknowledgeClosedWindowFallback()
    {
        FellBackFromClosedWindow = false;
    }

    private void FallBackToDisplay()
    {
        // The flag is raised only when a window was actually replaced.
        if (SelectedWindow != null) FellBackFromClosedWindow = true;
        SelectedWindow = null;
        SelectedDisplay ??= _rkSources.Displays.GetPreferred();
    }

    // Only fall back when there's evidence the window is gone, not just
    // temporarily missing from RK's cache.
    private static bool IsWindowGoneForGood(RKWindow window)
    {
        // The window owned this selection by Key, so its handle was valid
        // at that moment. If Windows now reports the handle as invalid
        // (window destroyed) or as a different process (handle reused by
        // the OS for an unrelated window), the user's target is
        // gone — collapse to the display.
        return !IsWindow(window.Handle)
            || WindowProcessId(window.Handle) != window.ProcessId;
    }

    private static uint WindowProcessId(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid;
    }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
}

/// <summary>
/// Bridges Record Kit's preference read/write contract to Melrilia's persistent
/// settings service so camera/mic/display preferences survive across
/// launches. Display preferences include the per-display SerialNumber.
/// </summary>
internal sealed class SettingsPreferenceStore : IPreferenceStore
{
    private readonly SettingsService _settings;
    private readonly Microsoft.Extensions.Logging.ILogger<SettingsPreferenceStore> _logger;

    public SettingsPreferenceStore(
        SettingsService settings,
        Microsoft.Extensions.Logging.ILogger<SettingsPreferenceStore> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Read failures return null and write failures are logged and dropped, so a settings error
    /// never propagates into RK.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string>? ReadCameraIds()
    {
        try { return _settings.PreferredCameras; }
        catch (Exception ex) { _logger.LogWarning(ex, "ReadCameraIds failed"); return null; }
    }

    public void WriteCameraIds(System.Collections.Generic.IReadOnlyList<string> ids)
    {
        try
        {
            // An array is stored as is; any other list is copied into a new array.
            _settings.PreferredCameras = ids as string[] ?? ids.ToArray();
            _settings.Save();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "WriteCameraIds failed"); }
    }

    public System.Collections.Generic.IReadOnlyList<string>? ReadMicrophoneIds()
    {
        try { return _settings.PreferredMicrophones; }
        catch (Exception ex) { _logger.LogWarning(ex, "ReadMicrophoneIds failed"); return null; }
    }

    public void WriteMicrophoneIds(System.Collections.Generic.IReadOnlyList<string> ids)
    {
        try
        {
            _settings.PreferredMicrophones = ids as string[] ?? ids.ToArray();
            _settings.Save();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "WriteMicrophoneIds failed"); }
    }

    public System.Collections.Generic.IReadOnlyList<RecordKit.Sources.DisplayPreference>? ReadDisplayPreferences()
    {
        try
        {
            var entries = _settings.PreferredDisplays;
            // No stored entries passes through as null, which is distinct from an empty list.
            if (entries == null) return null;
            return entries
                .Select(e => new RecordKit.Sources.DisplayPreference(e.Id, e.SerialNumber))
                .ToArray();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "ReadDisplayPreferences failed"); return null; }
    }

    public void WriteDisplayPreferences(System.Collections.Generic.IReadOnlyList<RecordKit.Sources.DisplayPreference> prefs)
    {
        try
        {
            _settings.PreferredDisplays = prefs
                .Select(p => new DisplayPreferenceEntry { Id = p.Id, SerialNumber = p.SerialNumber })
                .ToArray();
            _settings.Save();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "WriteDisplayPreferences failed"); }
    }
}
