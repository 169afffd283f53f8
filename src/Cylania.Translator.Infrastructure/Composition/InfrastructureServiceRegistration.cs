/*
 * Registers the infrastructure services in the container. Configuration sections are bound to
 * options, and it adds persistence, cloud HTTP clients, the native SDK, provider routers, offline
 * models, remote config, diagnostics, desktop and analytics services, plus a set registered only
 * off Windows. Some sections (CylaniaApi for the clients, OfflineModels, NativeSdk, RemoteConfig)
 * are read right away, so those values are fixed when this method runs; the others are bound
 * through Configure and read on resolution. Path defaults flow in order: an empty model base path
 * becomes AppDataPaths.Models, and an empty native-SDK model path then takes that same path.
 */
using System.Net.Http.Headers;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Contracts.Diagnostics;
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.Contracts.Languages;
using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Contracts.Translation;
using Cylania.Translator.Application.Storage;
using Cylania.Translator.Infrastructure.Analytics;
using Cylania.Translator.Infrastructure.CloudApi;
using Cylania.Translator.Infrastructure.Desktop;
using Cylania.Translator.Infrastructure.Diagnostics;
using Cylania.Translator.Infrastructure.Models;
using Cylania.Translator.Infrastructure.NativeSdk;
using Cylania.Translator.Infrastructure.Persistence;
using Cylania.Translator.Infrastructure.Routing;
using Cylania.Translator.Infrastructure.Platform;
using Cylania.Translator.NativeSdk;
using Cylania.Translator.NativeSdk.OutOfProcess;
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
        // Read here so the one resolved base path can feed both the options below and the native
        // SDK.
        var modelStorage = configuration.GetSection("OfflineModels").Get<OfflineModelStorageOptions>() ?? new();
        if (string.IsNullOrWhiteSpace(modelStorage.BasePath))
            modelStorage.BasePath = AppDataPaths.Models;
        // Only BasePath is copied into the options registered here.
        services.Configure<OfflineModelStorageOptions>(o => o.BasePath = modelStorage.BasePath);
        var nativeSdk = configuration.GetSection("NativeSdk").Get<NativeSdkOptions>() ?? new();
        if (string.IsNullOrWhiteSpace(nativeSdk.ModelBasePath))
            nativeSdk.ModelBasePath = modelStorage.BasePath;
        // Registered as a single instance rather than through IOptions, so changes made to it
        // after startup are seen by every consumer.
        services.AddSingleton(nativeSdk);

        // Persistence
        services.AddSingleton<IHistoryRepository, SqliteHistoryRepository>();
        services.AddSingleton<IKeyValueStore, SqliteKeyValueStore>();
        services.AddSingleton<IAccountTokenStore, KeyValueAccountTokenStore>();
        services.AddSingleton<IFileTranslationHistoryRepository, SqliteFileTranslationHistoryRepository>();
        services.AddSingleton<IFirstLaunchService, KeyValueFirstLaunchService>();
        services.AddSingleton<ITrayMinimizeHintService, KeyValueTrayMinimizeHintService>();

        // Cloud
        var api = configuration.GetSection("CylaniaApi").Get<CylaniaApiOptions>() ?? new();
        void ConfigureApiClient(HttpClient http)
        {
            // A trailing slash makes relative paths add to the base path. A base ending in /v1
            // resolves getLanguages to /v1/getLanguages; without the slash it would resolve to
            // /getLanguages.
            http.BaseAddress = new Uri(api.ApiBaseUrl.EndsWith('/') ? api.ApiBaseUrl : api.ApiBaseUrl + "/");
            http.Timeout = TimeSpan.FromSeconds(api.TimeoutSeconds);
        }
        services.AddHttpClient<CylaniaCloudProvider>(http =>
        {
            ConfigureApiClient(http);
            // Only this client sends the translation Authorization header. Parse throws on a
            // malformed value, which shows up when this client is first created.
            http.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(api.TranslationAuthHeader);
        });
        // Named client with only the shared base address and timeout.
        services.AddHttpClient(CylaniaCloudApiConstants.VoiceSupportClientName, ConfigureApiClient);
        services.AddSingleton<GarredexLanguageSupportCache>();
        services.AddHttpClient<IServerSpeechService, GarredexSpeechService>(ConfigureApiClient);
        services.AddHttpClient<IServerSttService, GarredexSttService>(ConfigureApiClient);
        services.AddHttpClient<IWebPageTranslator, GarredexWebPageTranslator>(ConfigureApiClient);
        services.AddSingleton<IAccountService, CylaniaAccountService>();
        services.AddHttpClient<CylaniaCloudLanguageRepository>(ConfigureApiClient);

        // Native SDK, in a worker process unless RunInProcess: a failed construction (e.g. missing native files) is retried on the next use.
        services.AddSingleton<INativeSdkTranslator>(sp =>
        {
            // Resolved first only for its side effect, so the options read on the next line
            // already hold the stored licence.
            sp.GetRequiredService<ILicenseService>(); // puts the stored licence into the options first
            var options = sp.GetRequiredService<NativeSdkOptions>();
            return options.RunInProcess
                ? new NativeSdkClient(options, sp.GetRequiredService<ILogger<NativeSdkClient>>())
                : new NativeSdkWorkerClient(options, sp.GetRequiredService<ILogger<NativeSdkWorkerClient>>());
        });
        // Transient, so each consumer gets its own Lazy, but all of them resolve to the same
        // singleton. PublicationOnly does not cache a factory exception, so the next Value call
        // tries again.
        services.AddTransient(sp => new Lazy<INativeSdkTranslator>(
            sp.GetRequiredService<INativeSdkTranslator>, LazyThreadSafetyMode.PublicationOnly));
        services.AddSingleton<NativeSdkTranslationProvider>();
        services.AddSingleton<NativeSdkDocumentProvider>();
        services.AddSingleton<NativeSdkLanguageRepository>();
        services.AddSingleton<ILicenseService, NativeSdkLicenseService>();

        // Cloud or native, per call, by WorkspaceStateStore.ActiveProviderKind (transient: they hold typed HttpClients)
        services.AddTransient<ITranslationProvider, TranslationProviderRouter>();
        services.AddTransient<IDocumentTranslationProvider, DocumentTranslationProviderRouter>();
        services.AddTransient<ILanguageRepository, LanguageRepositoryRouter>();

        // Offline models
        void ConfigureModelClient(HttpClient http) => http.BaseAddress =
            new Uri(api.ModelDownloadBaseUrl.EndsWith('/') ? api.ModelDownloadBaseUrl : api.ModelDownloadBaseUrl + "/");
        services.AddHttpClient<IOfflineModelCatalogService, OfflineModelCatalogService>(ConfigureModelClient);
        services.AddHttpClient<IOfflineModelPackageInstaller, OfflineModelPackageInstaller>(ConfigureModelClient);
        services.AddSingleton<IOfflineModelPackageRemover, OfflineModelPackageRemover>();
        services.AddSingleton<IOfflineModelArchiveImporter, OfflineModelArchiveImporter>();
        services.AddSingleton<IBundledModelSeeder, BundledModelSeeder>();

        // Remote config
        services.AddSingleton(configuration.GetSection("RemoteConfig").Get<RemoteConfigOptions>() ?? new());
        services.AddHttpClient<IRemoteConfigProvider, CylaniaRemoteConfigProvider>((sp, http) =>
            http.Timeout = TimeSpan.FromSeconds(sp.GetRequiredService<RemoteConfigOptions>().TimeoutSeconds));

        // Diagnostics
        services.AddSingleton<ICrashReporter, SentryCrashReporter>();
        services.AddSingleton<IDiagnosticsBundleWriter, ZipDiagnosticsBundleWriter>();

        // Desktop
        services.AddSingleton<IFileSystemService, LocalFileSystemService>();
        services.AddSingleton<IUrlOpener, ShellUrlOpener>();

        // Analytics: PostHog in builds with ANALYTICS_ENABLED, where the delivery profile allows telemetry
        services.AddSingleton<IAnalyticsService>(sp =>
            AnalyticsConstants.Enabled && sp.GetRequiredService<IDeliveryProfile>().TelemetryEnabled
                ? ActivatorUtilities.CreateInstance<PostHogAnalyticsService>(sp)
                : new AnalyticsServiceStub());

        // Linux desktop
        if (!OperatingSystem.IsWindows())
        {
            services.AddSingleton<IOcrService, TesseractOcrService>();
            services.AddSingleton<ISpeechService, EspeakSpeechService>();
            services.AddSingleton<ISttService, PocketsphinxSttService>();
            services.AddSingleton<IGlobalHotkeyService, X11GlobalHotkeyService>();
            services.AddSingleton<ISelectionTranslationTriggerService, X11SelectionTranslationTriggerService>();
            services.AddSingleton<IWindowFocusService, X11WindowFocusService>();
            services.AddSingleton<IExternalTextInsertionService, X11TextInsertionService>();
            services.AddSingleton<IStartupService, XdgStartupService>();
        }

        return services;
    }
}
