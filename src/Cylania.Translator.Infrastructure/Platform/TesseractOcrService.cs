/*
 * Reads text with the tesseract command, either from a given image file or from a screen region. A
 * screen region is first saved by ImageMagick's import to a temporary PNG, which is deleted
 * afterwards. Every public path first maps the language tag to a tesseract language name and
 * checks it against tesseract's installed list, throwing when it is missing.
 */
using System.Globalization;
using Cylania.Translator.Application.Contracts.Platform;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>OCR with the tesseract command; a screen region is grabbed from the X11 root window with ImageMagick's import.</summary>
internal sealed class TesseractOcrService : IOcrService
{
    public bool IsSupported =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) && ProcessRunner.IsOnPath("tesseract") && ProcessRunner.IsOnPath("import");

    /// <summary>
    /// Runs the mapping only for its check and discards the name; it throws when the pack is
    /// missing.
    /// </summary>
    public void EnsureLanguageAvailable(string languageTag) => ToTesseractLanguage(languageTag);

    public async Task<string> RecognizeRegionAsync(ScreenRegion region, string languageTag, CancellationToken ct = default)
    {
        var language = ToTesseractLanguage(languageTag);
        var file = Path.Combine(Path.GetTempPath(), $"cylania-ocr-{Guid.NewGuid():N}.png");
        try
        {
            // The geometry is width x height + left + top, so a 400×200 region at (10, 20) becomes
            // "400x200+10+20". The "png:" prefix fixes the output format.
            await ProcessRunner.RunAsync("import", ["-window", "root", "-crop", $"{region.Width}x{region.Height}+{region.X}+{region.Y}", "png:" + file], ct).ConfigureAwait(false);
            return await RecognizeAsync(file, language, ct).ConfigureAwait(false);
        }
        finally
        {
            File.Delete(file);
        }
    }

    public Task<string> RecognizeImageFileAsync(string filePath, string languageTag, CancellationToken ct = default)
        => RecognizeAsync(filePath, ToTesseractLanguage(languageTag), ct);

    /// <summary>
    /// The "stdout" output base makes tesseract print the text instead of writing a file;
    /// surrounding whitespace is trimmed.
    /// </summary>
    private static async Task<string> RecognizeAsync(string file, string language, CancellationToken ct)
        => (await ProcessRunner.RunAsync("tesseract", [file, "stdout", "-l", language], ct).ConfigureAwait(false)).Trim();

    /// <summary>Maps "en-GB" / "de" / "zh-TW" to tesseract's "eng" / "deu" / "chi_tra"; throws when that traineddata is not installed.</summary>
    private static string ToTesseractLanguage(string languageTag)
    {
        var culture = CultureInfo.GetCultureInfo(languageTag.Replace('_', '-'));
        // Most languages use the three-letter ISO name, such as "deu" for "de". Chinese is split
        // by script: Taiwan, Hong Kong, Macao or a Hant tag go to "chi_tra", and any other Chinese
        // tag goes to "chi_sim".
        var language = culture.TwoLetterISOLanguageName != "zh" ? culture.ThreeLetterISOLanguageName
            : culture.Name is "zh-TW" or "zh-HK" or "zh-MO" || culture.Name.Contains("Hant") ? "chi_tra" : "chi_sim";
        // Runs tesseract --list-langs synchronously on every call, skipping its first (header)
        // line.
        var installed = ProcessRunner.RunAsync("tesseract", ["--list-langs"]).GetAwaiter().GetResult().Split('\n', StringSplitOptions.TrimEntries).Skip(1);
        if (!installed.Contains(language))
            throw new LanguagePackNotFoundException(languageTag, "Text recognition",
                $"https://packages.debian.org/tesseract-ocr-{language.Replace('_', '-')}",
                $"No text recognition language pack (tesseract-ocr-{language.Replace('_', '-')}) is installed for {languageTag}.");
        return language;
    }
}
