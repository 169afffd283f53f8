/*
 * Store billing contract: a support flag, plan listing, status query and purchase by plan kind,
 * with the plan kinds and purchase outcomes.
 */
namespace Cylania.Translator.Application.Contracts.Billing;

public interface IStoreBillingService
{
    /// <summary>
    /// StoreSubscriptionRefreshService skips all work when this is false.
    /// </summary>
    bool IsSupported { get; }

    Task<IReadOnlyList<StorePlan>> GetPlansAsync(CancellationToken ct = default);

    /// <summary>Returns null when the status could not be determined.</summary>
    Task<StoreSubscriptionStatus?> GetSubscriptionStatusAsync(CancellationToken ct = default);

    Task<StorePurchaseResult> PurchaseAsync(StorePlanKind kind, CancellationToken ct = default);
}

public enum StorePlanKind
{
    Monthly,
    Yearly
}

public enum StorePurchaseOutcome
{
    Success,
    AlreadyOwned,
    UserCancelled,
    NetworkError,
    ServerError
}
