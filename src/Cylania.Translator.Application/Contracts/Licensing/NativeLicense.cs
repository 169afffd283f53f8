/*
 * Immutable native license settings: key, password, and whether to bind to a hardware ID.
 */
namespace Cylania.Translator.Application.Contracts.Licensing;

public sealed record NativeLicense(string Key, string Password, bool UseHardwareId)
{
    public static readonly NativeLicense Empty = new(string.Empty, string.Empty, false);

    /// <summary>
    /// Only Key is checked, and whitespace-only keys count as unconfigured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Key);
}
