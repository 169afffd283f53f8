/*
 * Three entitlement sources turn a user profile into an EntitlementSnapshot and raise a
 * parameterless Changed event when their underlying state changes, so consumers know to call Build
 * again. The cloud provider delegates to the limits policy and relays remote-config changes. The
 * license provider returns one of two fixed snapshots depending on whether a license is
 * configured. The store provider wraps the cloud provider and falls back to the store subscription
 * state. Each provider subscribes in its constructor and only detaches in Dispose.
 */
using Cylania.Translator.Application.Contracts.Billing;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Account;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Capabilities;

public sealed class CloudEntitlementProvider : IEntitlementProvider, IDisposable
{
    private readonly TextTranslationLimitsPolicyService _limitsPolicy;
    private readonly RemoteConfigStateStore _remoteConfigState;

    public CloudEntitlementProvider(
        TextTranslationLimitsPolicyService limitsPolicy,
        RemoteConfigStateStore remoteConfigState)
    {
        _limitsPolicy = limitsPolicy;
        _remoteConfigState = remoteConfigState;
        // The remote-config snapshot is discarded in the handler; listeners only learn that
        // something changed and must rebuild through Build.
        _remoteConfigState.Changed += OnRemoteConfigChanged;
    }

    /// <summary>
    /// The profile, which may be null, goes straight to the policy; nothing is cached here.
    /// </summary>
    public EntitlementSnapshot Build(UserProfile? profile) => _limitsPolicy.BuildEntitlement(profile);
    public event EventHandler? Changed;

    public void Dispose()
    {
        _remoteConfigState.Changed -= OnRemoteConfigChanged;
    }

    private void OnRemoteConfigChanged(object? sender, RemoteConfigSnapshot snapshot)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class LicenseEntitlementProvider : IEntitlementProvider, IDisposable
{
    private readonly ILicenseService _license;

    public LicenseEntitlementProvider(ILicenseService license)
    {
        _license = license;
        _license.Changed += OnLicenseChanged;
    }

    /// <summary>
    /// The license state is read on every call and the profile is ignored, so the result depends
    /// only on whether a license is configured.
    /// </summary>
    public EntitlementSnapshot Build(UserProfile? profile) =>
        _license.Current.IsConfigured
            ? new EntitlementSnapshot(
                PublicUserTier.Subscribed,
                MaxTextLength: 0,
                CanTranslateDocuments: true,
                CanDownloadModels: true)
            : new EntitlementSnapshot(
                PublicUserTier.Guest,
                MaxTextLength: 1500,
                CanTranslateDocuments: false,
                CanDownloadModels: false);

    public event EventHandler? Changed;

    public void Dispose()
    {
        _license.Changed -= OnLicenseChanged;
    }

    private void OnLicenseChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
}

public sealed class StoreEntitlementProvider : IEntitlementProvider, IDisposable
{
    /// <summary>
    /// Held as the concrete cloud provider so its Changed can be relayed. Dispose only detaches
    /// from it and does not dispose it.
    /// </summary>
    private readonly CloudEntitlementProvider _account;
    private readonly TextTranslationLimitsPolicyService _limits;
    private readonly StoreSubscriptionStateStore _storeState;

    public StoreEntitlementProvider(
        CloudEntitlementProvider account,
        TextTranslationLimitsPolicyService limits,
        StoreSubscriptionStateStore storeState)
    {
        _account    = account;
        _limits     = limits;
        _storeState = storeState;
        _account.Changed    += OnAccountChanged;
        _storeState.Changed += OnStoreChanged;
    }

    public EntitlementSnapshot Build(UserProfile? profile)
    {
        var accountEntitlement = _account.Build(profile);
        // An account already Subscribed wins and the store is not consulted. For example, Guest
        // with an active store subscription gives the policy's subscribed snapshot, while Guest
        // with an inactive one returns the account snapshot unchanged.
        if (accountEntitlement.Tier == PublicUserTier.Subscribed) return accountEntitlement;

        return _storeState.Current.IsActive
            ? _limits.BuildSubscribedEntitlement()
            : accountEntitlement;
    }

    public event EventHandler? Changed;

    public void Dispose()
    {
        _account.Changed    -= OnAccountChanged;
        _storeState.Changed -= OnStoreChanged;
    }

    /// <summary>
    /// Account and store changes are relayed as the same argument-less event; the store status
    /// value is dropped.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
    private void OnStoreChanged(object? sender, StoreSubscriptionStatus status) => Changed?.Invoke(this, EventArgs.Empty);
}
