/*
 * Pairs an optional user profile with a session's entitlement snapshot.
 */
using Cylania.Translator.Domain.Account;
using Cylania.Translator.Domain.Capabilities;

namespace Cylania.Translator.Application.State;

public sealed record SessionSnapshot(UserProfile? Profile, EntitlementSnapshot Entitlement);
