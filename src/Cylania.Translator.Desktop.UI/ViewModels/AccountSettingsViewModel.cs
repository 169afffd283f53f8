/*
 * Drives an account screen that switches between login, registration, password-reset and profile
 * views through a single Mode value, whose four boolean views are re-notified on each change.
 * Sign-in and registration call the account service. On success they save the trimmed email, push
 * the profile into the shared session store, fill the profile fields, switch to Profile and report
 * to analytics. On failure they show the result's user message. Session store Changed events are
 * posted to the UI thread and either clear or refill the profile. InitialiseAsync loads the
 * current session or the last email, and Dispose removes the event handler.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization.Resources;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// Login / register / profile screen.
/// </summary>
public sealed partial class AccountSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly IAccountService _accountService;
    private readonly SessionStateStore _sessionState;
    private readonly IAnalyticsService _analytics;
    private readonly IKeyValueStore _store;
    private readonly IUrlOpener _urlOpener;
    private readonly RemoteConfigStateStore _remoteConfigState;
    private readonly TextTranslationLimitsPolicyService _limitsPolicy;

    /// <summary>
    /// Key for the last email that logged in or registered successfully; InitialiseAsync reads it
    /// back to prefill Email when there is no profile.
    /// </summary>
    private const string KeyLastEmail = "account.last_email";

    public AccountSettingsViewModel(
        IAccountService accountService,
        SessionStateStore sessionState,
        IAnalyticsService analytics,
        IUrlOpener urlOpener,
        RemoteConfigStateStore remoteConfigState,
        TextTranslationLimitsPolicyService limitsPolicy,
        IKeyValueStore store)
    {
        _accountService = accountService;
        _sessionState = sessionState;
        _analytics = analytics;
        _urlOpener = urlOpener;
        _remoteConfigState = remoteConfigState;
        _limitsPolicy = limitsPolicy;
        _store = store;
        // The handler stays attached until Dispose removes it, so the session store holds a
        // reference to this instance until then.
        _sessionState.Changed += OnSessionChanged;
    }

    public enum AccountMode
    {
        Login = 0,
        Register = 1,
        ForgotPassword = 2,
        Profile = 3,
    }

    // ---- Mode helper -------------------------------------------------------

    public bool IsLoginMode => Mode == AccountMode.Login;
    public bool IsRegisterMode => Mode == AccountMode.Register;
    public bool IsForgotPasswordMode => Mode == AccountMode.ForgotPassword;
    public bool IsProfileMode => Mode == AccountMode.Profile;

    [RelayCommand]
    private void SwitchToRegister() => SetMode(AccountMode.Register);

    [RelayCommand]
    private void SwitchToLogin() => SetMode(AccountMode.Login);

    [RelayCommand]
    private void SwitchToForgotPassword() => SetMode(AccountMode.ForgotPassword);

    /// <summary>
    /// GetUrl receives the literal as the fallback used when remote config has no value for that
    /// key.
    /// </summary>
    [RelayCommand]
    private void OpenTerms() =>
        _urlOpener.Open(_remoteConfigState.GetUrl("TermsAndConditionsURL", "https://vendor.example/terms-of-service/"));

    [RelayCommand]
    private void OpenPrivacy() =>
        _urlOpener.Open(_remoteConfigState.GetUrl("PrivacyURL", "https://vendor.example/privacy-policy/"));

    /// <summary>
    /// Clears both messages so text from one mode does not carry into another; the typed fields
    /// keep their values across switches.
    /// </summary>
    private void SetMode(AccountMode m) { ErrorMessage = null; SuccessMessage = null; Mode = m; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsLoginMode),
        nameof(IsRegisterMode),
        nameof(IsForgotPasswordMode),
        nameof(IsProfileMode))]
    private AccountMode _mode = AccountMode.Login;
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private string _forgotEmail = "";

    /// <summary>
    /// CanSubmit reads IsLoading, so each toggle re-evaluates the three submit commands and
    /// disables them while a request runs; SignOutCommand has no CanExecute and is unaffected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(SignInCommand),
        nameof(RegisterCommand),
        nameof(SendResetEmailCommand))]
    private bool _isLoading;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _successMessage;

    // ---- Profile (when logged in) ------------------------------------------

    [ObservableProperty] private string? _accountEmail;
    [ObservableProperty] private string? _accountDisplayName;
    /// <summary>
    /// Default plan label, which ClearProfileState restores on sign-out.
    /// </summary>
    [ObservableProperty] private string _planName = "Free";
    [ObservableProperty] private string? _licenseExpiryText;
    [ObservableProperty] private string? _entitlementNote;

    // ---- Commands ----------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SignInAsync(CancellationToken ct)
    {
        // Messages are cleared first so an earlier error does not sit beside the new outcome, and
        // IsLoading is set before the await so the submit commands disable.
        ErrorMessage = null; SuccessMessage = null; IsLoading = true;
        // Email is trimmed but Password is passed unchanged, so spaces in a password count.
        var r = await _accountService.LoginAsync(Email.Trim(), Password, ct);
        IsLoading = false;
        if (r.IsSuccess)
        {
            _store.SetAsync(KeyLastEmail, Email.Trim(), default);
            // ApplyProfile reads CurrentEntitlement from the session store, so the store is
            // updated before it runs.
            _sessionState.Update(r.Value);
            ApplyProfile(r.Value);
            Mode = AccountMode.Profile;
            _analytics.Capture("Login");
            _analytics.IdentifyAsync(r.Value.Email, r.Value.Id, default);
        }
        else ErrorMessage = r.Error.UserMessage;
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task RegisterAsync(CancellationToken ct)
    {
        ErrorMessage = null; SuccessMessage = null;
        // A mismatch is caught locally with no service call, and IsLoading is never set; "abc"
        // against "abd" shows only the localized mismatch message.
        if (Password != ConfirmPassword)
        {
            ErrorMessage = UIStrings.Get("VM_Account_PasswordMismatch");
            return;
        }
        IsLoading = true;
        var r = await _accountService.RegisterAsync(Email.Trim(), Password, Username.Trim(), ct);
        IsLoading = false;
        if (r.IsSuccess)
        {
            _store.SetAsync(KeyLastEmail, Email.Trim(), default);
            _sessionState.Update(r.Value);
            ApplyProfile(r.Value);
            Mode = AccountMode.Profile;
            _analytics.Capture("Sign Up");
            _analytics.IdentifyAsync(r.Value.Email, r.Value.Id, default);
        }
        else ErrorMessage = r.Error.UserMessage;
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SendResetEmailAsync(CancellationToken ct)
    {
        ErrorMessage = null; SuccessMessage = null; IsLoading = true;
        var r = await _accountService.ForgotPasswordAsync(ForgotEmail.Trim(), ct);
        IsLoading = false;
        // Success only shows a message and leaves Mode at ForgotPassword.
        if (r.IsSuccess)
            SuccessMessage = UIStrings.Get("VM_Account_ResetSent");
        else ErrorMessage = r.Error.UserMessage;
    }

    [RelayCommand]
    private async Task SignOutAsync(CancellationToken ct)
    {
        IsLoading = true;
        // The logout result is not inspected; the local session, analytics identity and profile
        // fields are cleared in every case once the call returns.
        await _accountService.LogoutAsync(ct);
        IsLoading = false;
        _sessionState.Clear();
        _analytics.Capture("Logout");
        _analytics.Reset();
        ClearProfileState();
        // Only Email and Password are reset; Username, ConfirmPassword and ForgotEmail keep what
        // was typed.
        Email = ""; Password = "";
        Mode = AccountMode.Login;
    }

    public async Task InitialiseAsync(CancellationToken ct = default)
    {
        // The session is refreshed before it is read. A profile switches to Profile mode, and
        // otherwise the saved email is used, with null or whitespace-only values ignored.
        await _sessionState.RefreshAsync(ct);
        if (_sessionState.CurrentProfile is { } profile)
        {
            ApplyProfile(profile);
            Mode = AccountMode.Profile;
        }
        else
        {
            var last = await _store.GetAsync(KeyLastEmail, ct);
            if (!string.IsNullOrWhiteSpace(last)) Email = last;
        }
    }

    /// <summary>
    /// Rebuilds the localized profile texts, such as the expiry line, in the new culture, but only
    /// while Profile mode is showing a current profile.
    /// </summary>
    protected override void OnCultureChanged()
    {
        if (Mode == AccountMode.Profile &&
            _sessionState.CurrentProfile is { } profile)
        {
            ApplyProfile(profile);
        }
    }

    private bool CanSubmit() => !IsLoading;

    public void Dispose() => _sessionState.Changed -= OnSessionChanged;

    /// <summary>
    /// The event may arrive off the UI thread, so bound properties are only changed inside
    /// PostToUiThread. A null profile clears the fields and returns to Login.
    /// </summary>
    private void OnSessionChanged(object? sender, SessionSnapshot snapshot)
    {
        PostToUiThread(() =>
        {
            if (snapshot.Profile is null)
            {
                ClearProfileState();
                Mode = AccountMode.Login;
                return;
            }

            ApplyProfile(snapshot.Profile);
            Mode = AccountMode.Profile;
        });
    }

    private void ClearProfileState()
    {
        AccountEmail = null;
        AccountDisplayName = null;
        PlanName = "Free";
        LicenseExpiryText = null;
        EntitlementNote = null;
    }

    /// <summary>
    /// The entitlement comes from the session store, not from the profile argument.
    /// </summary>
    private void ApplyProfile(Domain.Account.UserProfile profile)
    {
        var entitlement = _sessionState.CurrentEntitlement;
        AccountEmail = profile.Email;
        // With FirstName "Ana" and an empty LastName, "Ana " trims to "Ana"; a blank FirstName
        // falls back to Username.
        AccountDisplayName = string.IsNullOrWhiteSpace(profile.FirstName)
            ? profile.Username
            : (profile.FirstName + " " + profile.LastName).Trim();
        PlanName = TextTranslationLimitsPolicyService.GetPlanName(entitlement);
        // An expiry date takes precedence and is shown as a short date in local time for the
        // current culture. Without one, the HasActiveSubscription flag gives a generic active
        // text, and with neither the text is null.
        LicenseExpiryText = profile.SubscriptionExpiresAtUtc is { } expiry
            ? string.Format(UIStrings.Get("VM_Account_ActiveUntil"), expiry.LocalDateTime.ToString("d"))
            : profile.HasActiveSubscription
              ? UIStrings.Get("VM_Account_SubscriptionActive")
              : null;
        EntitlementNote = _limitsPolicy.GetAccountEntitlementNote(entitlement);
    }
}
