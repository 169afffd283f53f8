/*
 * Loads the most recent translation history entries and wraps them in a Result. Any repository
 * exception is logged and converted into a Technical failure carrying a localized message and the
 * exception text.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Translation;

public sealed class GetTranslationHistoryUseCase
{
    private readonly IHistoryRepository _repository;
    private readonly ILocalizationService _localization;
    private readonly ILogger<GetTranslationHistoryUseCase> _logger;

    public GetTranslationHistoryUseCase(
        IHistoryRepository repository,
        ILocalizationService localization,
        ILogger<GetTranslationHistoryUseCase> logger)
    {
        _repository = repository;
        _localization = localization;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<TranslationHistoryEntry>>> ExecuteAsync(int count, CancellationToken ct = default)
    {
        try
        {
            // The count goes to the repository unchecked, so zero or negative values are handled
            // however the repository treats them.
            var entries = await _repository.GetRecentAsync(count, ct).ConfigureAwait(false);
            return Result<IReadOnlyList<TranslationHistoryEntry>>.Ok(entries);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load translation history.");
            // Cancellation lands here too and is reported as a load error, not as a cancellation.
            return Result<IReadOnlyList<TranslationHistoryEntry>>.Fail(new OperationError(ErrorKind.Technical, "HISTORY_LOAD_FAILED", _localization.Get("VM_History_LoadError"), ex.Message));
        }
    }
}
