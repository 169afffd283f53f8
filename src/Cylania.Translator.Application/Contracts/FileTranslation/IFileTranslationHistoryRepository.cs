/*
 * Saves file translation history entries, returns the most recent up to a count, and deletes one
 * by id.
 */
namespace Cylania.Translator.Application.Contracts.FileTranslation;

public interface IFileTranslationHistoryRepository
{
    Task SaveAsync(FileTranslationHistoryEntry entry, CancellationToken ct = default);

    Task<IReadOnlyList<FileTranslationHistoryEntry>> GetRecentAsync(int count, CancellationToken ct = default);

    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
