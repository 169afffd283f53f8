using Cylania.Translator.Application.Contracts.Billing;
using WindowsStorePurchaseStatus = Windows.Services.Store.StorePurchaseStatus;

namespace Cylania.Translator.Platform.Windows.Billing;

/// <summary>Maps Store query and purchase results onto the cross-platform billing contracts.</summary>
internal static class StoreBillingMapper
{
    /// <summary>Active when any product is owned or any owned SKU still runs; expires at the latest end date.</summary>
    internal static StoreSubscriptionStatus Aggregate(List<StoreProductSnapshot> snapshots)
    {
        // End dates from every product are pooled. The list is empty when no owned SKU carried
        // collection data.
        var endDates = snapshots.SelectMany(s => s.SubscriptionEndDates).ToList();
        DateTimeOffset? latestEnd = endDates.Count > 0 ? endDates.Max() : null;
        // With no end dates, latestEnd is null and the comparison is false, so only ownership can
        // make the status active. Ownership counts even when its end date has passed.
        var isActive = snapshots.Any(s => s.IsInUserCollection) || latestEnd > DateTimeOffset.UtcNow;
        // An owned product without end dates gives an active status with a null expiry.
        return isActive ? new StoreSubscriptionStatus(true, latestEnd) : StoreSubscriptionStatus.Inactive;
    }

    /// <summary>
    /// Any status not listed becomes ServerError. Only network and server errors carry the extended
    /// message.
    /// </summary>
    internal static StorePurchaseResult ToPurchaseResult(WindowsStorePurchaseStatus status, string? extendedErrorMessage) => status switch
    {
        WindowsStorePurchaseStatus.Succeeded => new StorePurchaseResult(StorePurchaseOutcome.Success),
        WindowsStorePurchaseStatus.AlreadyPurchased => new StorePurchaseResult(StorePurchaseOutcome.AlreadyOwned),
        WindowsStorePurchaseStatus.NotPurchased => new StorePurchaseResult(StorePurchaseOutcome.UserCancelled),
        WindowsStorePurchaseStatus.NetworkError => new StorePurchaseResult(StorePurchaseOutcome.NetworkError, extendedErrorMessage),
        _ => new StorePurchaseResult(StorePurchaseOutcome.ServerError, extendedErrorMessage),
    };

    /// <summary>A plan is offered only when the Store returned the product with a price.</summary>
    internal static StorePlan? ToPlan(StorePlanKind kind, StoreProductSnapshot? snapshot)
    {
        // The recurring price is preferred over the one-off price. A null or whitespace price
        // means no plan.
        var price = snapshot?.FormattedRecurrencePrice ?? snapshot?.FormattedPrice;
        return snapshot is null || string.IsNullOrWhiteSpace(price) ? null : new StorePlan(kind, snapshot.ProductId, price);
    }
}
