/*
 * Lists the languages available offline by scanning the configured model folder for complete
 * language-pair subfolders. A language is returned only if some pair links it to another language
 * in both directions, so a one-way model alone does not make a language usable. Codes are compared
 * after lower-casing and turning '-' into '_', but the first spelling seen is kept for display.
 * Each language gets a localized name, and the list is sorted by that name.
 */
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Languages;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.NativeSdk;

internal sealed class NativeSdkLanguageRepository : ILanguageRepository
{
    private readonly string _modelBasePath;
    private readonly ILocalizationService _localization;
    private readonly ILogger<NativeSdkLanguageRepository> _logger;

    public NativeSdkLanguageRepository(
        IOptions<OfflineModelStorageOptions> options,
        ILocalizationService localization,
        ILogger<NativeSdkLanguageRepository> logger)
    {
        _modelBasePath = options.Value.BasePath;
        _localization = localization;
        _logger = logger;
    }

    public Task<IReadOnlyList<Language>> GetLanguagesAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // A missing setting and a missing folder both throw instead of returning an empty list, so
        // callers can tell misconfiguration apart from having no models.
        if (string.IsNullOrWhiteSpace(_modelBasePath))
            throw new InvalidOperationException("Offline model storage path must be configured to load offline languages.");

        if (!Directory.Exists(_modelBasePath))
            throw new DirectoryNotFoundException($"Model base path not found: '{_modelBasePath}'. Verify OfflineModels:BasePath in your configuration.");

        var directedPairs = new HashSet<(string From, string To)>();
        var displayNames = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var fullDir in Directory.EnumerateDirectories(_modelBasePath))
        {
            var lpDir = Path.GetFileName(fullDir);
            // Folders whose name does not parse as a pair, or that OfflineModelLayout judges
            // incomplete, are skipped.
            if (TryParseLanguagePairFolderName(lpDir, out var fromCode, out var toCode)
                && OfflineModelLayout.IsPairDirectoryComplete(fullDir))
            {
                var normalizedFrom = NormalizeCode(fromCode);
                var normalizedTo = NormalizeCode(toCode);
                directedPairs.Add((normalizedFrom, normalizedTo));
                // TryAdd keeps the first spelling seen, so 'en-US' and 'en_us' collapse to one
                // entry, shown as whichever folder was enumerated first.
                displayNames.TryAdd(normalizedFrom, fromCode);
                displayNames.TryAdd(normalizedTo, toCode);
            }
        }

        // Keeps a code only if it has an outgoing pair whose reverse also exists. With folders
        // en→de and de→en, both en and de are kept; a lone en→fr lets neither en nor fr qualify.
        var uniqueCodes = displayNames
            .Where(entry => directedPairs.Any(pair =>
                pair.From == entry.Key && directedPairs.Contains((pair.To, pair.From))))
            .Select(entry => entry.Value)
            .ToList();

        _logger.LogDebug(
            "Found {UsableCount} usable language codes ({PairCount} complete pair directories) in '{Path}'.",
            uniqueCodes.Count,
            directedPairs.Count,
            _modelBasePath);

        return Task.FromResult<IReadOnlyList<Language>>(uniqueCodes.Select(BuildLanguage).OrderBy(l => l.Name).ToList());
    }

    private static string NormalizeCode(string code) => code.Replace('-', '_').ToLowerInvariant();

    internal static bool TryParseLanguagePairFolderName(string folderName, out string fromCode, out string toCode)
    {
        return OfflineModelLayout.TryParsePairName(folderName, out fromCode, out toCode);
    }

    internal Language BuildLanguage(string code)
    {
        // Falls back to the raw code when no localized name is found.
        var displayName = _localization.GetLanguageDisplayName(code) ?? code;
        return new Language(code, displayName, displayName, true, true);
    }
}
