/*
 * Validates an offline model package and queues a background download job for it, returning the
 * job id. It rejects, as capability errors, a package that is installed with no update and a
 * package with no download path. If a queued or running download for the same package id already
 * exists, that job's id is returned instead of a new job being enqueued.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Orchestration.BackgroundJobs;
using Cylania.Translator.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Models;

public sealed class QueueOfflineModelDownloadUseCase
{
    private readonly IBackgroundJobCoordinator _backgroundJobs;
    private readonly ILocalizationService _localization;
    private readonly ILogger<QueueOfflineModelDownloadUseCase> _logger;

    public QueueOfflineModelDownloadUseCase(
        IBackgroundJobCoordinator backgroundJobs,
        ILocalizationService localization,
        ILogger<QueueOfflineModelDownloadUseCase> logger)
    {
        _backgroundJobs = backgroundJobs;
        _localization = localization;
        _logger = logger;
    }

    public Result<Guid> Execute(OfflineModelPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // An installed package passes only when an update is available. For example,
        // IsInstalled=true with IsUpdateAvailable=false fails, while both true proceeds and is
        // labelled as an update.
        if (package.IsInstalled && !package.IsUpdateAvailable)
        {
            return Result<Guid>.Fail(new OperationError(
                ErrorKind.Capability,
                "OFFLINE_MODEL_ALREADY_INSTALLED",
                _localization.Get("Err_OfflineModel_AlreadyInstalled")));
        }

        // A null, empty or whitespace-only path means there is nothing to download.
        if (string.IsNullOrWhiteSpace(package.DownloadRelativePath))
        {
            return Result<Guid>.Fail(new OperationError(
                ErrorKind.Capability,
                "OFFLINE_MODEL_DOWNLOAD_UNAVAILABLE",
                _localization.Get("Err_OfflineModel_DownloadUnavailable")));
        }

        // Matches ModelDownload jobs that are still Queued or Running and whose reference id
        // equals the package id, ignoring case. Completed or failed jobs do not block a new
        // download.
        var existingDownloadJob = _backgroundJobs.GetAll().FirstOrDefault(job =>
            job.Kind == BackgroundJobKind.ModelDownload &&
            job.Status is BackgroundJobStatus.Queued or BackgroundJobStatus.Running &&
            string.Equals(job.ReferenceId, package.Id, StringComparison.OrdinalIgnoreCase));

        if (existingDownloadJob is not null)
        {
            _logger.LogInformation(
                "Download for package {PackageId} is already running as job {JobId}; not enqueuing a duplicate.",
                package.Id,
                existingDownloadJob.Id);
            // Returning Ok with the existing job id lets callers treat a repeated request the same
            // as a fresh one.
            return Result<Guid>.Ok(existingDownloadJob.Id);
        }

        var label = package.IsUpdateAvailable
            ? $"Update {package.DisplayName}"
            : $"Download {package.DisplayName}";
        // The package id becomes the job's reference id, which is the value the duplicate check
        // above matches on.
        var jobId = _backgroundJobs.Enqueue(
            BackgroundJobKind.ModelDownload,
            new ModelDownloadJobPayload(package),
            label,
            package.Id);

        _logger.LogInformation(
            "Queued offline model job {JobId} for package {PackageId} ({DisplayName}).",
            jobId,
            package.Id,
            package.DisplayName);
        return Result<Guid>.Ok(jobId);
    }
}
