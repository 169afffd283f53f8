/*
 * Registers the desktop UI's services, windows and view models in the dependency injection
 * container, along with a map from each window view model type to its window type. Singletons live
 * for the container's lifetime, so state held by those services and by the singleton view models
 * is shared across windows. These include the app language, general settings, shortcuts settings
 * and history panel view models. Transient windows and view models are created fresh on each
 * resolve. Every window in the map is registered as transient, and so is every view model in the
 * map, so both sides of each pair can be resolved.
 */
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Services;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Desktop.UI.Composition;

public static class DesktopUiServiceRegistration
{
    public static IServiceCollection AddDesktopUiServices(this IServiceCollection services)
    {
        // Infrastructure
        services.AddSingleton<ILocalizationService, ResxLocalizationService>();
        services.AddSingleton<IWindowCoordinator, WindowCoordinator>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IThemeManager, ThemeManager>();
        services.AddSingleton<IFilePickerService, FilePickerService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IScreenCaptureOverlayService, ScreenCaptureOverlayService>();
        services.AddSingleton<ITrayPresentationService, TrayPresentationService>();
        services.AddTransient<IOfflineTranslationActivator, OfflineTranslationActivator>();

        // Windows (shells)
        services.AddTransient<MainWindow>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<AgentWindow>();
        services.AddTransient<OnboardingWindow>();
        services.AddTransient<ActivationWindow>();
        services.AddTransient<InformationWindow>();
        services.AddTransient<UpgradeWindow>();

        // ViewModel → View navigation map
        services.AddSingleton(new WindowViewModelMap()
            .Add<MainWindowViewModel, MainWindow>()
            .Add<SettingsWindowViewModel, SettingsWindow>()
            .Add<AgentWindowViewModel, AgentWindow>()
            .Add<OnboardingWindowViewModel, OnboardingWindow>()
            .Add<ActivationWindowViewModel, ActivationWindow>()
            .Add<InformationWindowViewModel, InformationWindow>()
            .Add<UpgradeWindowViewModel, UpgradeWindow>());

        // ViewModels
        services.AddSingleton<AppLanguageViewModel>();
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<TextTranslationViewModel>();
        services.AddTransient<SettingsWindowViewModel>();
        services.AddSingleton<GeneralSettingsViewModel>();
        services.AddSingleton<ShortcutsSettingsViewModel>();
        services.AddTransient<OfflineSettingsViewModel>();
        services.AddTransient<AccountSettingsViewModel>();
        services.AddTransient<LicenseSettingsViewModel>();
        services.AddTransient<AppUpdateViewModel>();
        services.AddTransient<FileTranslationViewModel>();
        services.AddTransient<ImageTranslationViewModel>();
        services.AddTransient<WebTranslationViewModel>();
        services.AddTransient<VoiceAndCaptureViewModel>();
        services.AddSingleton<HistoryPanelViewModel>();
        services.AddTransient<AgentWindowViewModel>();
        services.AddTransient<OnboardingWindowViewModel>();
        services.AddTransient<ActivationWindowViewModel>();
        services.AddTransient<InformationWindowViewModel>();
        services.AddTransient<UpgradeWindowViewModel>();

        // Returning the collection lets callers chain further registrations.
        return services;
    }
}
