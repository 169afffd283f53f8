/*
 * Builds each listed window, most from DesktopTestHost together with their view models and two
 * directly. It then shows and closes each one inside TestApp.Run. Showing forces the markup to
 * load, and Content must be set afterwards.
 */
using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.Views;

namespace Cylania.Translator.Tests.Desktop;

public class ViewLoadingTests
{
    /// <summary>A missing resource, image or binding target throws while a window loads its markup.</summary>
    [Fact]
    public void Every_window_loads_its_markup_with_its_view_model()
    {
        var host = new DesktopTestHost();
        TestApp.Run(() =>
        {
            Window[] windows =
            [
                host.Get<MainWindow>(),
                host.Get<SettingsWindow>(),
                host.Get<AgentWindow>(),
                host.Get<OnboardingWindow>(),
                host.Get<ActivationWindow>(),
                host.Get<InformationWindow>(),
                host.Get<UpgradeWindow>(),
                new FileTranslationOptionsWindow(),
                new ScreenCaptureOverlay(),
            ];
            foreach (var window in windows)
            {
                window.Show();
                Assert.NotNull(window.Content);
                window.Close();
            }
        });
    }
}
