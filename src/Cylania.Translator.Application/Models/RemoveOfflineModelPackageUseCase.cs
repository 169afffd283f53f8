/*
 * Removes an installed offline model package through the remover and reports the outcome as a
 * Result. A package not marked installed is rejected as a capability error before the remover is
 * called. Cancellation, InvalidOperationException and any other exception each map to their own
 * error code.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Models;

public sealed class RemoveOfflineModelPackageUseCase
{
    private readonly IOfflineModelPackageRemover _remover;
    private readonly ILocalizationService _localization;
    private readonly ILogger<RemoveOfflineModelPackageUseCase> _logger;

    public RemoveOfflineModelPackageUseCase(
        IOfflineModelPackageRemover remover,
        ILocalizationService localization,
        ILogger<RemoveOfflineModelPackageUseCase> logger)
    {
        _remover = remover;
        _localization = localization;
        _logger = logger;
    }

    public async Task<Result> ExecuteAsync(
        OfflineModelPackage package,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        // The check uses the IsInstalled flag on the package object passed in.
        if (!package.IsInstalled)
        {
            return Result.Fail(new OperationError(
                ErrorKind.Capability,
                "OFFLINE_MODEL_NOT_INSTALLED",
                _localization.Get("Err_OfflineRemove_NotInstalled")));
        }

        try
        {
            await _remover.RemoveAsync(package, ct);
            return Result.Ok();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is user-facing and is not logged.
            return Result.Fail(new OperationError(
                ErrorKind.UserFacing,
                "OFFLINE_MODEL_REMOVE_CANCELLED",
                _localization.Get("Err_OfflineRemove_Cancelled")));
        }
        catch (InvalidOperationException exception)
        {
            // An InvalidOperationException from the remover is logged as a warning with the
            // package id. It is reported as Technical, with its message as detail.
            _logger.LogWarning(exception, "Offline package {PackageId} could not be removed.", package.Id);
            return Result.Fail(new OperationError(
                ErrorKind.Technical,
                "OFFLINE_MODEL_REMOVE_INVALID",
                _localization.Get("Err_OfflineRemove_Failed"),
                exception.Message));
        }
        catch (Exception exception)
        {
            // Any other failure is logged at error level and gets a separate code, so callers can
            // tell it apart from the invalid-operation case.
            _logger.LogError(exception, "Unexpected error while removing offline package {PackageId}.", package.Id);
            return Result.Fail(new OperationError(
                ErrorKind.Technical,
                "OFFLINE_MODEL_REMOVE_FAILED",
                _localization.Get("Err_OfflineRemove_Unexpected"),
                exception.Message));
        }
    }
}
