/*
 * Runs the whole program through StandInProgram together with a loopback web site, and checks the
 * Sites tab. A registered account is first given a subscription. Navigating then translates a
 * page, whose translated copy is fetched back from the server, and a link followed in the original
 * pane is translated too. A blank page and a missing page produce their pane messages. Finally,
 * switching to the native provider disables the tab but keeps it visible.
 */
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Tests.Infrastructure;

namespace Cylania.Translator.Tests.Host;

public class WebTranslationTests
{
    [Fact]
    public async Task Sites_tab_translates_a_page_and_the_linked_page_through_the_stand_in_shows_blank_and_failed_pages_and_goes_offline_disabled()
    {
        // Two pages that link to each other, a page with an empty body, and a 404 for any other
        // path.
        using var site = new LoopbackServer { Handler = r => r.Path switch
        {
            "/one.html" => (200, "<p>Hello world <a href=\"two.html\">the second page</a></p>"),
            "/two.html" => (200, "<p>Good night <a href=\"one.html\">back</a></p>"),
            "/blank.html" => (200, "<body> </body>"),
            _ => (404, ""),
        } };
        await using var program = await StandInProgram.StartAsync();
        var account = program.Get<AccountSettingsViewModel>();
        account.SwitchToRegisterCommand.Execute(null);
        (account.Username, account.Email, account.Password, account.ConfirmPassword) = ("web", "web@example.test", "pw-1", "pw-1");
        await account.RegisterCommand.ExecuteAsync(null);
        (await program.Server.PostAsync("test/subscription", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["email"] = "web@example.test", ["active"] = "true" }))).EnsureSuccessStatusCode();
        await program.Get<SessionStateStore>().RefreshAsync();

        var main = program.Get<MainWindowViewModel>();
        await WaitUntil(() => !main.IsLoadingLanguages && main.SelectedSourceLanguage is not null);
        main.SelectedSourceLanguage = main.AvailableLanguages.Single(l => l.Code.StartsWith("en"));
        main.SelectedTargetLanguage = main.AvailableLanguages.Single(l => l.Code.StartsWith("fr"));
        main.SwitchToWebModeCommand.Execute(null);
        var web = main.WebTranslation;
        var (original, translated) = (new List<Uri>(), new List<Uri>());
        // The events carry the URI each pane is told to load, so the lists show what the view
        // would display.
        web.OriginalNavigationRequested += original.Add;
        web.TranslatedNavigationRequested += translated.Add;

        web.UrlInput = site.BaseUrl + "one.html";
        await web.NavigateCommand.ExecuteAsync(null);
        // Reporting a navigation in the original pane makes the view model translate that page
        // too, so translated ends with two URIs.
        await web.OnOriginalPageNavigatedAsync(new Uri(site.BaseUrl + "two.html")); // a link followed in the original pane
        var pages = await Task.WhenAll(translated.Select(uri => program.Server.GetStringAsync(uri)));
        // Text is translated while the markup and href stay; the link text "back" is expected
        // unchanged.
        Assert.Collection(pages, one => Assert.Contains("<p>Bonjour monde <a href=\"two.html\">le second page</a></p>", one),
            two => Assert.Contains("<p>Bon nuit <a href=\"one.html\">back</a></p>", two));
        // Only the typed URL is sent to the original pane; the followed link already showed there
        // and is not requested again.
        Assert.Equal([new Uri(site.BaseUrl + "one.html")], original);
        // UrlInput tracks the link followed in the original pane, and web mode stays on.
        Assert.Equal((site.BaseUrl + "two.html", true), (web.UrlInput, main.IsWebMode));

        web.UrlInput = site.BaseUrl + "blank.html";
        await web.NavigateCommand.ExecuteAsync(null);
        web.NotifyTranslatedPageLoadCompleted(); // what the view reports once the copy has loaded and blank-probe.js found nothing
        web.NotifyTranslatedPageBlank();
        // A blank translation is a pane message, not an error, so ErrorMessage stays null.
        Assert.Equal((UIStrings.Get("VM_Web_TranslatedEmpty"), null), (web.TranslatedPaneMessage, web.ErrorMessage));

        web.UrlInput = site.BaseUrl + "missing.html";
        await web.NavigateCommand.ExecuteAsync(null);
        // A 404 at the source makes translation fail: the same text goes to the error and to the
        // translated pane, and the error flag is set.
        Assert.Equal((UIStrings.Get("VM_Web_TranslateFailed"), UIStrings.Get("VM_Web_TranslateFailed"), true),
            (web.ErrorMessage, web.TranslatedPaneMessage, web.HasTranslatedPageError));

        program.Get<WorkspaceStateStore>().BeginProviderSwitch(CapabilityProviderKind.SdkApi);
        // Switching to the native SDK provider disables the Sites tab but keeps it visible, and
        // leaves web mode.
        Assert.Equal((false, true, false), (main.IsWebTabEnabled, main.IsWebTabVisible, main.IsWebMode));
    }
}
