using Cylania.Translator.NativeSdk.Interop;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
namespace Cylania.Translator.NativeSdk;
/// <summary>
/// Production implementation of <see cref="INativeSdkTranslator"/> backed by the pre-built
/// native translation SDK (C API via <c>l7x_api.dll</c>/<c>libl7x_api.so</c>).
///
/// Model handles are cached per language-pair. Each pair gets a dedicated
/// <see cref="SemaphoreSlim"/> so that concurrent requests for the same pair are
/// serialized. Handles are reclaimed by LRU once the cache exceeds
/// <see cref="_maxCachedModels"/>; cache operations themselves are guarded by an internal
/// lock. Instances are meant to be long-lived — do not create a new client per request,
/// and call <see cref="Dispose"/> when the client is no longer needed.
/// </summary>
public sealed class NativeSdkClient : INativeSdkTranslator, IDisposable
{
    private readonly NativeSdkOptions _options;
    private readonly ILogger<NativeSdkClient> _logger;
    private readonly string _releaseFolderPath;
    private readonly string _modelBasePath;
    private readonly Dictionary<string, ModelEntry> _modelCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _cacheLock = new();
    private readonly Func<long> _availableMemoryProbe;
    private bool _disposed;

    /// <summary>
    /// Middle language for pairs without a direct model. IsEnglish compares against it
    /// case-insensitively.
    /// </summary>
    private const string _pivotLang = "en";
    // Upper bound of concurrently resident models. A pivoted translation (A -> en -> B)
    // briefly needs two models at once, and consumers also load single models, so keep a
    // little headroom. Each resident model pins roughly its on-disk footprint
    // of process memory even when unused, so an uncapped cache eventually runs the
    // process out of memory.
    private const int _maxCachedModels = 8;
    // Memory-pressure eviction: when less than this margin beyond the to-be-loaded model's estimated
    // footprint remains available, cached models are LRU-evicted before a new one is created.
    private const long _lowMemoryMarginBytes = 512L * 1024 * 1024;
    // Approximation of a loaded model's resident footprint relative to its on-disk size
    // (weights + shortlist + auxiliary state). Used only as a memory-pressure threshold heuristic.
    private const double _modelFootprintFactor = 1.3;

    /// <summary>Number of currently cached model handles. Internal for eviction tests.</summary>
    internal int CachedModelCount
    {
        get { lock (_cacheLock) return _modelCache.Count; }
    }

    public NativeSdkClient(NativeSdkOptions options, ILogger<NativeSdkClient> logger,
        Func<long>? availableMemoryProbe = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _logger = logger;
        // A negative reading from the probe means unknown, and it turns off memory-pressure
        // eviction.
        _availableMemoryProbe = availableMemoryProbe ?? SystemMemoryProbe.GetAvailablePhysicalBytes;

        _releaseFolderPath = options.ResolveReleaseFolderPath();

        if (string.IsNullOrWhiteSpace(_releaseFolderPath) || !Directory.Exists(_releaseFolderPath))
        {
            throw new InvalidOperationException(
                "NativeSdk:ReleaseFolderPath must be configured before using the native SDK, " +
                "or the required native DLLs must be copied next to the managed application. " +
                "Set it via appsettings.json, user-secrets, or build/publish with /p:NativeSdkReleaseFolder=<path>.");
        }

        // Fail-fast when native libraries are missing: providing a clear actionable error message.
        ValidateNativeRuntimeFiles(_releaseFolderPath);

        _modelBasePath = options.ResolveModelBasePath(_releaseFolderPath);

        // This must run before the first L7xNative call, because the library is bound through the
        // resolver on first use.
        L7xNativeResolver.Register(_releaseFolderPath);
        _logger.LogInformation("Native SDK resolver registered for '{Folder}'.", _releaseFolderPath);
    }

    public string Translate(string fromLang, string toLang, string text, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (ModelPairExists(fromLang, toLang))
            return TranslateCore(fromLang, toLang, text, ct);

        // If either side is already the pivot, a pivot route would need the same missing model, so
        // fail here instead.
        if (IsEnglish(fromLang) || IsEnglish(toLang))
            throw new InvalidOperationException($"No model found for {fromLang}→{toLang}.");

        // neither side is English: translate through English pivot
        _logger.LogDebug("No direct model {From}→{To}; pivoting via '{Pivot}'.", fromLang, toLang, _pivotLang);
        // Each leg acquires and releases its own entry. The first model's lock is free again
        // before the second is taken, so a pivot never holds two locks.
        var intermediate = TranslateCore(fromLang, _pivotLang, text, ct);
        return TranslateCore(_pivotLang, toLang, intermediate, ct);
    }

    public bool TranslateDocument(string fromLang, string toLang, string fromPath, string toPath, bool useAligner = true,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (ModelPairExists(fromLang, toLang))
            return TranslateDocumentCore(fromLang, toLang, fromPath, toPath, useAligner, ct);

        if (IsEnglish(fromLang) || IsEnglish(toLang))
            throw new InvalidOperationException($"No model found for document translation {fromLang}→{toLang}.");

        _logger.LogDebug("No direct model {From}→{To}; pivoting document via '{Pivot}'.", fromLang, toLang, _pivotLang);
        var ext = Path.GetExtension(fromPath);
        // The intermediate file keeps the source extension and gets a unique name per call, so
        // concurrent pivots never share a file.
        var intermediatePath = Path.Combine(Path.GetTempPath(), $"lx_pivot_{Guid.NewGuid():N}{ext}");
        try
        {
            // The first leg's result is ignored because TranslateDocumentCore throws rather than
            // returning false.
            TranslateDocumentCore(fromLang, _pivotLang, fromPath, intermediatePath, useAligner, ct);
            return TranslateDocumentCore(_pivotLang, toLang, intermediatePath, toPath, useAligner, ct);
        }
        finally
        {
            // A failed delete is only logged, so cleanup never replaces the translation result or
            // its exception.
            if (File.Exists(intermediatePath))
            {
                try { File.Delete(intermediatePath); }
                catch (Exception ex) { _logger.LogDebug(ex, "Could not delete temp file '{Path}'.", intermediatePath); }
            }
        }
    }

    /// <inheritdoc />
    public string GetHardwareId()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return ReadHardwareIdNative();
    }

    /// <summary>
    /// Reads the licensing Hardware-ID straight from the native SDK without loading any model.
    /// </summary>
    public static unsafe string ReadHardwareIdNative()
    {
        // Status 0 is success and -1 is failure, which yields an empty string. Any other negative
        // value is the size needed, and the loop retries with exactly that. Each round allocates a
        // new buffer because the pin ends with the fixed block.
        var capacity = 256;
        while (true)
        {
            var buffer = new byte[capacity];
            fixed (byte* p = buffer)
            {
                var status = L7xNative.l7x_c_get_hardware_id(p, capacity);
                if (status == 0)
                    return Marshal.PtrToStringUTF8((nint)p) ?? string.Empty;
                if (status == -1)
                    return string.Empty;
                capacity = -status;
            }
        }
    }

    public void Dispose()
    {
        lock (_cacheLock)
        {
            if (_disposed) return;
            _disposed = true;
            // Destroy every entry that isn't in use. PendingCount counts callers between AcquireEntry
            // and ReleaseEntry, so a busy entry must not be destroyed under its caller (use-after-free);
            // CurrentCount > 0 additionally covers any other holder of the entry.
            foreach (var entry in _modelCache.Values
                         .Where(e => e.PendingCount == 0 && e.Semaphore.CurrentCount > 0).ToList())
            {
                // Busy entries stay cached. Now that _disposed is set, ReleasePendingReference
                // destroys each one when its last caller leaves.
                _modelCache.Remove(entry.Key);
                L7xNative.l7x_c_translator_destroy(entry.Handle);
                entry.Semaphore.Dispose();
            }
            if (_modelCache.Count > 0)
                _logger.LogInformation(
                    "{Count} native model handle(s) still in use at dispose; they will be destroyed on release.",
                    _modelCache.Count);
        }
    }

    private unsafe string TranslateCore(string fromLang, string toLang, string text, CancellationToken ct)
    {
        _logger.LogDebug("SDK translate {From}→{To} ({Chars} chars).", fromLang, toLang, text.Length);

        var entry = AcquireEntry(fromLang, toLang, ct);
        try
        {
            // Example: a result needing 6000 bytes returns -6000, and the second pass allocates
            // exactly 6000.
            int cap = 4096;
            byte[] buf;
            int r;
            while (true)
            {
                buf = new byte[cap];
                fixed (byte* p = buf)
                {
                    r = L7xNative.l7x_c_translator_translate_text(entry.Handle, text, p, cap);
                    // PtrToStringUTF8 reads up to the first zero byte written into the buffer.
                    if (r == 0)
                        return Marshal.PtrToStringUTF8((nint)p) ?? string.Empty;
                    if (r == -1)
                        throw new InvalidOperationException(
                            $"Native SDK translation {fromLang}→{toLang} failed: {GetLastError()}");
                    // Negative r means required length — retry with exact capacity
                    cap = -r;
                }
            }
        }
        finally { ReleaseEntry(entry); }
    }

    private bool TranslateDocumentCore(string fromLang, string toLang, string fromPath, string toPath, bool useAligner,
        CancellationToken ct)
    {
        _logger.LogDebug("SDK doc translate {From}→{To}: {Input}.", fromLang, toLang, fromPath);

        var entry = AcquireEntry(fromLang, toLang, ct);
        try
        {
            // Any nonzero status is a failure, so this method returns true or throws and never
            // returns false.
            int r = L7xNative.l7x_c_translator_translate_file(entry.Handle, fromPath, toPath, useAligner ? 1 : 0);
            if (r != 0)
                throw new InvalidOperationException(
                    $"Native SDK document translation {fromLang}→{toLang} failed: {GetLastError()}");
            return true;
        }
        finally { ReleaseEntry(entry); }
    }

    private ModelEntry AcquireEntry(string fromLang, string toLang, CancellationToken ct)
    {
        // The key is lowercased, and the dictionary also ignores case, so "EN","fr" and "en","FR"
        // share one entry.
        var key = MakeKey(fromLang, toLang);

        ModelEntry? entry;
        lock (_cacheLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The model loads under _cacheLock, so each pair is created at most once, but other
            // lookups wait during a slow load.
            if (!_modelCache.TryGetValue(key, out entry))
            {
                // Bound how many models stay resident: LRU-evict before loading another,
                // because each one pins ~(on-disk size) of RAM even while idle.
                if (_modelCache.Count >= _maxCachedModels)
                    EvictLruLocked();

                // Free-memory guard: when the next model would push the machine into low memory,
                // evict cached models first (reloading later is cheaper than running out of memory).
                var modelPath = ResolveModelPath(fromLang, toLang);
                // An estimate of 0 (unreadable model folder) skips this guard.
                EvictForMemoryPressureLocked(EstimateModelFootprintBytes(modelPath));

                // If creation throws, nothing has been added to the cache yet. Evictions already
                // done stay done.
                var handle = CreateNativeHandle(modelPath, fromLang, toLang);
                entry = new ModelEntry(key, handle);
                _modelCache[key] = entry;
                _logger.LogInformation("Model '{Key}' loaded and cached ({Count}/{Max}).",
                    key, _modelCache.Count, _maxCachedModels);
            }
            entry.LastUsedTicks = DateTime.UtcNow.Ticks;
            // Count this caller as pending before releasing the lock: Dispose can then never
            // destroy the native handle while a request is queued for it on an entry that has
            // already been dropped from the cache.
            entry.PendingCount++;
        }

        // Serialise per-model access: only one translation runs at a time per handle.
        try
        {
            // The wait happens outside _cacheLock, so a long translation blocks only its own pair.
            // A cancelled wait undoes the pending count taken above.
            entry.Semaphore.Wait(ct);
        }
        catch (OperationCanceledException)
        {
            ReleasePendingReference(entry);
            throw;
        }
        return entry;
    }

    private void ReleaseEntry(ModelEntry entry)
    {
        // The semaphore is released before the pending count drops. By the time the count reaches
        // zero on a disposed client, no one holds the semaphore that gets disposed.
        entry.Semaphore.Release();
        ReleasePendingReference(entry);
    }

    // Drops one pending reference and destroys the handle if the client was disposed
    // while the handle was still in use and nothing is waiting on it anymore.
    private void ReleasePendingReference(ModelEntry entry)
    {
        lock (_cacheLock)
        {
            entry.PendingCount--;
            // Only an entry still in the cache is destroyed here. Whoever removed an entry from
            // the cache has already destroyed it.
            if (_disposed && entry.PendingCount == 0 && _modelCache.Remove(entry.Key))
            {
                L7xNative.l7x_c_translator_destroy(entry.Handle);
                entry.Semaphore.Dispose();
                _logger.LogInformation("Destroyed native model '{Key}' deferred from dispose.", entry.Key);
            }
        }
    }

    /// <summary>
    /// Drops every cached model so the next request rebuilds it with the current settings
    /// (e.g. licence changed). Entries currently in use are left untouched — their callers
    /// keep a consistent handle until they are done.
    /// </summary>
    public void ClearModelCache()
    {
        lock (_cacheLock)
        {
            if (_disposed) return;
            // Keys are collected first because the dictionary cannot be modified while it is being
            // enumerated.
            var releasable = new List<string>();
            foreach (var (key, entry) in _modelCache)
            {
                // This is the same in-use test as Dispose and eviction: no pending caller and the
                // semaphore free.
                if (entry.PendingCount == 0 && entry.Semaphore.CurrentCount > 0)
                    releasable.Add(key);
            }
            foreach (var key in releasable)
            {
                var entry = _modelCache[key];
                _modelCache.Remove(key);
                L7xNative.l7x_c_translator_destroy(entry.Handle);
                entry.Semaphore.Dispose();
                _logger.LogInformation("Cleared cached model '{Key}' after a configuration change.", key);
            }
        }
    }

    // Evicts the least recently used cached model, if one is safely evictable. Must be called
    // while holding _cacheLock. Entries that are mid-translation (semaphore taken) or
    // still have a pending caller are left untouched (check-before-act).
    private void EvictLruLocked()
    {
        if (TryEvictLruLocked(out var evictedKey))
            _logger.LogInformation("Evicted model '{Key}' from cache (LRU).", evictedKey);
        else
            _logger.LogWarning(
                "Model cache full ({Max}) and all entries are in use; skipping eviction.", _maxCachedModels);
    }

    // Memory-pressure eviction: evicts LRU models until the host has at least an estimated
    // footprint (plus a fixed margin) of free memory, or only pinned entries remain.
    // Must be called while holding _cacheLock.
    private void EvictForMemoryPressureLocked(long estimatedBytes)
    {
        if (estimatedBytes <= 0)
            return; // footprint unknown: keep legacy count-capped behaviour only

        // Memory is re-probed after each eviction. The loop stops once the cache is empty, even if
        // memory is still short.
        while (_modelCache.Count > 0)
        {
            var available = _availableMemoryProbe();
            // Example: a model estimated at 1 GB needs at least 1.5 GB available before loading
            // without eviction.
            if (available < 0 || available >= estimatedBytes + _lowMemoryMarginBytes)
                return; // enough room (or no way to measure - max-count cap still applies)

            if (!TryEvictLruLocked(out var evictedKey))
            {
                _logger.LogWarning(
                    "Low memory ({AvailableMb} MB available, next model needs ~{NeededMb} MB) and every cached model is in use; loading anyway.",
                    available / (1024 * 1024), estimatedBytes / (1024 * 1024));
                return;
            }
            _logger.LogInformation(
                "Evicted model '{Key}' to free memory ({AvailableMb} MB available, next model needs ~{NeededMb} MB).",
                evictedKey, available / (1024 * 1024), estimatedBytes / (1024 * 1024));
        }
    }

    // Picks the least recently used entry that nobody is holding and destroys its native handle.
    // Must be called while holding _cacheLock.
    private bool TryEvictLruLocked(out string evictedKey)
    {
        string? victimKey = null;
        ModelEntry? victim = null;
        foreach (var (key, entry) in _modelCache)
        {
            // An entry with a pending caller or a running translation is never a victim.
            if (entry.PendingCount > 0 || entry.Semaphore.CurrentCount == 0)
                continue;
            // With equal timestamps, the first entry enumerated stays the victim.
            if (victim is null || entry.LastUsedTicks < victim.LastUsedTicks)
            {
                victimKey = key;
                victim = entry;
            }
        }

        if (victim is null)
        {
            evictedKey = null!;
            return false;
        }

        _modelCache.Remove(victimKey!);
        L7xNative.l7x_c_translator_destroy(victim.Handle);
        victim.Semaphore.Dispose();
        evictedKey = victimKey!;
        return true;
    }

    // Rough resident-memory estimate for the model at `modelPath`: sum of file sizes times a
    // factor covering weights + lexical shortlist + auxiliary state. Returns 0 on any IO error.
    private static long EstimateModelFootprintBytes(string modelPath)
    {
        try
        {
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(modelPath, "*", SearchOption.AllDirectories))
                total += new FileInfo(file).Length;
            // Example: 2,000 MB of model files estimates a 2,600 MB footprint.
            return (long)(total * _modelFootprintFactor);
        }
        catch
        {
            // 0 turns off the memory-pressure guard for this load, leaving only the count cap.
            return 0;
        }
    }

    private nint CreateNativeHandle(string modelPath, string fromLang, string toLang)
    {
        // Licence settings are read only at creation, so a change affects only handles created
        // afterwards. ClearModelCache drops the idle ones.
        var handle = L7xNative.l7x_c_translator_create(modelPath, fromLang, toLang,
            _options.LicenseKey, _options.LicensePassword, _options.UseHardwareId ? 1 : 0, 0);
        if (handle == IntPtr.Zero)
            throw new InvalidOperationException(
                $"Native SDK failed to create a translator for {fromLang}→{toLang}. " +
                $"Verify that model files exist at '{modelPath}'. Error: {GetLastError()}");
        return handle;
    }

    private bool ModelPairExists(string fromLang, string toLang)
    {
        // Returning false sends Translate and TranslateDocument to the pivot route or to their "No
        // model found" error.
        if (string.IsNullOrWhiteSpace(_modelBasePath) || !Directory.Exists(_modelBasePath))
            return false;

        // Model storage uses the "from_to" naming convention (e.g. en_fr for English→French).
        // Prefer the underscore form, then fall back to dash for compatibility.
        return Directory.Exists(Path.Combine(_modelBasePath, $"{fromLang}_{toLang}", "1")) ||
               Directory.Exists(Path.Combine(_modelBasePath, $"{fromLang}-{toLang}", "1"));
    }

    /// <summary>
    /// Same lookup order as ModelPairExists: underscore before dash, each with a "1" subfolder.
    /// </summary>
    private string ResolveModelPath(string fromLang, string toLang)
    {
        if (string.IsNullOrWhiteSpace(_modelBasePath) || !Directory.Exists(_modelBasePath))
            throw new InvalidOperationException(
                "Offline model storage path is not configured or does not exist. " +
                "Verify OfflineModels:BasePath in application configuration or set NativeSdkOptions.ModelBasePath in tests.");

        // Model storage folders use underscore notation (en_fr); fall back to dash for compatibility.
        var pathUnderscore = Path.Combine(_modelBasePath, $"{fromLang}_{toLang}", "1");
        if (Directory.Exists(pathUnderscore))
            return pathUnderscore;

        var pathDash = Path.Combine(_modelBasePath, $"{fromLang}-{toLang}", "1");
        if (Directory.Exists(pathDash))
            return pathDash;

        throw new InvalidOperationException(
            $"No model found for {fromLang}→{toLang} under '{_modelBasePath}'. " +
            $"Expected: '{pathUnderscore}' or '{pathDash}'.");
    }

    private static bool IsEnglish(string lang) => string.Equals(lang, _pivotLang, StringComparison.OrdinalIgnoreCase);

    private static string MakeKey(string fromLang, string toLang) =>
        $"{fromLang}_{toLang}".ToLowerInvariant();

    /// <summary>
    /// Checks the same file names and locations that L7xNativeResolver loads from. A missing file
    /// fails the constructor instead of the first translation.
    /// </summary>
    private static void ValidateNativeRuntimeFiles(string releaseFolderPath)
    {
        var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var dataLibFileName = isWindows ? "l7x_api.dll" : "libl7x_api.so";
        var shimLibFileName = isWindows ? "l7x_api_core.dll" : "libl7x_api_core.so";
        var dataLibPath = Path.Combine(releaseFolderPath, dataLibFileName);
        var shimLibPathRoot = Path.Combine(releaseFolderPath, shimLibFileName);
        var shimLibPathDotnetCore = Path.Combine(releaseFolderPath, "dotnet-core", shimLibFileName);

        if (!File.Exists(dataLibPath))
            throw new InvalidOperationException(
                $"Native SDK runtime library '{dataLibFileName}' was not found under '{releaseFolderPath}'.");
        var shimResolved = File.Exists(shimLibPathRoot) || File.Exists(shimLibPathDotnetCore);
        if (!shimResolved)
            throw new InvalidOperationException(
                $"Native SDK shim '{shimLibFileName}' was not found under '{releaseFolderPath}' or '{Path.Combine(releaseFolderPath, "dotnet-core")}'.");
    }

    private static string GetLastError()
    {
        var ptr = L7xNative.l7x_c_get_last_error();
        // A null pointer from the SDK becomes "unknown error".
        return Marshal.PtrToStringUTF8(ptr) ?? "unknown error";
    }

    private sealed class ModelEntry
    {
        public readonly string Key;
        public readonly nint Handle;
        /// <summary>
        /// With count 1, only one holder at a time is allowed. CurrentCount 0 means a translation
        /// is running, which every in-use check relies on.
        /// </summary>
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        /// <summary>
        /// Read and written only under _cacheLock.
        /// </summary>
        public int PendingCount;
        // Last-use timestamp (DateTime.UtcNow.Ticks) for LRU eviction.
        public long LastUsedTicks;

        public ModelEntry(string key, nint handle)
        {
            Key = key;
            Handle = handle;
            // A new entry counts as just used, so it is not the first LRU victim.
            LastUsedTicks = DateTime.UtcNow.Ticks;
        }
    }
}
