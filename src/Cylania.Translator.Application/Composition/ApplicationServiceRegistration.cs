/*
 * Registers the application layer's services in a dependency injection container, using the
 * delivery profile to pick the entitlement provider and the initial translation provider. Most
 * services are singletons, while use cases are transient. Several use cases are also exposed as
 * singleton Func factories, so long-lived consumers get a fresh instance on each call.
 * IKeyValueStore and loggers are resolved from the container but are not registered here.
 */
using Cylania.Translator.Application.Capabilities;
using Cylania.Translator.Application.Contracts.Billing;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Billing;
using Cylania.Translator.Application.Diagnostics;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Application.Licensing;
using Cylania.Translator.Application.Lifecycle;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Orchestration.BackgroundJobs;
using Cylania.Translator.Application.Orchestration.BackgroundJobs.Handlers;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Application.Contracts.Orchestration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Composition;

public static class ApplicationServiceRegistration
{
    public static IServiceCollection AddApplicationServices(
        this IServiceCollection services,
        IDeliveryProfile deliveryProfile)
    {
        services.AddSingleton(deliveryProfile);
        // TryAddSingleton adds these options only when no registration for the type exists yet, so
        // a host that registers its own instance before this call keeps it.
        services.TryAddSingleton(new RemoteConfigOptions());
        services.TryAddSingleton(new SessionRefreshOptions());
        // Registered as a concrete type so that the fallback branch below returns this same
        // singleton rather than building a second instance.
        services.AddSingleton<CloudEntitlementProvider>();
        // Case order matters: a LocalLicense entitlement source wins over StoreInApp billing, so a
        // profile with both yields LicenseEntitlementProvider. ActivatorUtilities builds the
        // provider from container-resolved constructor arguments without registering it. Because
        // the registration is a singleton, the factory runs once.
        services.AddSingleton<IEntitlementProvider>(sp => deliveryProfile switch
        {
            { EntitlementSource: EntitlementSource.LocalLicense } => ActivatorUtilities.CreateInstance<LicenseEntitlementProvider>(sp),
            { BillingMode: BillingMode.StoreInApp } => ActivatorUtilities.CreateInstance<StoreEntitlementProvider>(sp),
            _ => sp.GetRequiredService<CloudEntitlementProvider>()
        });
        services.AddSingleton<ICapabilityService, CapabilityService>();
        services.AddSingleton<IStartupOrchestrator, StartupOrchestrator>();
        // Registers the system clock as the TimeProvider so that services depending on time can
        // receive a substitutable clock.
        services.AddSingleton(TimeProvider.System);
        // A factory is used so the store's ActiveProviderKind starts at the profile's
        // DefaultProvider. Resolution throws if no IKeyValueStore has been registered.
        services.AddSingleton(sp => new WorkspaceStateStore(
            sp.GetRequiredService<IKeyValueStore>(),
            sp.GetRequiredService<ILogger<WorkspaceStateStore>>())
        {
            ActiveProviderKind = deliveryProfile.DefaultProvider
        });
        services.AddSingleton<TranslationCacheService>();
        services.AddSingleton<LanguageCatalogStore>();
        // Each invocation of the delegate resolves a new transient FetchLanguagesUseCase, so
        // singletons never hold one captured instance.
        services.AddSingleton<Func<FetchLanguagesUseCase>>(sp =>
            () => sp.GetRequiredService<FetchLanguagesUseCase>());
        services.AddSingleton<OfflineLanguageCatalogRefreshService>();
        services.AddSingleton<RemoteConfigStateStore>();
        services.AddSingleton<RemoteConfigRefreshService>();
        services.AddSingleton<StartupExperiencePolicyService>();
        services.AddSingleton<TextTranslationLimitsPolicyService>();
        services.AddSingleton<SessionStateStore>();
        services.AddSingleton<SessionRefreshService>();
        // When another IStoreBillingService is registered later, a single-service resolution
        // returns that later registration.
        services.AddSingleton<IStoreBillingService, UnavailableStoreBillingService>();
        services.AddSingleton<StoreSubscriptionStateStore>();
        services.AddSingleton<StoreSubscriptionRefreshService>();
        services.AddSingleton<Func<TranslateFileUseCase>>(sp =>
            () => sp.GetRequiredService<TranslateFileUseCase>());
        // Both handlers are returned, in registration order, when
        // IEnumerable<IBackgroundJobHandler> is resolved. Resolving a single IBackgroundJobHandler
        // gives ModelDownloadJobHandler, the last one registered.
        services.AddSingleton<IBackgroundJobHandler, DocumentTranslationJobHandler>();
        services.AddSingleton<IBackgroundJobHandler, ModelDownloadJobHandler>();
        services.AddSingleton<IBackgroundJobCoordinator, BackgroundJobCoordinator>();
        services.AddSingleton<FileTranslationWorkflow>();
        // Each resolution creates a new instance of the use case.
        services.AddTransient<TranslateTextUseCase>();
        services.AddTransient<GetTranslationHistoryUseCase>();
        services.AddTransient<DeleteTranslationHistoryEntryUseCase>();
        services.AddTransient<FetchLanguagesUseCase>();
        services.AddTransient<TranslateFileUseCase>();
        services.AddTransient<GetOfflineModelCatalogUseCase>();
        services.AddTransient<QueueOfflineModelDownloadUseCase>();
        services.AddTransient<RemoveOfflineModelPackageUseCase>();
        services.AddTransient<ImportOfflineModelArchiveUseCase>();
        services.AddTransient<VerifyOfflineLicenseUseCase>();
        services.AddTransient<ExportDiagnosticsUseCase>();
        services.AddSingleton<Func<ExportDiagnosticsUseCase>>(sp => () => sp.GetRequiredService<ExportDiagnosticsUseCase>());
        // Returns the same collection so that calls can be chained.
        return services;
    }
}
