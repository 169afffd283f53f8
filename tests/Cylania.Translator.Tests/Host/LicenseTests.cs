/*
 * Builds the Enterprise profile's services from in-memory configuration and checks three things in
 * order. First, model files placed under the app base directory's Models folder are seeded and
 * then used to translate. Second, the license settings and activation view models show the same
 * non-empty hardware ID. Third, a key that verification does not accept leaves the license
 * unconfigured while translation keeps working. The database and installed models go to a temp
 * folder. The bundled folder must sit in the shared base directory, so it is deleted right after
 * seeding.
 */
using Cylania.Translator.Application.Composition;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Delivery;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Desktop.UI.Composition;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.Composition;
using Cylania.Translator.Tests.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Host;

public class LicenseTests
{
    [Fact]
    public async Task Enterprise_seeds_bundled_models_shows_the_hardware_id_and_rolls_back_a_refused_key()
    {
        var folder = Directory.CreateTempSubdirectory("cylania-licence-").FullName;
        // Bundled layout is Models/en_de/1 with a dictionary.txt of source=target lines, created
        // where the seeder looks, under AppContext.BaseDirectory.
        var bundled = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Models", "en_de", "1"));
        File.WriteAllText(Path.Combine(bundled.FullName, "dictionary.txt"), "hello=hallo\nworld=welt");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DatabasePath"] = Path.Combine(folder, "cylania.db"),
            ["OfflineModels:BasePath"] = Path.Combine(folder, "models"),
            ["NativeSdk:ReleaseFolderPath"] = Path.Combine(InfrastructureTestHost.RepositoryRoot, "stubs", "run", "native"),
            ["NativeSdk:WorkerExecutablePath"] = InfrastructureTestHost.WorkerPath,
        }).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton(new SessionRefreshOptions());
        services.AddApplicationServices(DeliveryProfile.Enterprise).AddInfrastructureServices(configuration).AddDesktopUiServices();
        await using var provider = services.BuildServiceProvider();
        T Get<T>() where T : notnull => provider.GetRequiredService<T>();
        try
        {
            Assert.True(await Get<IBundledModelSeeder>().SeedAsync());
        }
        finally
        {
            // Deleting in finally means a failed seed does not leave a Models folder behind in the
            // shared output directory.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Models"), recursive: true);
        }
        var pair = new LanguagePair(new Language("en", "en", "en"), new Language("de", "de", "de"));
        // Worked example: with hello=hallo and world=welt, "Hello world" is expected to become
        // "Hallo welt", with the capital of the source word kept.
        var evaluation = await Get<TranslateTextUseCase>().ExecuteAsync(new TranslationRequest("Hello world", pair));
        Assert.Equal("Hallo welt", evaluation.Value!.TranslatedText);

        var settings = Get<LicenseSettingsViewModel>();
        Assert.NotEmpty(settings.HardwareId);
        Assert.Equal(settings.HardwareId, Get<ActivationWindowViewModel>().HardwareId);
        // Setting key and password starts verification without a command call. The test waits on
        // either outcome flag rather than assuming one.
        settings.LicenseKey = "CYL-1234-5678";
        settings.LicensePassword = "secret";
        await WaitUntil(() => settings.VerifyFailed || settings.VerifySucceeded);

        // Whatever verification reported, activation must not stick: neither the view model nor
        // the license service may show a configured license.
        Assert.False(settings.IsActivated);
        Assert.False(Get<ILicenseService>().Current.IsConfigured);
        // The seeded offline model must still translate after the refused key.
        Assert.Equal("Hallo welt", (await Get<TranslateTextUseCase>().ExecuteAsync(new TranslationRequest("Hello world", pair))).Value!.TranslatedText);
    }
}
