/*
 * Holds the latest remote configuration snapshot, notifies Changed on every update, and reads
 * typed values from its parameter map. Each read falls back to a caller-supplied default when the
 * value is missing or unusable.
 */
using System.Collections.ObjectModel;

namespace Cylania.Translator.Application.State;

public sealed record RemoteConfigSnapshot(
    TimeSpan TranslationSendTime,
    IReadOnlyDictionary<string, string> Parameters)
{
    public static TimeSpan DefaultTranslationSendTime { get; } = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// The default map is empty and case-insensitive, so any read before the first Update returns
    /// the fallback. Key casing after an update depends on the comparer of the supplied snapshot's
    /// dictionary.
    /// </summary>
    public static RemoteConfigSnapshot Default { get; } = new(
        DefaultTranslationSendTime,
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
}

public sealed class RemoteConfigStateStore
{
    private RemoteConfigSnapshot _current = RemoteConfigSnapshot.Default;

    public RemoteConfigSnapshot Current => _current;

    public TimeSpan TranslationSendTime => _current.TranslationSendTime;

    public event EventHandler<RemoteConfigSnapshot>? Changed;

    public void Update(RemoteConfigSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _current = snapshot;
        Changed?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Empty or whitespace-only values also yield the fallback.
    /// </summary>
    public string GetUrl(string key, string fallback)
        => _current.Parameters.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    /// <summary>
    /// Values that int.TryParse rejects, such as "12.5" or out-of-range numbers, return the
    /// fallback.
    /// </summary>
    public int GetInt(string key, int fallback)
        => _current.Parameters.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : fallback;
}
