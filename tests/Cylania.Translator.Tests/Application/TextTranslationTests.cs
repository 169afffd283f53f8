using System.Collections.ObjectModel;
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Tests.Application;

public class TextTranslationTests
{
    [Fact]
    public async Task Translation_is_cut_to_the_tier_limit_cached_and_written_to_history_once()
    {
        var host = new ApplicationTestHost();
        host.Get<RemoteConfigStateStore>().Update(new RemoteConfigSnapshot(TimeSpan.Zero,
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { ["CharacterCountRequestLimitFreeNoLogin"] = "5" })));
        var useCase = host.Get<TranslateTextUseCase>();
        var request = new TranslationRequest("hello world", ApplicationTestHost.Pair("en", "de"));

        var first = await useCase.ExecuteAsync(request);
        var second = await host.Get<TranslateTextUseCase>().ExecuteAsync(request);

        Assert.Equal("HELLO", first.Value!.TranslatedText);
        Assert.Equal("HELLO", second.Value!.TranslatedText);
        Assert.Equal("hello", Assert.Single(host.Provider.Requests).Text);
        Assert.Equal("hello", Assert.Single(host.History.Entries).Request.Text);
    }

    [Fact]
    public async Task Empty_text_sends_nothing_and_a_provider_failure_is_reported_without_history()
    {
        var host = new ApplicationTestHost();
        var useCase = host.Get<TranslateTextUseCase>();

        var empty = await useCase.ExecuteAsync(new TranslationRequest("  ", ApplicationTestHost.Pair("en", "de")));
        host.Provider.Failure = new HttpRequestException("down");
        var failed = await useCase.ExecuteAsync(new TranslationRequest("hi", ApplicationTestHost.Pair("en", "de")));

        Assert.Equal("EMPTY_TEXT", empty.Error!.Code);
        Assert.Equal("PROVIDER_NETWORK_ERROR", failed.Error!.Code);
        Assert.Single(host.Provider.Requests);
        Assert.Empty(host.History.Entries);
    }

    [Fact]
    public async Task A_subscriber_gets_the_paid_limit_and_history_can_be_read_and_deleted()
    {
        var host = new ApplicationTestHost();
        host.Account.Profile = ApplicationTestHost.Subscriber();
        await host.Get<SessionStateStore>().RefreshAsync();
        var text = new string('a', 6000);

        var result = await host.Get<TranslateTextUseCase>().ExecuteAsync(new TranslationRequest(text, ApplicationTestHost.Pair("en", "de")));
        var history = await host.Get<GetTranslationHistoryUseCase>().ExecuteAsync(10);
        await host.Get<DeleteTranslationHistoryEntryUseCase>().ExecuteAsync(history.Value![0].Id);

        Assert.Equal(6000, result.Value!.TranslatedText.Length);
        Assert.Empty(host.History.Entries);
    }
}
