namespace Cylania.Translator.Application.Orchestration.BackgroundJobs;

/// <summary>
/// Adapter that runs a callback synchronously on the calling thread when
/// <see cref="Report"/> is invoked.
///
/// Why this exists: <c>System.Progress&lt;T&gt;</c> posts callbacks through the
/// captured <c>SynchronizationContext</c> — in our case the UI dispatcher —
/// which means progress updates land on the UI thread asynchronously and
/// can arrive out of order relative to other state mutations. The background-job
/// coordinator already marshalls its own progress notifications to the UI, so
/// double-marshalling here would let the in-flight percentage stall at a stale
/// value inside parallel document-translation paths.
///
/// Use this wrapper whenever a producer reports progress from a background
/// thread and the consumer needs to observe the value at report time — e.g.
/// when publishing to a coordinator that does its own dispatch.
/// </summary>
/// <typeparam name="T">The value type being reported.</typeparam>
internal sealed class SynchronousProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public SynchronousProgress(Action<T> handler)
    {
        // A null handler fails here at construction instead of at the first Report call.
        ArgumentNullException.ThrowIfNull(handler);
        _handler = handler;
    }

    /// <summary>
    /// The handler runs inline on the reporting thread, so a slow handler delays the producer, an
    /// exception reaches the reporter, and concurrent reporters invoke it concurrently.
    /// </summary>
    public void Report(T value) => _handler(value);
}
