/*
 * Keeps the subscription state store current by asking the billing service for the status and
 * writing any known answer into it, while unknown answers and failures leave the stored status as
 * it was. RefreshAsync does one pass and can be called on its own. EnsureStarted launches, at most
 * once per instance, a loop that calls RefreshAsync each hour until the app-stopping token is
 * cancelled. Both return at once when billing is unsupported.
 */
using Cylania.Translator.Application.Contracts.Billing;
using Cylania.Translator.Application.State;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Billing;

/// <summary>
/// Keeps <see cref="StoreSubscriptionStateStore"/> in step with the store: once at startup,
/// on demand (after a purchase or "check subscription") and on a periodic loop.
/// </summary>
public sealed class StoreSubscriptionRefreshService
{
    /// <summary>
    /// PeriodicTimer ticks only after a full interval, so the first looped refresh comes an hour
    /// after EnsureStarted.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

    private readonly IStoreBillingService _billing;
    private readonly StoreSubscriptionStateStore _store;
    private readonly ILogger<StoreSubscriptionRefreshService> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Set once under _startGate; once it is non-null, later EnsureStarted calls return early.
    /// </summary>
    private Task? _backgroundTask;
    private readonly Lock _startGate = new();

    public StoreSubscriptionRefreshService(
        IStoreBillingService billing,
        StoreSubscriptionStateStore store,
        ILogger<StoreSubscriptionRefreshService> logger,
        TimeProvider? timeProvider = null)
    {
        _billing = billing;
        _store = store;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_billing.IsSupported)
        {
            return;
        }

        try
        {
            var status = await _billing.GetSubscriptionStatusAsync(ct).ConfigureAwait(false);
            // A null status means undetermined, so nothing is written rather than downgrading to
            // inactive.
            if (status is null)
            {
                _logger.LogWarning("Store subscription status is unknown. Existing status will be kept.");
                return;
            }

            _store.Update(status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates; any other exception, including a
            // cancellation not tied to ct, is logged and swallowed.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Store subscription refresh failed. Existing status will be kept.");
        }
    }

    public void EnsureStarted(CancellationToken appStoppingToken)
    {
        if (!_billing.IsSupported)
        {
            return;
        }

        lock (_startGate)
        {
            if (_backgroundTask is not null)
            {
                return;
            }

            var timer = new PeriodicTimer(RefreshInterval, _timeProvider);
            // CancellationToken.None lets Task.Run always start the loop; the stopping token ends
            // the loop from inside, where it is logged.
            _backgroundTask = Task.Run(() => RunLoopAsync(timer, appStoppingToken), CancellationToken.None);
        }
    }

    private async Task RunLoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        using (timer)
        {
            try
            {
                // Cancelling ct throws out of the wait and is caught below.
                while (await timer.WaitForNextTickAsync(ct))
                {
                    await RefreshAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger.LogDebug("Store subscription refresh loop stopped because application shutdown began.");
            }
        }
    }
}
