using Cylania.Translator.Application.Contracts.Models;

namespace Cylania.Translator.Application.Orchestration.BackgroundJobs;

/// <summary>
/// Payload passed to <see cref="BackgroundJobCoordinator.Enqueue(Cylania.Translator.Domain.Enums.BackgroundJobKind, object?, string?, string?)"/>
/// for a kind = ModelDownload job. Holds the package being installed so
/// the handler can call <see cref="IOfflineModelPackageInstaller.InstallAsync"/>
/// without looking anything up from its own state.
/// </summary>
public sealed record ModelDownloadJobPayload(OfflineModelPackage Package);
