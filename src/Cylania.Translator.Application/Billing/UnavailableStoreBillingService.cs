using Cylania.Translator.Application.Contracts.Billing;

namespace Cylania.Translator.Application.Billing;

/// <summary>
/// Store billing for builds without an app store: nothing is offered, nothing is owned,
/// and a purchase answers that the store is unavailable.
/// </summary>
public sealed class UnavailableStoreBillingService : IStoreBillingService
{
    /// <summary>
    /// False makes the refresh service skip status queries and never start its loop.
    /// </summary>
    public bool IsSupported => false;

    public Task<IReadOnlyList<StorePlan>> GetPlansAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<StorePlan>>([]);

    /// <summary>
    /// Returns Inactive rather than null, so the status counts as known.
    /// </summary>
    public Task<StoreSubscriptionStatus?> GetSubscriptionStatusAsync(CancellationToken ct = default)
        => Task.FromResult<StoreSubscriptionStatus?>(StoreSubscriptionStatus.Inactive);

    /// <summary>
    /// Reported as ServerError with a message, not as a user cancellation.
    /// </summary>
    public Task<StorePurchaseResult> PurchaseAsync(StorePlanKind kind, CancellationToken ct = default)
        => Task.FromResult(new StorePurchaseResult(StorePurchaseOutcome.ServerError, "Store billing is unavailable on this platform."));
}
