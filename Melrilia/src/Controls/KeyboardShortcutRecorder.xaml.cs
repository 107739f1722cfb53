using System.Numerics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Windows.UI.Core;
using Melrilia.Core.Models;
using Melrilia.Services;

namespace Melrilia.Controls;

/// <summary>
/// A standalone keyboard-shortcut editor row for the settings panel.
///
/// Click the button to start recording, then press a key combination. A combination
/// must carry at least two modifiers (Ctrl / Alt / Shift / Win) plus a non-modifier key,
/// so ordinary typing can never register as a global hotkey. Press Escape to cancel.
/// </summary>
public sealed partial class KeyboardShortcutRecorder : UserControl
{
    /// <summary>Which action this row edits. Set once by the host.</summary>
    public HotkeyAction Action { get; set; }

    /// <summary>The row caption shown above the button.</summary>
    public string Label
    {
        get => LabelText.Text;
        set => LabelText.Text = value;
    }

    /// <summary>Raised when the user completes a valid combination.</summary>
    public event EventHandler<HotkeyBinding>? RecordCompleted;

    /// <summary>Raised when the user clears the current binding.</summary>
    public event EventHandler? ClearRequested;

    /// <summary>Raised when recording begins.</summary>
    public event EventHandler? CaptureStarted;

    /// <summary>Raised when recording ends, whether it succeeded or was cancelled.</summary>
    public event EventHandler? CaptureEnded;

    /// <summary>
    /// Label reads and writes LabelText directly, so it must not be set before InitializeComponent
    /// has created the named elements.
    /// </summary>
    public KeyboardShortcutRecorder()
    {
        InitializeComponent();
        // Runs once so the button shows "Add shortcut" and the clear button stays collapsed before
        // the host calls SetBinding.
        UpdateVisual();
    }

    /// <summary>Updates the displayed combination without raising events.</summary>
    public void SetBinding(HotkeyBinding? binding)
    {
        // Setting a binding also cancels any recording in progress, and raises neither
        // RecordCompleted nor CaptureEnded.
        _binding = binding;
        _recording = false;
        UpdateVisual();
    }

    /// <summary>
    /// Shows a short status message beneath the button, or clears it.
    /// Used to surface why a recording was rejected.
    /// </summary>
    public void SetStatus(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            StatusText.Text = "";
            StatusText.Visibility = Visibility.Collapsed;
            return;
        }

        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void UpdateVisual()
    {
        if (_recording)
        {
            RecordButton.Content = "Press keys…";
            RecordButton.Padding = NormalPadding;
            ClearButton.Visibility = Visibility.Collapsed;
            return;
        }

        var hasBinding = _binding != null;
        RecordButton.Content = hasBinding ? HotkeyDisplay.Describe(_binding!) : "Add shortcut";
        // The wider right padding (26 instead of 10) keeps the text clear of the 20-wide clear
        // button laid over the button's right edge.
        RecordButton.Padding = hasBinding ? ClearVisiblePadding : NormalPadding;
        ClearButton.Visibility = hasBinding ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_recording) return;

        _recording = true;
        SetStatus(null);
        UpdateVisual();
        // Recording depends on the button having focus: key presses arrive through its
        // PreviewKeyDown, and losing focus cancels the recording.
        RecordButton.Focus(FocusState.Programmatic);
        CaptureStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clicking elsewhere or tabbing away cancels the recording, so CaptureEnded is raised even
    /// though no key was pressed.
    /// </summary>
    private void RecordButton_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_recording)
        {
            _recording = false;
            UpdateVisual();
            CaptureEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // The binding is not cleared here; the host handles the request and is expected to call
        // SetBinding(null).
        ClearRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RecordButton_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (!_recording) return;
        // Every key is swallowed while recording, including rejected ones, so a combination cannot
        // activate other controls.
        e.Handled = true;

        var key = e.Key;

        // Escape cancels the recording without the modifier check, so Escape can never be recorded
        // as the key.
        if (key == VirtualKey.Escape)
        {
            _recording = false;
            UpdateVisual();
            CaptureEnded?.Invoke(this, EventArgs.Empty);
            return;
        }

        // A bare modifier is a prefix of a combination, not a combination itself.
        if (IsModifierKey(key))
        {
            return;
        }

        var modifiers = ReadModifiers();

        // A rejected combination keeps recording active, so the user can try again straight away
        // without clicking the button.
        if (CountModifiers(modifiers) < 2)
        {
            SetStatus("Use at least two modifiers (Ctrl, Alt, Shift or Win).");
            return;
        }

        _recording = false;
        UpdateVisual();
        // Key holds the raw VirtualKey value. For example, Ctrl+Shift+R gives Control|Shift with
        // Key 82.
        RecordCompleted?.Invoke(this, new HotkeyBinding
            {
                Modifiers = modifiers,
                Key = (uint)key
            });
        CaptureEnded?.Invoke(this, EventArgs.Empty);
    }

    private static HotkeyModifiers ReadModifiers()
    {
        // Modifiers come from the live keyboard state rather than the key event. Left and right
        // Windows keys both map to the single Windows flag.
        HotkeyModifiers modifiers = 0;
        if (IsDown(VirtualKey.Control)) modifiers |= HotkeyModifiers.Control;
        if (IsDown(VirtualKey.Menu)) modifiers |= HotkeyModifiers.Alt;
        if (IsDown(VirtualKey.Shift)) modifiers |= HotkeyModifiers.Shift;
        if (IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows)) modifiers |= HotkeyModifiers.Win;
        return modifiers;
    }

    private static bool IsDown(VirtualKey vk)
    {
        return InputKeyboardSource.GetKeyStateForCurrentThread(vk).HasFlag(CoreVirtualKeyStates.Down);
    }

    private static int CountModifiers(HotkeyModifiers modifiers)
    {
        // Counts the set flags, assuming each HotkeyModifiers member is one distinct bit.
        // Control|Alt gives 2.
        return System.Numerics.BitOperations.PopCount((uint)modifiers);
    }

    private static bool IsModifierKey(VirtualKey key)
    {
        return key is VirtualKey.Control or VirtualKey.Menu or VirtualKey.Shift
            or VirtualKey.LeftWindows or VirtualKey.RightWindows
            or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.LeftShift or VirtualKey.RightShift;
    }
    private static readonly Thickness NormalPadding = new(10, 5, 10, 5);
    private static readonly Thickness ClearVisiblePadding = new(10, 5, 26, 5);
private bool _recording;
    private HotkeyBinding? _binding;
}
