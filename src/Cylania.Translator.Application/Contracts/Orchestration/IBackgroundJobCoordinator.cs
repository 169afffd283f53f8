/*
 * Queues background jobs by kind with optional payload and names, returning the id used to cancel
 * or look up the job.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Contracts.Orchestration;

public interface IBackgroundJobCoordinator
{
    event EventHandler<BackgroundJobSnapshot>? JobUpdated;

    Guid Enqueue(BackgroundJobKind kind, object? payload = null, string? displayName = null, string? referenceId = null);

    void Cancel(Guid jobId);

    IReadOnlyList<BackgroundJobSnapshot> GetAll();

    BackgroundJobSnapshot? Get(Guid jobId);
}
