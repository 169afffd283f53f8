/*
 * Holds the cloud API settings injected through IOptions. Each setting defaults to a constant or a
 * literal, so only overridden values need configuring.
 */
namespace Cylania.Translator.Infrastructure.CloudApi;

public sealed class CylaniaApiOptions
{
    /// <summary>
    /// Computed on every read, so it follows any later change to TranslationBearerToken.
    /// </summary>
    public string TranslationAuthHeader => $"Bearer {TranslationBearerToken}";

    public string ApiBaseUrl { get; set; } = CylaniaCloudApiConstants.ApiBaseUrl;
    public string DocumentWsUrl { get; set; } = CylaniaCloudApiConstants.DocumentWsUrl;
    public string DocumentDownloadBaseUrl { get; set; } = CylaniaCloudApiConstants.DocumentDownloadBaseUrl;
    public string ModelDownloadBaseUrl { get; set; } = CylaniaCloudApiConstants.ModelDownloadBaseUrl;
    public string WebPageTranslateUrl { get; set; } = CylaniaCloudApiConstants.WebPageTranslateUrl;
    public string TranslationBearerToken { get; set; } = CylaniaCloudApiConstants.TranslationBearerToken;
    public string Platform { get; set; } = "windowsDesktop";
    public int TimeoutSeconds { get; set; } = 30;


    public int DocumentTranslateLimit { get; set; } = 50_000;
    public string AppUuid { get; set; } = "windowsDesktopUuid";
}
