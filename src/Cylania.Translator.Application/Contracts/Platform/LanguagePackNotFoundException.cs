/*
 * Exception carrying the language tag, feature name and settings URI of a missing language pack,
 * each stored unchanged from the constructor next to the message.
 */
namespace Cylania.Translator.Application.Contracts.Platform;

public sealed class LanguagePackNotFoundException : Exception
{
    public string LanguageTag { get; }

    public string SettingsUri { get; }

    public string FeatureName { get; }

    public LanguagePackNotFoundException(
        string languageTag,
        string featureName,
        string settingsUri,
        string message) : base(message)
    {
        LanguageTag = languageTag;
        FeatureName = featureName;
        SettingsUri = settingsUri;
    }
}
