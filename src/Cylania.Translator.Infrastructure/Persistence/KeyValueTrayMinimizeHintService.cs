/*
 * Tracks whether the tray hint should appear. The constructor reads the stored flag once, blocking
 * until it arrives, and ShouldShow stays true unless the stored text equals bool.TrueString.
 * Dismissing changes the in-memory flag first, then blocks until the store write finishes.
 */
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Persistence;

namespace Cylania.Translator.Infrastructure.Persistence;

/// <summary>"Minimised to the tray" hint flag in the key/value store.</summary>
internal sealed class KeyValueTrayMinimizeHintService : ITrayMinimizeHintService
{
    private const string DismissedKey = "tray_minimize_hint_dismissed";

    private readonly IKeyValueStore _store;

    public KeyValueTrayMinimizeHintService(IKeyValueStore store)
    {
        _store = store;
        ShouldShow = store.GetAsync(DismissedKey).GetAwaiter().GetResult() != bool.TrueString;
    }

    public bool ShouldShow { get; private set; }

    public void DismissPermanently()
    {
        ShouldShow = false;
        _store.SetAsync(DismissedKey, bool.TrueString).GetAwaiter().GetResult();
    }
}
