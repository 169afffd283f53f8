/*
 * Drives file translation through the desktop UI. Files are dropped on the main window with
 * simulated drag events, and the test checks the window's mode and error message. It then runs a
 * translation through a view model built with fixed answers for the options and save dialogs. It
 * also checks that a picker popup in the options window can be reopened after it was closed.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Tests.Application;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Desktop;

public class FileTranslationTests
{
    [Fact]
    public async Task Drops_on_the_main_window_refuse_oversized_and_unknown_files_and_ask_every_time_saves_where_the_user_picks()
    {
        var host = new DesktopTestHost();
        host.App.Account.Profile = ApplicationTestHost.Subscriber();
        await host.Get<SessionStateStore>().RefreshAsync();
        // The "1" parameter sets the file size limit, which the error message reports as 1 MB.
        host.Get<RemoteConfigStateStore>().Update(RemoteConfigSnapshot.Default with
        {
            Parameters = new Dictionary<string, string> { ["TranslationFileSizeLimit"] = "1" }
        });
        // Writes a given number of 'a' characters. These are ASCII, so the byte count matches.
        string File(string name, int bytes) { var p = Path.Combine(host.App.FileSystem.Root, name); System.IO.File.WriteAllText(p, new string('a', bytes)); return p; }
        // 2 << 20 is 2,097,152 bytes, twice the 1 MB limit. The 3-byte file has an extension the
        // app does not support.
        string[] dropped = [File("big.txt", 2 << 20), File("photo.xyz", 3)];
        var seen = new List<(MainWindowMode, string?)>();
        TestApp.Run(() =>
        {
            var window = host.Get<MainWindow>();
            window.Show();
            var main = (MainWindowViewModel)window.DataContext!;
            // The first drop carries both files and the second only the unsupported one. After
            // each drop, the mode and error are recorded.
            foreach (var paths in new[] { dropped, dropped[1..] })
            {
                var files = new DataTransfer();
                foreach (var path in paths)
                    files.Add(DataTransferItem.CreateFile(window.StorageProvider.TryGetFileFromPathAsync(path).GetAwaiter().GetResult()!));
                // A drag has to enter and move over the window before the drop is accepted.
                foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
                    window.DragDrop(new Point(20, 20), step, files, DragDropEffects.Copy, RawInputModifiers.None);
                seen.Add((main.Mode, main.FileTranslation.DropErrorMessage));
            }
            window.Close();
        });
        // The oversized file is named in the first message, and the drop switched the window to
        // File mode.
        Assert.Equal((MainWindowMode.File, "Too large to translate: big.txt. Files can be up to 1 MB."), seen[0]);
        Assert.StartsWith("photo.xyz is not a supported file type.", seen[1].Item2);

        var chosen = Path.Combine(host.App.FileSystem.Root, "chosen.txt");
        // Builds the view model directly, so the options dialog returns en to de and the save
        // dialog returns "chosen.txt".
        var files = ActivatorUtilities.CreateInstance<FileTranslationViewModel>(host.App.Services, new OptionsDialog("en", "de"), new SavePicker(chosen));
        // With AskEveryTime, the output is rendered under the temp directory, which must exist,
        // and is then moved to the picked path.
        host.Get<GeneralSettingsViewModel>().SavePathPolicy = SavePathPolicy.AskEveryTime;
        Directory.CreateDirectory(host.App.FileSystem.TempDirectory);
        files.AddDroppedFiles([File("letter.txt", 5)]);
        await WaitUntil(() => files.Jobs.Count == 1 && files.Jobs[0].IsCompleted);
        Assert.Equal((chosen, "aaaaa"), (files.Jobs[0].TranslatedFilePath, System.IO.File.ReadAllText(chosen)));

        // After the output is deleted and availability is refreshed, retranslating has to write
        // the file to the same chosen path again.
        System.IO.File.Delete(chosen);
        files.Jobs[0].RefreshFileAvailability();
        files.Jobs[0].RetranslateCommand.Execute(null);
        await WaitUntil(() => files.Jobs[0].IsCompleted && System.IO.File.Exists(chosen));
    }

    [Fact]
    public void The_options_window_pickers_reopen_after_a_light_dismiss() => TestApp.Run(() =>
    {
        Language en = new("en", "English", "English"), de = new("de", "German", "Deutsch");
        var options = new FileTranslationOptionsViewModel([en, de], en, de, ["a.txt"], new DesktopTestHost().Get<GeneralSettingsViewModel>());
        var window = new FileTranslationOptionsWindow { DataContext = options };
        window.Show();
        options.OpenSourcePickerCommand.Execute(null);
        // Closing the open popup directly stands in for a light dismiss.
        window.GetVisualDescendants().OfType<Popup>().First(p => p.IsOpen).IsOpen = false;
        options.OpenSourcePickerCommand.Execute(null);
        // The command must reopen the picker, which means its open flag was reset when the popup
        // closed.
        Assert.True(options.IsSourcePickerOpen);
        window.Close();
    });
}

/// <summary>The options window's answer: the pair the user picked.</summary>
internal sealed class OptionsDialog(string from, string to) : IDialogService
{
    public Task<bool> ShowMessageAsync(string title, string message) => Task.FromResult(true);
    public Task ShowLanguagePackMissingAsync(string featureName, string message, string settingsUri) => Task.CompletedTask;
    public Task<bool> ShowConfirmationAsync(string title, string message) => Task.FromResult(true);
    /// <summary>
    /// Each returned language uses its code as the code, the name and the native name.
    /// </summary>
    public Task<(Language Source, Language Target)?> ShowFileTranslationOptionsAsync(IReadOnlyList<Language> availableLanguages,
        Language initialSource, Language initialTarget, IReadOnlyList<string> fileNames, GeneralSettingsViewModel generalSettings, CancellationToken ct = default)
        => Task.FromResult<(Language, Language)?>((new Language(from, from, from), new Language(to, to, to)));
}

/// <summary>The save dialog's answer: one fixed path.</summary>
internal sealed class SavePicker(string path) : IFilePickerService
{
    public Task<string?> PickSourceFileAsync(IReadOnlyList<string>? supportedFormats, CancellationToken ct = default) => Task.FromResult<string?>(null);
    public Task<IReadOnlyList<string>> PickSourceFilesAsync(IReadOnlyList<string>? supportedFormats, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([]);
    /// <summary>
    /// Returns the fixed path whatever name is suggested.
    /// </summary>
    public Task<string?> PickSavePathAsync(string suggestedFileName, CancellationToken ct = default) => Task.FromResult<string?>(path);
    public Task<string?> PickFolderAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
