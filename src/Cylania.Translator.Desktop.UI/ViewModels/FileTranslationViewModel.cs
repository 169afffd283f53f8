/*
 * Runs the file translation list. Files that are picked or dropped are checked against the
 * supported extensions, the cloud size limit and duplicates still in progress. The user then
 * chooses one language pair for the batch in a dialog. Each accepted file gets an output path and
 * a row at the top of Jobs, and is queued with the background coordinator. Coordinator ids are
 * mapped to rows and to reserved output paths. Coordinator updates are applied to rows through
 * PostToUiThread, and terminal states release reservations. Completions are recorded to history,
 * which is also read back at construction as completed rows.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Application.Orchestration.BackgroundJobs.Handlers;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class FileTranslationViewModel : ViewModelBase, IDisposable
{
    private readonly IBackgroundJobCoordinator _coordinator;
    /// <summary>
    /// Maps coordinator job ids to their rows. An entry is removed once its job reaches a final
    /// state or its row is removed, so updates for an unmapped id are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FileTranslationJobViewModel> _coordinatorJobMap = new();
    /// <summary>
    /// Output paths reserved for queued jobs, keyed by coordinator id. This is kept apart from the
    /// row map so a reservation is released even when the row is already gone.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _reservedOutputByJobId = new();
    private readonly TranslateFileUseCase _translateFileUseCase;
    private readonly FileTranslationWorkflow _workflow;
    private readonly WorkspaceStateStore _workspaceState;
    private readonly LanguageCatalogStore _languageCatalog;
    private readonly IFilePickerService _filePickerService;
    private readonly GeneralSettingsViewModel _generalSettings;
    private readonly IDialogService _dialogService;
    private readonly IAnalyticsService _analytics;
    private readonly ICapabilityService _capabilities;
    private readonly IUrlOpener _urlOpener;
    private readonly RemoteConfigStateStore _remoteConfig;
    private readonly IWindowCoordinator _windowCoordinator;
    /// <summary>
    /// Dot-prefixed extensions the current provider accepts, compared case-insensitively.
    /// RefreshSupportedFormats replaces the whole set rather than mutating it.
    /// </summary>
    private HashSet<string> _supportedDocumentFormatSet = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Formats last reported while the active provider was not SdkApi. The set is kept across a
    /// switch to SdkApi so a file can be recognised as unsupported only under that provider.
    /// </summary>
    private HashSet<string> _lastKnownOnlineFormats = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<FileTranslationJobViewModel> Jobs { get; } = new();

    /// <summary>
    /// TrimJobsToLimit removes only finished rows, so the list can grow past this while many jobs
    /// are still in progress.
    /// </summary>
    private const int MaxJobsInUi = 30;

    [ObservableProperty]
    private string _supportedFormatsHint = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDropError))]
    private string? _dropErrorMessage;

    public bool HasDropError => !string.IsNullOrWhiteSpace(DropErrorMessage);

    /// <summary>
    /// Passed as the fallback to the remote config lookup of TranslationFileSizeLimit.
    /// </summary>
    private const int DefaultCloudFileSizeLimitMb = 75;

    public FileTranslationViewModel(
        TranslateFileUseCase translateFileUseCase,
        FileTranslationWorkflow workflow,
        WorkspaceStateStore workspaceState,
        LanguageCatalogStore languageCatalog,
        IFilePickerService filePickerService,
        GeneralSettingsViewModel generalSettings,
        IDialogService dialogService,
        IAnalyticsService analytics,
        ICapabilityService capabilities,
        IUrlOpener urlOpener,
        IBackgroundJobCoordinator coordinator,
        RemoteConfigStateStore remoteConfig,
        IWindowCoordinator windowCoordinator)
    {
        _translateFileUseCase = translateFileUseCase;
        _workflow = workflow;
        _workspaceState = workspaceState;
        _languageCatalog = languageCatalog;
        _filePickerService = filePickerService;
        _generalSettings = generalSettings;
        _dialogService = dialogService;
        _analytics = analytics;
        _capabilities = capabilities;
        _urlOpener = urlOpener;
        _remoteConfig = remoteConfig;
        _windowCoordinator = windowCoordinator;

        _coordinator = coordinator;
        // The coordinator handler is attached before any job can be enqueued, so no update for a
        // job queued by this instance is missed.
        _coordinator.JobUpdated += OnCoordinatorJobUpdated;

        RefreshSupportedFormats();
        _workspaceState.ProviderKindChanged += OnProviderKindChanged;
        _remoteConfig.Changed += OnRemoteConfigChanged;
        _languageCatalog.LanguagesChanged += OnCatalogLanguagesChanged;
        // History loads in the background, and its rows are appended below any rows already
        // inserted at the top.
        _ = LoadHistoryAsync();
    }

    /// <summary>
    /// Provider changes refresh formats directly, while remote config and catalog changes are
    /// posted to the UI thread first.
    /// </summary>
    private void OnProviderKindChanged(object? sender, CapabilityProviderKind kind)
        => RefreshSupportedFormats();

    private void OnRemoteConfigChanged(object? sender, RemoteConfigSnapshot snapshot)
        => PostToUiThread(RefreshSupportedFormats);

    /// <summary>
    /// Re-resolves the language display names of every row after the catalog changes.
    /// </summary>
    private void OnCatalogLanguagesChanged(object? sender, IReadOnlyList<Language> languages)
        => PostToUiThread(() =>
        {
            foreach (var job in Jobs)
                job.RefreshNamesFromCatalog(_languageCatalog);
        });

    /// <summary>
    /// Detaches the four handlers attached in the constructor, so this instance stops reacting to
    /// shared stores.
    /// </summary>
    public void Dispose()
    {
        _coordinator.JobUpdated -= OnCoordinatorJobUpdated;
        _workspaceState.ProviderKindChanged -= OnProviderKindChanged;
        _remoteConfig.Changed -= OnRemoteConfigChanged;
        _languageCatalog.LanguagesChanged -= OnCatalogLanguagesChanged;
    }

    /// <summary>
    /// Rebuilds SupportedFormatsHint so its localized strings follow the new culture.
    /// </summary>
    protected override void OnCultureChanged()
        => RefreshSupportedFormats();

    /// <summary>
    /// Expects the leading dot, as produced by Path.GetExtension; ".TXT" matches ".txt" because the
    /// set ignores case.
    /// </summary>
    public bool CanHandleExtension(string extension)
        => _supportedDocumentFormatSet.Contains(extension);

    /// <summary>
    /// True only when the last non-SdkApi provider accepted the extension and the current provider
    /// does not.
    /// </summary>
    public bool IsOnlineOnlyExtension(string extension)
        => _lastKnownOnlineFormats.Contains(extension) && !_supportedDocumentFormatSet.Contains(extension);

    [RelayCommand]
    private async Task AddFilesAsync(CancellationToken ct)
    {
        // Refreshes first so the picker filter reflects the current provider and remote config.
        RefreshSupportedFormats();
        var paths = await _filePickerService.PickSourceFilesAsync(GetSupportedDocumentFormats(), ct);
        await EnqueuePathsAsync(paths, ct);
    }

    /// <summary>
    /// The paths are copied with ToList so the caller's sequence is enumerated once, and the
    /// enqueue runs without being awaited.
    /// </summary>
    public void AddDroppedFiles(IEnumerable<string> paths)
        => _ = EnqueuePathsAsync(paths.ToList(), CancellationToken.None);

    public void RefreshJobFileAvailability()
    {
        foreach (var job in Jobs)
            job.RefreshFileAvailability();
    }

    private async Task EnqueuePathsAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        if (paths.Count == 0)
            return;

        // When the feature is unavailable, the upgrade window opens and the whole batch is dropped
        // without any error message.
        if (!_capabilities.GetFeatureAvailability(FeatureKind.FileTranslation).IsAvailable)
        {
            _windowCoordinator.ShowWindow<UpgradeWindowViewModel>();
            return;
        }

        // Clears the previous message so only problems from this batch are shown.
        DropErrorMessage = null;

        var accepted = new List<string>();
        var unsupported = new List<string>();
        var oversized = new List<string>();
        // Read once so every file in the batch is checked against the same limit.
        var cloudSizeLimit = CloudFileSizeLimitMb;
        foreach (var path in paths)
        {
            var ext = Path.GetExtension(path);
            if (!_supportedDocumentFormatSet.Contains(ext))
            {
                unsupported.Add(Path.GetFileName(path));
                continue;
            }

            // Converts megabytes to bytes with long arithmetic: 75 gives 75 × 1024 × 1024 =
            // 78,643,200 bytes. A limit of 0 skips the size check.
            if (cloudSizeLimit > 0
                && new FileInfo(path).Length > cloudSizeLimit * 1024L * 1024L)
            {
                oversized.Add(Path.GetFileName(path));
                continue;
            }

            // Skips a path that already has a row with an exact string match and a status at or
            // below Translating. This relies on FileJobStatus declaring its in-progress states
            // before its final states. Such duplicates are dropped silently.
            if (Jobs.Any(j => j.SourceFilePath == path
                              && j.Status <= FileJobStatus.Translating))
            {
                continue;
            }

            accepted.Add(path);
        }

        // Only one message is shown per batch, and oversized files take precedence over
        // unsupported ones.
        if (oversized.Count > 0)
        {
            DropErrorMessage = string.Format(
                UIStrings.Get("VM_File_FileTooLarge"),
                string.Join(", ", oversized),
                cloudSizeLimit);
        }
        else if (unsupported.Count > 0)
        {
            // Under SdkApi, if every rejected extension was accepted by the last other provider,
            // the message says the files are unsupported offline instead of listing the current
            // formats.
            if (_workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi
                && unsupported.Select(name => Path.GetExtension(name))
                              .All(ext => _lastKnownOnlineFormats.Contains(ext)))
            {
                DropErrorMessage = unsupported.Count == 1
                    ? string.Format(UIStrings.Get("VM_File_UnsupportedOffline"), unsupported[0])
                    : string.Format(UIStrings.Get("VM_File_UnsupportedOfflineMultiple"), string.Join(", ", unsupported));
            }
            else
            {
                var formatsHint = string.Join(", ", GetSupportedDocumentFormats());
                DropErrorMessage = unsupported.Count == 1
                    ? string.Format(UIStrings.Get("VM_File_UnsupportedSingle"), unsupported[0], formatsHint)
                    : string.Format(UIStrings.Get("VM_File_UnsupportedMultiple"), string.Join(", ", unsupported), formatsHint);
            }
        }

        // Accepted files may still be zero after a message was set, in which case the message
        // stays and no dialog opens.
        if (accepted.Count == 0)
            return;

        var pair = _workspaceState.CurrentPair;
        var names = accepted.ConvertAll(Path.GetFileName);
        var dialogResult = await _dialogService.ShowFileTranslationOptionsAsync(
            _languageCatalog.Languages, pair.Source, pair.Target, names, _generalSettings, ct);

        // A null result means the dialog was dismissed, so nothing is queued.
        if (dialogResult is null)
            return;

        var (sourceLang, targetLang) = dialogResult.Value;
        // The whole batch shares the language pair chosen in the dialog.
        var batchPair = new LanguagePair(sourceLang, targetLang);

        // Every output path is planned before any row is created. Each planned path is later
        // recorded as a reservation and released when its job ends.
        var outputs = new List<(string SourcePath, FileSavePlan Plan)>();
        foreach (var path in accepted)
        {
            var plan = _workflow.PlanOutput(
                path,
                batchPair.Target.Code,
                _generalSettings.SavePathPolicy,
                _generalSettings.SaveFolder);

            outputs.Add((path, plan));
        }

        // Insert in reverse so the first accepted file ends up at the top of the list.
        foreach (var (sourcePath, plan) in outputs.AsEnumerable().Reverse())
        {
            // The row gets callbacks for remove, retranslate, file-existence checks and opening
            // the result, and keeps the suggested save name that later decides whether a save
            // dialog is shown.
            var job = new FileTranslationJobViewModel(
                sourcePath,
                batchPair.Source.Code,
                batchPair.Target.Code,
                plan.OutputPath,
                RemoveJob,
                RetranslateJob,
                _workflow.FileExists,
                OpenTranslatedFile,
                plan.SuggestedSaveFileName,
                LanguageDisplayNames.GetDisplayName(batchPair.Source),
                LanguageDisplayNames.GetDisplayName(batchPair.Target));

            Jobs.Insert(0, job);

            var payload = new DocumentTranslationJobPayload(
                sourcePath,
                plan.OutputPath,
                batchPair.Source.Code,
                batchPair.Target.Code);

            // The id only exists after Enqueue, so an update raised before the map entries below
            // are written finds no row. ReconcileWithCoordinator covers that case.
            var coordId = _coordinator.Enqueue(
                BackgroundJobKind.DocumentTranslation,
                payload,
                Path.GetFileName(sourcePath));

            _coordinatorJobMap[coordId] = job;
            _reservedOutputByJobId[coordId] = plan.OutputPath;
            // Each row starts in the sending state until a Running update with progress arrives.
            job.MarkSending();
            ReconcileWithCoordinator(coordId, job);
        }
    }

    /// <summary>
    /// Applies a snapshot that is already terminal, for a job that may have finished before it was
    /// mapped. A non-terminal snapshot is left for later JobUpdated events.
    /// </summary>
    private void ReconcileWithCoordinator(Guid jobId, FileTranslationJobViewModel job)
    {
        var snapshot = _coordinator.Get(jobId);
        if (snapshot is not null
            && snapshot.Status is BackgroundJobStatus.Completed
                                 or BackgroundJobStatus.Failed
                                 or BackgroundJobStatus.Cancelled)
        {
            ReleaseOutputReservation(jobId);
            ApplyJobSnapshot(snapshot, job);
        }
    }

    private void ReleaseOutputReservation(Guid jobId)
    {
        // TryRemove makes the release happen at most once per id, even when both the handler and
        // the reconcile step see the terminal state.
        if (_reservedOutputByJobId.TryRemove(jobId, out var reservedPath))
            _workflow.ReleaseOutputPath(reservedPath);
    }

    /// <summary>
    /// Sorted copy used for the picker filter and for the unsupported-file hint.
    /// </summary>
    private IReadOnlyList<string> GetSupportedDocumentFormats()
        => _supportedDocumentFormatSet
            .OrderBy(ext => ext, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Maximum document upload size (MB) allowed for the current cloud provider.
    /// 0 means no limit. Always 0 with the local provider.
    /// </summary>
    private int CloudFileSizeLimitMb =>
        _workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi
            ? 0
            : _remoteConfig.GetInt("TranslationFileSizeLimit", DefaultCloudFileSizeLimitMb);

    private void RefreshSupportedFormats()
    {
        // Normalizes the provider's list: blanks are dropped, "pdf" becomes ".pdf", duplicates
        // differing only in case collapse, and the result is sorted.
        var formats = _translateFileUseCase.GetSupportedDocumentFormats()
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.StartsWith(".", StringComparison.Ordinal) ? ext : "." + ext)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ext => ext, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        _supportedDocumentFormatSet = new HashSet<string>(formats, StringComparer.OrdinalIgnoreCase);
        // Only a non-SdkApi provider updates the last known online formats.
        if (_workspaceState.ActiveProviderKind != CapabilityProviderKind.SdkApi)
            _lastKnownOnlineFormats = new HashSet<string>(formats, StringComparer.OrdinalIgnoreCase);

        var limitMb = CloudFileSizeLimitMb;
        // The size note is empty when the limit is 0, so the hint then shows formats only.
        var sizeNote = limitMb > 0
            ? string.Format(UIStrings.Get("VM_File_MaxSizeNote"), limitMb)
            : string.Empty;

        SupportedFormatsHint = formats.Length == 0
            ? string.Format(UIStrings.Get("VM_File_SupportedFormatsNa"), sizeNote)
            : string.Format(UIStrings.Get("VM_File_SupportedFormats"), string.Join(", ", formats), sizeNote);
    }

    /// <summary>
    /// Any thread can raise this handler, so row changes are posted to the UI thread while the
    /// reservation bookkeeping runs immediately.
    /// </summary>
    private void OnCoordinatorJobUpdated(object? sender, BackgroundJobSnapshot snapshot)
    {
        if (snapshot.Kind != BackgroundJobKind.DocumentTranslation)
            return;

        // Release the output path reservation as soon as a job reaches a terminal state, regardless of
        // whether the corresponding UI row still exists.
        if (snapshot.Status is BackgroundJobStatus.Completed or BackgroundJobStatus.Failed or BackgroundJobStatus.Cancelled)
            ReleaseOutputReservation(snapshot.Id);

        // Updates for ids with no row, such as removed rows, stop here after any reservation
        // release.
        if (!_coordinatorJobMap.TryGetValue(snapshot.Id, out var job))
            return;

        PostToUiThread(() => ApplyJobSnapshot(snapshot, job));
    }

    private void ApplyJobSnapshot(BackgroundJobSnapshot snapshot, FileTranslationJobViewModel job)
    {
        // A row that has already reached a final state ignores further coordinator updates.
        if (job.Status is FileJobStatus.Completed or FileJobStatus.Error or FileJobStatus.Cancelled)
            return;

        switch (snapshot.Status)
        {
            case BackgroundJobStatus.Running:
                // A Running snapshot at 0 percent keeps the row in the sending state, while 40
                // shows translating at 40.
                if (snapshot.Progress.Percent > 0)
                    job.MarkTranslating(snapshot.Progress.Percent);
                else
                    job.MarkSending();
                break;

            case BackgroundJobStatus.Completed:
                // Jobs with a suggested save name ask for the final location before completing.
                if (job.SuggestedSaveFileName is not null)
                {
                    // The map removal acts as a guard: the row stays non-final while the save
                    // dialog is open, so a repeated Completed snapshot must not open a second
                    // dialog.
                    if (_coordinatorJobMap.TryRemove(snapshot.Id, out _))
                    {
                        PostToUiThread(() =>
                            _ = FinalizeSaveAfterTranslationAsync(snapshot, job));
                    }
                }
                else
                {
                    // Rows without a suggested save name complete at their planned output path, or
                    // at an empty path if none is set.
                    CompleteJobCommon(snapshot, job, job.OutputFilePath ?? string.Empty);
                }
                break;

            case BackgroundJobStatus.Failed:
                // Falls back to a generic localized message when the snapshot carries none.
                job.MarkError(snapshot.ErrorMessage ?? UIStrings.Get("VM_FileTranslation_Failed"));
                _coordinatorJobMap.TryRemove(snapshot.Id, out _);
                break;

            case BackgroundJobStatus.Cancelled:
                job.MarkCancelled();
                _coordinatorJobMap.TryRemove(snapshot.Id, out _);
                break;
        }
    }

    /// <summary>
    /// Lets the user pick where the translated output goes. A dismissed picker discards the output
    /// at the planned path and marks the row cancelled. Otherwise the output is committed to the
    /// chosen path, and a failed commit shows the error's user message.
    /// </summary>
    private async Task FinalizeSaveAfterTranslationAsync(
        BackgroundJobSnapshot snapshot,
        FileTranslationJobViewModel job)
    {
        var finalPath = await _filePickerService.PickSavePathAsync(
            job.SuggestedSaveFileName!, CancellationToken.None);

        if (finalPath is null)
        {
            _workflow.DiscardTempFile(job.OutputFilePath!);
            job.MarkCancelled();
            return;
        }

        var commitResult = await _workflow.CommitSavedFileAsync(job.OutputFilePath!, finalPath);
        if (!commitResult.IsSuccess)
        {
            job.MarkError(commitResult.Error.UserMessage);
            return;
        }

        CompleteJobCommon(snapshot, job, finalPath);
    }

    /// <summary>
    /// Finishes a row. It marks the row completed, sends analytics, writes a history entry in the
    /// background, drops the map entry and trims the list. The map removal does nothing when the
    /// save path already removed the entry.
    /// </summary>
    private void CompleteJobCommon(
        BackgroundJobSnapshot snapshot,
        FileTranslationJobViewModel job,
        string translatedFilePath)
    {
        job.MarkCompleted(translatedFilePath);

        _analytics.Capture("Document Translate", new Dictionary<string, object>
        {
            ["Language First"] = job.SourceLangCode,
            ["Language Second"] = job.TargetLangCode,
            ["Language Pair"] = job.SourceLangCode + "_" + job.TargetLangCode
        });

        // The duration is finish minus start: a job started at 10:00:00.0 and finished at
        // 10:00:02.5 gives 2500 ms. If either time is missing, the duration is 0.
        var durationMs = snapshot.FinishedAt.HasValue && snapshot.StartedAt.HasValue
            ? (long)(snapshot.FinishedAt.Value - snapshot.StartedAt.Value).TotalMilliseconds
            : 0;

        var entry = new FileTranslationHistoryEntry(
            job.Id, job.SourceFilePath, job.SourceLangCode, job.TargetLangCode,
            translatedFilePath, null, durationMs, snapshot.FinishedAt ?? DateTimeOffset.Now);

        _ = _workflow.RecordCompletionAsync(entry);
        _coordinatorJobMap.TryRemove(snapshot.Id, out _);
        TrimJobsToLimit();
    }

    private void OpenTranslatedFile(string path)
        => _urlOpener.Open(path);

    /// <summary>
    /// New rows are inserted at the top, so scanning from the end removes the oldest finished row
    /// first. The loop stops when no finished row remains, even if the count is still over the
    /// limit.
    /// </summary>
    private void TrimJobsToLimit()
    {
        while (Jobs.Count > MaxJobsInUi)
        {
            var removeIndex = -1;
            for (var i = Jobs.Count - 1; i >= 0; i--)
            {
                var status = Jobs[i].Status;
                if (status is FileJobStatus.Completed or FileJobStatus.Error or FileJobStatus.Cancelled)
                {
                    removeIndex = i;
                    break;
                }
            }

            if (removeIndex < 0)
                break;

            Jobs.RemoveAt(removeIndex);
        }
    }

    /// <summary>
    /// Each history entry becomes a completed row appended to Jobs, and its file availability is
    /// refreshed right away.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        var entries = await _workflow.GetRecentHistoryAsync();
        foreach (var h in entries)
        {
            var job = new FileTranslationJobViewModel(
                h.SourceFilePath, h.SourceLangCode, h.TargetLangCode,
                h.OutputFilePath,
                RemoveJob, RetranslateJob, _workflow.FileExists, OpenTranslatedFile,
                id: h.Id,
                sourceLangName: LanguageDisplayNames.GetDisplayNameOrCode(h.SourceLangCode),
                targetLangName: LanguageDisplayNames.GetDisplayNameOrCode(h.TargetLangCode));
            job.MarkCompleted(h.OutputFilePath ?? string.Empty);
            Jobs.Add(job);
            job.RefreshFileAvailability();
        }
    }

    /// <summary>
    /// Queues a finished row again with its original language codes. It first refreshes
    /// availability and returns if the row cannot be retranslated.
    /// </summary>
    private void RetranslateJob(FileTranslationJobViewModel job)
    {
        job.RefreshFileAvailability();
        if (!job.CanRetranslate)
            return;

        // When the catalog lacks the target code, a placeholder language is built from the code
        // alone, used only for output planning.
        var targetLang = _languageCatalog.FindByCode(job.TargetLangCode)
            ?? new Language(job.TargetLangCode, job.TargetLangCode, job.TargetLangCode, true, false);

        // Reuse the previously planned path if it can be reserved; otherwise plan afresh.
        var outputPath = !string.IsNullOrEmpty(job.OutputFilePath) && _workflow.TryReserveOutputPath(job.OutputFilePath)
            ? job.OutputFilePath
            : null;

        if (outputPath is null)
        {
            var plan = _workflow.PlanOutput(
                job.SourceFilePath, targetLang.Code,
                _generalSettings.SavePathPolicy, _generalSettings.SaveFolder);
            outputPath = plan.OutputPath;
            // The row keeps the newly planned path so later retranslations try to reuse it.
            job.OutputFilePath = outputPath;
        }

        // The row must leave its final state before updates arrive, because ApplyJobSnapshot
        // ignores rows that are Completed, Error or Cancelled.
        job.PrepareForRetranslate();

        var payload = new DocumentTranslationJobPayload(
            job.SourceFilePath, outputPath, job.SourceLangCode, job.TargetLangCode);
        // Uses the same enqueue, map, reserve and reconcile order as a new batch, for the same
        // reason.
        var coordId = _coordinator.Enqueue(BackgroundJobKind.DocumentTranslation, payload, Path.GetFileName(job.SourceFilePath));
        _coordinatorJobMap[coordId] = job;
        _reservedOutputByJobId[coordId] = outputPath;
        job.MarkSending();
        ReconcileWithCoordinator(coordId, job);
    }

    /// <summary>
    /// Finds the row's coordinator id with a linear search over the map and cancels that job. An
    /// in-progress row is marked cancelled, then the row and its history entry are removed.
    /// </summary>
    private void RemoveJob(FileTranslationJobViewModel job)
    {
        var coordEntry = _coordinatorJobMap.FirstOrDefault(kv => kv.Value == job);
        if (coordEntry.Value is not null)
        {
            _coordinator.Cancel(coordEntry.Key);
            _coordinatorJobMap.TryRemove(coordEntry.Key, out _);
        }

        if (job.Status is FileJobStatus.Waiting or FileJobStatus.Sending or FileJobStatus.Translating)
            job.MarkCancelled();

        Jobs.Remove(job);
        _ = _workflow.DeleteHistoryEntryAsync(job.Id);
    }

    /// <summary>
    /// Removes every finished row and deletes its history entry. The rows are collected with ToList
    /// first so Jobs is not changed while it is being enumerated.
    /// </summary>
    [RelayCommand]
    private void ClearCompleted()
    {
        var toRemove = Jobs
            .Where(j => j.Status is FileJobStatus.Completed or FileJobStatus.Error or FileJobStatus.Cancelled)
            .ToList();

        foreach (var job in toRemove)
        {
            Jobs.Remove(job);
            _ = _workflow.DeleteHistoryEntryAsync(job.Id);
        }
    }
}
