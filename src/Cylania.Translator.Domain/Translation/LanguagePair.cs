/*
 * Source and target languages; Reversed swaps them into a new pair.
 */
namespace Cylania.Translator.Domain.Translation;

public record LanguagePair(Language Source, Language Target)
{
    public LanguagePair Reversed() => new(Target, Source);
}
