/*
 * Detects right-to-left direction in two ways: from a language code, by full code or primary
 * subtag, and from text, by its first letter.
 */
namespace Cylania.Translator.Domain.Translation;

public static class TextDirection
{
    private static readonly HashSet<string> RtlPrimarySubtags = new(StringComparer.OrdinalIgnoreCase)
    {
        "ar", "he", "fa", "ur", "ps", "sd", "ug", "yi", "dv"
    };

    private static readonly HashSet<string> RtlFullCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "ku_CKB"
    };

    public static bool IsRightToLeftLanguage(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return false;
        }

        // Checked before splitting, because "ku_CKB" would reduce to "ku", which is not listed.
        if (RtlFullCodes.Contains(languageCode))
        {
            return true;
        }

        // Either an underscore or a hyphen splits the code, so "ar-EG" and "fa_IR" reduce to "ar"
        // and "fa".
        var separatorIndex = languageCode.IndexOfAny(['_', '-']);
        var primary = separatorIndex < 0 ? languageCode : languageCode[..separatorIndex];

        return RtlPrimarySubtags.Contains(primary);
    }

    public static bool StartsWithRightToLeftText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (var ch in text)
        {
            if (IsRightToLeftChar(ch))
            {
                return true;
            }

            // The first letter outside the right-to-left ranges decides left-to-right; digits and
            // punctuation before it are skipped.
            if (char.IsLetter(ch))
            {
                return false;
            }
        }

        return false;
    }

    private static bool IsRightToLeftChar(char ch)
    {
        return ch is >= (char)0x0590 and <= (char)0x08FF
            or >= (char)0xFB1D and <= (char)0xFDFF
            or >= (char)0xFE70 and <= (char)0xFEFC;
    }
}
