/*
 * Keeps the latest store subscription status, starting as Inactive, and raises Changed only when a
 * new status differs from the stored one; a null status throws before anything changes.
 */
using Cylania.Translator.Application.Contracts.Billing;

namespace Cylania.Translator.Application.State;

public sealed class StoreSubscriptionStateStore
{
    private StoreSubscriptionStatus _current = StoreSubscriptionStatus.Inactive;

    public StoreSubscriptionStatus Current => _current;

    public event EventHandler<StoreSubscriptionStatus>? Changed;

    public void Update(StoreSubscriptionStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (_current == status)
        {
            return;
        }

        _current = status;
        Changed?.Invoke(this, status);
    }
}
