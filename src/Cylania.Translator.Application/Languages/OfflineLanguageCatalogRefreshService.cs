using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Languages;

/// <summary>
/// When the workspace uses the offline provider, force-refreshes the in-memory language
/// catalog via <see cref="FetchLanguagesUseCase"/> and re-resolves the active pair right away.
/// </summary>
public sealed class OfflineLanguageCatalogRefreshService
{
    private readonly Func<FetchLanguagesUseCase> _fetchLanguagesUseCaseFactory;
    private readonly WorkspaceStateStore _workspaceState;
    private readonly ILogger<OfflineLanguageCatalogRefreshService> _logger;
    /// <summary>
    /// One slot: refreshes run one at a time, so two forced fetches never resolve the pair
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public OfflineLanguageCatalogRefreshService(
        Func<FetchLanguagesUseCase> fetchLanguagesUseCaseFactory,
        WorkspaceStateStore workspaceState,
        ILogger<OfflineLanguageCatalogRefreshService> logger)
    {
        _fetchLanguagesUseCaseFactory = fetchLanguagesUseCaseFactory;
        _workspaceState = workspaceState;
        _logger = logger;
    }

    /// <summary>
    /// Refreshes the language catalog when the active translation provider is offline.
    /// Safe to call when online — it no-ops in that case.
    /// </summary>
    public async Task RefreshIfOfflineAsync()
    {
        // Cheap check before the gate, so online callers never queue behind a running refresh.
        if (_workspaceState.ActiveProviderKind != CapabilityProviderKind.SdkApi)
        {
            return;
        }

        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-check inside the gate: the provider may have changed while waiting.
            if (_workspaceState.ActiveProviderKind != CapabilityProviderKind.SdkApi)
            {
                return;
            }

            // A fresh use case per refresh, built from the factory.
            var fetchUseCase = _fetchLanguagesUseCaseFactory();
            var fetchResult = await fetchUseCase.ExecuteAsync(forceRefresh: true).ConfigureAwait(false);
            if (!fetchResult.IsSuccess)
            {
                _logger.LogWarning(
                    "Failed to refresh offline language catalog after a local model change ({Code}): {Message}",
                    fetchResult.Error?.Code, fetchResult.Error?.UserMessage);
                return;
            }

            // A successful fetch carries the list, and the active pair is re-resolved against it
            // at once.
            await _workspaceState.ResolveCurrentPairAsync(fetchResult.Value!).ConfigureAwait(false);
            _logger.LogInformation("Offline language catalog refreshed after a local model change ({Count} languages).", fetchResult.Value!.Count);
        }
        catch (Exception ex)
        {
            // Swallowed and logged so a refresh failure never propagates to the caller, such as
            // startup.
            _logger.LogWarning(ex, "Unexpected error while refreshing the offline language catalog.");
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
