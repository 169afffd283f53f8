namespace Cylania.Translator.Application.Contracts.Analytics;

public interface IAnalyticsService
{
    /// <summary>Prepares the analytics client; returns true on the first run after install.</summary>
    Task<bool> SetupAsync(CancellationToken ct = default);

    Task IdentifyAsync(string email, long userId, CancellationToken ct = default);

    void Reset();

    /// <summary>
    /// Properties are optional, and individual values may be null.
    /// </summary>
    void Capture(string eventName, Dictionary<string, object?>? properties = null);
}
