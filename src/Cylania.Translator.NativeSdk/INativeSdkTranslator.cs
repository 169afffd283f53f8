namespace Cylania.Translator.NativeSdk;

/// <summary>
/// Public surface of the out-of-process translator.
/// </summary>
public interface INativeSdkTranslator
{
    /// <summary>
    /// Translate a text snippet from <paramref name="fromLang" /> to
    /// <paramref name="toLang" />. Returns the translated string.
    /// </summary>
    string Translate(string fromLang,
                     string toLang,
                     string text,
                     CancellationToken ct = default);

    /// <summary>
    /// Translate a single document from <paramref name="fromLang" /> to
    /// <paramref name="toLang" />, writing the result to
    /// <paramref name="toPath" />. Returns true on success.
    /// </summary>
    bool TranslateDocument(string fromLang,
                           string toLang,
                           string fromPath,
                           string toPath,
                           bool useAligner = true,
                           CancellationToken ct = default);

    /// <summary>
    /// Clears this instance's model cache.
    /// </summary>
    void ClearModelCache();

    /// <summary>
    /// Returns the signed hardware key for this host.
    /// </summary>
    string GetHardwareId();
}
