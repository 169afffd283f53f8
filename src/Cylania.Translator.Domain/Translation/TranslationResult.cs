/*
 * Translated text with the provider kind used and the elapsed time.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Domain.Translation;

public record TranslationResult(string TranslatedText, CapabilityProviderKind UsedProviderKind, TimeSpan Duration);
