/*
 * Runs the app's background startup sequence and keeps crash-report context in step with session
 * and capability state. RunBackgroundInitAsync awaits six steps in a fixed order through RunStep,
 * which skips a step once cancellation is requested and logs and swallows any exception so later
 * steps still run. Seeding bundled models may force an offline catalog refresh. Analytics setup
 * records whether this is a first install, and the last step reads that flag to open a thank-you
 * URL from the first remote config snapshot.
 */
using Cylania.Translator.Application.Billing;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Diagnostics;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Lifecycle;

internal sealed class StartupOrchestrator : IStartupOrchestrator
{
    private readonly ILogger<StartupOrchestrator> _logger;
    private readonly ICapabilityService _capabilities;
    private readonly RemoteConfigRefreshService _remoteConfigRefreshService;
    private readonly RemoteConfigStateStore _remoteConfigState;
    private readonly SessionStateStore _sessionState;
    private readonly SessionRefreshService _sessionRefreshService;
    private readonly IAnalyticsService _analytics;
    private readonly IUrlOpener _urlOpener;
    private readonly ICrashReporter _crashReporter;
    private readonly IBundledModelSeeder _bundledModelSeeder;
    private readonly OfflineLanguageCatalogRefreshService _offlineLanguageCatalogRefreshService;
    private readonly StoreSubscriptionRefreshService _storeSubscriptionRefreshService;
    /// <summary>
    /// Set by SetupAnalyticsAsync and read by RefreshRemoteConfigAsync, so it only has meaning
    /// because SetupAnalytics runs earlier in the sequence. If analytics setup throws, it stays
    /// false.
    /// </summary>
    private bool _isFirstInstall;

    public StartupOrchestrator(
        ILogger<StartupOrchestrator> logger,
        ICapabilityService capabilities,
        RemoteConfigRefreshService remoteConfigRefreshService,
        RemoteConfigStateStore remoteConfigState,
        SessionStateStore sessionState,
        SessionRefreshService sessionRefreshService,
        IAnalyticsService analytics,
        IUrlOpener urlOpener,
        ICrashReporter crashReporter,
        IBundledModelSeeder bundledModelSeeder,
        OfflineLanguageCatalogRefreshService offlineLanguageCatalogRefreshService,
        StoreSubscriptionRefreshService storeSubscriptionRefreshService)
    {
        _logger = logger;
        _capabilities = capabilities;
        _remoteConfigRefreshService = remoteConfigRefreshService;
        _remoteConfigState = remoteConfigState;
        _sessionState = sessionState;
        _sessionRefreshService = sessionRefreshService;
        _analytics = analytics;
        _urlOpener = urlOpener;
        _crashReporter = crashReporter;
        _bundledModelSeeder = bundledModelSeeder;
        _offlineLanguageCatalogRefreshService = offlineLanguageCatalogRefreshService;
        _storeSubscriptionRefreshService = storeSubscriptionRefreshService;

        // Keep crash reports in sync with session and capability state.
        _sessionState.Changed += OnSessionChanged;

        // This lambda handler is never unsubscribed, so the capability service keeps this
        // orchestrator referenced for as long as the service itself lives.
        _capabilities.SnapshotChanged += (_, cap) => _crashReporter.SetAppContext(cap);
    }

    /// <summary>
    /// Runs the startup refresh pipeline step by step; a failing step is logged
    /// and skipped so the remaining steps still run.
    /// </summary>
    public async Task RunBackgroundInitAsync(CancellationToken cancellationToken = default)
    {
        // Order matters: SeedBundledModels must complete before RefreshCapabilities,
        // otherwise the very first call there observes an empty local catalog.
        _logger.LogInformation("Background startup sequence started.");

        await RunStep("SeedBundledModels", SeedBundledModelsAsync, cancellationToken);
        await RunStep("SetupAnalytics", SetupAnalyticsAsync, cancellationToken);
        await RunStep("RefreshCapabilities", RefreshCapabilitiesAsync, cancellationToken);
        await RunStep("RefreshSession", RefreshSessionAsync, cancellationToken);
        await RunStep("RefreshStoreSubscription", RefreshStoreSubscriptionAsync, cancellationToken);
        await RunStep("RefreshRemoteConfig", RefreshRemoteConfigAsync, cancellationToken);

        _logger.LogInformation("Background startup sequence completed.");
    }

    private async Task RunStep(string stepName, Func<CancellationToken, Task> step, CancellationToken cancellationToken)
    {
        // Checked before each step, so once shutdown begins every remaining step is skipped
        // quietly rather than started.
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug("Startup step {StepName} skipped (shutdown in progress).", stepName);
            return;
        }

        try
        {
            _logger.LogDebug("Startup step {StepName} starting.", stepName);
            await step(cancellationToken);
            _logger.LogDebug("Startup step {StepName} completed.", stepName);
        }
        catch (OperationCanceledException)
        {
            // Cancellation inside a step is logged at debug level and not rethrown; the following
            // steps then see the cancelled token and skip themselves.
            _logger.LogDebug("Startup step {StepName} cancelled.", stepName);
        }
        catch (Exception ex)
        {
            // Startup steps are independent; throwing here would halt the entire pipeline.
            _logger.LogWarning(ex, "Startup step {StepName} failed and will be skipped.", stepName);
        }
    }

    private async Task RefreshCapabilitiesAsync(CancellationToken ct)
    {
        await _capabilities.RefreshAsync(ct).ConfigureAwait(false);
        // The context is pushed explicitly after the refresh, in addition to the SnapshotChanged
        // handler, so the crash reporter has the current capabilities even if no change event
        // fires.
        _crashReporter.SetAppContext(_capabilities.Current);
    }

    private async Task RefreshSessionAsync(CancellationToken cancellationToken)
    {
        await _sessionState.RefreshAsync(cancellationToken).ConfigureAwait(false);
        // Reached only after the awaited initial refresh completes; if RefreshAsync throws,
        // RunStep swallows the exception and EnsureStarted is never called during startup.
        _sessionRefreshService.EnsureStarted(cancellationToken);
    }

    private async Task RefreshStoreSubscriptionAsync(CancellationToken cancellationToken)
    {
        await _storeSubscriptionRefreshService.RefreshAsync(cancellationToken).ConfigureAwait(false);
        _storeSubscriptionRefreshService.EnsureStarted(cancellationToken);
    }

    private Task RefreshRemoteConfigAsync(CancellationToken cancellationToken)
    {
        if (_isFirstInstall)
        {
            // Subscribed before EnsureStarted is called, so the handler is in place before the
            // refresh service starts producing snapshots.
            _remoteConfigState.Changed += OnFirstInstallConfigReceived;
        }

        _remoteConfigRefreshService.EnsureStarted(cancellationToken);
        return Task.CompletedTask;
    }

    private void OnFirstInstallConfigReceived(object? sender, RemoteConfigSnapshot snapshot)
    {
        // Unsubscribes first, so only the first config snapshot is inspected. If that snapshot
        // lacks the parameter or it is blank, no page is opened on any later snapshot either.
        _remoteConfigState.Changed -= OnFirstInstallConfigReceived;
        if (snapshot.Parameters.TryGetValue("InstallThankPageFirstOpen", out var url) && !string.IsNullOrWhiteSpace(url))
        {
            _logger.LogInformation("Opening install thank-you page: {Url}", url);
            _urlOpener.Open(url);
        }
    }

    private async Task SeedBundledModelsAsync(CancellationToken ct)
    {
        // Only re-prime the in-memory catalog when the seeder reports that it seeded models.
        if (await _bundledModelSeeder.SeedAsync(ct).ConfigureAwait(false))
        {
            // RefreshIfOfflineAsync itself returns without fetching unless the active provider
            // kind is SdkApi, so this only reloads the catalog for that provider.
            await _offlineLanguageCatalogRefreshService.RefreshIfOfflineAsync().ConfigureAwait(false);
        }
    }

    private async Task SetupAnalyticsAsync(CancellationToken ct)
    {
        _isFirstInstall = await _analytics.SetupAsync(ct);

        if (_isFirstInstall)
        {
            // Sent only when SetupAsync reports a first install, so ordinary launches send no App
            // Install event.
            _analytics.Capture("App Install", null);
        }
    }

    private void OnSessionChanged(object? sender, SessionSnapshot snapshot)
    {
        var user = snapshot.Profile;
        // With no profile, both the id and the email are passed as null.
        _crashReporter.SetUser(user?.Id.ToString(), user?.Email);
    }
}
