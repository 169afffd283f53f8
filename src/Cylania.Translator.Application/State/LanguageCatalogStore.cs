/*
 * Keeps the current language list in memory, raises LanguagesChanged with the new list whenever it
 * is replaced, and looks a language up by code. An exact code wins over a locale variant.
 */
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.State;

public sealed class LanguageCatalogStore
{
    private IReadOnlyList<Language> _languages = Array.Empty<Language>();

    public IReadOnlyList<Language> Languages
    {
        get => _languages;
        set
        {
            _languages = value;
            LanguagesChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// This turns false again if an empty list is assigned, so it reflects content rather than
    /// whether a load happened.
    /// </summary>
    public bool IsLoaded => _languages.Count > 0;

    public Language? FindByCode(string code)
    {
        var exact = _languages.FirstOrDefault(l => l.Code == code);
        if (exact is not null) return exact;

        // Match locale-specific variant, e.g. "zh" → "zh_CN"
        var prefix = code + "_";
        // The exact match above is case-sensitive, but this prefix match ignores case. It returns
        // the first variant in list order, or null when nothing matches.
        return _languages.FirstOrDefault(l => l.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public event EventHandler<IReadOnlyList<Language>>? LanguagesChanged;
}
