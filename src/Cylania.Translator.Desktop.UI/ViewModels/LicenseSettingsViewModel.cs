using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Application.Licensing;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// Settings panel for MT SDK licensing: shows the machine's hardware id, lets the user
/// verify their key + password, and imports an offline model archive.
/// Verification is automatic — entering both fields tests
/// them against the native SDK after a short debounce, without an explicit button.
/// </summary>
public sealed partial class LicenseSettingsViewModel : ViewModelBase, IDisposable
{
    // How long to wait after the last keystroke before probing the native SDK, so typing a
    // key character by character does not call VerifyLicense for every intermediate string.
    private static readonly TimeSpan VerificationDebounce = TimeSpan.FromMilliseconds(700);

    private readonly ILicenseService _licenseService;
    private readonly VerifyOfflineLicenseUseCase _verifyUseCase;
    private readonly ImportOfflineModelArchiveUseCase _importUseCase;
    private readonly IFilePickerService _filePicker;
    private readonly OfflineLanguageCatalogRefreshService _offlineLanguageCatalogRefreshService;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<LicenseSettingsViewModel> _logger;
    private CancellationTokenSource? _verificationCts;
    private string? _verifiedKey;
    private string? _verifiedPassword;

    [ObservableProperty]
    private string _hardwareId = string.Empty;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _licensePassword = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _isActivated;

    /// <summary>
    /// VerifyFailed reads IsVerifying, VerifyStatus and VerifySucceeded, so all three must raise
    /// its change notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VerifyFailed))]
    private bool _isVerifying;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VerifyFailed))]
    private string? _verifyStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VerifyFailed))]
    private bool _verifySucceeded;

    [ObservableProperty]
    private string? _importStatus;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportArchiveCommand))]
    private bool _isImporting;

    public LicenseSettingsViewModel(
        ILicenseService licenseService,
        VerifyOfflineLicenseUseCase verifyUseCase,
        ImportOfflineModelArchiveUseCase importUseCase,
        IFilePickerService filePicker,
        OfflineLanguageCatalogRefreshService offlineLanguageCatalogRefreshService,
        TimeProvider timeProvider,
        ILogger<LicenseSettingsViewModel> logger)
    {
        _licenseService = licenseService;
        _verifyUseCase = verifyUseCase;
        _importUseCase = importUseCase;
        _filePicker = filePicker;
        _offlineLanguageCatalogRefreshService = offlineLanguageCatalogRefreshService;
        _timeProvider = timeProvider;
        _logger = logger;

        // Backing fields are assigned directly so the generated change hooks do not fire here, and
        // loading the saved pair does not schedule a verification.
        _hardwareId = SafeGetHardwareId();

        var saved = _licenseService.Current;
        _licenseKey = saved.Key;
        _licensePassword = saved.Password;
        _isActivated = saved.IsConfigured;

        if (saved.IsConfigured)
        {
            // A previously saved pair was verified when it was accepted — remember it so
            // reopening the panel does not re-verify credentials that are already good.
            _verifiedKey = saved.Key;
            _verifiedPassword = saved.Password;
        }
    }

    public string StatusText => IsActivated
        ? UIStrings.Get("License_Status_Active")
        : UIStrings.Get("License_Status_Inactive");

    /// <summary>Error styling for the status line — hides the badge while a new check is running.</summary>
    public bool VerifyFailed => !VerifySucceeded && !IsVerifying && !string.IsNullOrWhiteSpace(VerifyStatus);

    private bool HasCredentials()
        => !string.IsNullOrWhiteSpace(LicenseKey) && !string.IsNullOrWhiteSpace(LicensePassword);

    partial void OnLicenseKeyChanged(string value) => ScheduleAutoVerification();

    partial void OnLicensePasswordChanged(string value) => ScheduleAutoVerification();

    /// <summary>
    /// Schedules a debounced verification whenever a field changes. A pair that is already
    /// verified — for example one loaded from settings on startup — is left untouched.
    /// </summary>
    private void ScheduleAutoVerification()
    {
        // Cancel first, so that clearing either field also stops a check that is pending or in
        // flight.
        _verificationCts?.Cancel();

        if (!HasCredentials())
        {
            return;
        }

        // The key is compared trimmed because only the trimmed key is stored in _verifiedKey. The
        // password is compared exactly as typed. A pair counts as verified only while IsActivated
        // is still true.
        if (IsActivated && LicenseKey.Trim() == _verifiedKey && LicensePassword == _verifiedPassword)
        {
            return;
        }

        // Stale result from the previous pair must not linger in the UI.
        IsActivated = false;
        VerifySucceeded = false;
        VerifyStatus = null;

        var cts = new CancellationTokenSource();
        _verificationCts = cts;
        _ = VerifyAfterDebounceAsync(cts.Token);
    }

    private async Task VerifyAfterDebounceAsync(CancellationToken ct)
    {
        try
        {
            // The delay runs on the injected TimeProvider, so a fake clock can control the
            // debounce.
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
        // Only the trimmed key is verified and remembered, so surrounding whitespace never forces
        // a re-check.
        var key = LicenseKey.Trim();
        var password = LicensePassword;

        IsVerifying = true;
        VerifySucceeded = false;
        VerifyStatus = UIStrings.Get("Activation_Verifying");
        try
        {
            var result = await _verifyUseCase.ExecuteAsync(key, password, ct);
            // The use case can return normally after the token is cancelled. A superseded result
            // must not overwrite the state set by the newer check.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (result.IsSuccess)
            {
                _verifiedKey = key;
                _verifiedPassword = password;
                IsActivated = true;
                VerifySucceeded = true;
                VerifyStatus = string.Format(UIStrings.Get("Activation_Test_Success"), result.Value);
            }
            else
            {
                IsActivated = false;
                VerifyStatus = result.Error.UserMessage;
            }
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke superseded this check; its own result will be shown instead.
        }
        finally
        {
            // A superseded check leaves the busy state to the newer one.
            if (!ct.IsCancellationRequested)
            {
                // Each schedule cancels the previous token, so only the latest check reaches this
                // reset.
                IsVerifying = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportArchiveAsync()
    {
        var path = await _filePicker.PickSourceFileAsync(new[] { "zip", "tar", "gz", "tgz" });
        // A null or blank path means no file was chosen, and the import status is left unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        ImportStatus = UIStrings.Get("VM_Offline_Importing");
        // The generated CanExecute notification disables the command while this is true, so
        // imports cannot overlap.
        IsImporting = true;
        try
        {
            var result = await _importUseCase.ExecuteAsync(path);
            if (result.IsSuccess)
            {
                ImportStatus = string.Format(
                    UIStrings.Get("VM_Offline_ImportSuccess"),
                    result.Value.Count);
                // The catalog is refreshed before the license check is rescheduled.
                await _offlineLanguageCatalogRefreshService.RefreshIfOfflineAsync();
                // Re-run the license check after the import.
                ScheduleAutoVerification();
            }
            else
            {
                ImportStatus = result.Error.UserMessage;
            }
        }
        finally
        {
            IsImporting = false;
        }
    }

    private bool CanImport() => !IsImporting;

    public void Dispose()
    {
        // Stops a pending debounced check, so it cannot run against a disposed view model.
        _verificationCts?.Cancel();
    }

    private string SafeGetHardwareId()
    {
        try
        {
            return _licenseService.GetHardwareId();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hardware id unavailable — native SDK not loaded?");
            // An empty id lets the panel still open when the native call throws.
            return string.Empty;
        }
    }
}
