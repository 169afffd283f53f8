/*
 * Declares what a background job handler implements and the context it receives: the job ID, an
 * untyped payload and a progress callback.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Contracts.Orchestration;

public sealed class BackgroundJobContext
{
    public Guid JobId { get; }
    public object? Payload { get; }
    public Action<BackgroundJobProgress> ReportProgress { get; }

    /// <summary>
    /// Internal, so only code inside this assembly can create a context.
    /// </summary>
    internal BackgroundJobContext(Guid jobId, object? payload,
        Action<BackgroundJobProgress> reportProgress)
    {
        JobId = jobId;
        Payload = payload;
        ReportProgress = reportProgress;
    }
}

public interface IBackgroundJobHandler
{
    BackgroundJobKind Kind { get; }
    /// <summary>
    /// Default interface member, so handlers that don't override it report 0.
    /// </summary>
    int MaxConcurrency => 0;
    Task ExecuteAsync(BackgroundJobContext context, CancellationToken ct);
}
