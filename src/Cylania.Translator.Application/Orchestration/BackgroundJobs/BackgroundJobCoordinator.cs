using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Orchestration.BackgroundJobs;

/// <summary>
/// Runs each enqueued job on the thread pool, moving it from Queued to Running to Completed, Failed
/// or Cancelled, and reports every change through JobUpdated as an immutable snapshot.
/// </summary>
public sealed class BackgroundJobCoordinator : IBackgroundJobCoordinator
{
    // Upper bound on *finished* jobs (Completed / Failed / Cancelled) we hold
    // onto. `_jobs` is only ever written on Enqueue, so without this cap it
    // grows by one entry for every job enqueued over the app's lifetime — a
    // long-running session that translates/downloads repeatedly would slowly
    // accumulate terminal snapshots. Recent ones stay for the UI / history;
    // older ones are evicted FIFO-by-completion-time in `TrimFinishedJobs`.
    // 50 comfortably covers anything the Jobs page realistically shows.
    private const int MaxFinishedJobs = 50;

    private readonly ConcurrentDictionary<Guid, MutableJobState> _jobs = new();
    private readonly IReadOnlyDictionary<BackgroundJobKind, IBackgroundJobHandler> _handlers;
    private readonly ILogger<BackgroundJobCoordinator> _logger;
    private readonly IReadOnlyDictionary<BackgroundJobKind, SemaphoreSlim> _concurrencyGates;

    public event EventHandler<BackgroundJobSnapshot>? JobUpdated;

    public BackgroundJobCoordinator(
        IEnumerable<IBackgroundJobHandler> handlers,
        ILogger<BackgroundJobCoordinator> logger)
    {
        _logger = logger;
        // Two handlers with the same Kind make construction throw, because ToDictionary rejects
        // duplicate keys.
        _handlers = handlers.ToDictionary(h => h.Kind);
        // One gate per kind, sized by the handler's own ceiling — so the
        // document-translate queue and the model-download queue run
        // independently, while a mass batch (e.g. 50 PDFs) still only ever has
        // `MaxConcurrency` document translations in flight at once. `MaxConcurrency`
        // <= 0 means "unbounded"; those kinds get no gate and run their
        // handlers without waiting.
        //
        // NB: this snapshot is taken at construction. With a singleton
        // coordinator + singleton handlers it stays consistent with how
        // `IEnumerable<IBackgroundJobHandler>` resolves; if you ever re-register
        // handlers as transients, fall back to creating gates lazily per kind.
        _concurrencyGates = _handlers.Values
            .Where(h => h.MaxConcurrency > 0)
            .ToDictionary(h => h.Kind, h => new SemaphoreSlim(h.MaxConcurrency, h.MaxConcurrency));
    }

    public Guid Enqueue(BackgroundJobKind kind, object? payload = null, string? displayName = null, string? referenceId = null)
    {
        var id = Guid.NewGuid();
        var cts = new CancellationTokenSource();
        var state = new MutableJobState(id, kind, displayName ?? kind.ToString(), referenceId, payload, cts);
        // Stored before the job starts, so Get and Cancel can find it as soon as the id exists.
        _jobs[id] = state;
        RaiseUpdated(state.ToSnapshot());
        // Not awaited: RunAsync records its own failures as job status. It runs synchronously up
        // to its first pending await, so subscribers may already see Failed or Running before
        // Enqueue returns.
        _ = RunAsync(state);
        return id;
    }

    public void Cancel(Guid jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var state))
        {
            return;
        }
        // Unknown or evicted ids and already finished jobs are ignored silently.
        if (state.Status != BackgroundJobStatus.Queued && state.Status != BackgroundJobStatus.Running)
        {
            return;
        }
        try
        {
            state.Cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // RunAsync disposed the CTS in its finally block between the
            // status check and this Cancel call — the job already reached
            // a terminal state, so there is nothing left to cancel.
            return;
        }
        _logger.LogInformation("Cancellation requested for job {JobId} ({Kind}).", jobId, state.Kind);
    }

    /// <summary>
    /// Newest enqueued first. Only jobs still held are listed; evicted terminal jobs are gone.
    /// </summary>
    public IReadOnlyList<BackgroundJobSnapshot> GetAll()
        => _jobs.Values.OrderByDescending(s => s.EnqueuedAt).Select(s => s.ToSnapshot()).ToList();

    /// <summary>
    /// Null for an unknown id and for a finished job already evicted by trimming.
    /// </summary>
    public BackgroundJobSnapshot? Get(Guid jobId)
        => _jobs.TryGetValue(jobId, out var state) ? state.ToSnapshot() : null;

    private async Task RunAsync(MutableJobState state)
    {
        if (!_handlers.TryGetValue(state.Kind, out var handler))
        {
            _logger.LogError("No handler registered for BackgroundJobKind.{Kind}.", state.Kind);
            // The job goes straight from Queued to Failed without ever entering Running.
            Transition(state, BackgroundJobStatus.Failed, errorMessage: $"No handler for {state.Kind}");
            return;
        }

        var context = new BackgroundJobContext(
            state.Id,
            state.Payload,
            progress =>
            {
                // Discard non-monotonic progress reports. Parallel /
                // multi-slot translate paths fire `IProgress<int>` from a
                // mix of `Task.Run` continuation threads and bounded-
                // channel reader threads, so two updates built from the
                // same completed-chunk snapshot can hit this coordinator
                // out of order and silently rewind the UI bar (75 → 65
                // → 77 → 68 → …). Dropping a stale value is correct:
                // percent is monotonic by construction in the chunk
                // walkers, so the larger value is always the freshest
                // one — and the message rides along on the same call,
                // so dropping just one piece never desyncs them.
                BackgroundJobSnapshot snapshot;
                lock (state.SyncRoot)
                {
                    if (progress.Percent < state.Progress.Percent)
                    {
                        return;
                    }
                    // Equal percentage → store the latest progress but don't
                    // bother the dispatcher. Cuts event chatter on noisy
                    // progress streams (parallel chunks can stall while one
                    // slow worker drags) without losing any change the bar
                    // would otherwise visibly update on.
                    if (progress.Percent == state.Progress.Percent)
                    {
                        state.Progress = progress;
                        return;
                    }
                    state.Progress = progress;
                    snapshot = state.ToSnapshot();
                }
                RaiseUpdated(snapshot);
            });

        // Concurrency gate: for kinds with a `MaxConcurrency > 0` ceiling, park
        // here until a slot frees up. We acquire BEFORE flipping status to
        // Running, so a job waiting on the gate legitimately sits in `Queued`
        // (the Jobs page shows "Queued" instead of a misleading "Running 0%"),
        // and a cancel while waiting drops it with no work done. If the kind
        // has no gate we skip straight through.
        _concurrencyGates.TryGetValue(state.Kind, out var gate);
        var gateAcquired = false;
        try
        {
            if (gate is not null)
            {
                // Cancelling while parked throws OperationCanceledException, so the job ends
                // Cancelled without a slot taken.
                await gate.WaitAsync(state.Cts.Token).ConfigureAwait(false);
                gateAcquired = true;
            }

            Transition(state, BackgroundJobStatus.Running, startedAt: DateTimeOffset.UtcNow);
            // Task.Run keeps the handler's synchronous start off this thread; a token already
            // cancelled stops the handler from starting at all.
            await Task.Run(() => handler.ExecuteAsync(context, state.Cts.Token), state.Cts.Token).ConfigureAwait(false);
            Transition(state, BackgroundJobStatus.Completed, progress: BackgroundJobProgress.Done, finishedAt: DateTimeOffset.UtcNow);
            _logger.LogInformation("Job {JobId} ({Kind}) completed.", state.Id, state.Kind);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, including one a handler throws on its
            // own, so it is recorded as Cancelled, not Failed.
            Transition(state, BackgroundJobStatus.Cancelled, finishedAt: DateTimeOffset.UtcNow);
            _logger.LogInformation("Job {JobId} ({Kind}) was cancelled.", state.Id, state.Kind);
        }
        catch (Exception ex)
        {
            // Only the exception message is kept on the job; the full exception goes to the log.
            Transition(state, BackgroundJobStatus.Failed, errorMessage: ex.Message, finishedAt: DateTimeOffset.UtcNow);
            _logger.LogError(ex, "Job {JobId} ({Kind}) failed.", state.Id, state.Kind);
        }
        finally
        {
            // Release policy: always release the slot once we actually took it,
            // whether the job completed, failed, or was cancelled while still
            // running. (A cancel while *waiting* never takes a slot, so
            // there's nothing to release — `gateAcquired` gates that.)
            if (gateAcquired)
            {
                gate!.Release();
            }
            // Dispose the per-job CTS once the job is done. The coordinator
            // holds the only strong reference to this CTS, so once RunAsync
            // returns nobody else needs it.
            state.Cts.Dispose();
        }
    }

    private void Transition(
        MutableJobState state,
        BackgroundJobStatus status,
        BackgroundJobProgress? progress = null,
        string? errorMessage = null,
        DateTimeOffset? startedAt = null,
        DateTimeOffset? finishedAt = null)
    {
        // Mutations of `state` happen under `state.SyncRoot` so cross-thread
        // progress callbacks (which acquire the same root) can't race us
        // into a torn snapshot. The event is raised with the snapshot AFTER
        // we release the lock — UI subscribers can then read `ToSnapshot()`
        // themselves whenever they need a fresh, locked copy.
        BackgroundJobSnapshot snapshot;
        lock (state.SyncRoot)
        {
            state.Status = status;
            if (progress is not null)
            {
                state.Progress = progress;
            }
            if (errorMessage is not null)
            {
                state.ErrorMessage = errorMessage;
            }
            if (startedAt is not null)
            {
                state.StartedAt = startedAt;
            }
            if (finishedAt is not null)
            {
                state.FinishedAt = finishedAt;
            }
            snapshot = state.ToSnapshot();
        }
        RaiseUpdated(snapshot);

        // Terminal states stay in `_jobs` for the Jobs page to render history,
        // but unbounded that would grow forever — so once a job finishes we
        // check whether we've accumulated more finished jobs than the cap and
        // drop the oldest ones. Runs outside the lock: TrimFinishedJobs
        // removes entries via ConcurrentDictionary.TryRemove.
        if (status is BackgroundJobStatus.Completed or BackgroundJobStatus.Failed or BackgroundJobStatus.Cancelled)
        {
            TrimFinishedJobs();
        }
    }

    /// <summary>
    /// Evicts the oldest finished jobs (by completion time) until only
    /// <see cref="MaxFinishedJobs"/> remain. Active (Queued/Running) jobs are
    /// never touched — the cap only governs the terminal-history footprint.
    /// Called once per terminal transition.
    /// </summary>
    private void TrimFinishedJobs()
    {
        // Jobs without FinishedAt fall back to EnqueuedAt. Example: with 51 finished jobs the
        // oldest one is removed.
        var finished = _jobs.Values
            .Where(s => s.Status is BackgroundJobStatus.Completed or BackgroundJobStatus.Failed or BackgroundJobStatus.Cancelled)
            .OrderByDescending(s => s.FinishedAt ?? s.EnqueuedAt); // newest terminal first

        // Keep the newest MaxFinishedJobs; drop everything after that.
        foreach (var stale in finished.Skip(MaxFinishedJobs))
        {
            // TryRemove tolerates a concurrent trim having removed the same entry already.
            _jobs.TryRemove(stale.Id, out _);
        }
    }

    private void RaiseUpdated(BackgroundJobSnapshot snapshot)
    {
        // Copied once, so a subscriber removed mid-raise cannot null the delegate under us.
        var handlers = JobUpdated;
        if (handlers is null)
        {
            return;
        }

        // Each subscriber is invoked separately so one throwing cannot stop the rest or fail the
        // job. Handlers run on the raising thread, often a thread-pool thread.
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler<BackgroundJobSnapshot>>())
        {
            try
            {
                handler(this, snapshot);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "JobUpdated subscriber threw for job {JobId} ({Kind}).", snapshot.Id, snapshot.Kind);
            }
        }
    }

    /// <summary>
    /// Id, kind, name, reference and payload never change; the settable fields change only under
    /// SyncRoot.
    /// </summary>
    private sealed class MutableJobState
    {
        public MutableJobState(Guid jobId, BackgroundJobKind kind, string displayName, string? referenceId, object? payload, CancellationTokenSource cts)
        {
            Id = jobId;
            Kind = kind;
            DisplayName = displayName;
            ReferenceId = referenceId;
            Payload = payload;
            Cts = cts;
        }

        public Guid Id { get; }

        public BackgroundJobKind Kind { get; }

        public string DisplayName { get; }

        public string? ReferenceId { get; }

        public object? Payload { get; }

        /// <summary>
        /// Disposed when RunAsync finishes, which is why Cancel tolerates ObjectDisposedException.
        /// </summary>
        public CancellationTokenSource Cts { get; }

        /// <summary>
        /// Lock root for every field below — handler progress callbacks
        /// and runtime transitions (`Transition`) mutate these from
        /// different threads, and the UI subscribes to `JobUpdated` from
        /// yet another, so we need real happens-before guarantees. Held
        /// only for the field write / snapshot read, never around `await`
        /// or external callbacks.
        /// </summary>
        public object SyncRoot { get; } = new();

        public BackgroundJobStatus Status { get; set; } = BackgroundJobStatus.Queued;

        public BackgroundJobProgress Progress { get; set; } = BackgroundJobProgress.Zero;

        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Fixed at construction; orders GetAll and stands in for FinishedAt when trimming.
        /// </summary>
        public DateTimeOffset EnqueuedAt { get; } = DateTimeOffset.UtcNow;

        public DateTimeOffset? StartedAt { get; set; }

        public DateTimeOffset? FinishedAt { get; set; }

        public BackgroundJobSnapshot ToSnapshot()
        {
            // Monitor locks are reentrant, so this can be called while SyncRoot is already held,
            // as Transition and the progress callback do.
            lock (SyncRoot)
            {
                return new BackgroundJobSnapshot(
                    Id, Kind, DisplayName, ReferenceId, Status, Progress, ErrorMessage, EnqueuedAt, StartedAt, FinishedAt);
            }
        }
    }
}
