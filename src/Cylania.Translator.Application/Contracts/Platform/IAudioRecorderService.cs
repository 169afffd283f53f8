namespace Cylania.Translator.Application.Contracts.Platform;

/// <summary>
/// Implementations that can report partial audio must override the three-argument overload.
/// Otherwise callers get the default, which behaves exactly like the plain overload and never
/// invokes the snapshot callback.
/// </summary>
public interface IAudioRecorderService
{
    /// <summary>
    /// Records microphone audio until the user stops (or <paramref name="ct"/> is cancelled) and
    /// returns the recorded bytes.
    /// </summary>
    Task<byte[]> RecordAsync(CancellationToken ct = default);

    /// <summary>
    /// Same as <see cref="RecordAsync(CancellationToken)"/>, but additionally hands a snapshot of
    /// the audio captured so far to <paramref name="onSnapshot"/> roughly every
    /// <paramref name="snapshotInterval"/> while recording continues — letting the caller start
    /// speech recognition on the early part of the recording while the user is still talking
    /// (what makes stop feel instant). Snapshots are fire-and-forget: a slow/failed callback must
    /// not break or stall the recording. The default implementation ignores
    /// <paramref name="onSnapshot"/> entirely (no intermediate result).
    /// </summary>
    public Task<byte[]> RecordAsync(
        TimeSpan snapshotInterval,
        Func<byte[], CancellationToken, Task> onSnapshot,
        CancellationToken ct = default)
        => RecordAsync(ct);
}
