using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Orchestration.BackgroundJobs.Handlers;

/// <summary>
/// Production implementation of <see cref="IBackgroundJobHandler"/> for
/// <see cref="BackgroundJobKind.ModelDownload"/>. Delegates the actual
/// HTTP transfer + ZIP extraction to <see cref="IOfflineModelPackageInstaller"/>
/// and forwards the (weighted) progress percent through to the coordinator
/// — which in turn fires a <see cref="BackgroundJobSnapshot"/> change that
/// the Settings UI binds to for the per-package progress bar.
/// </summary>
internal sealed class ModelDownloadJobHandler : IBackgroundJobHandler
{
    /// <summary>
    /// Hard ceiling on simultaneous model downloads. The coordinator opens a
    /// <c>SemaphoreSlim(MaxConcurrency)</c> gate for this kind, so when the user
    /// enqueues many models they queue in <c>BackgroundJobStatus.Queued</c> and
    /// only this many are <c>Running</c> at a time. Holding the extra ones back
    /// keeps disk I/O and extraction CPU bounded and avoids hammering the
    /// download host with many concurrent transfers.
    /// </summary>
    private const int MaxConcurrentDownloads = 2;

    private readonly IOfflineModelPackageInstaller _installer;
    private readonly OfflineLanguageCatalogRefreshService _offlineLanguageCatalogRefreshService;
    private readonly ILocalizationService _localization;
    private readonly ILogger<ModelDownloadJobHandler> _logger;

    public BackgroundJobKind Kind => BackgroundJobKind.ModelDownload;

    /// <inheritdoc />
    /// <remarks>Caps simultaneous model downloads at <see cref="MaxConcurrentDownloads"/>; the rest queue.</remarks>
    public int MaxConcurrency => MaxConcurrentDownloads;

    public ModelDownloadJobHandler(
        IOfflineModelPackageInstaller installer,
        OfflineLanguageCatalogRefreshService offlineLanguageCatalogRefreshService,
        ILocalizationService localization,
        ILogger<ModelDownloadJobHandler> logger)
    {
        _installer = installer;
        _offlineLanguageCatalogRefreshService = offlineLanguageCatalogRefreshService;
        _localization = localization;
        _logger = logger;
    }

    public async Task ExecuteAsync(BackgroundJobContext context, CancellationToken ct)
    {
        // A missing or wrongly typed payload fails the job before the installer is called.
        var payload = context.Payload as ModelDownloadJobPayload
            ?? throw new InvalidOperationException("ModelDownloadJobHandler requires a ModelDownloadJobPayload payload.");

        _logger.LogInformation(
            "ModelDownload job {JobId}: package '{PackageId}' ({DisplayName})",
            context.JobId, payload.Package.Id, payload.Package.DisplayName);

        // Forward any installer-reported progress straight to the job context;
        // the coordinator closes the gap to 100% when it transitions to
        // Completed.
        var progress = new SynchronousProgress<BackgroundJobProgress>(context.ReportProgress);

        // Why we wrap the installer call: besides cancellation, lower-level
        // paths can leak a raw `HttpRequestException`, `IOException` or
        // `UnauthorizedAccessException`. Catching them here turns every
        // install failure into a known `Err_*` key carried by an
        // `InvalidOperationException`.
        try
        {
            // The catalog refresh below runs only when this call returns normally. Every catch
            // rethrows, so a failed install never refreshes. An OperationCanceledException from
            // our own token matches no filter and passes through unchanged, so the coordinator
            // records Cancelled. Other exception types also propagate unwrapped.
            await _installer.InstallAsync(payload.Package, progress, ct);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation that did not come from our token is a timeout
            // (slow / unreachable download server). Translate to a user-facing
            // "Download failed" so the Jobs page reads honestly, and dev logs
            // capture the actual condition.
            _logger.LogWarning(ex,
                "Timed out downloading offline package {PackageId}.",
                payload.Package.Id);
            // The original exception is kept as InnerException, and the log keeps it too. The user
            // only sees the localized message.
            throw new InvalidOperationException(
                _localization.Get("Err_OfflineModel_DownloadFailed"),
                ex);
        }
        catch (HttpRequestException ex)
        {
            // Network failure the installer didn't already trap (DNS, TLS,
            // connection reset).
            _logger.LogWarning(ex,
                "Network failure while downloading offline package {PackageId}.",
                payload.Package.Id);
            // Network errors get the same user-facing key as a timeout.
            throw new InvalidOperationException(
                _localization.Get("Err_OfflineModel_DownloadFailed"),
                ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File-system and permission errors during install are logged as I/O failures.
            _logger.LogWarning(ex,
                "I/O failure while installing offline package {PackageId}.",
                payload.Package.Id);
            // The user sees the same message as for a download failure; the log entry is what
            // tells them apart.
            throw new InvalidOperationException(
                _localization.Get("Err_OfflineModel_DownloadFailed"),
                ex);
        }

        // Fresh pair catalog without a separate Refresh click.
        await _offlineLanguageCatalogRefreshService.RefreshIfOfflineAsync();
    }
}
