/*
 * Checks the settings side of the app against either DesktopTestHost or a real host. The real host
 * is built from the repository's local settings file, with a database in a temporary folder. The
 * tests cover app-language switching for each offered culture and theme and save-path settings
 * that persist and reset. They also cover the diagnostics zip export and its failure message, and
 * what the Updates card and information window show. UI work runs inside TestApp.Run.
 */
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Diagnostics;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Application.Lifecycle;
using Cylania.Translator.Desktop.Host.Composition;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Cylania.Translator.Tests.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cylania.Translator.Tests.Desktop;

/// <summary>The app language is process-wide, so these run apart from the other tests.</summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
[Collection(nameof(SettingsTests))]
public class SettingsTests
{
    /// <summary>
    /// Builds the full host through ServiceRegistration with command-line style overrides: the
    /// settings file under the repository's stubs folder and a database file inside the given
    /// folder, so each test gets its own storage.
    /// </summary>
    private static IHost RealHost(string folder)
    {
        return ServiceRegistration.BuildHost(
            ["--SettingsFile", Path.Combine(InfrastructureTestHost.RepositoryRoot, "stubs", "appsettings.Local.json"), "--Storage:DatabasePath", Path.Combine(folder, "cylania.db")]);
    }

    /// <summary>
    /// Gathers the text of every effectively visible TextBlock in the window's visual tree, reading
    /// null as empty, so asserts can look for strings as rendered.
    /// </summary>
    private static string[] Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "").ToArray();

    /// <summary>Each offered culture has every key in its own files, retitles an open window and one opened later, and is stored.</summary>
    [Fact]
    public void Every_app_language_switches_the_windows_and_is_stored()
    {
        using var host = RealHost(Directory.CreateTempSubdirectory("cylania-lang-").FullName);
        var store = host.Services.GetRequiredService<IKeyValueStore>();
        // Counts the entries in one culture's own resource set with tryParents false, so keys
        // missing from that culture show as a lower count; an absent set counts as 0.
        static int Count(System.Resources.ResourceManager rm, CultureInfo c) =>
            rm.GetResourceSet(c, true, false)?.Cast<DictionaryEntry>().Count() ?? 0;
        // Loaded by manifest name from the UI assembly so the culture-specific name of de_DE can
        // be compared with what LanguageDisplayNames returns.
        var names = new System.Resources.ResourceManager("Cylania.Translator.Desktop.UI.Localization.Resources.LanguageNames", typeof(UIStrings).Assembly);
        TestApp.Run(() =>
        {
            var language = host.Services.GetRequiredService<AppLanguageViewModel>();
            language.Initialize(); // as App does at start
            var open = host.Services.GetRequiredService<SettingsWindow>();
            open.Show();
            // Eleven cultures are expected in the list.
            Assert.Equal(11, language.AvailableLanguages.Count);
            // Going in reverse ends on the first option, which the final store check expects to be
            // "en".
            foreach (var option in language.AvailableLanguages.Reverse())
            {
                language.SelectedLanguage = option;
                // Selecting an option is expected to set the process UI culture and retitle both
                // the window already open and one resolved afterwards.
                var culture = CultureInfo.CurrentUICulture;
                Assert.Equal(option.CultureCode, culture.Name);
                var title = UIStrings.ResourceManager.GetString("Settings_WindowTitle", culture);
                Assert.Equal(title, open.Title);
                Assert.Equal(title, host.Services.GetRequiredService<SettingsWindow>().Title);
                Assert.Equal(names.GetString("de_DE", culture), LanguageDisplayNames.GetDisplayNameOrCode("de-DE"));
                // For "en" the rest of the loop is skipped, because those checks compare a
                // translated culture with the invariant set and with the English display name.
                if (option.CultureCode == "en") continue;
                // Each translated culture must carry as many keys as the invariant set, both in
                // UIStrings and in the language-names resources.
                Assert.Equal(Count(UIStrings.ResourceManager, CultureInfo.InvariantCulture), Count(UIStrings.ResourceManager, culture));
                Assert.Equal(Count(names, CultureInfo.InvariantCulture), Count(names, culture));
                Assert.NotEqual("German (Germany)", LanguageDisplayNames.GetDisplayNameOrCode("de-DE"));
            }
            open.Close();
        });
        // Polls the store for up to 3000 ms, reading GetAsync's Result on each try, until it holds
        // the last choice "en".
        Assert.True(SpinWait.SpinUntil(() => store.GetAsync("settings.app_language").Result == "en", 3000));
    }

    /// <summary>Theme applies at once; the choices are stored and read back by the next start; reset restores the defaults.</summary>
    [Fact]
    public void General_settings_apply_persist_and_reset()
    {
        var host = new DesktopTestHost();
        TestApp.Run(() =>
        {
            var general = host.Get<GeneralSettingsViewModel>();
            // Choosing Dark is expected to change Application.Current's requested theme variant
            // immediately.
            general.SelectedThemeOption = general.AvailableThemeOptions.Single(o => o.Value == AppTheme.Dark);
            Assert.Equal(ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
            general.SelectedSavePathPolicyOption = general.AvailableSavePathPolicyOptions.Single(o => o.Value == SavePathPolicy.SpecifiedFolder);
            general.SelectedSelectionTargetOption = general.AvailableSelectionTargetOptions.Single(o => o.Value == SelectionTranslationTarget.MainWindow);

            // A fresh instance built from the same service provider stands for the next start,
            // reading the three choices back from storage.
            var next = ActivatorUtilities.CreateInstance<GeneralSettingsViewModel>(host.App.Services);
            Assert.Equal((AppTheme.Dark, SavePathPolicy.SpecifiedFolder, SelectionTranslationTarget.MainWindow),
                (next.SelectedTheme, next.SavePathPolicy, next.SelectionTranslationTarget));

            // Reset is expected to bring back the default theme variant, AskEveryTime, the popup
            // window target and the file system's Downloads directory.
            general.ResetToDefaultsCommand.Execute(null);
            Assert.Equal(ThemeVariant.Default, Avalonia.Application.Current.RequestedThemeVariant);
            Assert.Equal((SavePathPolicy.AskEveryTime, SelectionTranslationTarget.PopupWindow, host.App.FileSystem.DownloadsDirectory),
                (general.SavePathPolicy, general.SelectionTranslationTarget, general.SaveFolder));
        });
    }

    /// <summary>The zip the use case names holds the settings; a path that cannot be written gives the code's message.</summary>
    [Fact]
    public async Task Diagnostics_export_writes_the_zip_or_reports_the_failure()
    {
        // One temporary folder holds both the database and the exported zip.
        var folder = Directory.CreateTempSubdirectory("cylania-diag-").FullName;
        using var host = RealHost(folder);
        // Writes a known key-value entry first so the zip's keyvalue.json dump can be searched for
        // it.
        await host.Services.GetRequiredService<IKeyValueStore>().SetAsync("settings.theme", "Dark");
        // The use case comes from a registered factory delegate, and the zip path takes its
        // suggested file name.
        var useCase = host.Services.GetRequiredService<Func<ExportDiagnosticsUseCase>>()();
        var zipPath = Path.Combine(folder, useCase.BuildSuggestedFileName());

        Assert.True((await useCase.ExecuteAsync(zipPath)).IsSuccess);
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            Assert.Contains(zip.Entries, e => e.FullName == "settings/appsettings.json");
            using var dump = new StreamReader(zip.GetEntry("settings/keyvalue.json")!.Open());
            Assert.Contains("\"settings.theme\": \"Dark\"", dump.ReadToEnd());
        }

        // The target sits under the zip just written, a file that cannot also be a directory, so
        // the export fails; the result is expected to carry the localized Err_Diag_ExportFailed
        // text.
        var failed = await useCase.ExecuteAsync(Path.Combine(zipPath, "inside-a-file.zip"));
        Assert.Equal(UIStrings.Get("Err_Diag_ExportFailed"), failed.Error.UserMessage);
    }

    /// <summary>Off Windows the Updates card shows the version and the unsupported state; How-to shows the current shortcuts and closes.</summary>
    [Fact]
    public void Updates_card_and_how_to_window_show_their_state()
    {
        var host = new DesktopTestHost();
        TestApp.Run(() =>
        {
            var settings = host.Get<SettingsWindow>();
            ((SettingsWindowViewModel)settings.DataContext!).SelectSectionCommand.Execute(SettingsSection.General);
            settings.Show();
            var texts = Texts(settings);
            // The version line is matched by its prefix: AppVersion.Semantic filled into the
            // localized template.
            Assert.Contains(texts, t => t.StartsWith(string.Format(UIStrings.Get("Settings_Update_Version"), AppVersion.Semantic)));
            Assert.Contains(UIStrings.Get("Settings_Update_Unsupported"), texts);
            // No visible button may carry the check-for-updates text while updates are reported as
            // unsupported.
            Assert.DoesNotContain(UIStrings.Get("Settings_Update_Check"), settings.GetVisualDescendants().OfType<Button>()
                .Where(b => b.IsEffectivelyVisible).Select(b => b.Content as string));
            settings.Close();

            var info = host.Get<InformationWindow>();
            info.Show();
            var shortcuts = host.Get<ShortcutsSettingsViewModel>();
            // The information window is expected to show the translation hotkey, then the screen
            // capture hotkey, as the shortcuts view model holds them.
            Assert.Equal([shortcuts.TranslationHotkey, shortcuts.ScreenCaptureHotkey],
                info.GetVisualDescendants().OfType<HotkeyCapsStrip>().Select(s => s.Combo));
            Assert.Contains(UIStrings.Get("Info_Capture_Title"), Texts(info));
            ((InformationWindowViewModel)info.DataContext!).CloseCommand.Execute(null);
            // Closing goes through the view model's command, and the window is expected to end up
            // hidden.
            Assert.False(info.IsVisible);
        });
    }
}
