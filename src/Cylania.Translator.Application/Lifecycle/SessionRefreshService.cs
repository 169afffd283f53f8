/*
 * Refreshes the cached session profile on a timer in the background while the app runs.
 * EnsureStarted checks the options and starts at most one timer loop per instance under a lock. On
 * each tick the loop calls RefreshOnceIfAuthenticatedAsync, which skips when no profile is cached.
 * That method logs, rather than rethrows, any failure except shutdown cancellation.
 */
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.State;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Lifecycle;

internal sealed class SessionRefreshService
{
    private readonly SessionStateStore _sessionState;
    private readonly SessionRefreshOptions _options;
    private readonly ILogger<SessionRefreshService> _logger;
    private readonly TimeProvider _timeProvider;

    private Task? _backgroundTask;
    private readonly Lock _startGate = new();

    public SessionRefreshService(
        SessionStateStore sessionState,
        SessionRefreshOptions options,
        ILogger<SessionRefreshService> logger,
        TimeProvider? timeProvider = null)
    {
        _sessionState = sessionState;
        _options = options;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public void EnsureStarted(CancellationToken appStoppingToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("Session refresh is disabled by configuration.");
            return;
        }

        lock (_startGate)
        {
            if (_backgroundTask is not null)
            {
                return;
            }

            // A zero or negative interval falls back to one hour; for example, a configured
            // TimeSpan.Zero gives a refresh every 60 minutes.
            var refreshInterval = _options.RefreshInterval > TimeSpan.Zero
                ? _options.RefreshInterval
                : TimeSpan.FromHours(1);
            var timer = new PeriodicTimer(refreshInterval, _timeProvider);
            // CancellationToken.None lets the loop always start; it stops only through
            // appStoppingToken.
            _backgroundTask = Task.Run(() => RunLoopAsync(timer, appStoppingToken), CancellationToken.None);
        }
    }

    private async Task RunLoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        using (timer)
        {
            try
            {
                // No refresh runs at start; the first one waits a full interval.
                while (await timer.WaitForNextTickAsync(ct))
                {
                    await RefreshOnceIfAuthenticatedAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only shutdown cancellation is treated as a normal stop.
                _logger.LogDebug("Session refresh loop stopped because application shutdown began.");
            }
        }
    }

    private async Task RefreshOnceIfAuthenticatedAsync(CancellationToken ct)
    {
        // The profile is checked again on every tick, so a profile that appears later is refreshed
        // without restarting the loop.
        if (_sessionState.CurrentProfile is null)
        {
            return;
        }

        try
        {
            await _sessionState.RefreshAsync(ct).ConfigureAwait(false);
            _logger.LogDebug(
                "Session profile refreshed in background. Current tier: {Tier}.",
                _sessionState.CurrentPublicTier);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown so the loop in RunLoopAsync ends on shutdown.
            throw;
        }
        catch (Exception exception)
        {
            // The failure is only logged, so the loop continues and the cached profile stays as it
            // was.
            _logger.LogWarning(
                exception,
                "Session refresh failed. Existing cached profile will be kept.");
        }
    }
}
