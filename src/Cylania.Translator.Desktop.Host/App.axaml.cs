using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Desktop.Host.Composition;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cylania.Translator.Desktop.Host;

/// <summary>Avalonia application; boots the generic host after the UI machine is up.</summary>
[ExcludeFromCodeCoverage]
public class App : Avalonia.Application
{
    private IHost? _host;
    private bool _isExiting;
    private ITrayPresentationService? _tray;

    /// <inheritdoc />
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        _host = ServiceRegistration.BuildHost();
        _host.Start();
        Log.Information("Generic Host started.");

        // Wire the live app-language service to the shell culture + VM refresh BEFORE the main window
        // (and the Header/Content bound to it) is constructed, so no view ever captures a stale string.
        _host.Services.GetRequiredService<AppLanguageViewModel>().Initialize();

        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime desktop:
                var firstLaunch = _host.Services.GetRequiredService<IFirstLaunchService>();
                var mainWindow = _host.Services.GetRequiredService<MainWindow>();
                var windowCoordinator = _host.Services.GetRequiredService<IWindowCoordinator>();

                // Announce the startup-host window so the coordinator can route translation-result popups
                // to it (and Settings/Glossary as owned modals). Must happen before any child window is
                // opened — i.e. before the first-run onboarding/activation gate below.
                windowCoordinator.RegisterExistingWindow<MainWindowViewModel>(mainWindow);

                if (OperatingSystem.IsWindows())
                {
                    // Tray app: closing the last window must not end the session.
                    desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    _tray = _host.Services.GetRequiredService<ITrayPresentationService>();
                    _tray.Initialize(mainWindow, LoadTrayIcon(), ExitApplication);
                }
                else
                {
                    // macOS/Linux: the Dock / window manager is the app affordance; closing the main
                    // window ends the session.
                    desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                }

                // The Exit handler stops the host when the exit does not come from
                // ExitApplication.
                desktop.Exit += OnDesktopExit;

                // A second launch brings this instance's main window to the front.
                var guard = Program.SingleInstance;
                if (guard is not null)
                {
                    // The handler is assigned before listening starts, so a request that arrives
                    // at once still finds it.
                    guard.ActivationRequested = () => ShowAndActivate(mainWindow);
                    guard.StartListening();
                }

                // Single startup-UX policy decides what the FIRST window is (mutually exclusive — never
                // onboarding + activation together).
                var experience = _host.Services.GetRequiredService<StartupExperiencePolicyService>()
                    .ResolveFirstRunExperience();
                if (experience != FirstRunExperience.None)
                {
                    // Off Windows the main window is the app owner while the first window is up;
                    // under the tray model on Windows it stays unassigned.
                    if (!OperatingSystem.IsWindows())
                    {
                        desktop.MainWindow = mainWindow;
                    }

                    // Posting defers the first window until this method, including
                    // base.OnFrameworkInitializationCompleted, has returned.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (experience == FirstRunExperience.EnterpriseActivation)
                        {
                            ShowActivation(firstLaunch, mainWindow);
                        }
                        else
                        {
                            ShowOnboarding(firstLaunch, mainWindow);
                        }
                    });
                }
                else
                {
                    desktop.MainWindow = mainWindow;
                }

                break;
        }

        // Installed after the windows are built and before the base call completes startup.
        UnhandledExceptionBridge.InitializeAvaloniaHandlers();
        base.OnFrameworkInitializationCompleted();

        var lifetime = _host.Services.GetRequiredService<IHostApplicationLifetime>();
        var startup = _host.Services.GetRequiredService<IStartupOrchestrator>();
        // Runs off the UI thread. Because the stopping token is also passed to Task.Run, the init
        // never starts if the host is already stopping.
        _ = Task.Run(() => startup.RunBackgroundInitAsync(lifetime.ApplicationStopping), lifetime.ApplicationStopping);
    }

    /// <summary>
    /// Loads the tray icon from the embedded asset. Returns null when the asset cannot be loaded.
    /// </summary>
    private static WindowIcon? LoadTrayIcon()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://Cylania.Translator.Desktop.Host/Assets/icon.ico"));
            return new WindowIcon(stream);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load tray icon; tray icon will have no image.");
            return null;
        }
    }

    private void ShowOnboarding(IFirstLaunchService firstLaunch, MainWindow mainWindow)
    {
        try
        {
            var onboarding = _host!.Services.GetRequiredService<OnboardingWindow>();
            // Attached before Show, so every way the window closes reaches this handler.
            onboarding.Closed += (_, _) =>
            {
                // Completing or closing the welcome flow both mark first launch done.
                firstLaunch.MarkCompleted();
                ShowAndActivate(mainWindow);
                (onboarding.DataContext as IDisposable)?.Dispose();
            };
            // Unowned, own taskbar entry on Windows, where the main window stays hidden under the tray model.
            if (OperatingSystem.IsWindows())
            {
                onboarding.Show();
            }
            else
            {
                onboarding.Show(mainWindow);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not show onboarding window.");
            // If the window cannot be shown, first launch is still marked done and the main window
            // is shown, so no instance runs without a visible window.
            firstLaunch.MarkCompleted();
            ShowAndActivate(mainWindow);
        }
    }

    private void ShowActivation(IFirstLaunchService firstLaunch, MainWindow mainWindow)
    {
        try
        {
            var activation = _host!.Services.GetRequiredService<ActivationWindow>();
            activation.Closed += (_, _) =>
            {
                (activation.DataContext as IDisposable)?.Dispose();
                // Launched decides between continuing into the main window and exiting.
                if (activation.Launched)
                {
                    firstLaunch.MarkCompleted();
                    ShowAndActivate(mainWindow);
                }
                else
                {
                    // The user closed before launching — do not strand an invisible running instance.
                    ExitApplication();
                }
            };
            // Same unowned, own-taskbar-entry rule as the onboarding window.
            if (OperatingSystem.IsWindows())
            {
                activation.Show();
            }
            else
            {
                activation.Show(mainWindow);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not show activation window.");
            firstLaunch.MarkCompleted();
            ShowAndActivate(mainWindow);
        }
    }

    private static void ShowAndActivate(Window window)
    {
        // A minimized window is restored first, because Show and Activate alone leave it
        // minimized.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }

    private void ExitApplication()
    {
        // Set first, so OnDesktopExit, which fires while the host stops, does not start a second
        // stop.
        _isExiting = true;

        // Hide the tray icon first so a stale Windows tray entry is not left behind while the host stops.
        try { _tray?.NotifyAppExiting(); }
        catch (Exception ex) { Log.Warning(ex, "Tray teardown failed; continuing with shutdown."); }

        // Runs off the UI thread with exit code 0. The call is not awaited, so the tray callback
        // returns at once.
        _ = Task.Run(() => AppShutdown.StopHostAndExitAsync(_host, 0, Environment.Exit));
    }

    private void OnDesktopExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        if (_isExiting)
        {
            return;
        }

        _isExiting = true; // the OS/system requested the exit — skip our own, then exit with its code
        Log.Information("Application exit requested (ExitCode={ExitCode}).", e.ApplicationExitCode);
        // The Exit handler cannot be awaited, so the stop is waited on synchronously, and the
        // lifetime's own exit code is passed on.
        AppShutdown.StopHostAndExitAsync(_host, e.ApplicationExitCode, Environment.Exit).GetAwaiter().GetResult();
    }
}
