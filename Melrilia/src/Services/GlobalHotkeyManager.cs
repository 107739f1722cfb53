using System.Runtime.InteropServices;
using Melrilia.Core.Models;
using Melrilia.Core.Services;
using Microsoft.Extensions.Logging;

namespace Melrilia.Services;

/// <summary>
/// System-wide shortcuts for the recording actions. Each bound action is registered with
/// RegisterHotKey on the main window, and WM_HOTKEY reaches this class through a subclass of that
/// window.
/// </summary>
public sealed class GlobalHotkeyManager : IDisposable
{
    private const uint WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    // Names this class's subclass among any others on the same window.
    private const nuint SubclassId = 0x484B;

    private readonly nint _hwnd;
    private readonly SettingsService _settings;
    private readonly FeatureFlagsService _featureFlags;
    private readonly ILogger<GlobalHotkeyManager> _logger;
    // Native code holds only a pointer to this delegate; the field keeps it from being collected.
    private readonly NativeMethods.SubclassProc _subclassProc;
    private readonly HashSet<HotkeyAction> _registered = new();
    private readonly bool _subclassed;
    private bool _disposed;

    public event EventHandler<HotkeyAction>? HotkeyPressed;

    public GlobalHotkeyManager(
        nint hwnd,
        SettingsService settings,
        FeatureFlagsService featureFlags,
        ILogger<GlobalHotkeyManager> logger)
    {
        _hwnd = hwnd;
        _settings = settings;
        _featureFlags = featureFlags;
        _logger = logger;
        _subclassProc = WindowProc;
        _subclassed = NativeMethods.SetWindowSubclass(hwnd, _subclassProc, SubclassId, 0);
        if (!_subclassed)
            _logger.LogWarning("Could not subclass the window; global hotkeys will not fire");
    }

    /// <summary>Pausing (and so its hotkey) is offered only while the feature flag allows it.</summary>
    public bool PausingEnabled => _featureFlags.PausingEnabled;

    /// <summary>
    /// Registers every bound action afresh and returns the actions whose combination could not be
    /// registered, usually because another app already holds it.
    /// </summary>
    public IReadOnlyList<HotkeyAction> RegisterHotkeys()
    {
        UnregisterHotkeys();

        var failed = new List<HotkeyAction>();
        foreach (var (action, binding) in Bindings())
        {
            if (binding is null) continue;
            if (action == HotkeyAction.PauseResume && !PausingEnabled) continue;

            // The action's value is the hotkey id, so WM_HOTKEY's wParam maps straight back to it.
            if (RegisterHotKey(_hwnd, (int)action, (uint)binding.Modifiers | MOD_NOREPEAT, binding.Key))
            {
                _registered.Add(action);
            }
            else
            {
                failed.Add(action);
                _logger.LogWarning(
                    "Hotkey for {Action} ({Modifiers} + 0x{Key:X2}) could not be registered, error {Error}",
                    action, binding.Modifiers, binding.Key, Marshal.GetLastPInvokeError());
            }
        }

        return failed;
    }

    public void UnregisterHotkeys()
    {
        foreach (var action in _registered)
            UnregisterHotKey(_hwnd, (int)action);
        _registered.Clear();
    }

    private IEnumerable<(HotkeyAction Action, HotkeyBinding? Binding)> Bindings() =>
    [
        (HotkeyAction.StartStop, _settings.StartStopHotkey),
        (HotkeyAction.PauseResume, _settings.PauseResumeHotkey),
        (HotkeyAction.Cancel, _settings.CancelHotkey),
        (HotkeyAction.Restart, _settings.RestartHotkey),
        (HotkeyAction.SpeakerNotes, _settings.SpeakerNotesHotkey),
        (HotkeyAction.Preview, _settings.PreviewHotkey),
    ];

    private nint WindowProc(nint hwnd, uint msg, nuint wParam, nint lParam, nuint subclassId, nuint refData)
    {
        if (msg == WM_HOTKEY && _registered.Contains((HotkeyAction)(int)wParam))
        {
            HotkeyPressed?.Invoke(this, (HotkeyAction)(int)wParam);
            return 0;
        }

        return NativeMethods.DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        UnregisterHotkeys();
        if (_subclassed)
            NativeMethods.RemoveWindowSubclass(_hwnd, _subclassProc, SubclassId);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
