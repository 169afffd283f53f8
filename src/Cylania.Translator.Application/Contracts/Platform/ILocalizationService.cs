/*
 * Localized strings by key, plain or formatted, language display names by code, and the UI
 * culture, set with SetCulture and reported by CultureChanged.
 */
using System.Globalization;

namespace Cylania.Translator.Application.Contracts.Platform;

public interface ILocalizationService
{
    CultureInfo CurrentCulture { get; }

    IReadOnlyList<CultureInfo> SupportedCultures { get; }

    string Get(string key);

    string Format(string key, params object[] args);

    string? GetLanguageDisplayName(string code);

    void SetCulture(string cultureCode);

    event EventHandler<CultureInfo>? CultureChanged;
}
