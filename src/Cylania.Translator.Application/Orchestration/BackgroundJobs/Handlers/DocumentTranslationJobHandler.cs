using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.Orchestration.BackgroundJobs.Handlers;

/// <summary>
/// Production implementation of <see cref="IBackgroundJobHandler"/> for
/// <see cref="BackgroundJobKind.DocumentTranslation"/>. Pulls a fresh
/// <see cref="TranslateFileUseCase"/> from the supplied factory for every
/// invocation so a user flipping the inference mode between enqueue and
/// execution transparently picks up the right engine, then forwards
/// percent-only progress through a <see cref="SynchronousProgress{T}"/>
/// that reports to the context at report time on whatever thread the use
/// case calls from, which is the worker thread after <c>Task.Run</c> in
/// the coordinator. Once the coordinator's CTS is cancelled the use case
/// aborts; the coordinator surfaces the resulting
/// <see cref="OperationCanceledException"/> as
/// <see cref="BackgroundJobStatus.Cancelled"/> rather than
/// <see cref="BackgroundJobStatus.Failed"/>.
/// </summary>
internal sealed class DocumentTranslationJobHandler : IBackgroundJobHandler
{
    private readonly Func<TranslateFileUseCase> _useCaseFactory;
    private readonly ILogger<DocumentTranslationJobHandler> _logger;

    public BackgroundJobKind Kind => BackgroundJobKind.DocumentTranslation;

    /// <inheritdoc />
    /// <remarks>
    /// Cap of 2 document translations in flight. The coordinator opens a
    /// <c>SemaphoreSlim(2)</c> gate for this kind so a mass batch (e.g. 50 PDFs)
    /// queues at the gate instead of spawning 50 heavy document workers at once.
    /// Kept small — this is a memory/CPU safety cap, NOT a throughput setting —
    /// so it belongs here in code rather than as a user knob in Settings.
    /// </remarks>
    public int MaxConcurrency => 2;

    public DocumentTranslationJobHandler(
        Func<TranslateFileUseCase> useCaseFactory,
        ILogger<DocumentTranslationJobHandler> logger)
    {
        _useCaseFactory = useCaseFactory;
        _logger = logger;
    }

    public async Task ExecuteAsync(BackgroundJobContext context, CancellationToken ct)
    {
        // A missing or wrongly typed payload fails the job here, before anything is logged or
        // reported.
        var payload = context.Payload as DocumentTranslationJobPayload
            ?? throw new InvalidOperationException("DocumentTranslationJobHandler requires a DocumentTranslationJobPayload payload.");

        _logger.LogInformation(
            "DocumentTranslation job {JobId}: {Source} → {Target} ({SrcLang}→{TgtLang})",
            context.JobId, payload.SourceFilePath, payload.TargetFilePath,
            payload.SourceLangCode, payload.TargetLangCode);

        // Reports 0% with a label first, so the job shows "Starting…" until the use case sends its
        // first percent.
        context.ReportProgress(new BackgroundJobProgress(0, "Starting…"));

        // The payload carries only language codes, so both languages are built from the code alone
        // with empty name fields.
        var pair = new LanguagePair(
            new Language(payload.SourceLangCode, string.Empty, string.Empty, true, false),
            new Language(payload.TargetLangCode, string.Empty, string.Empty, true, false));

        var request = new FileTranslationRequest
        {
            FilePath = payload.SourceFilePath,
            Pair = pair,
            OutputFilePath = payload.TargetFilePath
        };

        // Use-case reports carry a percent only, with no message text.
        var progress = new SynchronousProgress<int>(pct =>
        {
            context.ReportProgress(new BackgroundJobProgress(pct));
        });

        var useCase = _useCaseFactory();
        // ConfigureAwait(false) lets the rest of the method continue off the caller's context.
        // Nothing after the await needs that context.
        var result = await useCase.ExecuteAsync(request, progress, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // A cancelled item surfaces as an exception so the coordinator marks
            // the *job* Cancelled (not a phantom "Completed"): ThrowIfCancellationRequested
            // raises OperationCanceledException when the token fired, otherwise
            // we fail with the use case's user message so the Jobs page shows
            // an honest Failed.
            ct.ThrowIfCancellationRequested();
            // The use case's user message becomes the job's failure text.
            throw new InvalidOperationException(result.Error.UserMessage);
        }
    }
}
