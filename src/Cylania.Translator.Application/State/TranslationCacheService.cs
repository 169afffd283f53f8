/*
 * Caches translation results by key, keeps at most 200 of them, and keeps concurrent callers from
 * translating the same key twice. Sequential requests pass one at a time through a single-slot
 * semaphore and recheck the cache inside it. Other requests share one in-flight task per key: the
 * first caller translates and later callers await its outcome. Keys come from BuildCacheKey, a
 * hash of the source code, target code, provider and text.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.State;

public sealed class TranslationCacheService
{
    private const int MaxCachedResults = 200;

    private readonly ConcurrentDictionary<string, TranslationResult> _cache = new();
    /// <summary>
    /// Gives the eviction order, oldest insertion first; Clear empties it together with _cache so
    /// the two stay in step.
    /// </summary>
    private readonly ConcurrentQueue<string> _cacheInsertionOrder = new();
    private readonly ConcurrentDictionary<string, Task<TranslationResult>> _inFlight = new();
    private readonly SemaphoreSlim _nativeGate = new(1, 1);

    public bool IsCached(string cacheKey) => _cache.ContainsKey(cacheKey);

    public void Clear()
    {
        _cache.Clear();
        _cacheInsertionOrder.Clear();
    }

    public Task<TranslationResult> GetOrTranslateAsync(
        string cacheKey,
        bool isSequential,
        Func<Task<TranslationResult>> translateFunc,
        CancellationToken ct)
    {
        if (_cache.TryGetValue(cacheKey, out var cached))
        {
            return Task.FromResult(cached);
        }

        return isSequential
            ? GetOrTranslateNativeAsync(cacheKey, translateFunc, ct)
            : GetOrTranslateCloudAsync(cacheKey, translateFunc, ct);
    }

    private async Task<TranslationResult> GetOrTranslateCloudAsync(
        string key,
        Func<Task<TranslationResult>> translateFunc,
        CancellationToken ct)
    {
        TaskCompletionSource<TranslationResult> tcs;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            if (_cache.TryGetValue(key, out var cachedNow))
            {
                return cachedNow;
            }

            tcs = new TaskCompletionSource<TranslationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // GetOrAdd publishes this call's task only when no task for the key is pending, so the
            // returned task shows whether this call won.
            var winner = _inFlight.GetOrAdd(key, tcs.Task);

            if (ReferenceEquals(winner, tcs.Task))
            {
                break; // This call owns the cache slot for the key.
            }

            try
            {
                // A losing call awaits the winner; a non-cancellation failure of the winner is
                // rethrown here as well.
                return await winner.WaitAsync(ct);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The winner call was cancelled, not this call. Yield so the failed
                // in-flight entry (which removes itself in finally) is gone before
                // the retry; otherwise a busy thread pool can spin this loop hot.
                await Task.Yield();
            }
        }

        try
        {
            var result = await translateFunc();
            CacheResult(key, result);
            tcs.SetResult(result);
            return result;
        }
        catch (Exception ex)
        {
            tcs.SetException(ex);
            // Reading Exception marks the fault as observed, so an unawaited task raises no
            // unobserved-exception event.
            _ = tcs.Task.Exception;
            throw;
        }
        finally
        {
            // Removes the entry only if it still maps to this call's task, so a newer entry for
            // the same key is left alone.
            _inFlight.TryRemove(new KeyValuePair<string, Task<TranslationResult>>(key, tcs.Task));
        }
    }

    private async Task<TranslationResult> GetOrTranslateNativeAsync(
        string key,
        Func<Task<TranslationResult>> translateFunc,
        CancellationToken ct)
    {
        await _nativeGate.WaitAsync(ct);
        try
        {
            if (_cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var result = await translateFunc();
            CacheResult(key, result);
            return result;
        }
        finally
        {
            _nativeGate.Release();
        }
    }

    private void CacheResult(string key, TranslationResult result)
    {
        // Eviction is first in, first out: inserting the 201st key drops the first key inserted. A
        // key that is already present is overwritten without being queued again, so it keeps its
        // original place in the eviction order.
        if (_cache.TryAdd(key, result))
        {
            _cacheInsertionOrder.Enqueue(key);
            while (_cache.Count > MaxCachedResults && _cacheInsertionOrder.TryDequeue(out var oldKey))
            {
                _cache.TryRemove(oldKey, out _);
            }
        }
        else
        {
            _cache[key] = result;
        }
    }

    public static string BuildCacheKey(TranslationRequest request, CapabilityProviderKind providerKind)
    {
        // The ordinal SortedDictionary fixes the order of the JSON fields, so equal inputs always
        // give the same string and the same hash.
        var json = JsonSerializer.Serialize(new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["from"] = request.Pair.Source.Code,
            ["provider"] = providerKind.ToString(),
            ["text"] = request.Text,
            ["to"] = request.Pair.Target.Code
        });

        return Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(json)));
    }
}
