/*
 * Record describing one capability provider: its kind, identifier, whether it is available, and
 * its display name.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Domain.Capabilities;

public record CapabilityProviderDescriptor(
    CapabilityProviderKind Kind,
    string ProviderId,
    bool IsAvailable,
    string DisplayName);
