namespace Cylania.Translator.Application.Contracts.Platform;

/// <summary>
/// A null address is an ordinary outcome that callers must handle, not an exception.
/// </summary>
public interface IWebPageTranslator
{
    /// <summary>Returns the address of the translated copy, or null when the page could not be translated.</summary>
    Task<Uri?> TranslateAsync(Uri url, string fromCode, string toCode, CancellationToken ct = default);
}
