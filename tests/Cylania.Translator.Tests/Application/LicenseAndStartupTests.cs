/*
 * Covers applying an offline licence and the first-run screen choice. Verification stores the key,
 * runs a test translation, and rolls the key back when that translation fails. It does nothing
 * when no model is installed. The first-run screen depends on the delivery profile and is shown
 * only until first launch is marked completed.
 */
using Cylania.Translator.Application.Delivery;
using Cylania.Translator.Application.Licensing;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Tests.Application;

public class LicenseAndStartupTests
{
    [Fact]
    public async Task A_licence_that_cannot_translate_is_rolled_back_and_a_working_one_is_kept()
    {
        var host = new ApplicationTestHost(DeliveryProfile.Enterprise);
        host.Models.InstalledPairs.Add("de_fr");
        host.Models.InstalledPairs.Add("en_de");
        host.Provider.ProviderKind = CapabilityProviderKind.SdkApi;
        // While Failure is set, the provider throws, so the test translation run during
        // verification fails.
        host.Provider.Failure = new InvalidOperationException("licence refused");
        var verify = host.Get<VerifyOfflineLicenseUseCase>();

        var refused = await verify.ExecuteAsync("BAD", "pw");
        host.Provider.Failure = null;
        var accepted = await verify.ExecuteAsync("GOOD", "pw");

        Assert.False(refused.IsSuccess);
        // The refused key is set and then cleared before the good key is set. The good key is left
        // in place.
        Assert.Equal(["set:BAD", "clear", "set:GOOD"], host.License.Calls);
        // Both "de_fr" and "en_de" are installed, and the first test translation went out as en to
        // de.
        Assert.Equal("en", host.Provider.Requests[0].Pair.Source.Code);
        Assert.Equal("de", host.Provider.Requests[0].Pair.Target.Code);
        Assert.Equal("HELLO WORLD", accepted.Value);
        Assert.True(host.License.Current.IsConfigured);
    }

    [Fact]
    public async Task Without_installed_models_no_licence_is_applied()
    {
        var host = new ApplicationTestHost(DeliveryProfile.Enterprise);

        var result = await host.Get<VerifyOfflineLicenseUseCase>().ExecuteAsync("KEY", "pw");

        Assert.Equal("NO_MODELS", result.Error!.Code);
        // Verification stops with NO_MODELS before any licence call is made.
        Assert.Empty(host.License.Calls);
    }

    [Fact]
    public void First_launch_shows_onboarding_or_enterprise_activation_once()
    {
        var website = new ApplicationTestHost();
        var enterprise = new ApplicationTestHost(DeliveryProfile.Enterprise);

        var websiteFirst = website.Get<StartupExperiencePolicyService>().ResolveFirstRunExperience();
        var enterpriseFirst = enterprise.Get<StartupExperiencePolicyService>().ResolveFirstRunExperience();
        // After first launch is marked completed, a fresh resolution on the same host returns
        // None.
        website.FirstLaunch.MarkCompleted();

        Assert.Equal(FirstRunExperience.Onboarding, websiteFirst);
        Assert.Equal(FirstRunExperience.EnterpriseActivation, enterpriseFirst);
        Assert.Equal(FirstRunExperience.None, website.Get<StartupExperiencePolicyService>().ResolveFirstRunExperience());
    }
}
