/*
 * Exercises MainWindowViewModel's text workspace. It checks that the language pair and recent
 * languages survive a restart, and that the character limit and footer action follow the tier. It
 * also covers the text commands with history stepping and right-to-left flags, and the history
 * panel. StartMainWindow and Translate are shared with TextTranslationViewModelTests; Translate
 * waits until the translation equals the upper-cased input, which is what the test provider
 * returns.
 */
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Tests.Application;

namespace Cylania.Translator.Tests.Desktop;

public class TextWorkspaceTests
{
    /// <summary>
    /// Returns once language loading is done and a source language is selected, the point from
    /// which the tests use the pickers and pair.
    /// </summary>
    internal static async Task<MainWindowViewModel> StartMainWindow(DesktopTestHost host)
    {
        var main = host.Get<MainWindowViewModel>();
        await WaitUntil(() => !main.IsLoadingLanguages && main.SelectedSourceLanguage is not null);
        return main;
    }

    internal static async Task Translate(MainWindowViewModel main, string from, string to, string text)
    {
        main.SelectedSourceLanguage = main.AvailableLanguages.Single(l => l.Code == from);
        main.SelectedTargetLanguage = main.AvailableLanguages.Single(l => l.Code == to);
        main.Text.SourceText = text;
        await WaitUntil(() => main.Text.TranslatedText == text.ToUpperInvariant());
    }

    [Fact]
    public async Task The_pair_and_the_recent_languages_survive_a_restart()
    {
        // Sharing one MemoryKeyValueStore between two hosts lets the second start read what the
        // first one saved.
        var store = new MemoryKeyValueStore();
        var first = await StartMainWindow(new DesktopTestHost(store));
        first.SourceLanguagePicker.SelectedLanguage = first.AvailableLanguages.Single(l => l.Code == "de");
        first.TargetLanguagePicker.SelectedLanguage = first.AvailableLanguages.Single(l => l.Code == "en");
        // The 200 ms pause gives the pair and recent picks time to be written before the second
        // host starts.
        await Task.Delay(200);

        var second = await StartMainWindow(new DesktopTestHost(store));

        Assert.Equal(("de", "en"), (second.SelectedSourceLanguage!.Code, second.SelectedTargetLanguage!.Code));
        Assert.Equal(["en", "de"], second.TargetLanguagePicker.SuggestedLanguages.Select(l => l.Code));
    }

    [Fact]
    public async Task The_character_limit_and_the_footer_action_follow_the_tier()
    {
        var host = new DesktopTestHost();
        var main = await StartMainWindow(host);
        Assert.Equal(("Sign in", true), (main.FooterPrimaryActionText, main.IsFooterPrimaryActionVisible));

        // A remote config snapshot with CharacterCountRequestLimitFree at 4000 plus a free-user
        // session sets the limit for that tier; "hello" then shows as 5 / 4,000 in the current
        // culture's N0 format.
        host.Get<RemoteConfigStateStore>().Update(RemoteConfigSnapshot.Default with
        {
            Parameters = new Dictionary<string, string> { ["CharacterCountRequestLimitFree"] = "4000" }
        });
        host.Get<SessionStateStore>().Update(ApplicationTestHost.FreeUser());
        main.Text.SourceText = "hello";
        Assert.Equal(("Upgrade", true), (main.FooterPrimaryActionText, main.IsFooterPrimaryActionVisible));
        Assert.Equal($"5 / {4000:N0}", main.Text.CharCounterText);

        // For a subscriber the footer action is expected to be hidden.
        host.Get<SessionStateStore>().Update(ApplicationTestHost.Subscriber());
        Assert.False(main.IsFooterPrimaryActionVisible);
    }

    [Fact]
    public async Task Text_actions_clear_paste_copy_step_through_history_and_flip_for_right_to_left()
    {
        var host = new DesktopTestHost();
        var main = await StartMainWindow(host);
        await Translate(main, "en", "de", "one");
        await Translate(main, "en", "de", "two");

        // Two Previous steps are needed to reach "one" from the live text, and one Next step
        // returns to "two".
        await main.Text.PreviousHistoryCommand.ExecuteAsync(null);
        await main.Text.PreviousHistoryCommand.ExecuteAsync(null);
        Assert.Equal(("one", "ONE"), (main.Text.SourceText, main.Text.TranslatedText));
        main.Text.NextHistoryCommand.Execute(null);
        Assert.Equal("two", main.Text.SourceText);

        // Copy puts the translation "TWO" on the desktop clipboard, so after Clear, Paste fills
        // the source with the upper-case text.
        await main.Text.CopyCommand.ExecuteAsync(null);
        main.Text.ClearCommand.Execute(null);
        Assert.Equal(("", ""), (main.Text.SourceText, main.Text.TranslatedText));
        await main.Text.PasteCommand.ExecuteAsync(null);
        Assert.Equal("TWO", main.Text.SourceText);

        var arabic = ApplicationTestHost.Pair("ar", "en");
        // Arabic is passed as the target here, so only the target side is right-to-left.
        main.Text.SetLanguagePair(arabic.Target, arabic.Source, false, false);
        Assert.Equal((false, true), (main.Text.IsSourceRtl, main.Text.IsTargetRtl));
    }

    [Fact]
    public async Task The_history_panel_lists_copies_deletes_and_reopens_into_the_text_tab()
    {
        var host = new DesktopTestHost();
        var main = await StartMainWindow(host);
        await Translate(main, "en", "de", "good morning");
        await Translate(main, "de", "en", "guten tag");
        // Switching to image mode first shows that reopening a history entry returns to text mode.
        main.SwitchToImageModeCommand.Execute(null);

        await main.ToggleHistoryPanelCommand.ExecuteAsync(null);
        await WaitUntil(() => main.HistoryPanel.Entries.Count == 2);
        // Entries are newest first, so index 1 is the older en-to-de translation of "good
        // morning".
        var older = main.HistoryPanel.Entries[1];
        await main.HistoryPanel.CopyEntryCommand.ExecuteAsync(older);
        main.HistoryPanel.ReopenCommand.Execute(older);

        Assert.Equal("GOOD MORNING", host.Desktop.Clipboard);
        Assert.Equal(MainWindowMode.Text, main.Mode);
        Assert.Equal(("good morning", "GOOD MORNING"), (main.Text.SourceText, main.Text.TranslatedText));
        Assert.Equal(("en", "de"), (main.SelectedSourceLanguage!.Code, main.SelectedTargetLanguage!.Code));

        // Deleting the newest entry is expected to leave only the older one in the app's history.
        await main.HistoryPanel.DeleteCommand.ExecuteAsync(main.HistoryPanel.Entries[0]);
        await WaitUntil(() => main.HistoryPanel.Entries.Count == 1);
        Assert.Equal("good morning", Assert.Single(host.App.History.Entries).Request.Text);
        // The 700 ms wait shows that reopening and deleting send no new request: the count stays
        // at the two translations made earlier.
        await Task.Delay(700);
        Assert.Equal(2, host.App.Provider.Requests.Count);
    }
}
