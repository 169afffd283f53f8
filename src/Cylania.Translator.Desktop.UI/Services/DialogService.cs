/*
 * Shows message, confirmation and language-pack dialogs built in code, plus a file translation
 * options window. For the built dialogs, the outcome goes through a TaskCompletionSource: the
 * primary button sets true, the secondary button sets false, and closing the window sets the
 * default. Windows are shown modally over the active or main window. If there is no classic
 * desktop lifetime, they are shown modelessly and the method waits on a completion task instead.
 * After the language-pack dialog, choosing Download opens the given settings URI through the
 * shell.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.Services;

[ExcludeFromCodeCoverage]
internal sealed class DialogService : IDialogService
{
    private readonly ILogger<DialogService> _logger;

    public DialogService(ILogger<DialogService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// There is no secondary button and the default is false, so the result is true only when OK is
    /// clicked.
    /// </summary>
    public Task<bool> ShowMessageAsync(string title, string message)
    {
        return ShowDialogAsync(title, message, "OK", null, false);
    }

    public Task<bool> ShowConfirmationAsync(string title, string message)
    {
        // True only when the Delete button is pressed; Cancel or closing the window gives false.
        return ShowDialogAsync(title, message, UIStrings.Get("Dialog_Delete"), UIStrings.Get("Dialog_Cancel"), false);
    }

    public async Task ShowLanguagePackMissingAsync(string featureName, string message, string settingsUri)
    {
        var title = string.Format(UIStrings.Get("Dialog_LanguagePackRequired_Title"), featureName);
        // With RunContinuationsAsynchronously, the code after the await does not run inline inside
        // a button's Click handler, ahead of that handler's window.Close().
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var window = BuildDialogWindow(title, message,
            UIStrings.Get("Dialog_Download"),
            UIStrings.Get("Dialog_Close"),
            false, completion);

        var owner = GetOwnerWindow();
        if (owner is not null)
        {
            // ShowDialog completes when the window closes, and by then a button or the Closed
            // handler has set the completion.
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
            await completion.Task;
        }

        // True only when Download was clicked, because Close and the title-bar close both yield
        // false.
        if (await completion.Task)
        {
            try
            {
                // UseShellExecute lets the operating system open a URI with its registered handler
                // rather than treating it as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = settingsUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so the caller sees the dialog complete
                // normally.
                _logger.LogWarning(ex, "Failed to open OS settings URI '{Uri}'.", settingsUri);
            }
        }
    }

    private static async Task<bool> ShowDialogAsync(string title, string message, string primaryButtonText, string? secondaryButtonText, bool defaultResult)
    {
        // With no running Avalonia application, no window is built and the caller gets
        // defaultResult straight away.
        if (Avalonia.Application.Current is null)
        {
            return defaultResult;
        }

        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var window = BuildDialogWindow(title, message, primaryButtonText, secondaryButtonText, defaultResult, completion);

        var owner = GetOwnerWindow();
        if (owner is not null)
        {
            await window.ShowDialog(owner);
            return await completion.Task;
        }

        window.Show();
        return await completion.Task;
    }

    private static Window BuildDialogWindow(
        string title, string message,
        string primaryButtonText, string? secondaryButtonText,
        bool defaultResult,
        TaskCompletionSource<bool> completion)
    {
        // The width is fixed at 420 and the height follows the content. The 380 maximum width of
        // the message equals 420 minus twice the 20 padding of the border.
        var window = new Window
        {
            Title = title,
            Width = 420,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.Height
        };

        var messageText = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // The secondary button is added before the primary one, so in the right-aligned row it
        // sits to the left of the primary button.
        if (!string.IsNullOrWhiteSpace(secondaryButtonText))
        {
            var secondaryButton = new Button
            {
                Content = secondaryButtonText,
                MinWidth = 88,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            secondaryButton.Click += (_, _) =>
            {
                // TrySetResult lets the first outcome win, so the later Closed event cannot
                // overwrite this false.
                completion.TrySetResult(false);
                window.Close();
            };
            buttons.Children.Add(secondaryButton);
        }

        // IsDefault makes Enter activate this button.
        var primaryButton = new Button
        {
            Content = primaryButtonText,
            MinWidth = 88,
            IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        primaryButton.Click += (_, _) =>
        {
            completion.TrySetResult(true);
            window.Close();
        };
        buttons.Children.Add(primaryButton);

        window.Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = new StackPanel
            {
                Spacing = 18,
                Children =
                {
                    messageText,
                    buttons
                }
            }
        };

        // This covers closing by the title bar or the system. After a button click it is a no-op,
        // because the result is already set.
        window.Closed += (_, _) => completion.TrySetResult(defaultResult);

        return window;
    }

    public async Task<(Language Source, Language Target)?> ShowFileTranslationOptionsAsync(
        IReadOnlyList<Language> availableLanguages,
        Language initialSource,
        Language initialTarget,
        IReadOnlyList<string> fileNames,
        GeneralSettingsViewModel generalSettings,
        CancellationToken ct = default)
    {
        // The value returned is whatever vm.Result holds once the window has closed.
        var vm = new FileTranslationOptionsViewModel(availableLanguages, initialSource, initialTarget, fileNames, generalSettings);
        var window = new FileTranslationOptionsWindow
        {
            DataContext = vm
        };

        var owner = GetOwnerWindow();
        if (owner is not null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            // Without an owner the window is modeless, so this source stands in for ShowDialog's
            // wait until close.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            window.Closed += (_, _) => tcs.TrySetResult(true);
            window.Show();
            await tcs.Task;
        }

        return vm.Result;
    }

    private static Window? GetOwnerWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        // Prefers the window that has focus and falls back to MainWindow. It returns null outside
        // a classic desktop lifetime.
        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }
}
