/*
 * Two independent static checks on the language codes of a pair.
 */
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Domain.Rules;

public static class LanguagePairCompatibility
{
    public static bool IsTranslatable(LanguagePair pair)
    {
        // The comparison is ordinal and case-insensitive, so a pair with codes "EN" and "en"
        // counts as one language and is rejected.
        return !string.Equals(pair.Source.Code, pair.Target.Code, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasValidCodes(LanguagePair pair)
    {
        return !string.IsNullOrWhiteSpace(pair.Source.Code)
               && !string.IsNullOrWhiteSpace(pair.Target.Code);
    }
}
