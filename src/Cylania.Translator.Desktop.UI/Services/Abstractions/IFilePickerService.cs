/*
 * Declares cancellable pickers for one or several source files, a save path and a folder.
 */
namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface IFilePickerService
{
    /// <summary>
    /// The format list may be null. A single-file pick returns a nullable path, while a multi-file
    /// pick returns a non-null list.
    /// </summary>
    Task<string?> PickSourceFileAsync(IReadOnlyList<string>? supportedFormats, CancellationToken ct = default);
    Task<IReadOnlyList<string>> PickSourceFilesAsync(IReadOnlyList<string>? supportedFormats, CancellationToken ct = default);
    Task<string?> PickSavePathAsync(string suggestedFileName, CancellationToken ct = default);
    Task<string?> PickFolderAsync(CancellationToken ct = default);
}
