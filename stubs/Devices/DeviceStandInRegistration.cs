// Registers the stand-ins for the microphone and the speaker.
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Stubs.Devices;

public static class DeviceStandInRegistration
{
    public static IServiceCollection AddStandInDevices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IAudioRecorderService>(new WavFileMicrophone(configuration));
        services.AddSingleton<ISpeechAudioPlayer>(new FolderSpeaker(configuration));
        return services;
    }
}
