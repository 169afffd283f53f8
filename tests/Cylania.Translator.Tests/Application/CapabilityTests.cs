using System.Collections.ObjectModel;
using Cylania.Translator.Application.Billing;
using Cylania.Translator.Application.Contracts.Billing;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Delivery;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Application;

public class CapabilityTests
{
    [Fact]
    public async Task Guest_and_free_tiers_are_gated_and_a_subscriber_gets_documents_models_and_web()
    {
        var host = new ApplicationTestHost();
        var capabilities = host.Get<ICapabilityService>();
        // Read before any profile is set, so this is the guest case, asserted below as
        // RequiresSubscription.
        var guest = capabilities.GetFeatureAvailability(FeatureKind.FileTranslation);

        host.Account.Profile = ApplicationTestHost.FreeUser();
        // Each profile change is followed by a refresh before Current is read, so every snapshot
        // below matches the profile just set.
        await host.Get<SessionStateStore>().RefreshAsync();
        // Captured now because Current changes after the subscriber refresh below.
        var free = capabilities.Current.Entitlement;
        var freeWeb = capabilities.GetFeatureAvailability(FeatureKind.WebTranslation);

        host.Account.Profile = ApplicationTestHost.Subscriber();
        await host.Get<SessionStateStore>().RefreshAsync();

        Assert.Equal(FeatureUnavailabilityReason.RequiresSubscription, guest.ReasonCode);
        Assert.Equal(PublicUserTier.LoggedIn, free.Tier);
        Assert.Equal(FeatureUnavailabilityReason.RequiresSubscription, freeWeb.ReasonCode);
        Assert.Equal(PublicUserTier.Subscribed, capabilities.Current.Entitlement.Tier);
        foreach (var feature in new[] { FeatureKind.FileTranslation, FeatureKind.OfflineTranslation, FeatureKind.Models, FeatureKind.WebTranslation })
        {
            // The feature name is the failure message, so a failing run names the feature that
            // stayed locked.
            Assert.True(capabilities.GetFeatureAvailability(feature).IsAvailable, feature.ToString());
        }
    }

    [Fact]
    public async Task Offline_mode_routes_to_the_sdk_and_locks_web_translation()
    {
        var host = new ApplicationTestHost();
        host.Account.Profile = ApplicationTestHost.Subscriber();
        await host.Get<SessionStateStore>().RefreshAsync();
        var capabilities = host.Get<ICapabilityService>();

        // Switching the provider to the SDK is what puts capabilities into offline mode, asserted
        // below.
        host.Get<WorkspaceStateStore>().BeginProviderSwitch(CapabilityProviderKind.SdkApi);

        Assert.Equal(ConnectivityMode.Offline, capabilities.Current.ActiveMode);
        Assert.Equal(CapabilityProviderKind.SdkApi, capabilities.GetFeatureAvailability(FeatureKind.TextTranslation).ResolvedProviderKind);
        Assert.Equal(FeatureUnavailabilityReason.RequiresOnlineMode, capabilities.GetFeatureAvailability(FeatureKind.WebTranslation).ReasonCode);
        // Image translation reports NotSupportedOnPlatform rather than RequiresOnlineMode, so
        // offline mode is not the only gate checked.
        Assert.Equal(FeatureUnavailabilityReason.NotSupportedOnPlatform, capabilities.GetFeatureAvailability(FeatureKind.ImageTranslation).ReasonCode);
    }

    [Fact]
    public async Task Enterprise_entitlement_follows_the_licence_and_offers_no_cloud_features()
    {
        var host = new ApplicationTestHost(DeliveryProfile.Enterprise);
        var capabilities = host.Get<ICapabilityService>();
        // Read before any licence is set; an unlicensed enterprise entitlement cannot download
        // models.
        var unlicensed = capabilities.Current.Entitlement;

        // Setting the licence both moves the workspace to the SDK provider and raises the tier to
        // Subscribed.
        await host.License.SetLicenseAsync("KEY", "pw");

        Assert.Equal(CapabilityProviderKind.SdkApi, host.Get<WorkspaceStateStore>().ActiveProviderKind);
        Assert.False(unlicensed.CanDownloadModels);
        Assert.Equal(PublicUserTier.Subscribed, capabilities.Current.Entitlement.Tier);
        Assert.True(capabilities.GetFeatureAvailability(FeatureKind.OfflineTranslation).IsAvailable);
        Assert.Equal(FeatureUnavailabilityReason.NotOfferedInThisDelivery, capabilities.GetFeatureAvailability(FeatureKind.WebTranslation).ReasonCode);
    }

    [Fact]
    public async Task Store_build_takes_the_subscription_from_the_store_and_remote_config_moves_the_limits()
    {
        var billing = new FakeStoreBilling();
        var host = new ApplicationTestHost(DeliveryProfile.Store, s => s.AddSingleton<IStoreBillingService>(billing));
        var capabilities = host.Get<ICapabilityService>();

        // Only the guest limit key is set, to 42, and the limit is read back before the store
        // refresh.
        host.Get<RemoteConfigStateStore>().Update(new RemoteConfigSnapshot(TimeSpan.Zero,
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { ["CharacterCountRequestLimitFreeNoLogin"] = "42" })));
        var guestLimit = capabilities.Current.Entitlement.MaxTextLength;
        // The refresh asks FakeStoreBilling, which always reports an active subscription ending 30
        // days out.
        await host.Get<StoreSubscriptionRefreshService>().RefreshAsync();

        Assert.Equal(42, guestLimit);
        Assert.Equal(PublicUserTier.Subscribed, capabilities.Current.Entitlement.Tier);
    }

    private sealed class FakeStoreBilling : IStoreBillingService
    {
        public bool IsSupported => true;
        public Task<IReadOnlyList<StorePlan>> GetPlansAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<StorePlan>>([]);
        public Task<StoreSubscriptionStatus?> GetSubscriptionStatusAsync(CancellationToken ct = default) =>
            Task.FromResult<StoreSubscriptionStatus?>(new StoreSubscriptionStatus(true, DateTimeOffset.UtcNow.AddDays(30)));
        /// <summary>
        /// Purchasing is never exercised here, so it throws.
        /// </summary>
        public Task<StorePurchaseResult> PurchaseAsync(StorePlanKind kind, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
