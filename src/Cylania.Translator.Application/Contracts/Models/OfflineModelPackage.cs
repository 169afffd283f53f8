/*
 * Immutable records describing downloadable offline models per language, plus a catalog snapshot
 * that pairs them with a model base path and the list of installed model pairs.
 */
namespace Cylania.Translator.Application.Contracts.Models;

public sealed record OfflineModelPackage(
    string Id,
    string LanguageCode,
    string DisplayName,
    string Version,
    long DownloadSizeBytes,
    long InstalledSizeBytes,
    string DownloadRelativePath,
    bool IsInstalled,
    bool IsUpdateAvailable,
    string? InstalledVersion = null);

public sealed record OfflineModelCatalogSnapshot(
    string ModelBasePath,
    IReadOnlyList<OfflineModelPackage> Packages,
    IReadOnlyList<string> InstalledModelPairs);
