/*
 * Records one completed file translation: its paths, language pair, provider, elapsed milliseconds
 * and completion time.
 */
namespace Cylania.Translator.Application.Contracts.FileTranslation;

public record FileTranslationHistoryEntry(
    Guid Id,
    string SourceFilePath,
    string SourceLangCode,
    string TargetLangCode,
    string OutputFilePath,
    string ProviderKind,
    long DurationMs,
    DateTimeOffset CompletedAt);
