/*
 * Translates a whole file, reporting integer progress when a reporter is given, and lists the
 * formats it accepts.
 */
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.Contracts.FileTranslation;

public interface IDocumentTranslationProvider
{
    IReadOnlyList<string> GetSupportedDocumentFormats();

    Task<FileTranslationResult> TranslateAsync(FileTranslationRequest request, IProgress<int>? progress, CancellationToken ct);
}
