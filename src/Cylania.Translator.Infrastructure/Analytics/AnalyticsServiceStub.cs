/*
 * Satisfies IAnalyticsService with no side effects, so callers need no separate branch when
 * analytics are off.
 */
using Cylania.Translator.Application.Contracts.Analytics;

namespace Cylania.Translator.Infrastructure.Analytics;

/// <summary>
/// No-op implementation used when analytics are disabled.
/// </summary>
internal sealed class AnalyticsServiceStub : IAnalyticsService
{
    /// <summary>
    /// False means callers never treat the install as a first run.
    /// </summary>
    public Task<bool> SetupAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task IdentifyAsync(string email, long userId, CancellationToken ct = default) => Task.CompletedTask;
    public void Reset() { }
    public void Capture(string eventName, Dictionary<string, object?>? properties = null) { }
}
