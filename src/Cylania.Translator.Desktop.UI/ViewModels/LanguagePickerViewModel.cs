/*
 * LoadLanguages supplies the full list and can seed the recent list. The filtered and suggested
 * lists are recomputed on each read from the search text and excluded code. A selection change
 * raises LanguageSelected only for a language whose code differs from the last one and only when
 * not preselecting. The recent list can be swapped for one shared by other pickers, and PushRecent
 * keeps it most-recent-first and capped at six.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// State of a language picker popup: the searchable list, the recent ("suggested") languages,
/// the other side's language left out, and the optional auto-detect entry.
/// </summary>
public sealed partial class LanguagePickerViewModel : ViewModelBase
{
    /// <summary>Two rows of the three-column suggested grid.</summary>
    private const int MaxSuggested = 6;

    /// <summary>
    /// Entry with code "auto": PushRecent never records it, and FilteredLanguages puts it first
    /// when auto-detect is allowed.
    /// </summary>
    private static readonly Language AutoDetectLanguage = new("auto", "auto", "auto");

    private IReadOnlyList<Language> _languages = [];
    /// <summary>
    /// Not readonly because SetSharedSuggested replaces it and moves the change handler to the new
    /// collection.
    /// </summary>
    private ObservableCollection<Language> _suggested = [];
    /// <summary>
    /// True only while SetPreselect assigns SelectedLanguage, so the change handler records the
    /// value without raising LanguageSelected.
    /// </summary>
    private bool _isPreselecting;
    /// <summary>
    /// Last non-null selection; a new value with the same code is ignored.
    /// </summary>
    private Language? _lastLanguage;

    public LanguagePickerViewModel()
    {
        _suggested.CollectionChanged += OnSuggestedChanged;
    }

    /// <summary>Raised when the user picks a language (not when one is preselected).</summary>
    public event EventHandler<Language>? LanguageSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredLanguages), nameof(SuggestedLanguages), nameof(HasSuggestedLanguages))]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredLanguages), nameof(SuggestedLanguages), nameof(HasSuggestedLanguages))]
    private string? _excludeLanguageCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredLanguages))]
    private bool _allowAutoDetect;

    [ObservableProperty]
    private Language? _selectedLanguage;

    /// <summary>Recent languages, hidden while searching and without the excluded one.</summary>
    public IReadOnlyList<Language> SuggestedLanguages => string.IsNullOrWhiteSpace(SearchText)
        ? _suggested.Where(IsOffered).ToList()
        : [];

    public bool HasSuggestedLanguages => SuggestedLanguages.Count > 0;

    public IEnumerable<Language> FilteredLanguages
    {
        get
        {
            // Example: search "en" keeps languages whose display name contains "en" anywhere or
            // whose code starts with "en", sorted by display name in the current culture.
            var matches = _languages
                .Where(l => IsOffered(l) && Matches(l))
                .OrderBy(LanguageDisplayNames.GetDisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Auto-detect goes ahead of the sorted list and follows the search text, but not the
            // exclusion check.
            if (AllowAutoDetect && Matches(AutoDetectLanguage))
                matches.Insert(0, AutoDetectLanguage);
            return matches;
        }
    }

    public void LoadLanguages(IReadOnlyList<Language> languages, IReadOnlyList<string>? recentCodes = null)
    {
        _languages = languages;
        // A null recentCodes keeps the current recent list; an empty one clears it.
        if (recentCodes is not null)
        {
            _suggested.Clear();
            foreach (var code in recentCodes)
            {
                var language = languages.FirstOrDefault(l => l.Code == code);
                // Codes missing from the list are skipped; at most six matches are kept.
                if (language is not null && _suggested.Count < MaxSuggested)
                    _suggested.Add(language);
            }
        }
        // Only FilteredLanguages is raised here because Clear and Add already raise the suggested
        // properties through the collection handler.
        OnPropertyChanged(nameof(FilteredLanguages));
    }

    /// <summary>Lets several pickers share (and save) one recent list.</summary>
    public void SetSharedSuggested(ObservableCollection<Language> suggested)
    {
        _suggested.CollectionChanged -= OnSuggestedChanged;
        _suggested = suggested;
        _suggested.CollectionChanged += OnSuggestedChanged;
        // Raises the suggested notifications at once, since the new collection may already hold
        // items.
        OnSuggestedChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>Moves a language to the front of the recent list.</summary>
    public void PushRecent(Language language)
    {
        if (language.Code == AutoDetectLanguage.Code)
            return;

        // Matched by code so a language moves rather than repeats; e.g. [fr, de, es] with de
        // pushed becomes [de, fr, es].
        var existing = _suggested.FirstOrDefault(l => l.Code == language.Code);
        if (existing is not null)
            _suggested.Remove(existing);
        _suggested.Insert(0, language);
        // Trims from the end so at most six remain.
        while (_suggested.Count > MaxSuggested)
            _suggested.RemoveAt(_suggested.Count - 1);
    }

    /// <summary>Highlights the current language without raising <see cref="LanguageSelected"/>.</summary>
    public void SetPreselect(Language? language)
    {
        _isPreselecting = true;
        try
        {
            // Uses the instance from the current filtered list when present, so the selection is
            // the object the list shows; otherwise keeps the given language.
            SelectedLanguage = language is null
                ? null
                : FilteredLanguages.FirstOrDefault(l => l.Code == language.Code) ?? language;
        }
        finally
        {
            _isPreselecting = false;
        }
    }

    partial void OnSelectedLanguageChanged(Language? value)
    {
        // A list rebuilt when the popup reopens drops its selection and sets it again: not a pick.
        if (value is null || value.Code == _lastLanguage?.Code)
            return;
        // Recorded even while preselecting, so a later pick of that same language raises nothing.
        _lastLanguage = value;
        if (!_isPreselecting)
            LanguageSelected?.Invoke(this, value);
    }

    /// <summary>
    /// Display names change with the culture, so the sorted and suggested lists are re-read.
    /// </summary>
    protected override void OnCultureChanged()
    {
        OnPropertyChanged(nameof(FilteredLanguages));
        OnPropertyChanged(nameof(SuggestedLanguages));
    }

    /// <summary>
    /// Case-insensitive; a null ExcludeLanguageCode excludes only a language whose code is null.
    /// </summary>
    private bool IsOffered(Language language) =>
        !string.Equals(language.Code, ExcludeLanguageCode, StringComparison.OrdinalIgnoreCase);

    private bool Matches(Language language)
    {
        // Trimmed so a whitespace-only search matches everything.
        var query = SearchText.Trim();
        return query.Length == 0
            || LanguageDisplayNames.GetDisplayName(language).Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || language.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each change to the recent list refreshes both suggested properties.
    /// </summary>
    private void OnSuggestedChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(SuggestedLanguages));
        OnPropertyChanged(nameof(HasSuggestedLanguages));
    }
}
