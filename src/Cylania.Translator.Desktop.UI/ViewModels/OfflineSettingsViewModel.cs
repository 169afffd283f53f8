/*
 * Presents the offline language-model catalog, tracks per-package downloads, removals and
 * failures, and keeps the offline-translation toggle in step with the workspace provider. The
 * constructor subscribes to background-job, capability and provider-kind events, seeds state from
 * downloads already running, and starts a catalog load. Catalog results pass through
 * ApplyCatalogSnapshot, which reuses item view models by id. Job snapshots pass through
 * ApplyJobSnapshot on the UI thread and update the per-package dictionaries and set.
 * UpdatePackageOperationStates then copies that state onto each item and re-sorts the list.
 * Dispose detaches the three event handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// Managed offline language-model workspace — the catalog comes from the
/// Application layer; this VM only presents it.
/// </summary>
public sealed partial class OfflineSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly GetOfflineModelCatalogUseCase _getCatalogUseCase;
    private readonly QueueOfflineModelDownloadUseCase _queueDownloadUseCase;
    private readonly RemoveOfflineModelPackageUseCase _removePackageUseCase;
    private readonly OfflineLanguageCatalogRefreshService _offlineLanguageCatalogRefreshService;
    private readonly IDialogService _dialogService;
    private readonly IWindowCoordinator _windowCoordinator;
    private readonly IBackgroundJobCoordinator _backgroundJobs;
    private readonly IAnalyticsService _analytics;
    private readonly ICapabilityService _capabilities;
    private readonly IOfflineTranslationActivator _offlineActivator;
    private readonly WorkspaceStateStore _workspaceState;
    /// <summary>
    /// Maps a download job id to its package id. OnBackgroundJobUpdated reads it on whatever thread
    /// raises the event, before posting to the UI thread, so it is a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _downloadJobPackageMap = new();
    /// <summary>
    /// Packages with a queued or running download, mapped to their last reported percent. A key
    /// being present is what marks an item as downloading.
    /// </summary>
    private readonly Dictionary<string, int> _activeDownloadProgressByPackageId = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _removingPackageIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last error text per package. It is cleared when a download is queued again, when a job
    /// reports queued or running, and when a job completes.
    /// </summary>
    private readonly Dictionary<string, string> _failedDownloadsByPackageId = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OfflineModeLockedMessage))]
    private bool _isOfflineModeAllowed;

    /// <summary>
    /// Set after the first successful catalog snapshot. OnCultureChanged checks it so that zero
    /// counts do not overwrite an initial or failure message.
    /// </summary>
    private bool _hasCatalogSnapshot;
    /// <summary>
    /// Records that a refresh was asked for while one was running, so that one more runs after the
    /// current one ends.
    /// </summary>
    private bool _catalogRefreshPending;
    private int _installedModelCount;
    private int _availablePackCount;

    public OfflineSettingsViewModel(
        GetOfflineModelCatalogUseCase getCatalogUseCase,
        QueueOfflineModelDownloadUseCase queueDownloadUseCase,
        RemoveOfflineModelPackageUseCase removePackageUseCase,
        OfflineLanguageCatalogRefreshService offlineLanguageCatalogRefreshService,
        IDialogService dialogService,
        IWindowCoordinator windowCoordinator,
        IBackgroundJobCoordinator backgroundJobs,
        IAnalyticsService analytics,
        ICapabilityService capabilities,
        IOfflineTranslationActivator offlineActivator,
        WorkspaceStateStore workspaceState)
    {
        _getCatalogUseCase = getCatalogUseCase;
        _queueDownloadUseCase = queueDownloadUseCase;
        _removePackageUseCase = removePackageUseCase;
        _offlineLanguageCatalogRefreshService = offlineLanguageCatalogRefreshService;
        _dialogService = dialogService;
        _windowCoordinator = windowCoordinator;
        _backgroundJobs = backgroundJobs;
        _analytics = analytics;
        _capabilities = capabilities;
        _offlineActivator = offlineActivator;
        _workspaceState = workspaceState;

        _backgroundJobs.JobUpdated += OnBackgroundJobUpdated;
        _capabilities.SnapshotChanged += OnCapabilitiesChanged;
        _workspaceState.ProviderKindChanged += OnProviderKindChanged;
        // Assigned through the backing field, so OnUseOfflineTranslationChanged does not run and
        // no activation or provider switch starts during construction.
        _useOfflineTranslation = _workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi;
        _isOfflineModeAllowed = _capabilities.GetFeatureAvailability(FeatureKind.Models).IsAvailable;
        // AvailableLanguagePacks is still empty here, so this only fills the maps. The items pick
        // up the progress once ApplyCatalogSnapshot calls UpdatePackageOperationStates.
        AttachActiveModelDownload(_backgroundJobs.GetAll());
        // Fire-and-forget: the constructor does not wait for the catalog, and failures are shown
        // through CatalogStatusMessage.
        _ = RefreshCatalogAsync();
    }

    public string? OfflineModeLockedMessage => !IsOfflineModeAllowed ? UIStrings.Get("VM_Main_OfflineLockedMsg") : null;

    private string BuildActivationStatus()
    {
        // Example: with 3 installed model pairs, the formatted resource string receives 3. With 0,
        // the no-models text is used instead.
        return _installedModelCount > 0
            ? string.Format(UIStrings.Get("VM_Offline_ModelsInstalled"), _installedModelCount)
            : UIStrings.Get("VM_Offline_NoModels");
    }

    private string BuildCatalogStatusMessage()
    {
        return _availablePackCount > 0
            ? string.Format(UIStrings.Get("VM_Offline_PacksAvailable"), _availablePackCount)
            : UIStrings.Get("VM_Offline_NoPacksAvailable");
    }

    protected override void OnCultureChanged()
    {
        OnPropertyChanged(nameof(OfflineModeLockedMessage));
        // Before any snapshot both counts are 0, so rebuilding here would replace the initial or
        // error text with the "none" messages.
        if (_hasCatalogSnapshot)
        {
            ActivationStatus = BuildActivationStatus();
            CatalogStatusMessage = BuildCatalogStatusMessage();
        }
    }

    private void OnCapabilitiesChanged(object? sender, CapabilitySnapshot snapshot)
    {
        PostToUiThread(() =>
        {
            // Re-queries the capability service instead of reading the snapshot argument. Setting
            // the property also re-raises OfflineModeLockedMessage.
            IsOfflineModeAllowed = _capabilities.GetFeatureAvailability(FeatureKind.Models).IsAvailable;
        });
    }

    private async Task TryEnableOfflineTranslationAsync()
    {
        // On success the toggle stays on; the provider-kind event is left to confirm the state.
        if (await _offlineActivator.TryActivateAsync())
        {
            return;
        }

        // The activator may finish synchronously, which would leave this still inside the setter
        // that turned the toggle on. Yielding lets the rollback to false run after that setter
        // returns.
        await Task.Yield();
        SetOfflineToggleWithoutSync(false);
    }

    private void SetOfflineToggleWithoutSync(bool value)
    {
        // While the flag is set, OnUseOfflineTranslationChanged returns early. A rollback or an
        // external provider change therefore does not start activation or a provider switch again.
        _suppressOfflineToggleSync = true;
        UseOfflineTranslation = value;
        _suppressOfflineToggleSync = false;
    }

    private void OnProviderKindChanged(object? sender, CapabilityProviderKind kind)
    {
        PostToUiThread(() =>
        {
            // The toggle is on exactly when the workspace provider is SdkApi; any other kind turns
            // it off.
            SetOfflineToggleWithoutSync(kind == CapabilityProviderKind.SdkApi);
        });
    }


    /// <summary>
    /// Recomputed on every read. Changes to the query, the list or item state raise its change
    /// notification by hand.
    /// </summary>
    public IReadOnlyList<OfflineLanguagePackItemViewModel> FilteredLanguagePacks =>
        FilterPackages(AvailableLanguagePacks, LanguageSearchQuery);

    private static IReadOnlyList<OfflineLanguagePackItemViewModel> FilterPackages(
        IReadOnlyList<OfflineLanguagePackItemViewModel> packages,
        string? query)
    {
        // An empty or whitespace query returns the same list instance, unfiltered.
        if (string.IsNullOrWhiteSpace(query))
        {
            return packages;
        }

        // The display name is compared with culture-aware case-insensitive rules; the id and
        // language code are compared ordinally. Example: query "de" matches a pack whose language
        // code is "de" even if its display name does not contain it.
        return packages
            .Where(package =>
                package.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                package.Id.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                package.Package.LanguageCode.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public bool HasAvailableLanguagePacks => AvailableLanguagePacks.Count > 0;

    [RelayCommand]
    private async Task RefreshCatalogAsync()
    {
        // Calls that arrive during a load are merged into one follow-up refresh rather than
        // running in parallel.
        if (IsCatalogLoading)
        {
            // Refresh again once the running one ends: it may have read the catalog before this change.
            _catalogRefreshPending = true;
            return;
        }

        IsCatalogLoading = true;
        try
        {
            var result = await _getCatalogUseCase.ExecuteAsync();
            if (!result.IsSuccess)
            {
                // A failed result is expected to carry an Error. The pack list is emptied and
                // offline use is reported unavailable.
                CatalogStatusMessage = result.Error!.UserMessage;
                ActivationStatus = UIStrings.Get("VM_Offline_PacksUnavailable");
                AvailableLanguagePacks = [];
                IsOfflineAvailable = false;
                OnPropertyChanged(nameof(HasAvailableLanguagePacks));
                return;
            }

            ApplyCatalogSnapshot(result.Value!);
        }
        finally
        {
            // The loading flag is cleared before the pending refresh starts; otherwise that call
            // would only set the pending flag again. Because this sits in finally, it also runs
            // after a failed load.
            IsCatalogLoading = false;
            if (_catalogRefreshPending)
            {
                _catalogRefreshPending = false;
                _ = RefreshCatalogAsync();
            }
        }
    }

    internal Task DownloadLanguagePackAsync(OfflineLanguagePackItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // When the Models feature is locked, the upgrade window opens instead of queuing a job.
        if (!IsOfflineModeAllowed)
        {
            _windowCoordinator.ShowWindow<UpgradeWindowViewModel>();
            return Task.CompletedTask;
        }

        // An installed pack is queued again only when an update is available.
        if (item.IsInstalled && !item.IsUpdateAvailable)
        {
            return Task.CompletedTask;
        }

        // Queuing is synchronous and returns the job id, which TrackDownloadJob ties to the
        // package.
        var queued = _queueDownloadUseCase.Execute(item.Package);
        if (!queued.IsSuccess)
        {
            CurrentDownloadStatus = queued.Error!.UserMessage;
            return Task.CompletedTask;
        }

        // Clearing the old error first makes the item show as downloading, not failed.
        _failedDownloadsByPackageId.Remove(item.Id);
        TrackDownloadJob(queued.Value, item.Id);
        CurrentDownloadProgress = 0;
        UpdatePackageOperationStates();

        return Task.CompletedTask;
    }

    internal void CancelLanguagePackDownload(OfflineLanguagePackItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A reverse lookup by package id. With no match, FirstOrDefault yields a default pair
        // whose Key is Guid.Empty, which the check below skips.
        var jobId = _downloadJobPackageMap.FirstOrDefault(kv =>
            string.Equals(kv.Value, item.Id, StringComparison.OrdinalIgnoreCase)).Key;
        if (jobId != default)
        {
            _backgroundJobs.Cancel(jobId);
        }
    }

    internal async Task DeleteLanguagePackAsync(OfflineLanguagePackItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only installed packs can be deleted; the confirmation dialog comes before any state
        // change.
        if (!item.IsInstalled)
            return;

        var confirmed = await _dialogService.ShowConfirmationAsync(
            UIStrings.Get("VM_Offline_ConfirmDeleteTitle"),
            string.Format(UIStrings.Get("VM_Offline_DeleteConfirm"), item.DisplayName));
        if (!confirmed)
            return;

        // Marked as removing before the await so the item shows that state while the removal runs.
        // The finally block clears it even on failure or an exception.
        _removingPackageIds.Add(item.Id);
        UpdatePackageOperationStates();
        try
        {
            var result = await _removePackageUseCase.ExecuteAsync(item.Package);
            if (!result.IsSuccess)
            {
                CurrentDownloadStatus = result.Error!.UserMessage;
                return;
            }

            // Refreshes this catalog first, then the offline language state, so both reflect the
            // removed package.
            await RefreshAfterLocalModelSetChangedAsync();
        }
        finally
        {
            _removingPackageIds.Remove(item.Id);
            UpdatePackageOperationStates();
        }
    }

    private void ApplyCatalogSnapshot(OfflineModelCatalogSnapshot snapshot)
    {
        // Item ids must be unique ignoring case, because ToDictionary throws on duplicate keys.
        var existingById = AvailableLanguagePacks.ToDictionary(
            item => item.Id,
            StringComparer.OrdinalIgnoreCase);
        var packs = new List<OfflineLanguagePackItemViewModel>(snapshot.Packages.Count);

        foreach (var package in snapshot.Packages)
        {
            // Existing item instances are reused and refreshed, which keeps their bindings and
            // operation state. Items whose package is missing from the snapshot are dropped.
            if (existingById.TryGetValue(package.Id, out var existing))
            {
                existing.RefreshFromPackage(package);
                packs.Add(existing);
                continue;
            }

            // New items receive this view model's download, delete and cancel methods as their
            // callbacks.
            packs.Add(new OfflineLanguagePackItemViewModel(
                package,
                DownloadLanguagePackAsync,
                DeleteLanguagePackAsync,
                CancelLanguagePackDownload));
        }

        ModelBasePath = snapshot.ModelBasePath;
        IsOfflineAvailable = snapshot.InstalledModelPairs.Count > 0;
        _hasCatalogSnapshot = true;
        _installedModelCount = snapshot.InstalledModelPairs.Count;
        _availablePackCount = packs.Count;
        ActivationStatus = BuildActivationStatus();
        // Installed or busy packs sort first, then all packs by name. Example: an installed
        // "Spanish" appears above an uninstalled "Arabic".
        AvailableLanguagePacks = packs
            .OrderByDescending(p => p.IsInstalled || p.IsDownloading || p.IsRemoving || p.HasError)
            .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        CatalogStatusMessage = BuildCatalogStatusMessage();
        UpdatePackageOperationStates();
        OnPropertyChanged(nameof(HasAvailableLanguagePacks));
        OnPropertyChanged(nameof(FilteredLanguagePacks));
    }

    private void OnBackgroundJobUpdated(object? sender, BackgroundJobSnapshot snapshot)
    {
        if (snapshot.Kind != BackgroundJobKind.ModelDownload)
        {
            return;
        }

        var packageId = snapshot.ReferenceId;
        // The package id comes from ReferenceId when present, otherwise from jobs queued by this
        // view model. Jobs matching neither are ignored.
        if (string.IsNullOrWhiteSpace(packageId) && !_downloadJobPackageMap.TryGetValue(snapshot.Id, out packageId))
        {
            return;
        }

        // All state changes for the job run on the UI thread.
        PostToUiThread(() => ApplyJobSnapshot(snapshot, packageId!));
    }

    private void ApplyJobSnapshot(BackgroundJobSnapshot snapshot, string packageId)
    {
        _downloadJobPackageMap[snapshot.Id] = packageId;

        // Computed before the dictionary is updated. It is true only for a Running job whose
        // package is already tracked, so only that item's progress changes and the list is not
        // re-sorted. A package's first Queued or Running report does a full update instead.
        var progressOnly = snapshot.Status == BackgroundJobStatus.Running
                        && _activeDownloadProgressByPackageId.ContainsKey(packageId);

        if (snapshot.Status is BackgroundJobStatus.Queued or BackgroundJobStatus.Running)
        {
            _activeDownloadProgressByPackageId[packageId] = snapshot.Progress.Percent;
            _failedDownloadsByPackageId.Remove(packageId);
        }
        else
        {
            // Any terminal status drops the job mapping and the package's active entry.
            _downloadJobPackageMap.TryRemove(snapshot.Id, out _);
            _activeDownloadProgressByPackageId.Remove(packageId);
        }

        if (snapshot.Status == BackgroundJobStatus.Failed)
        {
            _failedDownloadsByPackageId[packageId] = snapshot.ErrorMessage
                                                     ?? UIStrings.Get("VM_Offline_DownloadFailed");
        }
        else if (snapshot.Status == BackgroundJobStatus.Completed)
        {
            _failedDownloadsByPackageId.Remove(packageId);
        }

        IsDownloadInProgress = _activeDownloadProgressByPackageId.Count > 0;
        // Reflects whichever job reported last, so with two downloads the shared progress jumps
        // between them.
        CurrentDownloadProgress = snapshot.Progress.Percent;
        CurrentDownloadStatus = snapshot.Status switch
        {
            BackgroundJobStatus.Failed => snapshot.ErrorMessage ?? UIStrings.Get("VM_Offline_DownloadFailed"),
            BackgroundJobStatus.Cancelled => UIStrings.Get("VM_Offline_DownloadCancelled"),
            _ => snapshot.Progress.StatusMessage ?? snapshot.DisplayName
        };

        if (progressOnly)
        {
            AvailableLanguagePacks
                .FirstOrDefault(p => string.Equals(p.Id, packageId, StringComparison.OrdinalIgnoreCase))
                ?.SetDownloadState(isDownloading: true, progressPercent: snapshot.Progress.Percent);
        }
        else
        {
            UpdatePackageOperationStates();
        }

        // Completed, failed and cancelled downloads all reload the catalog, which picks up
        // installed state and versions. Only completion is recorded in analytics.
        if (snapshot.Status == BackgroundJobStatus.Completed)
        {
            _analytics.Capture("Download Offline Language", new Dictionary<string, object>
            {
                ["Language Pack"] = snapshot.DisplayName ?? packageId
            });
            _ = RefreshCatalogAsync();
        }
        else if (snapshot.Status is BackgroundJobStatus.Failed or BackgroundJobStatus.Cancelled)
        {
            _ = RefreshCatalogAsync();
        }
    }

    private void AttachActiveModelDownload(IReadOnlyList<BackgroundJobSnapshot> jobs)
    {
        // Only queued or running model downloads that carry a package id are attached; the rest
        // are skipped.
        foreach (var job in jobs.Where(job =>
                     job.Kind == BackgroundJobKind.ModelDownload
                     && job.Status is BackgroundJobStatus.Queued or BackgroundJobStatus.Running
                     && !string.IsNullOrWhiteSpace(job.ReferenceId)))
        {
            _downloadJobPackageMap[job.Id] = job.ReferenceId!;
            _activeDownloadProgressByPackageId[job.ReferenceId!] = job.Progress.Percent;
        }

        IsDownloadInProgress = _activeDownloadProgressByPackageId.Count > 0;
        UpdatePackageOperationStates();
    }

    /// <summary>
    /// Copies the maps and set onto every item, then assigns a newly sorted list, which raises
    /// AvailableLanguagePacks and FilteredLanguagePacks.
    /// </summary>
    private void UpdatePackageOperationStates()
    {
        foreach (var item in AvailableLanguagePacks)
        {
            var isDownloading = _activeDownloadProgressByPackageId.TryGetValue(item.Id, out var percent);
            item.SetDownloadState(isDownloading, isDownloading ? percent : 0);
            item.SetRemovingState(_removingPackageIds.Contains(item.Id));
            item.SetErrorState(_failedDownloadsByPackageId.TryGetValue(item.Id, out var error) ? error : null);
        }

        AvailableLanguagePacks = AvailableLanguagePacks
            .OrderByDescending(p => p.IsInstalled || p.IsDownloading || p.IsRemoving || p.HasError)
            .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        OnPropertyChanged(nameof(FilteredLanguagePacks));
    }

    private void TrackDownloadJob(Guid jobId, string packageId)
    {
        _downloadJobPackageMap[jobId] = packageId;
        // Starting at 0 registers the package as active. The first Running snapshot then counts as
        // progress-only.
        _activeDownloadProgressByPackageId[packageId] = 0;
        IsDownloadInProgress = true;
    }

    /// <summary>
    /// A local language-model set changed: refresh the catalog shown here, then let
    /// <see cref="OfflineLanguageCatalogRefreshService"/> refresh the offline language state.
    /// </summary>
    private async Task RefreshAfterLocalModelSetChangedAsync()
    {
        // Awaited in this order so the shared offline language refresh runs after this catalog is
        // reloaded.
        await RefreshCatalogAsync();
        await _offlineLanguageCatalogRefreshService.RefreshIfOfflineAsync();
    }

    public void Dispose()
    {
        // Detaches from the long-lived services so their events no longer reach, or keep alive,
        // this view model.
        _backgroundJobs.JobUpdated -= OnBackgroundJobUpdated;
        _capabilities.SnapshotChanged -= OnCapabilitiesChanged;
        _workspaceState.ProviderKindChanged -= OnProviderKindChanged;
    }


    [ObservableProperty]
    private string _activationStatus = UIStrings.Get("VM_Offline_NotConfigured");

    [ObservableProperty]
    private bool _isOfflineAvailable;

    [ObservableProperty]
    private bool _useOfflineTranslation;

    private bool _suppressOfflineToggleSync;

    /// <summary>
    /// Generated change hook for UseOfflineTranslation. It runs for user changes and is skipped for
    /// changes made through SetOfflineToggleWithoutSync.
    /// </summary>
    partial void OnUseOfflineTranslationChanged(bool value)
    {
        if (_suppressOfflineToggleSync)
        {
            return;
        }

        // Enabling goes through the offline activator, which rolls the toggle back on failure.
        // Disabling stays an immediate workspace mode switch.
        if (value)
        {
            _ = TryEnableOfflineTranslationAsync();
            return;
        }

        // Turning the toggle off switches the workspace to CloudApi.
        _workspaceState.BeginProviderSwitch(CapabilityProviderKind.CloudApi);
    }

    [ObservableProperty]
    private string _languageSearchQuery = string.Empty;

    [ObservableProperty]
    private string _modelBasePath = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<OfflineLanguagePackItemViewModel> _availableLanguagePacks = [];

    /// <summary>
    /// The filtered list depends on the query, so its change is raised here.
    /// </summary>
    partial void OnLanguageSearchQueryChanged(string value) => OnPropertyChanged(nameof(FilteredLanguagePacks));

    [ObservableProperty]
    private bool _isCatalogLoading;

    [ObservableProperty]
    private string _catalogStatusMessage = string.Empty;

    [ObservableProperty]
    private bool _isDownloadInProgress;

    [ObservableProperty]
    private int _currentDownloadProgress;

    [ObservableProperty]
    private string _currentDownloadStatus = string.Empty;
}
