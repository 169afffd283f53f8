namespace Cylania.Translator.Domain.Enums;

/// <summary>
/// Abstract provider identity. Concrete backends (API, bundled native SDK, platform-native) live in shell projects.
/// </summary>
public enum CapabilityProviderKind
{
    /// <summary>HTTP cloud API.</summary>
    CloudApi,
    /// <summary>Bundled offline engine shipped through the SDK.</summary>
    SdkApi,
    /// <summary>OS-provided service behind a platform abstraction (e.g. iOS Speech).</summary>
    OsPlatform
}
