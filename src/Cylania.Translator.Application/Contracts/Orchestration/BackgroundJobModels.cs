/*
 * Immutable records reporting a background job's progress and its full state at one moment,
 * including status, error and timestamps.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Contracts.Orchestration;

public sealed record BackgroundJobProgress(int Percent, string? StatusMessage = null)
{
    /// <summary>
    /// Shared 0% and 100% instances with no status message; record value equality makes new(100)
    /// equal Done.
    /// </summary>
    public static BackgroundJobProgress Zero { get; } = new(0);
    public static BackgroundJobProgress Done { get; } = new(100);
}

public sealed record BackgroundJobSnapshot(
    Guid Id,
    BackgroundJobKind Kind,
    string DisplayName,
    string? ReferenceId,
    BackgroundJobStatus Status,
    BackgroundJobProgress Progress,
    string? ErrorMessage,
    DateTimeOffset EnqueuedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt);
