namespace Cylania.Translator.Application.Contracts.Platform;

/// <summary>Text recognition; language tags are BCP-47 ("en-US").</summary>
public interface IOcrService
{
    bool IsSupported { get; }

    /// <summary>Throws <see cref="LanguagePackNotFoundException"/> when the language cannot be recognized.</summary>
    void EnsureLanguageAvailable(string languageTag);

    /// <summary>
    /// Both recognize methods take the same BCP-47 tag that EnsureLanguageAvailable checks.
    /// </summary>
    Task<string> RecognizeRegionAsync(ScreenRegion region, string languageTag, CancellationToken ct = default);

    Task<string> RecognizeImageFileAsync(string filePath, string languageTag, CancellationToken ct = default);
}
