/*
 * Exercises text translation and history through the application use cases. Blank input is refused
 * before any request. A provider failure comes back as an error code and writes no history. A
 * successful translation adds one history entry that can be read and deleted.
 */
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Tests.Application;

public class TextTranslationTests
{
    [Fact]
    public async Task Empty_text_sends_nothing_and_a_provider_failure_is_reported_without_history()
    {
        var host = new ApplicationTestHost();
        var useCase = host.Get<TranslateTextUseCase>();

        // Whitespace-only text gives EMPTY_TEXT, and the later Single check shows that no request
        // was sent for it.
        var empty = await useCase.ExecuteAsync(new TranslationRequest("  ", ApplicationTestHost.Pair("en", "de")));
        // An HttpRequestException from the provider is reported as PROVIDER_NETWORK_ERROR.
        host.Provider.Failure = new HttpRequestException("down");
        var failed = await useCase.ExecuteAsync(new TranslationRequest("hi", ApplicationTestHost.Pair("en", "de")));

        Assert.Equal("EMPTY_TEXT", empty.Error!.Code);
        Assert.Equal("PROVIDER_NETWORK_ERROR", failed.Error!.Code);
        // Only the failed "hi" request reached the provider.
        Assert.Single(host.Provider.Requests);
        Assert.Empty(host.History.Entries);
    }

    [Fact]
    public async Task A_subscriber_gets_the_paid_limit_and_history_can_be_read_and_deleted()
    {
        var host = new ApplicationTestHost();
        host.Account.Profile = ApplicationTestHost.Subscriber();
        // The session is refreshed after the profile change so that the entitlement is the
        // subscriber's before translating.
        await host.Get<SessionStateStore>().RefreshAsync();
        // The test relies on 6000 characters fitting the paid limit.
        var text = new string('a', 6000);

        var result = await host.Get<TranslateTextUseCase>().ExecuteAsync(new TranslationRequest(text, ApplicationTestHost.Pair("en", "de")));
        var history = await host.Get<GetTranslationHistoryUseCase>().ExecuteAsync(10);
        // After deleting the entry read back, history is empty, so the translation wrote exactly
        // one entry.
        await host.Get<DeleteTranslationHistoryEntryUseCase>().ExecuteAsync(history.Value![0].Id);

        Assert.Equal(6000, result.Value!.TranslatedText.Length);
        Assert.Empty(host.History.Entries);
    }
}
