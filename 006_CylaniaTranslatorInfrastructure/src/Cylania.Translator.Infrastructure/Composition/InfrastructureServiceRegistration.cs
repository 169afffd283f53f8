using System.Net.Http.Headers;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Storage;
using Cylania.Translator.Infrastructure.Analytics;
using Cylania.Translator.Infrastructure.CloudApi;
using Cylania.Translator.Infrastructure.NativeSdk;
using Cylania.Translator.Infrastructure.Persistence;
using Cylania.Translator.NativeSdk;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.Composition;

public static class InfrastructureServiceRegistration
{
    public static IServiceCollection AddInfrastructureServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Options
        services.Configure<CylaniaApiOptions>(configuration.GetSection("CylaniaApi"));
        services.Configure<AccountApiOptions>(configuration.GetSection("AccountApi"));
        services.Configure<AnalyticsOptions>(configuration.GetSection("Analytics"));
        services.Configure<StorageOptions>(configuration.GetSection("Storage"));
        // An empty path would give every connection its own temporary database, losing the schema.
        services.PostConfigure<StorageOptions>(o =>
        {
            if (string.IsNullOrWhiteSpace(o.DatabasePath))
                o.DatabasePath = Path.Combine(AppDataPaths.Data, "cylania.db");
        });
        var modelStorage = configuration.GetSection("OfflineModels").Get<OfflineModelStorageOptions>() ?? new();
        if (string.IsNullOrWhiteSpace(modelStorage.BasePath))
            modelStorage.BasePath = AppDataPaths.Models;
        services.Configure<OfflineModelStorageOptions>(o => o.BasePath = modelStorage.BasePath);
        var nativeSdk = configuration.GetSection("NativeSdk").Get<NativeSdkOptions>() ?? new();
        if (string.IsNullOrWhiteSpace(nativeSdk.ModelBasePath))
            nativeSdk.ModelBasePath = modelStorage.BasePath;
        services.AddSingleton(nativeSdk);

        // Persistence
        services.AddSingleton<IHistoryRepository, SqliteHistoryRepository>();
        services.AddSingleton<IKeyValueStore, SqliteKeyValueStore>();
        services.AddSingleton<IAccountTokenStore, KeyValueAccountTokenStore>();

        // Cloud
        var api = configuration.GetSection("CylaniaApi").Get<CylaniaApiOptions>() ?? new();
        void ConfigureApiClient(HttpClient http)
        {
            http.BaseAddress = new Uri(api.ApiBaseUrl.EndsWith('/') ? api.ApiBaseUrl : api.ApiBaseUrl + "/");
            http.Timeout = TimeSpan.FromSeconds(api.TimeoutSeconds);
        }
        services.AddHttpClient<CylaniaCloudProvider>(http =>
        {
            ConfigureApiClient(http);
            http.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(api.TranslationAuthHeader);
        });
        services.AddHttpClient(CylaniaCloudApiConstants.VoiceSupportClientName, ConfigureApiClient);
        services.AddSingleton<GarredexLanguageSupportCache>();
        services.AddHttpClient<IServerSpeechService, GarredexSpeechService>(ConfigureApiClient);
        services.AddHttpClient<IServerSttService, GarredexSttService>(ConfigureApiClient);
        services.AddHttpClient<IWebPageTranslator, GarredexWebPageTranslator>(ConfigureApiClient);
        services.AddSingleton<IAccountService, CylaniaAccountService>();

        // Native SDK: a failed construction (e.g. missing native files) is retried on the next use.
        services.AddSingleton<INativeSdkTranslator>(sp =>
            new NativeSdkClient(sp.GetRequiredService<NativeSdkOptions>(), sp.GetRequiredService<ILogger<NativeSdkClient>>()));
        services.AddTransient(sp => new Lazy<INativeSdkTranslator>(
            sp.GetRequiredService<INativeSdkTranslator>, LazyThreadSafetyMode.PublicationOnly));
        services.AddSingleton<NativeSdkTranslationProvider>();
        services.AddSingleton<NativeSdkDocumentProvider>();
        services.AddSingleton<NativeSdkLanguageRepository>();

        // Analytics
        if (AnalyticsConstants.Enabled)
            services.AddSingleton<IAnalyticsService, PostHogAnalyticsService>();
        else
            services.AddSingleton<IAnalyticsService, AnalyticsServiceStub>();

        return services;
    }
}
