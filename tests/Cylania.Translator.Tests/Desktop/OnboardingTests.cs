/*
 * Walks the onboarding window model through its pages. It picks German as the app language,
 * reaches the demo page with Next disabled, runs and replaces a popup translation, then pages on
 * until CloseRequested fires. The single provider request shows that the demo translates into the
 * chosen app language.
 */
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Tests.Desktop;

public class OnboardingTests
{
    [Fact]
    public async Task Onboarding_takes_the_app_language_runs_the_live_demo_and_closes_at_the_end()
    {
        var host = new DesktopTestHost();
        var onboarding = host.Get<OnboardingWindowViewModel>();
        var closed = false;
        onboarding.CloseRequested += (_, _) => closed = true;

        onboarding.AppLanguage.SelectedLanguage = onboarding.AppLanguage.AvailableLanguages.Single(o => o.CultureCode == "de");
        onboarding.NextCommand.Execute(null);
        Assert.Equal((true, false), (onboarding.IsDemoPage, onboarding.NextCommand.CanExecute(null)));

        onboarding.ShowPopupTranslation("good day");
        // Polls until ReplaceCommand can execute, the sign that the demo translation is ready.
        await WaitUntil(() => onboarding.AgentVm.ReplaceCommand.CanExecute(null));
        await onboarding.AgentVm.ReplaceCommand.ExecuteAsync(null);
        Assert.Equal(("GOOD DAY", "de_DE"), (onboarding.TranslationResult, host.App.Provider.Requests.Single().Pair.Target.Code));

        onboarding.NextCommand.Execute(null);
        onboarding.NextCommand.Execute(null);
        Assert.True(closed);
    }
}
