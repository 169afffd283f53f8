/*
 * Drives LanguagePickerViewModel through one scenario: it loads languages with auto-detect
 * allowed, excludes the other side's code, narrows the list by search, preselects without raising
 * LanguageSelected and pushes a recent pick. Each assert checks the state left by the steps before
 * it, so the order of the steps matters.
 */
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Tests.Desktop;

public class LanguagePickerTests
{
    private static readonly Language English = new("en", "English", "English");
    private static readonly Language French = new("fr", "French", "Français");
    private static readonly Language German = new("de", "German", "Deutsch");

    [Fact]
    public void Picker_searches_leaves_out_the_other_side_and_raises_only_the_users_pick()
    {
        var picker = new LanguagePickerViewModel { AllowAutoDetect = true };
        // The second list names the codes to suggest; "de" is among them, but the exclusion set on
        // the next line is expected to remove it from both the full list and the suggestions.
        picker.LoadLanguages([English, French, German], ["fr", "de"]);
        picker.ExcludeLanguageCode = "de";
        var picked = new List<Language>();
        picker.LanguageSelected += (_, language) => picked.Add(language);

        Assert.Equal(["auto", "en", "fr"], picker.FilteredLanguages.Select(l => l.Code));
        Assert.Equal(["fr"], picker.SuggestedLanguages.Select(l => l.Code));

        // While search text is present the suggestions are expected to be hidden, not just
        // filtered.
        picker.SearchText = "fren";
        Assert.Equal(["fr"], picker.FilteredLanguages.Select(l => l.Code));
        Assert.False(picker.HasSuggestedLanguages);

        picker.SetPreselect(English);
        Assert.Equal(English, picker.SelectedLanguage);
        Assert.Empty(picked);

        // Only user-set values count: SetPreselect raised nothing, and setting French, then null,
        // then French again is expected to record French a single time.
        picker.SelectedLanguage = French;
        picker.SelectedLanguage = null; // the reopened popup's list drops and restores the selection
        picker.SelectedLanguage = French;
        Assert.Equal([French], picked);

        // Once the search is cleared, the recent English is expected to come ahead of the earlier
        // suggestion French.
        picker.PushRecent(English);
        picker.SearchText = "";
        Assert.Equal(["en", "fr"], picker.SuggestedLanguages.Select(l => l.Code));
    }
}
