namespace Cylania.Translator.Application.Orchestration.BackgroundJobs.Handlers;

/// <summary>
/// Payload passed to <see cref="BackgroundJobCoordinator.Enqueue(Cylania.Translator.Domain.Enums.BackgroundJobKind, object?, string?, string?)"/>
/// for a kind = DocumentTranslation job. Native/host-stable shapes only so the payload survives a
/// re-resolution of the use case after the user changes inference mode
/// between enqueue and execution.
/// </summary>
public sealed record DocumentTranslationJobPayload(
    string SourceFilePath,
    string TargetFilePath,
    string SourceLangCode,
    string TargetLangCode);
