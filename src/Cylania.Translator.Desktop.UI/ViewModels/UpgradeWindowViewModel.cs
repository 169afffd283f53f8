/*
 * Drives the upgrade window: it shows store plan prices and in-app purchase buttons when the
 * billing service reports support, and offers a web checkout link otherwise. Subscription status
 * comes from the session store. The constructor reads it once and then re-reads it on each Changed
 * event, marshalled to the UI thread, and Dispose detaches that handler. A purchase goes through
 * the billing service and then a store subscription refresh, and records one analytics event for
 * each outcome. Plan prices are loaded once in the background at construction.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Billing;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Billing;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class UpgradeWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Opened by the Subscribe command, which goes to web checkout rather than the billing service.
    /// </summary>
    private const string StoreUrl = "https://vendor.example/all-in-one-translator/?app_locale_redirect=1&utm_campaign=button_buy";
    private const string TermsUrl = "https://vendor.example/terms-of-service/";
    private const string PrivacyUrl = "https://vendor.example/privacy-policy/";

    private readonly IWindowCoordinator _windowCoordinator;
    private readonly IUrlOpener _urlOpener;
    private readonly SessionStateStore _sessionState;
    private readonly IStoreBillingService _billing;
    private readonly StoreSubscriptionRefreshService _storeRefresh;
    private readonly IAnalyticsService _analytics;

    public UpgradeWindowViewModel(
        IWindowCoordinator windowCoordinator,
        IUrlOpener urlOpener,
        SessionStateStore sessionState,
        IStoreBillingService billing,
        StoreSubscriptionRefreshService storeRefresh,
        IAnalyticsService analytics)
    {
        _windowCoordinator = windowCoordinator;
        _urlOpener = urlOpener;
        _sessionState = sessionState;
        _billing = billing;
        _storeRefresh = storeRefresh;
        _analytics = analytics;
        // Placeholder price texts that stay shown until LoadPlansAsync replaces them. They stay
        // for good under web billing or when a plan kind is not returned.
        _monthlyPriceText = UIStrings.Get("Upgrade_PriceUnavailable");
        _yearlyPriceText = UIStrings.Get("Upgrade_PriceUnavailable");
        // Subscribing before the first RefreshState means a session change that lands between the
        // two is not lost.
        _sessionState.Changed += OnSessionChanged;
        RefreshState();
        if (IsStoreBilling)
        {
            // The task is discarded, so the constructor returns before prices arrive and the price
            // properties update later.
            _ = LoadPlansAsync();
        }
    }

    public bool IsStoreBilling => _billing.IsSupported;

    public bool IsWebBilling => !IsStoreBilling;

    /// <summary>
    /// Under store billing exactly one of plans or badge is shown; under web billing both are
    /// false.
    /// </summary>
    public bool ShowStorePlans => IsStoreBilling && !IsSubscribed;

    public bool ShowStoreSubscribedBadge => IsStoreBilling && IsSubscribed;

    /// <summary>
    /// Every set of IsSubscribed also raises change notifications for the four dependent properties
    /// listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubscribeEnabled))]
    [NotifyPropertyChangedFor(nameof(SubscribeButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowStorePlans))]
    [NotifyPropertyChangedFor(nameof(ShowStoreSubscribedBadge))]
    private bool _isSubscribed;

    public bool IsSubscribeEnabled => !IsSubscribed;

    public string SubscribeButtonText => IsSubscribed ? UIStrings.Get("Upgrade_Subscribed") : UIStrings.Get("Upgrade_SubscribeBtn");

    public string SubscribedText => UIStrings.Get("Upgrade_Subscribed");

    protected override void OnCultureChanged()
    {
        OnPropertyChanged(nameof(MonthlyPlanLabel));
        OnPropertyChanged(nameof(YearlyPlanLabel));
        OnPropertyChanged(nameof(SubscribeButtonText));
        OnPropertyChanged(nameof(SubscribedText));
    }

    [ObservableProperty]
    private string _monthlyPriceText;

    [ObservableProperty]
    private string _yearlyPriceText;

    /// <summary>
    /// Toggling this re-evaluates CanPurchase for both purchase commands, so they are disabled
    /// while a purchase is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PurchaseMonthlyCommand))]
    [NotifyCanExecuteChangedFor(nameof(PurchaseYearlyCommand))]
    private bool _isPurchasing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPurchaseError))]
    private string? _purchaseErrorMessage;
    public bool HasPurchaseError => !string.IsNullOrWhiteSpace(PurchaseErrorMessage);

    private bool CanPurchase => !IsPurchasing;

    public string MonthlyPlanLabel => UIStrings.Get("Upgrade_MonthlyPlan");

    public string YearlyPlanLabel => UIStrings.Get("Upgrade_YearlyPlan");

    [RelayCommand]
    private void Subscribe()
    {
        _urlOpener.Open(StoreUrl);
    }

    [RelayCommand(CanExecute = nameof(CanPurchase))]
    private Task PurchaseMonthlyAsync(CancellationToken ct) => PurchaseAsync(StorePlanKind.Monthly, ct);

    [RelayCommand(CanExecute = nameof(CanPurchase))]
    private Task PurchaseYearlyAsync(CancellationToken ct) => PurchaseAsync(StorePlanKind.Yearly, ct);

    /// <summary>
    /// Shared body of both purchase commands. It has three outcomes: access granted, user
    /// cancelled, or any other result, which shows an error message. IsPurchasing is reset in
    /// finally, even if the billing call or the refresh throws.
    /// </summary>
    private async Task PurchaseAsync(StorePlanKind kind, CancellationToken ct)
    {
        // Clears a previous failure so that HasPurchaseError turns false while the new attempt
        // runs.
        PurchaseErrorMessage = null;
        IsPurchasing = true;
        try
        {
            // For example, the yearly kind gives "Year Subscription" and reports YearlyPriceText,
            // which may still be the placeholder if prices never loaded.
            var planName = kind == StorePlanKind.Yearly ? "Year Subscription" : "Month Subscription";
            var price = kind == StorePlanKind.Yearly ? YearlyPriceText : MonthlyPriceText;
            var result = await _billing.PurchaseAsync(kind, ct);
            if (result.GrantsAccess)
            {
                // Awaited before the success event, so a throwing refresh skips the event and
                // propagates out of the command.
                await _storeRefresh.RefreshAsync(ct);
                _analytics.Capture("Purchase: Subscription Success",
                    new Dictionary<string, object?> { ["Billing Plan Name"] = planName, ["Billing Plan ID"] = kind.ToString(), ["Price"] = price });
                return;
            }

            // Cancellation is recorded but sets no error message, so the window stays error-free.
            if (result.Outcome == StorePurchaseOutcome.UserCancelled)
            {
                _analytics.Capture("User Canceled Payment",
                    new Dictionary<string, object?> { ["Billing Plan Name"] = planName });
                return;
            }
            PurchaseErrorMessage = UIStrings.Get("Upgrade_PurchaseFailed");
            _analytics.Capture("Error",
                new Dictionary<string, object?> { ["Billing Plan Name"] = planName, ["Error Details"] = result.ErrorMessage ?? "store purchase failed" });
        }
        finally
        {
            IsPurchasing = false;
        }
    }

    [RelayCommand]
    private async Task CheckSubscriptionAsync(CancellationToken ct)
    {
        // The session is always refreshed; the store subscription refresh runs only under store
        // billing.
        await _sessionState.RefreshAsync(ct);
        if (IsStoreBilling)
        {
            await _storeRefresh.RefreshAsync(ct);
        }
    }

    [RelayCommand]
    private void OpenTerms()
    {
        _urlOpener.Open(TermsUrl);
    }

    [RelayCommand]
    private void OpenPrivacy()
    {
        _urlOpener.Open(PrivacyUrl);
    }

    [RelayCommand]
    private void Close()
    {
        _windowCoordinator.CloseWindow<UpgradeWindowViewModel>();
    }

    private async Task LoadPlansAsync()
    {
        // Uses no cancellation token, so closing the window does not stop the load.
        var plans = await _billing.GetPlansAsync(CancellationToken.None);
        foreach (var plan in plans)
        {
            // A null or whitespace price falls back to the placeholder. If the service returns two
            // plans of the same kind, the last one wins, and any other kinds are ignored.
            var text = string.IsNullOrWhiteSpace(plan.FormattedPrice) ? UIStrings.Get("Upgrade_PriceUnavailable") : plan.FormattedPrice;
            switch (plan.Kind)
            {
                case StorePlanKind.Monthly:
                    MonthlyPriceText = text;
                    break;
                case StorePlanKind.Yearly:
                    YearlyPriceText = text;
                    break;
            }
        }
    }

    private void OnSessionChanged(object? sender, SessionSnapshot snapshot)
    {
        // Changed may be raised off the UI thread, so the bound property is updated through
        // PostToUiThread.
        PostToUiThread(RefreshState);
    }

    private void RefreshState()
    {
        // Any tier other than Subscribed counts as not subscribed.
        IsSubscribed = _sessionState.CurrentEntitlement.Tier == PublicUserTier.Subscribed;
    }

    public void Dispose()
    {
        // Without this, the session store keeps a reference to this view model and keeps calling
        // it after the window closes.
        _sessionState.Changed -= OnSessionChanged;
    }
}
