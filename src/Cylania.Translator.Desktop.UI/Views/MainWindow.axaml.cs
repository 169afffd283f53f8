/*
 * Runs the main translator window and connects its view model, drag-and-drop, keyboard handling
 * and the global selection and screen-capture triggers. The DI constructor sets the data context,
 * subscribes to the trigger services and starts them, and OnClosed removes those subscriptions
 * again. Trigger events are posted to the UI thread. There the selection flow reads clipboard text
 * and either opens the popup agent window at the cursor or raises this window and passes the text
 * to the main view model. A tunnelling KeyDown handler uses the last recorded focus navigation
 * method to decide whether Space or Enter is swallowed.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class MainWindow : Window
{
    private readonly ISelectionTranslationTriggerService _selectionTranslationTrigger;
    private readonly IGlobalHotkeyService _globalHotkeyService;
    private readonly IClipboardService _clipboard;
    private readonly IWindowCoordinator _windowCoordinator;
    private readonly GeneralSettingsViewModel _generalSettings;
    private readonly IWindowFocusService _windowFocus;
    private readonly ILogger<MainWindow> _logger;
    /// <summary>
    /// Written on every bubbled GotFocus and read by the KeyDown filter, so it always describes how
    /// the most recent focus change happened.
    /// </summary>
    private NavigationMethod _lastFocusNavMethod;

    /// <summary>Designer and XAML-loader constructor.</summary>
#pragma warning disable CS8618 // the services are only set by the DI constructor
    public MainWindow()
    {
        InitializeComponent();
    }
#pragma warning restore CS8618

    public MainWindow(
        MainWindowViewModel viewModel,
        ISelectionTranslationTriggerService selectionTranslationTrigger,
        IGlobalHotkeyService globalHotkeyService,
        IClipboardService clipboard,
        IWindowCoordinator windowCoordinator,
        GeneralSettingsViewModel generalSettings,
        IWindowFocusService windowFocus,
        ILogger<MainWindow> logger,
        ShortcutsSettingsViewModel _)
    {
        InitializeComponent();

        DataContext = viewModel;
        _selectionTranslationTrigger = selectionTranslationTrigger;
        _globalHotkeyService = globalHotkeyService;
        _clipboard = clipboard;
        _windowCoordinator = windowCoordinator;
        _generalSettings = generalSettings;
        _windowFocus = windowFocus;
        _logger = logger;
        Opened += (_, _) => RefreshAccountFooterAsync();
        Activated += (_, _) => RefreshAccountFooterAsync();
        Closed += OnClosed;
        if (viewModel is { } mainVm)
        {
            // Picking a size changes SelectedTextSize, so the open text-size flyout is closed as
            // soon as a choice is made.
            mainVm.Text.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TextTranslationViewModel.SelectedTextSize))
                    TextSizeButton?.Flyout?.Hide();
            };
        }
        // Direct plus Bubble lets drags over child controls that leave the event unhandled still
        // reach the window-level handlers.
        AddHandler(DragDrop.DragOverEvent, OnWindowDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnWindowDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _selectionTranslationTrigger.SelectionTranslationRequested += OnSelectionTranslationRequested;
        // The handlers are attached before EnsureStarted, so an event raised right after the
        // service starts is not lost.
        _selectionTranslationTrigger.EnsureStarted();
        _globalHotkeyService.ScreenCaptureTriggered += OnScreenCaptureHotkeyTriggered;
        _globalHotkeyService.EnsureStarted();

        // Swallow stray Space/Enter presses that would re-activate a focused button.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // Remember how focus last arrived so keyboard navigation can be told
        // apart from a pointer press.
        AddHandler(InputElement.GotFocusEvent, OnGotFocus, RoutingStrategies.Bubble);
    }

    private void OnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        _lastFocusNavMethod = e.NavigationMethod;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Uses the event source when it is an input element, and otherwise falls back to whatever
        // the focus manager reports as focused.
        var focused = (e.Source as IInputElement) ?? FocusManager?.GetFocusedElement();
        if (ShouldSwallowStrayActivation(e.Key, focused, _lastFocusNavMethod))
            e.Handled = true;
    }

    /// <summary>
    /// True when Space/Enter hits a focused button that either has a Flyout,
    /// or was not reached via keyboard navigation (Tab or directional keys).
    /// </summary>
    internal static bool ShouldSwallowStrayActivation(
        Key key,
        IInputElement? focused,
        NavigationMethod lastFocusNavMethod)
    {
        // For example, Space on a flyout button reached by pointer returns true, Enter on a plain
        // button reached by Tab returns false, and any key on a TextBox returns false.
        if (key is not (Key.Space or Key.Enter))
            return false;

        if (focused is not Button button)
            return false;

        bool isFlyoutTrigger = button.Flyout is not null;

        if (isFlyoutTrigger)
            return true;

        // Only Tab and Directional count as keyboard navigation, so Pointer or any other method
        // leads to the key being swallowed.
        bool keyboardDriven = lastFocusNavMethod is NavigationMethod.Directional or NavigationMethod.Tab;

        return !keyboardDriven;
    }

    private void OnWindowDragOver(object? sender, DragEventArgs e)
    {
        // Non-file drags are refused and marked handled so no child control changes the effect.
        if (!e.DataTransfer.Contains(DataFormat.File))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // If the file tab is disabled, only allow dragging supported image files over.
        if (DataContext is MainWindowViewModel mainVm && !mainVm.IsFileTabEnabled)
        {
            // TryGetFiles can return null, which leaves paths null, and entries without a local
            // path are dropped.
            var paths = e.DataTransfer.TryGetFiles()?
                .Select(f => f.TryGetLocalPath())
                .Where(p => p is not null)
                .Cast<string>()
                .ToList();

            // A null or empty list counts as not all images. For "a.PNG" and "b.jpg", GetExtension
            // yields ".PNG" and ".jpg", which are matched case-insensitively against
            // SupportedExtensions. One ".pdf" in the set rejects the whole drag.
            bool allImages = paths is { Count: > 0 } &&
                             paths.All(p => ImageTranslationViewModel.SupportedExtensions.Contains(
                                 Path.GetExtension(p), StringComparer.OrdinalIgnoreCase));

            e.DragEffects = allImages ? DragDropEffects.Copy : DragDropEffects.None;
        }
        else
        {
            e.DragEffects = DragDropEffects.Copy;
        }

        e.Handled = true;
    }

    private void OnWindowDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not MainWindowViewModel mainVm)
            return;

        if (!e.DataTransfer.Contains(DataFormat.File))
            return;

        var items = e.DataTransfer.TryGetFiles();
        if (items is null) return;

        var paths = items
            .Select(f => f.TryGetLocalPath())
            .Where(p => p is not null)
            .Cast<string>()
            .ToList();

        // When no dropped item has a local path, the event is left unhandled and the view model is
        // not called.
        if (paths.Count == 0) return;

        mainVm.HandleDroppedFiles(paths);
        e.Handled = true;
    }

    /// <summary>
    /// Declared async void so it can be called from the Opened and Activated lambdas without being
    /// awaited, which means the refresh runs in the background on every open or activation.
    /// </summary>
    private async void RefreshAccountFooterAsync()
    {
        if (DataContext is MainWindowViewModel main)
            await main.RefreshAccountStateAsync();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _selectionTranslationTrigger.SelectionTranslationRequested -= OnSelectionTranslationRequested;
        _globalHotkeyService.ScreenCaptureTriggered -= OnScreenCaptureHotkeyTriggered;
        // Also detaches itself, so this cleanup runs only once.
        Closed -= OnClosed;
    }

    private void OnScreenCaptureHotkeyTriggered(object? sender, EventArgs e)
    {
        // Post queues the work on the UI thread, so the capture command runs there whichever
        // thread raised the hotkey event.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MainWindowViewModel main)
                main.VoiceCapture.CaptureScreenTextCommand.Execute(null);
        });
    }

    private void OnSelectionTranslationRequested(object? sender, EventArgs e)
    {
        // The returned task is discarded, and failures inside the flow are handled by its own
        // try/catch.
        Dispatcher.UIThread.Post(() => _ = HandleSelectionTranslationRequestedAsync());
    }

    private async Task HandleSelectionTranslationRequestedAsync()
    {
        // Selection requests are ignored while any onboarding window is visible.
        if (IsOnboardingOpen())
            return;

        try
        {
            // Give the producer a short window to finish writing to clipboard
            // (some hosts announce the copy before the data is fully committed).
            await Task.Delay(80);
            string text = await _clipboard.GetTextAsync();
            if (string.IsNullOrWhiteSpace(text))
                return;

            if (_generalSettings.SelectionTranslationTarget == SelectionTranslationTarget.PopupWindow)
            {
                var cursorPos = GetCursorPositionSafe();
                // The popup path leaves the main window untouched and opens the agent window at
                // the cursor, or at (0,0) when the position is unknown.
                _windowCoordinator.ShowWindow<AgentWindowViewModel>(vm => vm.Open(text, cursorPos));
                return;
            }

            // Saved so the temporary Topmost = true set below can be reverted after the second
            // focus pass.
            bool wasTopmost = Topmost;

            // If window was minimized, restore it first.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            // Bring the translator above the foreground app and hand
            // keyboard focus to it.
            BringTranslatorToFront();
            Topmost = true;
            Activate();

            if (DataContext is MainWindowViewModel mainVm)
                mainVm.OpenSelectionTranslation(text);

            // Re-assert after a short delay in case focus drifted back.
            await Task.Delay(140);
            // Second raise-and-activate pass, done 140 ms after the text has been handed to the
            // view model.
            BringTranslatorToFront();
            Activate();
            Topmost = wasTopmost;
        }
        catch (Exception ex)
        {
            // Any failure after the onboarding check is logged and shown as a localized error on
            // the text tab.
            _logger.LogWarning(ex, "Selection translation flow failed.");
            if (DataContext is MainWindowViewModel mainVm)
            {
                mainVm.Text.ErrorMessage = UIStrings.Get("VM_Main_SelectionTranslationFailed");
            }
        }
    }

    private static bool IsOnboardingOpen()
    {
        // Yields false when there is no current application or it does not use the classic desktop
        // lifetime.
        return Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop &&
               desktop.Windows.OfType<OnboardingWindow>().Any(w => w.IsVisible);
    }

    private PixelPoint GetCursorPositionSafe()
    {
        var cursor = _windowFocus.GetCursorPosition();
        // A missing cursor position becomes the default PixelPoint, which is (0,0).
        return cursor.HasValue ? new PixelPoint(cursor.Value.X, cursor.Value.Y) : default;
    }

    private void BringTranslatorToFront()
    {
        // Without a native handle, or with a zero one, there is nothing for the focus service to
        // raise, so the method returns quietly.
        var handle = TryGetPlatformHandle()?.Handle;
        if (handle == null || handle == IntPtr.Zero)
            return;

        _windowFocus.BringToFront(handle.Value);
    }
}
