/*
 * Input and output models for translating a file with a language pair; the result reports the
 * output path written, the provider kind used and the elapsed time.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Domain.Translation;

public sealed class FileTranslationRequest
{
    public required string FilePath { get; init; }
    public required LanguagePair Pair { get; init; }
    public string? OutputFilePath { get; init; }
    public string? OutputDirectory { get; init; }
}

public sealed class FileTranslationResult
{
    public required string OutputFilePath { get; init; }
    public required CapabilityProviderKind UsedProviderKind { get; init; }
    public required TimeSpan Duration { get; init; }
}
