using Cylania.Translator.Desktop.Host.Composition;
using Cylania.Translator.Desktop.UI.Views;
using Cylania.Translator.Tests.Desktop;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Host;

public class HostCompositionTests
{
    [Fact]
    public void The_real_host_with_the_local_settings_resolves_every_window()
    {
        var folder = Directory.CreateTempSubdirectory("cylania-host-").FullName;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CylaniaTranslator.slnx")))
            root = Path.GetDirectoryName(root)!;

        using var host = ServiceRegistration.BuildHost(
            ["--SettingsFile", Path.Combine(root, "stubs", "appsettings.Local.json"), "--Storage:DatabasePath", Path.Combine(folder, "cylania.db")]);

        TestApp.Run(() =>
        {
            foreach (var window in new[] { typeof(MainWindow), typeof(SettingsWindow), typeof(OnboardingWindow), typeof(ActivationWindow),
                         typeof(UpgradeWindow), typeof(AgentWindow), typeof(InformationWindow) })
                Assert.IsType(window, host.Services.GetRequiredService(window));
        });
    }
}
