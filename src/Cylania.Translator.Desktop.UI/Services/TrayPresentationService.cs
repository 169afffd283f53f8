/*
 * Puts the app in the system tray and turns closing the main window into hiding it. Initialize
 * builds a tray menu whose items switch the main view model's mode and bring the window forward,
 * then hooks the window's Closing event. Until NotifyAppExiting sets the exiting flag, every close
 * is cancelled. The window then hides once the minimize-to-tray hint has been confirmed or is not
 * needed. Menu labels and the hint dialog's text follow culture changes raised by the localization
 * service.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.Services;

[ExcludeFromCodeCoverage]
internal sealed class TrayPresentationService : ITrayPresentationService
{
    private readonly ITrayMinimizeHintService _hintService;
    private readonly ILocalizationService _localization;
    private readonly ILogger<TrayPresentationService> _logger;
    private TrayIcon? _tray;
    /// <summary>
    /// Set by NotifyAppExiting. Once it is true, the Closing handler lets the close go ahead
    /// instead of cancelling it.
    /// </summary>
    private bool _isExiting;

    // Tray menu items we re-label when the culture changes while the menu exists.
    private NativeMenuItem? _itemText, _itemFile, _itemWeb, _itemCapture, _itemQuit;

    public TrayPresentationService(
        ITrayMinimizeHintService hintService,
        ILocalizationService localization,
        ILogger<TrayPresentationService> logger)
    {
        _hintService = hintService;
        _localization = localization;
        _logger = logger;
    }

    /// <summary>
    /// Throws InvalidOperationException when Avalonia has no current application or the window's
    /// DataContext is not a MainWindowViewModel. Both checks run before any tray state is created.
    /// </summary>
    public void Initialize(Window mainWindow, WindowIcon icon, Action onQuitRequested)
    {
        Avalonia.Application? app = Avalonia.Application.Current;
        if (app is null)
        {
            throw new InvalidOperationException("Avalonia application is not initialized.");
        }

        if (mainWindow.DataContext is not MainWindowViewModel mainVm)
        {
            throw new InvalidOperationException(
                "The main window's DataContext must be MainWindowViewModel before tray initialization.");
        }

        SetupTrayIcon(app, mainWindow, mainVm, icon, onQuitRequested);
        AttachMinimizeToTray(mainWindow);
    }

    /// <summary>
    /// Call this before closing the main window for good. It stops the Closing handler from
    /// cancelling the close and hides the tray icon.
    /// </summary>
    public void NotifyAppExiting()
    {
        _isExiting = true;
        if (_tray is not null)
        {
            _tray.IsVisible = false;
        }
    }

    private void SetupTrayIcon(
        Avalonia.Application app,
        Window mainWindow,
        MainWindowViewModel mainVm,
        WindowIcon icon,
        Action onQuitRequested)
    {
        var menu = new NativeMenu();

        _itemText = new NativeMenuItem { Header = UIStrings.Get("Tray_TranslateText") };
        _itemText.Click += (_, _) =>
        {
            mainVm.SwitchToTextModeCommand.Execute(null);
            ShowAndActivate(mainWindow);
        };

        _itemFile = new NativeMenuItem { Header = UIStrings.Get("Tray_TranslateDocument") };
        _itemFile.Click += (_, _) =>
        {
            mainVm.SwitchToFileModeCommand.Execute(null);
            ShowAndActivate(mainWindow);
        };

        _itemWeb = new NativeMenuItem { Header = UIStrings.Get("Tray_TranslateWebsite") };
        _itemWeb.Click += (_, _) =>
        {
            mainVm.SwitchToWebModeCommand.Execute(null);
            ShowAndActivate(mainWindow);
        };

        _itemCapture = new NativeMenuItem { Header = UIStrings.Get("Tray_TranslateScreenText") };
        _itemCapture.Click += (_, _) =>
        {
            mainVm.SwitchToImageModeCommand.Execute(null);
            ShowAndActivate(mainWindow);
        };

        menu.Add(_itemText);
        menu.Add(_itemFile);
        menu.Add(_itemWeb);
        menu.Add(_itemCapture);
        menu.Add(new NativeMenuItemSeparator());

        _itemQuit = new NativeMenuItem { Header = UIStrings.Get("Tray_Close") };
        _itemQuit.Click += (_, _) => onQuitRequested();
        menu.Add(_itemQuit);

        // Re-label the tray menu on language change. Post to UI thread in case the caller
        // switched culture from a background context.
        _localization.CultureChanged += (_, _) =>
            Dispatcher.UIThread.Post(RelabelTrayMenu);

        // The icon is registered on the application through SetIcons. Clicking it shows and
        // activates the main window, the same as the mode items do.
        _tray = new TrayIcon
        {
            Icon = icon,
            ToolTipText = "Cylania Translator",
            Menu = menu
        };
        _tray.Clicked += (_, _) => ShowAndActivate(mainWindow);

        TrayIcon.SetIcons(app, new TrayIcons { _tray });
    }

    private void RelabelTrayMenu()
    {
        // All menu items are assigned together in SetupTrayIcon. A null text item means the menu
        // was never built, and a non-null one means the other items can be dereferenced.
        if (_itemText is null)
        {
            return;
        }
        _itemText.Header = UIStrings.Get("Tray_TranslateText");
        _itemFile!.Header = UIStrings.Get("Tray_TranslateDocument");
        _itemWeb!.Header = UIStrings.Get("Tray_TranslateWebsite");
        _itemCapture!.Header = UIStrings.Get("Tray_TranslateScreenText");
        _itemQuit!.Header = UIStrings.Get("Tray_Close");
    }

    private static void ShowAndActivate(Window window)
    {
        // A minimized window is set back to Normal first, so it is brought up in its normal state
        // before being shown and focused.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }

    private void AttachMinimizeToTray(Window mainWindow)
    {
        // e.Cancel is set before the first await, so the close is already cancelled by the time
        // the hint dialog is awaited. Setting it after the await would come too late to stop the
        // window closing.
        mainWindow.Closing += async (_, e) =>
        {
            if (_isExiting)
            {
                return;
            }

            e.Cancel = true;

            // The window hides only when the hint is not needed or OK was pressed. Dismissing the
            // dialog any other way leaves the window open.
            if (await ShowTrayHintIfNeededAsync(mainWindow))
            {
                mainWindow.Hide();
            }
        };
    }

    /// <summary>
    /// Returns true when the hint is suppressed, and otherwise only if OK was pressed. If the
    /// dialog cannot be shown, the failure is logged, and because OK was never pressed the method
    /// returns false.
    /// </summary>
    private async Task<bool> ShowTrayHintIfNeededAsync(Window owner)
    {
        if (!_hintService.ShouldShow)
        {
            return true;
        }

        var dialog = new Window
        {
            Title = "Cylania Translator",
            Width = 400,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.Height
        };

        var dontShowCheck = new CheckBox { Content = UIStrings.Get("Tray_Hint_DontShow") };
        var okButton = new Button { Content = UIStrings.Get("Tray_Hint_OK"), MinWidth = 80, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };

        // Set only by the OK button. It separates an explicit choice from closing the dialog by
        // the X button, Escape or similar.
        var confirmed = false;
        okButton.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };

        var hintText = new TextBlock
        {
            Text = UIStrings.Get("Tray_Hint_Text"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360
        };

        dialog.Content = new Border
        {
            Padding = new Thickness(20),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    hintText,
                    dontShowCheck,
                    new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { okButton }
                    }
                }
            }
        };

        // The "don't show again" preference is saved when the dialog CLOSES, not when the
        // checkbox toggles. Otherwise dismissing the dialog with the X button, Escape, or
        // the taskbar close would still set the flag even though no visible choice was made.
        dialog.Closed += (_, _) =>
        {
            if (confirmed && dontShowCheck.IsChecked == true)
            {
                _hintService.DismissPermanently();
            }
        };

        // Live-update the dialog's strings when the user switches culture mid-display.
        // Unsubscribe after the dialog closes so we don't leak across multiple dialog
        // opens over the app's lifetime.
        EventHandler<System.Globalization.CultureInfo> cultureHandler = (_, _) =>
        {
            hintText.Text = UIStrings.Get("Tray_Hint_Text");
            dontShowCheck.Content = UIStrings.Get("Tray_Hint_DontShow");
            okButton.Content = UIStrings.Get("Tray_Hint_OK");
        };
        _localization.CultureChanged += cultureHandler;

        try
        {
            await dialog.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not show tray minimize hint dialog.");
        }
        finally
        {
            // The handler is removed whether the dialog closed normally or failed to show.
            _localization.CultureChanged -= cultureHandler;
        }

        return confirmed;
    }
}
