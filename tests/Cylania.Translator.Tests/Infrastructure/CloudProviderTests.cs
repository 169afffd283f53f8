/*
 * Tests the cloud provider and language loading against InfrastructureTestHost's scripted HTTP
 * server. The server's Handler maps each request to a status and body, and its Requests list
 * records what was sent. The tests check the shape of the translate request and how line breaks
 * are handled. They also check that an error field or an HTTP error status becomes an exception,
 * and that getLanguages results reach LanguageCatalogStore.
 */
using System.Text.Json;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.CloudApi;
using Cylania.Translator.Tests.Application;

namespace Cylania.Translator.Tests.Infrastructure;

public class CloudProviderTests
{
    [Fact]
    public async Task Translate_posts_the_request_with_the_bearer_token_and_restores_line_breaks()
    {
        using var host = new InfrastructureTestHost();
        host.Server.Handler = r =>
        {
            var data = JsonDocument.Parse(r.Body).RootElement.GetProperty("data").GetString()!;
            // Echoes the data upper-cased, so the "<br>" sent comes back as "<BR>" and is
            // rewritten to "<br />"; the provider must restore that form too.
            return (200, JsonSerializer.Serialize(new { result = data.ToUpperInvariant().Replace("<BR>", "<br />") }));
        };

        var result = await host.Get<CylaniaCloudProvider>()
            .TranslateAsync(new TranslationRequest("hello\nworld", ApplicationTestHost.Pair("auto", "fr")), default);

        // Worked example: "hello\nworld" is sent as "hello<br>world", returns as "HELLO<br
        // />WORLD" and is restored to "HELLO\nWORLD".
        Assert.Equal("HELLO\nWORLD", result.TranslatedText);
        var request = Assert.Single(host.Server.Requests);
        Assert.Equal(("POST", "/v2/api/v3/translate", "Bearer test-token"), (request.Method, request.Path, request.Authorization));
        var body = JsonDocument.Parse(request.Body).RootElement;
        // Auto-detect is sent as an empty source code.
        Assert.Equal("", body.GetProperty("from").GetString());
        Assert.Equal("fr", body.GetProperty("to").GetString());
        Assert.Equal("hello<br>world", body.GetProperty("data").GetString());
        Assert.Equal("html", body.GetProperty("translateMode").GetString());
    }

    [Fact]
    public async Task Translate_fails_on_an_error_body_and_on_an_http_error()
    {
        using var host = new InfrastructureTestHost();
        var provider = host.Get<CylaniaCloudProvider>();
        var request = new TranslationRequest("hello", ApplicationTestHost.Pair("en", "fr"));

        host.Server.Handler = _ => (200, """{"err":"quota exceeded","result":null}""");
        // A 200 response whose err field is set becomes an InvalidOperationException carrying that
        // text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.TranslateAsync(request, default));
        Assert.Contains("quota exceeded", error.Message);

        host.Server.Handler = _ => (503, "");
        // An error status such as 503 surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.TranslateAsync(request, default));
    }

    [Fact]
    public async Task The_language_list_loads_from_getLanguages_into_the_catalog()
    {
        using var host = new InfrastructureTestHost();
        // Only the getLanguages path answers; any other path gets 404.
        host.Server.Handler = r => r.Path == "/v2/api/v3/getLanguages"
            ? (200, """{"result":[{"full_code":"en_GB"},{"full_code":"ar_SA"}]}""")
            : (404, "");

        var result = await host.Get<FetchLanguagesUseCase>().ExecuteAsync();

        Assert.True(result.IsSuccess);
        // Codes are stored as given in full_code, with region kept.
        Assert.Equal(["ar_SA", "en_GB"], host.Get<LanguageCatalogStore>().Languages.Select(l => l.Code).Order());
    }
}
