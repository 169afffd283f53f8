/*
 * Supplies the list of languages, asynchronously and cancellable.
 */
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.Contracts.Languages;

public interface ILanguageRepository
{
    Task<IReadOnlyList<Language>> GetLanguagesAsync(CancellationToken ct = default);
}
