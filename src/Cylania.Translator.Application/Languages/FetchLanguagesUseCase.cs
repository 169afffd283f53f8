/*
 * Returns the language catalog from the shared LanguageCatalogStore once it is loaded; otherwise
 * it loads the catalog from the repository and writes it back into that store. Each outcome is
 * wrapped in a Result. Cancellation, HTTP failures and any other exception each map to their own
 * error kind and code, with a localized message.
 */
using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Languages;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.Languages;

/// <summary>
/// Fetches the full language catalog from the repository and stores it in <see cref="LanguageCatalogStore"/>.
/// Subsequent calls return the cached catalog unless a refresh is forced.
/// </summary>
public sealed class FetchLanguagesUseCase
{
    private readonly ILanguageRepository _repository;
    private readonly LanguageCatalogStore _catalog;
    private readonly ILocalizationService _localization;
    private readonly ILogger<FetchLanguagesUseCase> _logger;

    public FetchLanguagesUseCase(
        ILanguageRepository repository,
        LanguageCatalogStore catalog,
        ILocalizationService localization,
        ILogger<FetchLanguagesUseCase> logger)
    {
        _repository = repository;
        _catalog = catalog;
        _localization = localization;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<Language>>> ExecuteAsync(
        bool forceRefresh = false,
        CancellationToken ct = default)
    {
        // The cache is bypassed when forceRefresh is true, as the offline refresh service does
        // after a model change. Otherwise an already loaded store returns at once, with no
        // repository call.
        if (!forceRefresh && _catalog.IsLoaded)
        {
            _logger.LogDebug("Language catalog already loaded ({Count} languages), skipping fetch.", _catalog.Languages.Count);
            return Result<IReadOnlyList<Language>>.Ok(_catalog.Languages);
        }

        _logger.LogInformation("Fetching available languages from remote service.");

        try
        {
            var languages = await _repository.GetLanguagesAsync(ct);
            // The store is overwritten only after a successful fetch, so a failed refresh leaves
            // the previously loaded catalog in place.
            _catalog.Languages = languages;

            _logger.LogInformation("Language catalog updated: {Count} languages loaded.", languages.Count);
            return Result<IReadOnlyList<Language>>.Ok(languages);
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException is caught before the general handler and is not logged.
            // This way cancellation is reported as a user-facing CANCELLED error rather than as a
            // technical failure.
            return Result<IReadOnlyList<Language>>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "CANCELLED",
                _localization.Get("Err_Languages_Cancelled")));
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error while fetching language catalog.");
            return Result<IReadOnlyList<Language>>.Fail(new OperationError(
                ErrorKind.Retryable,
                "LANGUAGES_NETWORK_ERROR",
                _localization.Get("Err_Languages_Network"),
                ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while fetching language catalog.");
            return Result<IReadOnlyList<Language>>.Fail(new OperationError(
                ErrorKind.Technical,
                "LANGUAGES_FETCH_ERROR",
                _localization.Get("Err_Languages_Unexpected"),
                ex.Message));
        }
    }
}
