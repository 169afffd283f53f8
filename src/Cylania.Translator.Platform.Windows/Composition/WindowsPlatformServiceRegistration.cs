/*
 * Registers the Windows implementations of the application's platform contracts on the given
 * service collection. The "Updates" configuration section is bound to the update options, and
 * billing, audio recording, speech playback, speech and app updates each get one shared singleton
 * per container. The same collection is returned, so further registrations can be chained.
 */
using Cylania.Translator.Application.Contracts.Billing;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Platform.Windows.Billing;
using Cylania.Translator.Platform.Windows.Speech;
using Cylania.Translator.Platform.Windows.Updates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Platform.Windows.Composition;

public static class WindowsPlatformServiceRegistration
{
    public static IServiceCollection AddWindowsPlatformServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<AppUpdateOptions>(configuration.GetSection("Updates"));
        services.AddSingleton<IStoreBillingService, WindowsStoreBillingService>();
        services.AddSingleton<IAudioRecorderService, WindowsAudioRecorderService>();
        services.AddSingleton<ISpeechAudioPlayer, WindowsSpeechAudioPlayer>();
        services.AddSingleton<ISpeechService, WindowsSpeechService>();
        services.AddSingleton<IAppUpdateService, VelopackUpdateService>();
        return services;
    }
}
