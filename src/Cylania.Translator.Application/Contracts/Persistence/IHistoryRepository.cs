/*
 * Saves text translation history entries, returns the most recent up to a count, and deletes one
 * by id.
 */
using Cylania.Translator.Application.Translation;

namespace Cylania.Translator.Application.Contracts.Persistence;

public interface IHistoryRepository
{
    Task SaveAsync(TranslationHistoryEntry entry, CancellationToken ct = default);

    Task<IReadOnlyList<TranslationHistoryEntry>> GetRecentAsync(int count, CancellationToken ct = default);

    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
