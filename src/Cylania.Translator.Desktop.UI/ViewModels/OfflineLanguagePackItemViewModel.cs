/*
 * Wraps one offline model package as a bindable list item whose texts, visibility and enabled
 * flags are all computed from the package plus local state: installed, update, downloading and
 * removing flags, progress, and an error message. The owner passes three callbacks at
 * construction, and the download, delete and cancel commands just hand this item to them. The
 * owner then reports what happened through RefreshFromPackage and the SetDownloadState,
 * SetRemovingState and SetErrorState methods. Each of these raises change notices for the computed
 * properties and re-checks command availability, so bindings follow every state change.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class OfflineLanguagePackItemViewModel : ViewModelBase
{
    /// <summary>
    /// Callbacks supplied by the owner; each receives this item so the owner knows which package to
    /// act on.
    /// </summary>
    private readonly Func<OfflineLanguagePackItemViewModel, Task> _downloadAction;
    private readonly Func<OfflineLanguagePackItemViewModel, Task> _deleteAction;
    private readonly Action<OfflineLanguagePackItemViewModel> _cancelAction;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailsText))]
    [NotifyPropertyChangedFor(nameof(IsDownloadActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeleteActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDownloadEnabled))]
    [NotifyPropertyChangedFor(nameof(IsDeleteEnabled))]
    [NotifyPropertyChangedFor(nameof(IsBusyIndicatorVisible))]
    [NotifyPropertyChangedFor(nameof(IsStatusHighlighted))]
    private bool _isInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailsText))]
    [NotifyPropertyChangedFor(nameof(IsDownloadActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeleteActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDownloadEnabled))]
    [NotifyPropertyChangedFor(nameof(IsDeleteEnabled))]
    private bool _isUpdateAvailable;

    /// <summary>
    /// IsDownloading is the only flag whose attributes refresh a command (CancelDownloadCommand);
    /// the download and delete commands are refreshed by hand in the state methods below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailsText))]
    [NotifyPropertyChangedFor(nameof(IsDownloadActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeleteActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDownloadEnabled))]
    [NotifyPropertyChangedFor(nameof(IsDeleteEnabled))]
    [NotifyCanExecuteChangedFor(nameof(CancelDownloadCommand))]
    [NotifyPropertyChangedFor(nameof(IsBusyIndicatorVisible))]
    [NotifyPropertyChangedFor(nameof(IsStatusHighlighted))]
    private bool _isDownloading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailsText))]
    [NotifyPropertyChangedFor(nameof(IsDownloadActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDeleteActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsDownloadEnabled))]
    [NotifyPropertyChangedFor(nameof(IsDeleteEnabled))]
    [NotifyPropertyChangedFor(nameof(IsBusyIndicatorVisible))]
    [NotifyPropertyChangedFor(nameof(IsStatusHighlighted))]
    private bool _isRemoving;

    /// <summary>
    /// Only DetailsText depends on progress, and it shows the percent only while IsDownloading is
    /// true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailsText))]
    private int _downloadProgressPercent;

    /// <summary>
    /// A non-blank message sets HasError, which turns the details into the failure text and the
    /// action tooltip into the retry text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(DetailsText))]
    [NotifyPropertyChangedFor(nameof(ActionToolTip))]
    private string? _errorMessage;

    public OfflineLanguagePackItemViewModel(
        OfflineModelPackage package,
        Func<OfflineLanguagePackItemViewModel, Task> downloadAction,
        Func<OfflineLanguagePackItemViewModel, Task> deleteAction,
        Action<OfflineLanguagePackItemViewModel> cancelAction)
    {
        _downloadAction = downloadAction;
        _deleteAction = deleteAction;
        _cancelAction = cancelAction;

        Package = package;
        RefreshFromPackage(package);
    }

    public OfflineModelPackage Package { get; private set; }

    public string Id => Package.Id;

    /// <summary>
    /// Fallback order is the localized name for the language code, then the package's own name if
    /// not blank, then the bare code; for example, code "xx" with no localized entry and a blank
    /// name shows "xx".
    /// </summary>
    public string DisplayName =>
        LocalizedLanguageNames.TryGetName(Package.LanguageCode, out string localizedName)
            ? localizedName
            : (string.IsNullOrWhiteSpace(Package.DisplayName) ? Package.LanguageCode : Package.DisplayName);

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string DetailsText
    {
        get
        {
            // Checks run in priority order: removing, downloading, error, installed, then size. An
            // installed package with an update and no error falls through to the size.
            if (IsRemoving)
            {
                return UIStrings.Get("VM_Offline_Removing");
            }

            if (IsDownloading)
            {
                // For example, 42 percent shows as "42%", with invariant formatting so digits
                // don't depend on the UI culture.
                return DownloadProgressPercent.ToString(CultureInfo.InvariantCulture) + "%";
            }

            if (HasError)
            {
                return UIStrings.Get("VM_Offline_DownloadFailed");
            }

            if (IsInstalled && !IsUpdateAvailable)
            {
                return UIStrings.Get("VM_Offline_Installed");
            }

            return FormatBytes(Package.DownloadSizeBytes);
        }
    }

    public string ActionToolTip =>
        HasError
            ? UIStrings.Get("VM_Offline_Retry")
            : (IsUpdateAvailable ? UIStrings.Get("VM_Offline_Update") : UIStrings.Get("VM_Offline_Download"));

    public string DeleteActionToolTip => UIStrings.Get("VM_Offline_Delete");

    /// <summary>
    /// Same condition as IsDownloadActionVisible, so a hidden download button is also disabled; an
    /// update re-enables download for an installed package.
    /// </summary>
    public bool IsDownloadEnabled => !IsDownloading && !IsRemoving && (!IsInstalled || IsUpdateAvailable);

    public bool IsDeleteEnabled => !IsDownloading && !IsRemoving && IsInstalled;

    public bool IsDownloadActionVisible => !IsDownloading && !IsRemoving && (!IsInstalled || IsUpdateAvailable);

    public bool IsDeleteActionVisible => !IsDownloading && !IsRemoving && IsInstalled;

    public bool IsBusyIndicatorVisible => IsDownloading || IsRemoving;

    public bool IsStatusHighlighted => IsDownloading || IsRemoving;

    /// <summary>
    /// The generated command's CanExecute reads IsDownloadEnabled, but property notices don't reach
    /// the command, hence the explicit NotifyCanExecuteChanged calls in the state methods.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private Task DownloadAsync()
    {
        return _downloadAction(this);
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private Task DeleteAsync()
    {
        return _deleteAction(this);
    }

    [RelayCommand(CanExecute = nameof(CanCancelDownload))]
    private void CancelDownload()
    {
        _cancelAction(this);
    }

    private bool CanDownload()
    {
        return IsDownloadEnabled;
    }

    private bool CanDelete()
    {
        return IsDeleteEnabled;
    }

    private bool CanCancelDownload()
    {
        return IsDownloading;
    }

    /// <summary>
    /// Re-raises only the properties whose text comes from UIStrings or localized names; the flags
    /// don't depend on culture.
    /// </summary>
    protected override void OnCultureChanged()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(DetailsText));
        OnPropertyChanged(nameof(ActionToolTip));
        OnPropertyChanged(nameof(DeleteActionToolTip));
    }

    public void RefreshFromPackage(OfflineModelPackage package)
    {
        Package = package;

        // These setters notify only when a value changes, so the explicit notices below still
        // refresh texts such as the size when only Package changed.
        IsInstalled = package.IsInstalled;
        IsUpdateAvailable = package.IsUpdateAvailable;

        // Keeps the current percent when a refresh arrives mid-download, so progress doesn't jump
        // back to zero.
        if (!IsDownloading)
        {
            DownloadProgressPercent = 0;
        }

        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(DetailsText));
        OnPropertyChanged(nameof(ActionToolTip));
        OnPropertyChanged(nameof(DeleteActionToolTip));
        OnPropertyChanged(nameof(IsDownloadEnabled));
        OnPropertyChanged(nameof(IsDeleteEnabled));
        OnPropertyChanged(nameof(IsDownloadActionVisible));
        OnPropertyChanged(nameof(IsDeleteActionVisible));
        OnPropertyChanged(nameof(IsBusyIndicatorVisible));
        OnPropertyChanged(nameof(IsStatusHighlighted));
        DownloadCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    public void SetErrorState(string errorMessage)
    {
        // The error stays until a new download starts; SetDownloadState(true, ...) is the only
        // call here that clears it.
        ErrorMessage = errorMessage;
    }

    public void SetDownloadState(bool isDownloading, int progressPercent)
    {
        // Starting a download clears the removing flag and any old error, so a retry shows
        // progress instead of the failure text.
        IsDownloading = isDownloading;
        if (isDownloading)
        {
            IsRemoving = false;
            ErrorMessage = null;
        }

        // Progress is stored even when not downloading; it isn't shown then, because DetailsText
        // checks IsDownloading before anything else.
        DownloadProgressPercent = progressPercent;
        DownloadCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        CancelDownloadCommand.NotifyCanExecuteChanged();
    }

    public void SetRemovingState(bool isRemoving)
    {
        IsRemoving = isRemoving;

        if (isRemoving)
        {
            // Removing and downloading can't both be true; starting a removal cancels the
            // downloading flag.
            IsDownloading = false;
        }

        // Once both operations are idle, progress goes back to zero so a later download starts
        // from 0%.
        if (!IsRemoving && !IsDownloading)
        {
            DownloadProgressPercent = 0;
        }

        DownloadCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    private static string FormatBytes(long bytes)
    {
        // A size of zero or less is treated as unknown instead of being shown as "0 B".
        if (bytes <= 0)
        {
            return UIStrings.Get("VM_Offline_UnknownSize");
        }

        if (bytes < 1024)
        {
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        // Every size from 1024 bytes up is shown in megabytes: 52428800 bytes gives "50.0 MB",
        // while 1536 bytes gives "0.0 MB".
        double megabytes = bytes / 1024d / 1024d;
        return megabytes.ToString("F1", CultureInfo.InvariantCulture) + " MB";
    }
}
