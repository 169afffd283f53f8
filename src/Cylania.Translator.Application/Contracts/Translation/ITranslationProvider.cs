/*
 * Translates one text request and reports which capability provider kind it is.
 */
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.Contracts.Translation;

public interface ITranslationProvider
{
    CapabilityProviderKind ProviderKind { get; }

    Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct);
}
