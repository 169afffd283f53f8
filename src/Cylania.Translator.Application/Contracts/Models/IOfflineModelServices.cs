using Cylania.Translator.Application.Contracts.Orchestration;

namespace Cylania.Translator.Application.Contracts.Models;

public interface IOfflineModelCatalogService
{
    /// <summary>
    /// Returns a snapshot; seeing later catalog changes takes another call.
    /// </summary>
    Task<OfflineModelCatalogSnapshot> GetCatalogAsync(CancellationToken ct = default);
}

/// <summary>
/// Progress uses BackgroundJobProgress, the orchestration type, instead of a plain percentage.
/// </summary>
public interface IOfflineModelPackageInstaller
{
    /// <summary>Downloads the package and extracts it into the model folder, reporting weighted progress.</summary>
    Task InstallAsync(OfflineModelPackage package, IProgress<BackgroundJobProgress>? progress, CancellationToken ct = default);
}

public interface IOfflineModelPackageRemover
{
    /// <summary>Throws <see cref="InvalidOperationException"/> when the package cannot be removed.</summary>
    Task RemoveAsync(OfflineModelPackage package, CancellationToken ct = default);
}

/// <summary>
/// Import progress is a plain int, unlike the installer's weighted job progress.
/// </summary>
public interface IOfflineModelArchiveImporter
{
    /// <summary>
    /// Installs the model pairs held by an archive and returns them. Throws
    /// <see cref="FileNotFoundException"/> or <see cref="InvalidDataException"/>.
    /// </summary>
    Task<IReadOnlyList<string>> ImportAsync(string archivePath, IProgress<int>? progress, CancellationToken ct = default);
}

public interface IBundledModelSeeder
{
    /// <summary>Returns true only when bundled models were actually seeded.</summary>
    Task<bool> SeedAsync(CancellationToken ct = default);
}
