/*
 * Builds an entitlement snapshot from a profile that may be null, with a Changed event.
 */
using Cylania.Translator.Domain.Account;
using Cylania.Translator.Domain.Capabilities;

namespace Cylania.Translator.Application.Contracts.Capabilities;

public interface IEntitlementProvider
{
    EntitlementSnapshot Build(UserProfile? profile);

    event EventHandler? Changed;
}
