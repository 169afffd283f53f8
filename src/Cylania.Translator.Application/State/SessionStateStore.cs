/*
 * Holds the session as one snapshot of user profile and entitlement, rebuilt by the entitlement
 * provider whenever the profile is refreshed, set or cleared, or the provider reports a change.
 * Every path goes through Update, which raises Changed only when the rebuilt snapshot differs from
 * the current one.
 */
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Domain.Account;

namespace Cylania.Translator.Application.State;

public sealed class SessionStateStore
{
    private readonly IAccountService _accountService;
    private readonly IEntitlementProvider _entitlementProvider;
    private SessionSnapshot _current;

    public SessionStateStore(
        IAccountService accountService,
        IEntitlementProvider entitlementProvider)
    {
        _accountService = accountService;
        _entitlementProvider = entitlementProvider;
        // Starts signed out, with no profile and the entitlement built for null, so Current is
        // never null even before the first refresh.
        _current = new SessionSnapshot(null, _entitlementProvider.Build(null));
        _entitlementProvider.Changed += OnEntitlementSourceChanged;
    }

    public SessionSnapshot Current => _current;
    public UserProfile? CurrentProfile => _current.Profile;
    public Domain.Capabilities.EntitlementSnapshot CurrentEntitlement => _current.Entitlement;
    public Domain.Enums.PublicUserTier CurrentPublicTier => _current.Entitlement.Tier;

    public event EventHandler<SessionSnapshot>? Changed;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var profile = await _accountService.RefreshProfileAsync(ct).ConfigureAwait(false);
        Update(profile);
    }

    public void Update(UserProfile? profile)
    {
        var next = new SessionSnapshot(profile, _entitlementProvider.Build(profile));
        // Unchanged rebuilds stay silent, so repeated refreshes with the same data raise no event.
        if (_current == next)
        {
            return;
        }

        _current = next;
        Changed?.Invoke(this, next);
    }

    public void Clear() => Update(null);

    /// <summary>
    /// Reuses the current profile so only the entitlement part is rebuilt from the provider's new
    /// data.
    /// </summary>
    private void OnEntitlementSourceChanged(object? sender, EventArgs e) => Update(_current.Profile);
}
