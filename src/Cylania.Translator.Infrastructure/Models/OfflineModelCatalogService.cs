/*
 * Builds the offline model list by merging a remote catalog with what is on disk. The catalog is
 * fetched relative to the HttpClient's base address, and any failure other than cancellation
 * leaves it empty. Installed pair folders are scanned and mapped to their non-English language,
 * and a language counts only when two such folders exist. Each remote package is marked installed
 * or updatable from that set and from the version.txt the installer writes. Installed languages
 * missing from the catalog are appended as local-only packages.
 */
using System.Net.Http.Json;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Models;

/// <summary>
/// The packages of <c>{ModelDownloadBaseUrl}catalog.json</c> (one per language, holding <c>en_X</c> and <c>X_en</c>)
/// merged with the pairs installed under the model folder. Offline or on a failing catalog, only what is installed.
/// </summary>
internal sealed class OfflineModelCatalogService : IOfflineModelCatalogService
{
    private const string PivotCode = "en";

    private readonly HttpClient _http;
    private readonly string _basePath;
    private readonly ILocalizationService _localization;
    private readonly ILogger<OfflineModelCatalogService> _logger;

    public OfflineModelCatalogService(
        HttpClient http,
        IOptions<OfflineModelStorageOptions> storage,
        ILocalizationService localization,
        ILogger<OfflineModelCatalogService> logger)
    {
        _http = http;
        _basePath = storage.Value.BasePath;
        _localization = localization;
        _logger = logger;
    }

    public async Task<OfflineModelCatalogSnapshot> GetCatalogAsync(CancellationToken ct = default)
    {
        List<OfflineModelPackage> remote;
        try
        {
            // A JSON null body becomes an empty list.
            remote = await _http.GetFromJsonAsync<List<OfflineModelPackage>>("catalog.json", ct).ConfigureAwait(false) ?? [];
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Offline model catalog unavailable; listing the installed models only.");
            remote = [];
        }

        // Sorted case-insensitively. These names go into the snapshot as the raw installed pair
        // list.
        var installedPairs = Directory.Exists(_basePath)
            ? Directory.EnumerateDirectories(_basePath)
                .Where(dir => OfflineModelLayout.TryParsePairName(Path.GetFileName(dir), out _, out _)
                    && OfflineModelLayout.IsPairDirectoryComplete(dir))
                .Select(dir => Path.GetFileName(dir))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];

        // A language counts as installed once both directions to and from English are there.
        var installedCodes = installedPairs
            .Select(pair => LanguageCodeOf(pair))
            .OfType<string>()
            .GroupBy(code => code, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 2)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var packages = remote.Select(package =>
        {
            var installed = installedCodes.Contains(package.LanguageCode);
            var installedVersion = installed ? ReadInstalledVersion(package.LanguageCode) : null;
            // The record copy keeps the catalog fields and overwrites only the install state. For
            // example, installed 1.0 against catalog 1.1 sets IsUpdateAvailable to true, while a
            // missing version file never flags an update.
            return package with
            {
                IsInstalled = installed,
                IsUpdateAvailable = installedVersion is not null && installedVersion != package.Version,
                InstalledVersion = installedVersion,
            };
        }).ToList();
        // For local-only entries, the language code fills both leading fields and the display name
        // falls back to the code. Sizes are zero and there is no download path.
        packages.AddRange(installedCodes
            .Where(code => !remote.Any(p => string.Equals(p.LanguageCode, code, StringComparison.OrdinalIgnoreCase)))
            .Select(code => new OfflineModelPackage(
                code,
                code,
                _localization.GetLanguageDisplayName(code) ?? code,
                ReadInstalledVersion(code) ?? string.Empty,
                DownloadSizeBytes: 0,
                InstalledSizeBytes: 0,
                DownloadRelativePath: string.Empty,
                IsInstalled: true,
                IsUpdateAvailable: false)));

        // The snapshot carries the model folder path alongside the packages and pair names.
        return new OfflineModelCatalogSnapshot(_basePath, packages, installedPairs);
    }

    /// <summary>The non-English side of a pair folder with English on the other side; otherwise null.</summary>
    internal static string? LanguageCodeOf(string pairFolderName)
    {
        // Examples: en_fr and fr_en both give fr. en_en and de_fr give null, because exactly one
        // side must be English. A name that does not parse also gives null.
        if (!OfflineModelLayout.TryParsePairName(pairFolderName, out var from, out var to))
            return null;
        // The comparison ignores case on both sides, so EN_fr also yields fr.
        if (string.Equals(from, PivotCode, StringComparison.OrdinalIgnoreCase) != string.Equals(to, PivotCode, StringComparison.OrdinalIgnoreCase))
            return string.Equals(from, PivotCode, StringComparison.OrdinalIgnoreCase) ? to : from;
        return null;
    }

    /// <summary>The installed pair folders of a language package (both directions, either naming form).</summary>
    internal static IEnumerable<string> PairDirectories(string basePath, string languageCode)
        => Directory.Exists(basePath)
            ? Directory.EnumerateDirectories(basePath)
                .Where(dir => string.Equals(LanguageCodeOf(Path.GetFileName(dir)), languageCode, StringComparison.OrdinalIgnoreCase))
            : [];

    /// <summary>
    /// Takes the trimmed text of the first version.txt found among the language's pair folders, or
    /// null when there is none.
    /// </summary>
    private string? ReadInstalledVersion(string languageCode)
        => PairDirectories(_basePath, languageCode)
            .Select(dir => Path.Combine(dir, OfflineModelPackageInstaller.VersionFileName))
            .Where(File.Exists)
            .Select(file => File.ReadAllText(file).Trim())
            .FirstOrDefault();
}
