/*
 * Keeps the remote-config snapshot current by fetching it from the provider once at start and then
 * on every timer tick, writing each successful snapshot into the shared state store. EnsureStarted
 * checks the delivery profile and options first, then starts at most one background loop per
 * instance under a lock. RunLoopAsync owns and disposes the timer. RefreshOnceAsync logs any
 * failure other than shutdown cancellation, so one bad fetch keeps the previous snapshot and the
 * loop goes on.
 */
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.State;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Lifecycle;

internal sealed class RemoteConfigRefreshService
{
    private readonly IRemoteConfigProvider _provider;
    private readonly RemoteConfigStateStore _store;
    private readonly RemoteConfigOptions _options;
    private readonly IDeliveryProfile _deliveryProfile;
    private readonly ILogger<RemoteConfigRefreshService> _logger;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Non-null once the loop has been started, and set only inside the lock, so later
    /// EnsureStarted calls return early instead of starting a second loop.
    /// </summary>
    private Task? _backgroundTask;
    private readonly Lock _startGate = new();

    public RemoteConfigRefreshService(
        IRemoteConfigProvider provider,
        RemoteConfigStateStore store,
        RemoteConfigOptions options,
        IDeliveryProfile deliveryProfile,
        ILogger<RemoteConfigRefreshService> logger,
        TimeProvider? timeProvider = null)
    {
        _provider = provider;
        _store = store;
        _options = options;
        _deliveryProfile = deliveryProfile;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public void EnsureStarted(CancellationToken appStoppingToken)
    {
        // These early returns leave _backgroundTask null, so a later call evaluates the profile
        // and options again.
        if (!_deliveryProfile.CloudFeaturesEnabled)
        {
            _logger.LogInformation(
                "Remote-config refresh skipped: cloud features are disabled for this delivery profile.");
            return;
        }

        if (!_options.Enabled)
        {
            _logger.LogInformation("Remote-config refresh is disabled by configuration.");
            return;
        }

        lock (_startGate)
        {
            if (_backgroundTask is not null)
            {
                return;
            }

            // A zero or negative configured interval falls back to one hour; for example,
            // RefreshInterval = TimeSpan.Zero gives a tick every 60 minutes.
            var refreshInterval = _options.RefreshInterval > TimeSpan.Zero
                ? _options.RefreshInterval
                : TimeSpan.FromHours(1);
            var timer = new PeriodicTimer(refreshInterval, _timeProvider);
            // CancellationToken.None is passed so the task always starts and RunLoopAsync can
            // dispose the timer; shutdown reaches the loop only through appStoppingToken.
            _backgroundTask = Task.Run(() => RunLoopAsync(timer, appStoppingToken), CancellationToken.None);
        }
    }

    private async Task RunLoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        using (timer)
        {
            try
            {
                // The first fetch happens immediately rather than after a full interval.
                await RefreshOnceAsync(ct);

                while (await timer.WaitForNextTickAsync(ct))
                {
                    await RefreshOnceAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from the app-stopping token ends the loop quietly.
                _logger.LogDebug("Remote-config refresh loop stopped because application shutdown began.");
            }
        }
    }

    private async Task RefreshOnceAsync(CancellationToken ct)
    {
        try
        {
            var snapshot = await _provider.FetchAsync(ct);
            _store.Update(snapshot);
            _logger.LogInformation(
                "Remote config refreshed. TranslationSendTime={TranslationSendTimeMs} ms, Parameters={ParameterCount}.",
                snapshot.TranslationSendTime.TotalMilliseconds,
                snapshot.Parameters.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown so RunLoopAsync ends the loop on shutdown instead of logging it as a failed
            // refresh.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, including a cancellation not caused by ct, is only logged. Update
            // was never reached, so the store keeps its previous snapshot.
            _logger.LogWarning(
                exception,
                "Remote-config refresh failed. Existing snapshot will be kept.");
        }
    }
}
