/*
 * Declares async dialogs: message and confirmation prompts that return a bool, a notice for a
 * missing language pack that carries a settings URI, and a file-translation options dialog.
 */
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface IDialogService
{
    Task<bool> ShowMessageAsync(string title, string message);
    Task ShowLanguagePackMissingAsync(string featureName, string message, string settingsUri);
    Task<bool> ShowConfirmationAsync(string title, string message);
    /// <summary>
    /// Returns a source and target language pair, or null. Besides the languages, it receives the
    /// file names and the general settings view model.
    /// </summary>
    Task<(Language Source, Language Target)?> ShowFileTranslationOptionsAsync(
        IReadOnlyList<Language> availableLanguages,
        Language initialSource,
        Language initialTarget,
        IReadOnlyList<string> fileNames,
        GeneralSettingsViewModel generalSettings,
        CancellationToken ct = default);
}
