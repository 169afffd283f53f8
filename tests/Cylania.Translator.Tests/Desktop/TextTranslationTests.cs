/*
 * Tests TextTranslationViewModel and the main window's language controls against DesktopTestHost.
 * As the asserts show, its provider records each request and returns the text upper-cased. The
 * tests cover debounced typing, blank input, errors, the guest character limit with caching and
 * history, re-translation on picker changes and the swap command. WaitUntil polls for a result;
 * fixed delays appear only where a test must show that nothing further was sent.
 */
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Tests.Application;

namespace Cylania.Translator.Tests.Desktop;

public class TextTranslationViewModelTests
{
    [Fact]
    public async Task Typing_translates_after_the_pause_blank_text_sends_nothing_and_errors_show()
    {
        var host = new DesktopTestHost();
        var text = host.Get<TextTranslationViewModel>();
        var pair = ApplicationTestHost.Pair("en", "fr");
        // With scheduleTranslate false, setting the pair sends nothing by itself, so the first
        // request comes from typing.
        text.SetLanguagePair(pair.Source, pair.Target, isSourceAutoDetect: false, scheduleTranslate: false);

        text.SourceText = "hello\nworld";
        // Right after typing nothing has been sent yet: translation waits for a pause.
        Assert.Empty(host.App.Provider.Requests);
        await WaitUntil(() => text.TranslatedText == "HELLO\nWORLD");

        text.SourceText = "   ";
        // Whitespace-only text clears the result; the 800 ms wait gives any pending translation
        // time to fire, and the request count stays at one.
        await Task.Delay(800);
        Assert.Single(host.App.Provider.Requests);
        Assert.Equal("", text.TranslatedText);

        // Setting Failure makes the recording provider throw, and the view model is expected to
        // surface an ErrorMessage.
        host.App.Provider.Failure = new HttpRequestException("offline");
        text.SourceText = "again";
        await WaitUntil(() => text.ErrorMessage is not null);
    }

    [Fact]
    public async Task Text_over_the_guest_limit_is_cut_the_notice_shows_and_the_same_cut_text_comes_from_the_cache_once_in_history()
    {
        var host = new DesktopTestHost();
        var text = host.Get<TextTranslationViewModel>();
        var pair = ApplicationTestHost.Pair("en", "fr");
        text.SetLanguagePair(pair.Source, pair.Target, false, false);

        // 1600 characters exceed the guest limit of 1500: the counter shows both numbers in N0
        // format, and the request carries only the first 1500 characters.
        text.SourceText = new string('a', 1600);

        Assert.True(text.IsOverLimit);
        Assert.Equal($"{1600:N0} / {1500:N0}", text.CharCounterText);
        await WaitUntil(() => text.HasTranslation);
        Assert.Equal(1500, host.App.Provider.Requests.Single().Text.Length);
        Assert.Equal($"VM_Limit_Guest:{1500:N0}", text.NoticeText);

        // Clearing the result and typing 1601 characters gives the same 1500-character cut, so the
        // answer comes from the cache, with still one request and one history entry.
        text.TranslatedText = "";
        text.SourceText = new string('a', 1601);
        await WaitUntil(() => text.HasTranslation);
        Assert.Single(host.App.Provider.Requests);
        Assert.Single(host.App.History.Entries);
    }

    [Fact]
    public async Task Picking_another_language_in_a_picker_translates_the_text_again()
    {
        var host = new DesktopTestHost();
        var main = await TextWorkspaceTests.StartMainWindow(host);
        await TextWorkspaceTests.Translate(main, "en", "de", "good morning");

        // Each picker change re-translates the current text: target fr gives en to fr, then source
        // de gives de to fr.
        main.TargetLanguagePicker.SelectedLanguage = main.AvailableLanguages.Single(l => l.Code == "fr");
        await WaitUntil(() => host.App.Provider.Requests.Count == 2);
        main.SourceLanguagePicker.SelectedLanguage = main.AvailableLanguages.Single(l => l.Code == "de");
        await WaitUntil(() => host.App.Provider.Requests.Count == 3);

        Assert.Equal([("en", "de"), ("en", "fr"), ("de", "fr")], host.App.Provider.Requests.Select(r => (r.Pair.Source.Code, r.Pair.Target.Code)));
    }

    [Fact]
    public async Task Swapping_languages_swaps_the_pair_and_the_texts()
    {
        var host = new DesktopTestHost();
        var main = await TextWorkspaceTests.StartMainWindow(host);
        await TextWorkspaceTests.Translate(main, "en", "de", "good morning");

        // Swap exchanges the pair and also moves the translation into the source box and the
        // source text into the translation box.
        main.SwapLanguagesCommand.Execute(null);

        Assert.Equal(("de", "en"), (main.SelectedSourceLanguage!.Code, main.SelectedTargetLanguage!.Code));
        Assert.Equal(("GOOD MORNING", "good morning"), (main.Text.SourceText, main.Text.TranslatedText));
        Assert.Equal(("de", "en"), (main.Text.SourceLanguageCode, main.Text.TargetLanguageCode));

        // Auto-detect is no target: with it as the source, swap changes nothing.
        main.SourceLanguagePicker.SelectedLanguage = main.SourceLanguagePicker.FilteredLanguages.First(l => l.Code == "auto");
        main.SwapLanguagesCommand.Execute(null);
        Assert.Equal(("auto", "en"), (main.SelectedSourceLanguage!.Code, main.SelectedTargetLanguage!.Code));
        // The workspace store still holds de to en, so a swap with auto-detect as the source
        // changes no stored pair.
        Assert.Equal(("de", "en"), (host.Get<WorkspaceStateStore>().CurrentPair.Source.Code, host.Get<WorkspaceStateStore>().CurrentPair.Target.Code));
    }
}
