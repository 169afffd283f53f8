/*
 * Chooses the first-run experience: none when this is not the first launch, enterprise activation
 * when the delivery class is Enterprise, and onboarding otherwise. The first-launch flag is
 * checked first, so the delivery profile is read only on a first launch.
 */
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Policies;

public sealed class StartupExperiencePolicyService
{
    private readonly IFirstLaunchService _firstLaunch;
    private readonly IDeliveryProfile _delivery;

    public StartupExperiencePolicyService(IFirstLaunchService firstLaunch, IDeliveryProfile delivery)
    {
        _firstLaunch = firstLaunch;
        _delivery = delivery;
    }

    public FirstRunExperience ResolveFirstRunExperience()
    {
        if (!_firstLaunch.IsFirstLaunch)
        {
            return FirstRunExperience.None;
        }

        return _delivery.Class == DeliveryClass.Enterprise
            ? FirstRunExperience.EnterpriseActivation
            : FirstRunExperience.Onboarding;
    }
}
