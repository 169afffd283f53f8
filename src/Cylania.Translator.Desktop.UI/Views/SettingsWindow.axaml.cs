/*
 * Records global hotkey combinations typed into the settings window's shortcut text boxes and
 * hands them to the shortcuts view model. Focusing a hotkey box starts recording through the view
 * model, and the window watches that view model's recording flags, attaching a tunnel-stage key
 * handler only while either flag is set. Each modified key press builds a preview such as
 * "Ctrl+K". A repeat of the same press within one second commits a doubled combo; otherwise a
 * one-second timer commits the single combo. Escape, clicks outside an editor box, focus loss,
 * deactivation or closing cancel recording, and a flag stops focus handlers from reacting while
 * commit or cancel moves focus away.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Cylania.Translator.Desktop.UI.ViewModels;

using Avalonia.VisualTree;
namespace Cylania.Translator.Desktop.UI.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Mirrors whether either recording flag is set, so the key handler is added only once and
    /// removed only once.
    /// </summary>
    private bool _isWindowRecording;
    /// <summary>
    /// Name of the last non-modifier key pressed. Resetting it to empty means the next press cannot
    /// be taken as a double press.
    /// </summary>
    private string _lastKey = string.Empty;
    private KeyModifiers _lastModifiers;
    private DateTimeOffset _lastKeyTime;
    /// <summary>
    /// Pending one-second commit timer. It is replaced on each first press and set to null by
    /// CancelTimer.
    /// </summary>
    private CancellationTokenSource? _singleKeyTimer;

    /// <summary>
    /// Guards against re-entrant focus handlers while we blur the field after commit/cancel.
    /// </summary>
    private bool _handlingFocusChange;

    /// <summary>
    /// Leaves DataContext unset, so GetShortcutsTab returns null and the handlers in this class do
    /// nothing.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
    }

    public SettingsWindow(SettingsWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Removed again in OnSettingsClosed.
        viewModel.ShortcutsTab.PropertyChanged += OnShortcutsTabPropertyChanged;
        Closed += OnSettingsClosed;
        Deactivated += OnSettingsDeactivated;
        // Tunnel routing lets the window see a click before the control under the pointer handles
        // it.
        AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel);
    }

    private void OnSettingsClosed(object? sender, EventArgs e)
    {
        if (DataContext is SettingsWindowViewModel vm)
            vm.ShortcutsTab.PropertyChanged -= OnShortcutsTabPropertyChanged;
        EndRecordingIfActive();
    }

    private void OnSettingsDeactivated(object? sender, EventArgs e) => EndRecordingIfActive();

    /// <summary>
    /// Stops any active recording and pending timer, so no delayed commit fires after the window is
    /// closed or deactivated.
    /// </summary>
    private void EndRecordingIfActive()
    {
        var tab = GetShortcutsTab();
        if (tab is { IsRecording: true })
            tab.CancelRecordingCommand.Execute(null);

        CancelTimer();
    }

    /// <summary>
    /// Tunnel-stage pointer handler. When the user clicks anywhere outside our shortcut
    /// TextBoxes while in recording mode, stop that field's recording — Avalonia 12 TextBox is
    /// always focusable, so clicking sibling controls (e.g. the other hotkey box, the window chrome)
    /// does not move focus off the editor on its own.
    /// </summary>
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_isWindowRecording)
            return;

        if (IsWithinShortcutEditor(e.Source))
            return;

        var tab = GetShortcutsTab();
        if (tab != null)
            CancelAndUnfocus(tab);
    }

    private static bool IsWithinShortcutEditor(object? source)
    {
        // Walks from the clicked element up the visual tree. A click on anything inside a TextBox
        // with the "shortcut-editor" class counts as inside.
        for (var v = source as Visual; v != null; v = v.GetVisualParent())
        {
            if (v is TextBox tb && tb.Classes.Contains("shortcut-editor"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Removes keyboard focus so the caret disappears and the user sees the committed value.
    /// </summary>
    private void BlurShortcutField()
    {
        // Move focus to the window root, which is never a TextBox
        RootGrid.Focus();
    }

    // ---- Recording lifecycle ----

    private void OnShortcutsTabPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two recording flags matter. Other property changes on the tab are ignored.
        if (e.PropertyName is not (nameof(ShortcutsSettingsViewModel.IsRecordingTranslation)
                                or nameof(ShortcutsSettingsViewModel.IsRecordingScreenCapture)))
            return;

        if (sender is not ShortcutsSettingsViewModel tab)
            return;

        var recording = tab.IsRecordingTranslation || tab.IsRecordingScreenCapture;

        // Acts only on transitions. Switching recording from one box to the other keeps the
        // handler attached without adding it twice.
        if (recording && !_isWindowRecording)
        {
            _isWindowRecording = true;
            // Clears any earlier press so it cannot pair with the first press of this session.
            _lastKey = string.Empty;
            AddHandler(InputElement.KeyDownEvent, OnRecordKeyDown, RoutingStrategies.Tunnel);
        }
        else if (!recording && _isWindowRecording)
        {
            _isWindowRecording = false;
            RemoveHandler(InputElement.KeyDownEvent, OnRecordKeyDown);
            CancelTimer();
        }
    }

    // ---- Key recording ----

    private void OnRecordKeyDown(object? sender, KeyEventArgs e)
    {
        // Marked handled before any check, so even ignored keys such as unmodified letters never
        // reach the TextBox.
        e.Handled = true; // swallow all keys while recording

        var tab = GetShortcutsTab();
        if (tab == null) return;

        // Escape → cancel and exit field
        if (e.Key == Key.Escape)
        {
            CancelAndUnfocus(tab);
            return;
        }

        // Lone modifier → just update preview
        if (IsModifierKey(e.Key))
        {
            // Holding Ctrl and Shift shows "Ctrl+Shift+…". The ellipsis marks the preview as
            // incomplete, so CommitAndUnfocus cancels instead of committing it.
            var mod = BuildModifierString(e.KeyModifiers);
            if (!string.IsNullOrEmpty(mod))
                tab.RecordingPreview = mod + "+…";
            return;
        }

        var modifiers = BuildModifierString(e.KeyModifiers);
        // A key pressed without any modifier is ignored, and the preview stays as it was.
        if (string.IsNullOrEmpty(modifiers))
            return;

        var keyName = KeyToComboName(e.Key);
        var now = DateTimeOffset.UtcNow;

        // Double single-key → commit immediately
        if (_lastKey == keyName && e.KeyModifiers == _lastModifiers &&
            (now - _lastKeyTime).TotalMilliseconds <= 1000)
        {
            // Same key and identical modifier flags within 1000 ms. For example, Ctrl+K then
            // Ctrl+K commits "Ctrl+K+K" at once.
            CancelTimer();
            tab.RecordingPreview = $"{modifiers}+{keyName}+{keyName}";
            CommitAndUnfocus(tab);
            return;
        }

        // First press → 1-second window to allow a doubled press
        CancelTimer();
        tab.RecordingPreview = modifiers + "+" + keyName;
        _lastKey = keyName;
        _lastModifiers = e.KeyModifiers;
        _lastKeyTime = now;

        // Each first press gets a new token source; the previous one was cancelled and disposed
        // just above.
        var timerCts = new CancellationTokenSource();
        _singleKeyTimer = timerCts;

        // The continuation runs on the thread pool, so the commit is posted back to the UI thread.
        // If the timer is cancelled, the continuation does nothing.
        System.Threading.Tasks.Task.Delay(1000, timerCts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
            {
                Dispatcher.UIThread.Post(() => CommitAndUnfocus(tab));
            }
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Commits the current preview to the field and clears focus so the
    /// TextBox returns to showing the formatted hotkey text.
    /// </summary>
    private void CommitAndUnfocus(ShortcutsSettingsViewModel tab)
    {
        CancelTimer();

        // The preview is read before committing, because it is the only record of what was typed.
        var result = tab.RecordingPreview;
        // Keeps the LostFocus and GotFocus handlers from cancelling or restarting recording while
        // BlurShortcutField moves focus.
        _handlingFocusChange = true;
        try
        {
            // An empty preview, or a modifier-only preview ending in "…", cancels recording and
            // restores the previous value.
            if (!string.IsNullOrEmpty(result) && !result.Contains('…'))
                tab.CommitActiveRecording(result);
            else
                tab.CancelRecordingCommand.Execute(null);

            BlurShortcutField();
        }
        finally
        {
            _handlingFocusChange = false;
            _lastKey = string.Empty;
        }
    }

    /// <summary>
    /// Cancels recording, restores previous value, clears focus.
    /// </summary>
    private void CancelAndUnfocus(ShortcutsSettingsViewModel tab)
    {
        CancelTimer();
        _lastKey = string.Empty;
        _handlingFocusChange = true;
        try
        {
            tab.CancelRecordingCommand.Execute(null);
            BlurShortcutField();
        }
        finally
        {
            _handlingFocusChange = false;
        }
    }

    private void CancelTimer()
    {
        // The field is read and cleared before cancelling, so calling this twice, or with no
        // timer, does nothing.
        var cts = _singleKeyTimer;
        _singleKeyTimer = null;
        cts?.Cancel();
        cts?.Dispose();
    }

    // ---- Hotkey box click-to-record ----

    private void OnTranslationHotkeyBoxGotFocus(object? sender, RoutedEventArgs e)
    {
        // Ignores focus changes caused by commit or cancel.
        if (_handlingFocusChange)
            return;

        // Recording starts only where hotkey registration is supported.
        if (GetShortcutsTab() is { IsHotkeyRegistrationSupported: true } tab)
            tab.BeginRecordTranslationCommand.Execute(null);
    }

    private void OnScreenCaptureHotkeyBoxGotFocus(object? sender, RoutedEventArgs e)
    {
        if (_handlingFocusChange)
            return;

        if (GetShortcutsTab() is { IsHotkeyRegistrationSupported: true } tab)
            tab.BeginRecordScreenCaptureCommand.Execute(null);
    }

    private void OnTranslationHotkeyBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_handlingFocusChange)
            return;

        // Cancels only when this box's own recording is active, for example when focus moves to
        // the other hotkey box.
        if (GetShortcutsTab() is { IsRecordingTranslation: true } tab)
        {
            CancelTimer();
            _lastKey = string.Empty;
            tab.CancelRecordingCommand.Execute(null);
        }
    }

    private void OnScreenCaptureHotkeyBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_handlingFocusChange)
            return;

        if (GetShortcutsTab() is { IsRecordingScreenCapture: true } tab)
        {
            CancelTimer();
            _lastKey = string.Empty;
            tab.CancelRecordingCommand.Execute(null);
        }
    }

    // ---- Helpers ----

    private ShortcutsSettingsViewModel? GetShortcutsTab() =>
        (DataContext as SettingsWindowViewModel)?.ShortcutsTab;

    private static string BuildModifierString(KeyModifiers mods)
    {
        // Order is fixed as Ctrl, Shift, Alt, Win. For example, Shift|Control gives "Ctrl+Shift",
        // and no modifiers gives an empty string, which callers treat as "ignore".
        var parts = new List<string>(4);
        if (mods.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(KeyModifiers.Shift))   parts.Add("Shift");
        if (mods.HasFlag(KeyModifiers.Alt))      parts.Add("Alt");
        if (mods.HasFlag(KeyModifiers.Meta))     parts.Add("Win");
        return string.Join("+", parts);
    }

    /// <summary>
    /// Matches both the left and right variants of each modifier. These keys only update the
    /// preview and never commit.
    /// </summary>
    private static bool IsModifierKey(Key key) =>
        key is Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin;

    /// <summary>
    /// Digit keys are spelled out explicitly. They produce the same names as the enum's ToString,
    /// which every other key uses.
    /// </summary>
    private static string KeyToComboName(Key key) => key switch
    {
        Key.D0 => "D0",
        Key.D1 => "D1",
        Key.D2 => "D2",
        Key.D3 => "D3",
        Key.D4 => "D4",
        Key.D5 => "D5",
        Key.D6 => "D6",
        Key.D7 => "D7",
        Key.D8 => "D8",
        Key.D9 => "D9",
        _      => key.ToString()
    };
}
