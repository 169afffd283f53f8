/*
 * Drives the activation window: it shows this machine's hardware id, takes a license key and
 * password, imports offline model archives and counts the installed model pairs. Each edit to the
 * key or password and each change in the pair count reschedules a debounced verification. That
 * cancels any earlier attempt, waits 700 ms, then calls the verify use case. Success sets
 * IsActivated and remembers the verified key and password. Launch is enabled only while activation
 * holds and at least one model pair exists, and raising LaunchRequested leaves the actual launch
 * to subscribers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Application.Licensing;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// Shown as a separate window while the activation is incomplete; once
/// every prerequisite holds, the user can launch the main application.
/// </summary>
public sealed partial class ActivationWindowViewModel : ViewModelBase
{
    private readonly ILicenseService _licenseService;
    private readonly IClipboardService _clipboard;
    private readonly ImportOfflineModelArchiveUseCase _importUseCase;
    private readonly IFilePickerService _filePicker;
    private readonly GetOfflineModelCatalogUseCase _getCatalogUseCase;
    private readonly OfflineLanguageCatalogRefreshService _offlineLanguageCatalogRefreshService;
    private readonly VerifyOfflineLicenseUseCase _verifyUseCase;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ActivationWindowViewModel> _logger;

    /// <summary>
    /// Token source for the pending or running verification. It is replaced on every schedule, so
    /// only the newest attempt can still change the visible state.
    /// </summary>
    private CancellationTokenSource? _verificationCts;
    /// <summary>
    /// Trimmed key and raw password from the last successful verification, used to skip
    /// re-verifying unchanged input while already activated.
    /// </summary>
    private string? _verifiedKey;
    private string? _verifiedPassword;
    /// <summary>
    /// Quiet period after the last edit before verifying; any edit within it cancels the wait and
    /// starts it again.
    /// </summary>
    private static readonly TimeSpan VerificationDebounce = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Raised only by the launch command; subscribers decide what launching means.
    /// </summary>
    public event EventHandler? LaunchRequested;

    public AppLanguageViewModel AppLanguage { get; }

    [ObservableProperty]
    private string _hardwareId = string.Empty;

    [ObservableProperty]
    private bool _isHardwareIdCopied;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _licensePassword = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReadyToLaunch))]
    [NotifyCanExecuteChangedFor(nameof(LaunchCommand))]
    private bool _isActivated;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasModels))]
    [NotifyPropertyChangedFor(nameof(IsReadyToLaunch))]
    [NotifyCanExecuteChangedFor(nameof(LaunchCommand))]
    private int _installedPairCount;

    [ObservableProperty]
    private string _modelsStatus = UIStrings.Get("Activation_NoModels");

    [ObservableProperty]
    private string? _importStatus;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private bool _isImporting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestFailed))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private bool _isVerifying;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestFailed))]
    private string? _testStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestFailed))]
    private bool _testSucceeded;

    public ActivationWindowViewModel(
        ILicenseService licenseService,
        IClipboardService clipboard,
        ImportOfflineModelArchiveUseCase importUseCase,
        IFilePickerService filePicker,
        GetOfflineModelCatalogUseCase getCatalogUseCase,
        OfflineLanguageCatalogRefreshService offlineLanguageCatalogRefreshService,
        VerifyOfflineLicenseUseCase verifyUseCase,
        AppLanguageViewModel appLanguage,
        TimeProvider timeProvider,
        ILogger<ActivationWindowViewModel> logger)
    {
        AppLanguage = appLanguage;
        _licenseService = licenseService;
        _clipboard = clipboard;
        _importUseCase = importUseCase;
        _filePicker = filePicker;
        _getCatalogUseCase = getCatalogUseCase;
        _offlineLanguageCatalogRefreshService = offlineLanguageCatalogRefreshService;
        _verifyUseCase = verifyUseCase;
        _timeProvider = timeProvider;
        _logger = logger;

        // Backing fields are assigned directly, so the generated change handlers do not run and no
        // verification is scheduled during construction. IsActivated comes from the stored
        // license's configuration state without a fresh check, and because _verifiedKey is still
        // null, the first later edit forces verification.
        _hardwareId = SafeGetHardwareId();
        var lic = _licenseService.Current;
        _licenseKey = lic.Key;
        _licensePassword = lic.Password;
        _isActivated = lic.IsConfigured;

        // Not awaited; the count arrives later, and its change handler may then schedule
        // verification.
        _ = RefreshInstalledModelsAsync();
    }

    [RelayCommand]
    private async Task CopyHardwareIdAsync()
    {
        if (string.IsNullOrWhiteSpace(HardwareId)) return;
        await _clipboard.SetTextAsync(HardwareId);
        IsHardwareIdCopied = true;
        // The copied indicator stays on for 1.5 seconds, then resets.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        IsHardwareIdCopied = false;
    }

    private string SafeGetHardwareId()
    {
        try
        {
            return _licenseService.GetHardwareId();
        }
        catch (Exception ex)
        {
            // A missing hardware id becomes an empty string, which the whitespace check in
            // CopyHardwareIdAsync turns into a no-op.
            _logger.LogWarning(ex, "Hardware id unavailable — native SDK not loaded?");
            return string.Empty;
        }
    }

    /// <summary>True once at least one translator model pair is on disk.</summary>
    public bool HasModels => InstalledPairCount > 0;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        // An empty or null path, such as a cancelled picker, returns before any status changes.
        var path = await _filePicker.PickSourceFileAsync(
            new[] { "zip", "tar", "gz", "tgz" });
        if (string.IsNullOrWhiteSpace(path)) return;

        ImportStatus = UIStrings.Get("VM_Offline_Importing");
        IsImporting = true;
        try
        {
            var result = await _importUseCase.ExecuteAsync(path);
            if (result.IsSuccess)
            {
                ImportStatus = string.Format(UIStrings.Get("VM_Offline_ImportSuccess"), result.Value.Count);
                // The language catalog is refreshed before recounting; a higher count then
                // triggers verification through OnInstalledPairCountChanged.
                await _offlineLanguageCatalogRefreshService.RefreshIfOfflineAsync();
                await RefreshInstalledModelsAsync();
            }
            else
            {
                ImportStatus = result.Error.UserMessage;
            }
        }
        finally
        {
            // Runs even if the use case throws, so the import command does not stay disabled.
            IsImporting = false;
        }
    }

    /// <summary>
    /// Import is also blocked while verification runs, matching the NotifyCanExecuteChangedFor on
    /// both flags.
    /// </summary>
    private bool CanImport() => !IsImporting && !IsVerifying;

    protected override void OnCultureChanged()
    {
        // Rebuilds the localized models text for the new culture. LaunchBlockedHint reads the
        // current culture on each access, so only a change notification is needed for it.
        ModelsStatus = InstalledPairCount > 0
            ? string.Format(UIStrings.Get("Activation_ModelsInstalled"), InstalledPairCount)
            : UIStrings.Get("Activation_NoModels");
        OnPropertyChanged(nameof(LaunchBlockedHint));
    }

    private async Task RefreshInstalledModelsAsync()
    {
        var result = await _getCatalogUseCase.ExecuteAsync();
        // A failed catalog read counts as zero pairs, which blocks launch and verification.
        var count = result.IsSuccess ? result.Value.InstalledModelPairs.Count : 0;
        // Property updates go through PostToUiThread because the awaited catalog read may finish
        // off the UI thread.
        PostToUiThread(() =>
        {
            InstalledPairCount = count;
            ModelsStatus = count > 0
                ? string.Format(UIStrings.Get("Activation_ModelsInstalled"), count)
                : UIStrings.Get("Activation_NoModels");
        });
    }

    /// <summary>Shown only after a real attempt failed — never while verification is still pending.</summary>
    public bool TestFailed => !TestSucceeded && !IsVerifying && !string.IsNullOrWhiteSpace(TestStatus);

    /// <summary>
    /// Each of these three handlers restarts the debounce.
    /// </summary>
    partial void OnLicenseKeyChanged(string value) => ScheduleAutoVerification();

    partial void OnLicensePasswordChanged(string value) => ScheduleAutoVerification();

    partial void OnInstalledPairCountChanged(int value) => ScheduleAutoVerification();

    private bool HasAllPrerequisites()
        => !string.IsNullOrWhiteSpace(LicenseKey)
           && !string.IsNullOrWhiteSpace(LicensePassword)
           && HasModels;

    private void ScheduleAutoVerification()
    {
        // Cancelling comes first, so clearing a field still stops a pending attempt even though
        // the checks below then return early.
        _verificationCts?.Cancel();

        if (!HasAllPrerequisites())
        {
            return;
        }

        // Example: with "ABC" verified and activated, typing "ABC " trims back to "ABC" and no new
        // check runs. The password is compared untrimmed, so any change to it re-verifies.
        if (IsActivated
            && LicenseKey.Trim() == _verifiedKey
            && LicensePassword == _verifiedPassword)
        {
            return;
        }

        // Clearing activation here disables Launch during the debounce and the check that follows.
        IsActivated = false;
        TestSucceeded = false;
        TestStatus = null;

        var cts = new CancellationTokenSource();
        _verificationCts = cts;
        _ = VerifyAfterDebounceAsync(cts.Token);
    }

    private async Task VerifyAfterDebounceAsync(CancellationToken ct)
    {
        try
        {
            // The delay runs on the injected TimeProvider, so time can be controlled from outside.
            await Task.Delay(VerificationDebounce, _timeProvider, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await RunVerificationAsync(ct);
    }

    private async Task RunVerificationAsync(CancellationToken ct)
    {
        // Inputs are captured once; later edits cancel this token rather than alter what is being
        // verified.
        var key = LicenseKey.Trim();
        var password = LicensePassword;

        IsVerifying = true;
        TestSucceeded = false;
        TestStatus = UIStrings.Get("Activation_Verifying");
        try
        {
            var result = await _verifyUseCase.ExecuteAsync(key, password, ct);
            // A result from a superseded attempt is discarded even if the use case returned
            // normally.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (result.IsSuccess)
            {
                _verifiedKey = key;
                _verifiedPassword = password;
                IsActivated = true;
                TestSucceeded = true;
                TestStatus = null;
            }
            else
            {
                IsActivated = false;
                TestStatus = result.Error.UserMessage;
            }
        }
        catch (OperationCanceledException)
        {
            // A newer debounce superseded this attempt; the caller owns the
            // visible state and has already moved on.
        }
        finally
        {
            // A cancelled attempt leaves IsVerifying untouched, so it cannot clear the flag set by
            // a newer attempt already running.
            if (!ct.IsCancellationRequested)
            {
                IsVerifying = false;
            }
        }
    }

    public string LaunchBlockedHint => UIStrings.Get("Activation_LaunchHint");

    /// <summary>
    /// Same condition as CanLaunch, exposed for binding; its notifications come from the
    /// IsActivated and InstalledPairCount attributes.
    /// </summary>
    public bool IsReadyToLaunch => IsActivated && HasModels;

    [RelayCommand(CanExecute = nameof(CanLaunch))]
    private void Launch()
    {
        LaunchRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool CanLaunch() => IsActivated && HasModels;
}
