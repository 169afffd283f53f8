namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>
/// Default endpoints and credentials of the public cloud backend, also used as the defaults of
/// <see cref="CylaniaApiOptions"/>.
/// </summary>
internal static class CylaniaCloudApiConstants
{
    internal const string TranslationBearerToken = "<TRANSLATION_BEARER_TOKEN>";
    /// <summary>
    /// Keep the trailing slash: resolving a relative path against a base URI drops a last segment
    /// without one.
    /// </summary>
    internal const string ApiBaseUrl = "https://api-backend.example/v2/api/v3/";
    internal const string DocumentWsUrl = "wss://api-backend.example/translateDocument";
    internal const string DocumentDownloadBaseUrl = "https://api-backend.example/cylaniaParseDocumentStatic/";
    internal const string ModelDownloadBaseUrl = "https://api-backend.example/v2/static/";
    internal const string WebPageTranslateUrl = "https://api-backend.example/translateWebpageAPI/";
    internal const string VoiceSupportClientName = "garredex-voice-support";

    /// <summary>
    /// Built from the constant token, so it ignores any TranslationBearerToken overridden on
    /// CylaniaApiOptions.
    /// </summary>
    internal static string TranslationAuthHeader => $"Bearer {TranslationBearerToken}";
}
