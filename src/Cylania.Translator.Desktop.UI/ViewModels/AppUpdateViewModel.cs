/*
 * Runs the app-update section of settings as a state machine over AppUpdatePhase, and hands
 * checking, downloading and applying to IAppUpdateService. Each command sets Phase, and every
 * change to Phase refreshes all the derived visibility flags and re-queries whether the check and
 * download commands can run. A download can start only once a check has reached Available, or
 * after a failed download. RestartNow and InstallOnExit have no guard on Phase.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Desktop.UI.Localization.Resources;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class AppUpdateViewModel : ViewModelBase
{
    private readonly IAppUpdateService _updateService;

    public AppUpdateViewModel(IAppUpdateService updateService)
    {
        _updateService = updateService;
        // Version and build are read once here, so later changes in the service are not reflected.
        CurrentVersion = updateService.CurrentVersion;
        CurrentBuild = updateService.CurrentBuild;
    }

    public string CurrentVersion { get; }

    public string? CurrentBuild { get; }

    public string VersionDisplay
    {
        get
        {
            // Example: version 1.2.0 with build 45 gives "1.2.0 (45)", and a null build gives just
            // "1.2.0"; the localized template then wraps that value.
            var value = CurrentBuild is null
                ? CurrentVersion
                : $"{CurrentVersion} ({CurrentBuild})";
            return string.Format(UIStrings.Get("Settings_Update_Version"), value);
        }
    }

    protected override void OnCultureChanged()
    {
        // VersionDisplay reads the localized template on each get, so raising its change makes
        // bindings re-read it in the new culture.
        OnPropertyChanged(nameof(VersionDisplay));
    }

    public bool IsUpdateSupported => _updateService.IsUpdateSupported;

    public bool ShowCheckButton => Phase is AppUpdatePhase.Idle or AppUpdatePhase.UpToDate or AppUpdatePhase.CheckFailed;

    public bool IsChecking => Phase == AppUpdatePhase.Checking;

    public bool IsCheckFailed => Phase == AppUpdatePhase.CheckFailed;

    public bool ShowAvailable => Phase is AppUpdatePhase.Available or AppUpdatePhase.Downloading or AppUpdatePhase.DownloadFailed;

    public bool IsAwaitingDownload => Phase == AppUpdatePhase.Available;

    public bool ShowDownloadButton => Phase is AppUpdatePhase.Available or AppUpdatePhase.DownloadFailed;

    public bool IsDownloading => Phase == AppUpdatePhase.Downloading;

    public bool IsDownloadFailed => Phase == AppUpdatePhase.DownloadFailed;

    public bool IsDownloaded => Phase == AppUpdatePhase.Downloaded;

    public bool IsScheduledOnExit => Phase == AppUpdatePhase.ScheduledOnExit;

    public bool IsUpToDate => Phase == AppUpdatePhase.UpToDate;

    /// <summary>
    /// Changing Phase raises change notifications for every flag listed and re-evaluates both
    /// command guards, so visibility and enabled state always follow the current phase.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCheckButton))]
    [NotifyPropertyChangedFor(nameof(IsChecking))]
    [NotifyPropertyChangedFor(nameof(IsCheckFailed))]
    [NotifyPropertyChangedFor(nameof(ShowAvailable))]
    [NotifyPropertyChangedFor(nameof(IsAwaitingDownload))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadButton))]
    [NotifyPropertyChangedFor(nameof(IsDownloading))]
    [NotifyPropertyChangedFor(nameof(IsDownloadFailed))]
    [NotifyPropertyChangedFor(nameof(IsDownloaded))]
    [NotifyPropertyChangedFor(nameof(IsScheduledOnExit))]
    [NotifyPropertyChangedFor(nameof(IsUpToDate))]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadUpdateCommand))]
    public partial AppUpdatePhase Phase { get; set; }

    [ObservableProperty]
    public partial int DownloadProgress { get; set; }

    /// <summary>
    /// Uses the same phases as ShowCheckButton, so the check button is enabled exactly when it is
    /// shown.
    /// </summary>
    private bool CanCheck() => Phase is AppUpdatePhase.Idle or AppUpdatePhase.UpToDate or AppUpdatePhase.CheckFailed;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckForUpdatesAsync(CancellationToken ct)
    {
        Phase = AppUpdatePhase.Checking;
        try
        {
            var result = await _updateService.CheckForUpdatesAsync(ct);
            // Any result other than the two handled values is treated as CheckFailed.
            Phase = result switch
            {
                UpdateCheckResult.UpdateAvailable => AppUpdatePhase.Available,
                UpdateCheckResult.UpToDate => AppUpdatePhase.UpToDate,
                _ => AppUpdatePhase.CheckFailed
            };
        }
        catch (OperationCanceledException)
        {
            // A cancelled check goes back to Idle instead of CheckFailed, so no failure message is
            // shown.
            Phase = AppUpdatePhase.Idle;
        }
    }

    private bool CanDownload() => Phase is AppUpdatePhase.Available or AppUpdatePhase.DownloadFailed;

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadUpdateAsync(CancellationToken ct)
    {
        Phase = AppUpdatePhase.Downloading;
        DownloadProgress = 0;
        // Progress<T> runs the callback on the synchronization context captured when it is
        // created, which here is the context the command was invoked on.
        var progress = new Progress<int>(p => DownloadProgress = p);
        try
        {
            var downloaded = await _updateService.DownloadUpdateAsync(progress, ct);
            Phase = downloaded ? AppUpdatePhase.Downloaded : AppUpdatePhase.DownloadFailed;
        }
        catch (OperationCanceledException)
        {
            // A cancelled download returns to Available, which shows the download button again so
            // it can be retried.
            Phase = AppUpdatePhase.Available;
        }
    }

    [RelayCommand]
    private void RestartNow() => _updateService.RestartToApplyUpdate();

    [RelayCommand]
    private void InstallOnExit()
    {
        _updateService.ApplyUpdateOnExit();
        // Phase is set only after the service call returns, so an exception leaves the previous
        // phase in place.
        Phase = AppUpdatePhase.ScheduledOnExit;
    }
}
