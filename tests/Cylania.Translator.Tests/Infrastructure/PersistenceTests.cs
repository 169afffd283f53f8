/*
 * Saves 32 entries with the history repository in the host's temp database, timestamped one minute
 * apart. It checks that reading returns only the newest 30, newest first, with their fields
 * intact, and that deleting one leaves 29.
 */
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Tests.Application;

namespace Cylania.Translator.Tests.Infrastructure;

public class PersistenceTests
{
    [Fact]
    public async Task History_keeps_the_newest_30_entries_newest_first_and_deletes_one()
    {
        using var host = new InfrastructureTestHost();
        var history = host.Get<IHistoryRepository>();
        var start = DateTimeOffset.UtcNow;
        // Entry i is saved at start plus i minutes, so "newest" is unambiguous: entry 31 is
        // newest.
        for (var i = 0; i < 32; i++)
        {
            var request = new TranslationRequest($"text {i}", ApplicationTestHost.Pair("en", "fr"));
            var result = new TranslationResult($"texte {i}", CapabilityProviderKind.SdkApi, TimeSpan.FromMilliseconds(5));
            await history.SaveAsync(new TranslationHistoryEntry(Guid.NewGuid(), request, result, start.AddMinutes(i)));
        }

        // The limit of 100 is above 32, so the count of 30 comes from the repository's retention,
        // not from the limit.
        var recent = await history.GetRecentAsync(100);

        Assert.Equal(30, recent.Count);
        Assert.Equal("text 31", recent[0].Request.Text);
        // Entries 0 and 1 fall outside the newest 30, so the oldest one returned is text 2.
        Assert.Equal("text 2", recent[^1].Request.Text);
        // The pair codes, translated text and provider kind must all read back as saved.
        Assert.Equal(("en", "fr", "texte 31", CapabilityProviderKind.SdkApi),
            (recent[0].Request.Pair.Source.Code, recent[0].Request.Pair.Target.Code, recent[0].Result.TranslatedText, recent[0].Result.UsedProviderKind));

        await history.DeleteAsync(recent[0].Id);
        var after = await history.GetRecentAsync(100);
        // 29, not 30: deleting an entry does not bring back one that had already dropped out.
        Assert.Equal(29, after.Count);
        Assert.DoesNotContain(after, e => e.Id == recent[0].Id);
    }
}
