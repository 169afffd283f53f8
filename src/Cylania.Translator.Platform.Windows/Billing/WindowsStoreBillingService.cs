/*
 * Provides Windows Store subscription billing. Each public operation first gets a store context
 * that is created once, bound to a window and cached. If the build profile turns billing off or
 * the context can't be created, the operation returns an empty, null or failure result instead.
 * Plan listing and status both query subscription products and turn each one into a snapshot of
 * ownership, formatted prices and end dates of owned SKUs, which the mapper then interprets.
 * Purchases open the store sheet for the monthly or yearly product id, and store exceptions are
 * logged as warnings and never reach callers.
 */
#pragma warning disable CA1416

using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Collections.Generic;
using Cylania.Translator.Application.Contracts.Billing;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Delivery;
using Microsoft.Extensions.Logging;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Services.Store;
using LockType = System.Threading.Lock;
using WindowsStoreContext = Windows.Services.Store.StoreContext;
using StorePurchaseResult = Cylania.Translator.Application.Contracts.Billing.StorePurchaseResult;

namespace Cylania.Translator.Platform.Windows.Billing;

/// <summary>
/// Adapts the WinRT <see cref="global::Windows.Services.Store.StoreContext"/> API to the
/// cross-platform <see cref="IStoreBillingService"/> surface, delegating result mapping to
/// <see cref="StoreBillingMapper"/>.
/// </summary>
[ExcludeFromCodeCoverage]
internal sealed class WindowsStoreBillingService : IStoreBillingService
{
    private readonly ILogger<WindowsStoreBillingService> _logger;
    /// <summary>
    /// Set by the first successful TryGetContext and reused afterwards; it stays null after a
    /// failed attempt, so the next call tries again.
    /// </summary>
    private WindowsStoreContext? _context;
    /// <summary>
    /// Serializes the check-and-create of _context so concurrent callers end up sharing one
    /// context.
    /// </summary>
    private readonly LockType _gate = new();

    public WindowsStoreBillingService(ILogger<WindowsStoreBillingService> logger)
    {
        _logger = logger;
    }

    public bool IsSupported
    {
        get
        {
            // The profile is resolved on every read, and TryGetContext reads this before the
            // cache, so a build whose billing mode isn't StoreInApp never creates a context.
            IDeliveryProfile profile = BuildDeliveryProfile.Resolve();
            return profile.BillingMode == BillingMode.StoreInApp;
        }
    }

    public async Task<IReadOnlyList<StorePlan>> GetPlansAsync(CancellationToken ct = default)
    {
        WindowsStoreContext? context = TryGetContext();
        if (context is null)
        {
            return [];
        }

        try
        {
            StoreProductQueryResult query = await context
                .GetStoreProductsAsync(
                    StoreBillingConstants.SubscriptionProductKinds,
                    [StoreBillingConstants.MonthlyProductId, StoreBillingConstants.YearlyProductId]);

            // Only the single HResult checked by HasFatalError aborts the listing; any other
            // extended error is ignored and plans are built from whatever products came back.
            if (HasFatalError(query.ExtendedError))
            {
                return [];
            }

            // Monthly is added before yearly, so the list keeps that order and holds at most two
            // entries.
            var plans = new List<StorePlan>(2);
            AddPlan(plans, query, StorePlanKind.Monthly, StoreBillingConstants.MonthlyProductId);
            AddPlan(plans, query, StorePlanKind.Yearly, StoreBillingConstants.YearlyProductId);
            return plans;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query store subscription plans.");
            return [];
        }
    }

    public async Task<StoreSubscriptionStatus?> GetSubscriptionStatusAsync(CancellationToken ct = default)
    {
        WindowsStoreContext? context = TryGetContext();
        if (context is null)
        {
            return null;
        }

        try
        {
            // Query every subscription product id at once.
            StoreProductQueryResult query = await context
                .GetStoreProductsAsync(StoreBillingConstants.SubscriptionProductKinds, StoreBillingConstants.AllSubscriptionIds);

            // Unlike plan listing, any extended error here makes the status unknown (null) rather
            // than returning a possibly incomplete aggregate.
            if (query.ExtendedError is not null)
            {
                _logger.LogWarning(
                    "Store subscription query returned an error (HResult=0x{HResult:X8}); status unknown.",
                    query.ExtendedError.HResult);
                return null;
            }

            // One snapshot per returned product, keyed by the store's product id; the mapper folds
            // them into a single status.
            var snapshots = new List<StoreProductSnapshot>(query.Products.Count);
            foreach ((string productId, StoreProduct product) in query.Products)
            {
                snapshots.Add(ToSnapshot(productId, product));
            }

            return StoreBillingMapper.Aggregate(snapshots);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query store subscription status.");
            return null;
        }
    }

    private static StoreProductSnapshot ToSnapshot(string productId, StoreProduct product)
    {
        var subscriptionEndDates = new List<DateTimeOffset>();
        foreach (StoreSku sku in product.Skus)
        {
            // Only SKUs the user owns that also carry collection data contribute an end date, so
            // an unowned product yields an empty list.
            if (sku.IsInUserCollection && sku.CollectionData is not null)
            {
                subscriptionEndDates.Add(sku.CollectionData.EndDate);
            }
        }

        // Both price strings are null when the product has no price object.
        return new StoreProductSnapshot(
            productId,
            product.IsInUserCollection,
            product.Price?.FormattedPrice,
            product.Price?.FormattedRecurrencePrice,
            subscriptionEndDates);
    }

    /// <summary>
    /// Shows the Store purchase sheet for a subscription plan, anchored to the main window via
    /// <c>InitializeWithWindow</c>.
    /// </summary>
    public async Task<StorePurchaseResult> PurchaseAsync(StorePlanKind kind, CancellationToken ct = default)
    {
        WindowsStoreContext? context = TryGetContext();
        if (context is null)
        {
            // Without a context the purchase reports a network error, which also covers builds
            // where billing isn't supported.
            return new StorePurchaseResult(StorePurchaseOutcome.NetworkError);
        }

        // Any kind other than Yearly falls back to the monthly product id.
        string productId = kind == StorePlanKind.Yearly
            ? StoreBillingConstants.YearlyProductId
            : StoreBillingConstants.MonthlyProductId;

        try
        {
            global::Windows.Services.Store.StorePurchaseResult result = await context.RequestPurchaseAsync(productId);
            // The store status and the extended error's message, when there is one, are translated
            // by the mapper.
            return StoreBillingMapper.ToPurchaseResult(result.Status, result.ExtendedError?.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Store purchase failed for {ProductId}.", productId);
            // A thrown exception is reported as a server error carrying the exception's message.
            return new StorePurchaseResult(StorePurchaseOutcome.ServerError, ex.Message);
        }
    }

    private WindowsStoreContext? TryGetContext()
    {
        // Checked outside the lock, so a build without store billing returns null without locking
        // or creating a context.
        if (!IsSupported)
        {
            return null;
        }

        lock (_gate)
        {
            // Every call after the first successful one gets the context that was bound at
            // creation.
            if (_context is not null)
            {
                return _context;
            }

            try
            {
                WindowsStoreContext context = WindowsStoreContext.GetDefault();
                // Must be set before the first call to a StoreContext method that would
                // otherwise display UI. The parent HWND is the live main window.
                nint windowHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                // The window handle is read only at creation time, so the cached context stays
                // bound to whatever window was main when it was first created.
                global::WinRT.Interop.InitializeWithWindow.Initialize(context, windowHandle);
                _context = context;
                return _context;
            }
            catch (Exception ex)
            {
                // StoreContext is unavailable for unpackaged (non-MSIX) processes; treat as unsupported at runtime.
                _logger.LogWarning(ex, "Store context unavailable (the app is likely running unpackaged).");
                // Nothing is cached on failure, so a later call retries creation and logs again if
                // it fails.
                return null;
            }
        }
    }

    private static void AddPlan(
        List<StorePlan> plans,
        StoreProductQueryResult query,
        StorePlanKind kind,
        string productId)
    {
        // A missing or null product still reaches the mapper, as a null snapshot; the mapper
        // decides whether that yields a plan.
        StoreProductSnapshot? snapshot = query.Products.TryGetValue(productId, out StoreProduct? product) && product is not null
            ? ToSnapshot(productId, product)
            : null;
        StorePlan? plan = StoreBillingMapper.ToPlan(kind, snapshot);
        // Plans the mapper rejects are dropped without logging.
        if (plan is not null)
        {
            plans.Add(plan);
        }
    }

    private static bool HasFatalError(Exception? extendedError)
    {
        // A null error or any other HResult returns false; for example, an error with a different
        // code lets GetPlansAsync continue building plans.
        return extendedError is not null && extendedError.HResult == unchecked((int)0x803F6107);
    }
}
