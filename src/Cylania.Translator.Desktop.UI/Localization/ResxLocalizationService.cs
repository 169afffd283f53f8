/*
 * Keeps the UI culture pinned to a fixed list of supported cultures and serves localized strings
 * and language names. The starting culture is derived from the operating system's UI culture when
 * the instance is created. SetCulture normalizes the requested culture, applies it to the current
 * and default thread cultures, invalidates Localizer.Instance and then raises CultureChanged.
 * String lookups are passed to UIStrings, and language-name lookups to LocalizedLanguageNames.
 */
using System.Globalization;
using System.Collections.Generic;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Localization;

namespace Cylania.Translator.Desktop.UI.Localization;

/// <summary>
/// Resource-backed UI localization.
/// Add a new culture by creating a .resx file in Localization/Resources and updating SupportedCultureList.
/// </summary>
public sealed class ResxLocalizationService : ILocalizationService
{
    /// <summary>
    /// Heads the supported list and is the last resort of NormalizeCulture when neither a name nor
    /// a language matches.
    /// </summary>
    private static readonly CultureInfo FallbackCulture = CultureInfo.GetCultureInfo("en");

    private static readonly IReadOnlyList<CultureInfo> SupportedCultureList =
    [
        FallbackCulture,
        CultureInfo.GetCultureInfo("ru"),
        CultureInfo.GetCultureInfo("fr"),
        CultureInfo.GetCultureInfo("es"),
        CultureInfo.GetCultureInfo("it"),
        CultureInfo.GetCultureInfo("pt"),
        CultureInfo.GetCultureInfo("de"),
        CultureInfo.GetCultureInfo("ja"),
        CultureInfo.GetCultureInfo("ko"),
        CultureInfo.GetCultureInfo("zh-Hans"),
        CultureInfo.GetCultureInfo("zh-Hant")
    ];

    /// <summary>
    /// This initializer runs after the static list exists, so normalization can read
    /// SupportedCultureList.
    /// </summary>
    private CultureInfo _current = NormalizeCulture(CultureInfo.CurrentUICulture);

    public CultureInfo CurrentCulture => _current;

    public IReadOnlyList<CultureInfo> SupportedCultures { get; } = SupportedCultureList;

    public string Get(string key) => UIStrings.Get(key);

    /// <summary>
    /// If the resource text uses a placeholder index beyond the supplied args, string.Format throws
    /// a FormatException.
    /// </summary>
    public string Format(string key, params object[] args) => string.Format(UIStrings.Get(key), args);

    public string? GetLanguageDisplayName(string code) =>
        LocalizedLanguageNames.TryGetName(code, out var name) ? name : null;

    public void SetCulture(string cultureCode)
    {
        // CultureInfo.GetCultureInfo throws CultureNotFoundException for an unrecognized code, and
        // in that case nothing below runs and the culture stays unchanged.
        _current = NormalizeCulture(CultureInfo.GetCultureInfo(cultureCode));
        CultureInfo.CurrentCulture = _current;
        CultureInfo.CurrentUICulture = _current;
        CultureInfo.DefaultThreadCurrentCulture = _current;
        CultureInfo.DefaultThreadCurrentUICulture = _current;
        Localizer.Instance.Invalidate();
        // Raised last, so handlers see the new culture already applied to the threads and the
        // localizer.
        CultureChanged?.Invoke(this, _current);
    }

    public event EventHandler<CultureInfo>? CultureChanged;

    private static CultureInfo NormalizeCulture(CultureInfo culture)
    {
        // The culture or one of its parents by name first ("zh-TW" → "zh-Hant"), so zh-Hant is not taken for zh-Hans.
        for (var c = culture; c.Name.Length > 0; c = c.Parent)
            if (SupportedCultureList.FirstOrDefault(s => string.Equals(s.Name, c.Name, StringComparison.OrdinalIgnoreCase)) is { } exact)
                return exact;

        // Second pass matches by two-letter language. For a neutral "zh", the first loop reaches
        // the invariant culture without a match, and here "zh" equals zh-Hans's language code
        // first because zh-Hans precedes zh-Hant in the list.
        foreach (var supported in SupportedCultureList)
        {
            if (string.Equals(supported.Name, culture.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(supported.TwoLetterISOLanguageName, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            {
                return supported;
            }
        }

        // Reached for the invariant culture or any language not in the list, so an unsupported
        // culture such as "pl" becomes "en".
        return FallbackCulture;
    }
}
