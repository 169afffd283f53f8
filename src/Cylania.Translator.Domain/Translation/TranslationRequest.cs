/*
 * Text and language pair to translate, with an optional preferred provider kind.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Domain.Translation;

public record TranslationRequest(string Text, LanguagePair Pair, CapabilityProviderKind? PreferredProviderKind = null);
