/*
 * Writes a diagnostics zip to a path the caller chooses and reports the outcome as a Result
 * holding that path. The bundle writer does the work; this class logs success or failure and turns
 * any exception other than cancellation into a technical error with a localized message and the
 * exception text as detail.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Diagnostics;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Diagnostics;

/// <summary>
/// Application use case that produces a diagnostics zip on demand.
/// </summary>
public sealed class ExportDiagnosticsUseCase
{
    private readonly IDiagnosticsBundleWriter _bundleWriter;
    private readonly ILocalizationService _localization;
    private readonly TimeProvider _time;
    private readonly ILogger<ExportDiagnosticsUseCase> _logger;

    public ExportDiagnosticsUseCase(
        IDiagnosticsBundleWriter bundleWriter,
        ILocalizationService localization,
        TimeProvider time,
        ILogger<ExportDiagnosticsUseCase> logger)
    {
        _bundleWriter = bundleWriter;
        _localization = localization;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// The name comes from the current UTC time as year, month and day, a dash, then 24-hour hours,
    /// minutes and seconds.
    /// </summary>
    public string BuildSuggestedFileName() =>
        $"cylania-diagnostics-{_time.GetUtcNow():yyyyMMdd-HHmmss}.zip";

    public async Task<Result<string>> ExecuteAsync(string destinationZipPath, CancellationToken ct = default)
    {
        try
        {
            await _bundleWriter.WriteBundleAsync(destinationZipPath, ct).ConfigureAwait(false);
            _logger.LogInformation("Diagnostics bundle exported to '{Path}'.", destinationZipPath);
            return Result<string>.Ok(destinationZipPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming a failed Result, so callers see it as
            // an exception.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export diagnostics bundle to '{Path}'.", destinationZipPath);
            return Result<string>.Fail(new OperationError(
                ErrorKind.Technical,
                "DIAGNOSTICS_EXPORT_FAILED",
                _localization.Get("Err_Diag_ExportFailed"),
                ex.Message));
        }
    }
}
