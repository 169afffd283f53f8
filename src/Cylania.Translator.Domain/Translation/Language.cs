/*
 * Language entry with a code and names; text translation defaults on, documents off.
 */
namespace Cylania.Translator.Domain.Translation;

public record Language(
    string Code,
    string Name,
    string NativeName,
    bool CanTranslateText = true,
    bool CanTranslateDocument = false);
