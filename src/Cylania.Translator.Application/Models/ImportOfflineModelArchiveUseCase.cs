/*
 * Imports a local offline model archive through the importer and wraps the outcome in a Result
 * holding the ids the importer reports as installed. Cancellation, a missing file and invalid
 * archive data become user-facing errors without logging. Any other exception is logged and
 * reported as a technical error.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Models;

public sealed class ImportOfflineModelArchiveUseCase
{
    private readonly IOfflineModelArchiveImporter _importer;
    private readonly ILocalizationService _localization;
    private readonly ILogger<ImportOfflineModelArchiveUseCase> _logger;

    public ImportOfflineModelArchiveUseCase(
        IOfflineModelArchiveImporter importer,
        ILocalizationService localization,
        ILogger<ImportOfflineModelArchiveUseCase> logger)
    {
        _importer = importer;
        _localization = localization;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<string>>> ExecuteAsync(
        string archivePath,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        try
        {
            // The progress reporter and token are passed straight to the importer; this class
            // reports no progress itself.
            var installedIds = await _importer.ImportAsync(archivePath, progress, ct).ConfigureAwait(false);
            return Result<IReadOnlyList<string>>.Ok(installedIds);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation is reported as user-facing and is not logged.
            return Result<IReadOnlyList<string>>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "CANCELLED",
                _localization.Get("Err_OfflineModel_ImportCancelled")));
        }
        catch (FileNotFoundException exception)
        {
            // FileNotFoundException and InvalidDataException must stay ahead of catch (Exception).
            // Otherwise they would be logged and surface as technical errors instead of
            // user-facing ones.
            return Result<IReadOnlyList<string>>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "OFFLINE_MODEL_ARCHIVE_NOT_FOUND",
                _localization.Get("Err_OfflineModel_ArchiveNotFound"),
                exception.Message));
        }
        catch (InvalidDataException exception)
        {
            return Result<IReadOnlyList<string>>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "OFFLINE_MODEL_ARCHIVE_INVALID",
                _localization.Get("Err_OfflineModel_ArchiveInvalid"),
                exception.Message));
        }
        catch (Exception exception)
        {
            // Unexpected failures are logged at error level and carry the raw exception message as
            // detail.
            _logger.LogError(exception, "Unexpected error while importing offline model archive.");
            return Result<IReadOnlyList<string>>.Fail(new OperationError(
                ErrorKind.Technical,
                "OFFLINE_MODEL_IMPORT_ERROR",
                _localization.Get("Err_OfflineCatalog_Unexpected"),
                exception.Message));
        }
    }
}
