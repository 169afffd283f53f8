using System;
using System.IO;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Cylania.Translator.Application.Composition;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Delivery;
using Cylania.Translator.Desktop.UI.Composition;
using Cylania.Translator.Infrastructure.Composition;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
#if WINDOWS
using Cylania.Translator.Platform.Windows.Composition;
#else
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Lifecycle;
using Cylania.Stubs.Devices;
#endif

namespace Cylania.Translator.Desktop.Host.Composition;

/// <summary>The composition root: one generic host holding every layer's services.</summary>
public static class ServiceRegistration
{
    /// <summary>
    /// Builds the host from the shipped appsettings.json, then the file named by <c>--SettingsFile</c>
    /// (e.g. the local settings in stubs/), then the command line.
    /// </summary>
    public static IHost BuildHost(string[]? args = null)
    {
        args ??= Environment.GetCommandLineArgs()[1..];
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var configuration = builder.Configuration;
        if (configuration["SettingsFile"] is { Length: > 0 } settingsFile)
        {
            configuration.AddJsonFile(Path.GetFullPath(settingsFile), optional: false).AddCommandLine(args);
        }

        var services = builder.Services;
        services.AddSerilog();
        services.AddSingleton(configuration.GetSection("SessionRefresh").Get<SessionRefreshOptions>() ?? new SessionRefreshOptions());
        services.AddApplicationServices(BuildDeliveryProfile.Resolve());
        services.AddInfrastructureServices(configuration);
        services.AddDesktopUiServices();
#if WINDOWS
        services.AddWindowsPlatformServices(configuration);
#else
        services.AddSingleton<IAppUpdateService, NoopUpdateService>();
        services.AddStandInDevices(configuration);
#endif
        var host = builder.Build();
        // Ctrl+C and SIGTERM reach the host's console lifetime, which only stops the host: they end the program
        // the way closing its main window does.
        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => Dispatcher.UIThread.Post(() =>
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown()));
        return host;
    }
}
