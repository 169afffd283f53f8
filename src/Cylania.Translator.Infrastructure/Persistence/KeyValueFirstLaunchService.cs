using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Persistence;

namespace Cylania.Translator.Infrastructure.Persistence;

/// <summary>First-launch flag in the key/value store, read once when the shell first asks.</summary>
internal sealed class KeyValueFirstLaunchService : IFirstLaunchService
{
    private const string CompletedKey = "first_launch_completed";

    private readonly IKeyValueStore _store;

    public KeyValueFirstLaunchService(IKeyValueStore store)
    {
        _store = store;
        // The local SQLite store answers at once, so the synchronous read before the first window is cheap.
        IsFirstLaunch = store.GetAsync(CompletedKey).GetAwaiter().GetResult() != bool.TrueString;
    }

    public bool IsFirstLaunch { get; private set; }

    /// <summary>
    /// The in-memory flag is cleared before the write, so it stays false for this run even if the
    /// write throws. The call blocks until the value is stored.
    /// </summary>
    public void MarkCompleted()
    {
        IsFirstLaunch = false;
        _store.SetAsync(CompletedKey, bool.TrueString).GetAwaiter().GetResult();
    }
}
