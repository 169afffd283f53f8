using CommunityToolkit.Mvvm.ComponentModel;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>One row of the Settings → Language combo: a normalized .NET culture and its native name.</summary>
public sealed record AppLanguageOption(string CultureCode, string DisplayName)
{
    /// <summary>
    /// The combo shows this text for the option.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Backs the application UI language setting. It owns the fixed list of supported cultures, persists the
/// user's choice through the shared key/value store, and restores it on startup — all behind
/// <see cref="ILocalizationService"/>. The choice lives under the <c>settings.app_language</c> key.
/// </summary>
public sealed partial class AppLanguageViewModel : ViewModelBase
{
    private const string KeyAppLanguage = "settings.app_language";
    private const string DefaultSourceCode = "en_GB";   // 5-char enum value, not a .NET culture name
    private const string DefaultTargetCode = "es_ES";   // 5-char enum value, not a .NET culture name

    // The supported UI cultures, each paired with the language code used for its native name and as the
    // default target language.
    private static readonly (string CultureCode, string NameKey)[] Supported =
    {
        ("en",      "en_US"),
        ("ru",      "ru_RU"),
        ("fr",      "fr_FR"),
        ("es",      "es_ES"),
        ("it",      "it_IT"),
        ("pt",      "pt_PT"),
        ("de",      "de_DE"),
        ("ja",      "ja_JP"),
        ("ko",      "ko_KR"),
        ("zh-Hans", "zh_Hans_CN"),
        ("zh-Hant", "zh_Hant_TW"),
    };

    private readonly ILocalizationService _localization;
    private readonly ILogger<AppLanguageViewModel> _logger;
    private readonly IKeyValueStore _store;
    private readonly WorkspaceStateStore _workspace;
    private readonly IFirstLaunchService _firstLaunch;
    /// <summary>
    /// While true, a selection change comes from restoring the saved culture and is neither
    /// re-applied nor written back.
    /// </summary>
    private bool _suppressApply;

    [ObservableProperty]
    private AppLanguageOption _selectedLanguage;

    public IReadOnlyList<AppLanguageOption> AvailableLanguages { get; } = BuildOptions();

    public AppLanguageViewModel(
        ILocalizationService localization,
        IKeyValueStore store,
        WorkspaceStateStore workspace,
        IFirstLaunchService firstLaunch,
        ILogger<AppLanguageViewModel> logger)
    {
        _localization = localization;
        _logger = logger;
        _store = store;
        _workspace = workspace;
        _firstLaunch = firstLaunch;
        _selectedLanguage = MatchOrDefault(_localization.CurrentCulture);
    }

    /// <summary>Reads the persisted choice and applies it; the resulting selection change is not
    /// persisted again thanks to <see cref="_suppressApply"/>.</summary>
    public void Initialize()
    {
        string? saved = null;
        try
        {
            // The read runs on the thread pool, so GetAsync continuations never need the caller's
            // thread while it blocks here.
            saved = Task.Run(() => _store.GetAsync(KeyAppLanguage)).GetAwaiter().GetResult();
        }
        catch (System.Exception ex)
        {
            // A missing/unreadable row is normal on first launch; never fail startup over it.
            _logger.LogWarning(ex, "Failed to read the persisted UI language; using the normalized default.");
        }

        // Reset in finally, so a throwing SetCulture cannot leave later user choices unsaved.
        _suppressApply = true;
        try
        {
            // A saved value outside the supported set falls back to the current culture.
            _localization.SetCulture(
                saved != null && AvailableLanguages.Any(o => o.CultureCode == saved)
                    ? saved
                    : _localization.CurrentCulture.Name);
            // Maps the applied culture to an option. For example "zh-Hant" matches exactly, while
            // "de-AT" matches "de" by its two-letter name.
            SelectedLanguage = MatchOrDefault(_localization.CurrentCulture);
        }
        finally
        {
            _suppressApply = false;
        }

        // Seeds from the culture actually applied, not from the raw saved string.
        SeedFirstLaunchTarget(_localization.CurrentCulture.Name);
    }

    private async Task ApplyAsync(string cultureCode)
    {
        try
        {
            await _store.SetAsync(KeyAppLanguage, cultureCode);
            // Runs only after the store write succeeds. A failed write also skips seeding.
            SeedFirstLaunchTarget(cultureCode);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist the UI language {CultureCode}.", cultureCode);
        }
    }

    private void SeedFirstLaunchTarget(string cultureCode)
    {
        // After the first launch, changing the UI language never touches the user's pair.
        if (!_firstLaunch.IsFirstLaunch)
            return;

        var defaultTargetCode = ResolveDefaultTargetCode(cultureCode);
        // A target that already matches leaves the whole pair, source included, as it is.
        if (string.Equals(_workspace.CurrentPair.Target.Code, defaultTargetCode, System.StringComparison.OrdinalIgnoreCase))
            return;

        // Both sides are replaced: the source is always reset to en_GB, and both languages carry
        // empty names.
        _workspace.CurrentPair = new LanguagePair(
            new Language(DefaultSourceCode, string.Empty, string.Empty, true, false),
            new Language(defaultTargetCode, string.Empty, string.Empty, true, false));
    }

    /// <summary>The seeded target is derived from the chosen UI culture. English UI defaults to
    /// en-GB → es-ES.</summary>
    private static string ResolveDefaultTargetCode(string cultureCode)
    {
        // Every English variant yields es_ES. Otherwise "ru" gives "ru_RU" and "zh-Hans" gives
        // "zh_Hans_CN", and an unlisted code falls back to es_ES.
        if (cultureCode.StartsWith("en", System.StringComparison.OrdinalIgnoreCase))
            return DefaultTargetCode;

        foreach (var (code, key) in Supported)
            if (string.Equals(code, cultureCode, System.StringComparison.OrdinalIgnoreCase))
                return key;

        return DefaultTargetCode;
    }

    private AppLanguageOption MatchOrDefault(CultureInfo culture) =>
        // Exact culture ("zh-Hant") → a neutral fallback of the same language ("en", "ru")
        // → English. The last leg always matches, because "en" is Supported[0].
        AvailableLanguages.FirstOrDefault(o => string.Equals(o.CultureCode, culture.Name, System.StringComparison.OrdinalIgnoreCase))
        ?? AvailableLanguages.FirstOrDefault(o => string.Equals(o.CultureCode, culture.TwoLetterISOLanguageName, System.StringComparison.OrdinalIgnoreCase))
        ?? AvailableLanguages[0];

    private static IReadOnlyList<AppLanguageOption> BuildOptions()
    {
        var options = new List<AppLanguageOption>(Supported.Length);
        foreach (var (code, key) in Supported)
            options.Add(new AppLanguageOption(code, ResolveAutonym(code, key)));
        return options;
    }

    /// <summary>Resolves the language's native name through <see cref="LocalizedLanguageNames"/>, read in
    /// the language's own culture; falls back to the culture code.</summary>
    private static string ResolveAutonym(string cultureCode, string nameKey)
    {
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(cultureCode);
        }
        catch (CultureNotFoundException)
        {
            // Unknown culture names read the name table in the invariant culture.
            culture = CultureInfo.InvariantCulture;
        }

        return StripRegionQualifier(
            LocalizedLanguageNames.TryGetName(nameKey, culture, out var name) ? name : cultureCode);
    }

    /// <summary>Drops a trailing region qualifier such as "español (España)" → "español".</summary>
    private static string StripRegionQualifier(string name)
    {
        int markerIndex = name.IndexOf(" (", System.StringComparison.Ordinal);
        // Requires the marker past index 0, so a name starting with " (" is kept whole.
        return markerIndex > 0 ? name[..markerIndex] : name;
    }

    partial void OnSelectedLanguageChanged(AppLanguageOption value)
    {
        // null can arrive from the binding, for example when the combo is cleared.
        if (_suppressApply || value is null) return;
        // Set outside the async method: a culture set inside one is undone for the UI thread when it returns.
        _localization.SetCulture(value.CultureCode);
        _ = ApplyAsync(value.CultureCode);
    }
}
