/*
 * Loads the offline model catalog and returns the outcome as a Result instead of throwing, so
 * callers branch on success or an OperationError with a localized message. Cancellation, network
 * failures and all other exceptions each map to a distinct error kind and code.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Models;

public sealed class GetOfflineModelCatalogUseCase
{
    private readonly IOfflineModelCatalogService _catalogService;
    private readonly ILocalizationService _localization;
    private readonly ILogger<GetOfflineModelCatalogUseCase> _logger;

    public GetOfflineModelCatalogUseCase(
        IOfflineModelCatalogService catalogService,
        ILocalizationService localization,
        ILogger<GetOfflineModelCatalogUseCase> logger)
    {
        _catalogService = catalogService;
        _localization = localization;
        _logger = logger;
    }

    public async Task<Result<OfflineModelCatalogSnapshot>> ExecuteAsync(CancellationToken ct = default)
    {
        try
        {
            var snapshot = await _catalogService.GetCatalogAsync(ct).ConfigureAwait(false);
            return Result<OfflineModelCatalogSnapshot>.Ok(snapshot);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException, whichever token raised it, is reported as a
            // user-facing cancellation and is not logged.
            return Result<OfflineModelCatalogSnapshot>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "CANCELLED",
                _localization.Get("Err_OfflineCatalog_Cancelled")));
        }
        catch (HttpRequestException exception)
        {
            // HTTP failures are marked Retryable so callers can offer a retry. The raw exception
            // message travels as detail next to the localized text.
            _logger.LogWarning(exception, "Network error while loading offline model catalog.");
            return Result<OfflineModelCatalogSnapshot>.Fail(new OperationError(
                ErrorKind.Retryable,
                "OFFLINE_MODEL_CATALOG_NETWORK_ERROR",
                _localization.Get("Err_OfflineCatalog_Network"),
                exception.Message));
        }
        catch (Exception exception)
        {
            // Anything else is logged at error level and reported as a Technical error with the
            // raw message.
            _logger.LogError(exception, "Unexpected error while loading offline model catalog.");
            return Result<OfflineModelCatalogSnapshot>.Fail(new OperationError(
                ErrorKind.Technical,
                "OFFLINE_MODEL_CATALOG_ERROR",
                _localization.Get("Err_OfflineCatalog_Unexpected"),
                exception.Message));
        }
    }
}
