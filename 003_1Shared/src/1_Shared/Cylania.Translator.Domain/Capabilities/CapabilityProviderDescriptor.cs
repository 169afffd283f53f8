using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Domain.Capabilities;

public record CapabilityProviderDescriptor(CapabilityProviderKind Kind, HashSet<FeatureKind> SupportedFeatures);
