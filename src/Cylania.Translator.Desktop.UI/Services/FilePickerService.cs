/*
 * Wraps Avalonia's storage-provider pickers for choosing one source file, many source files, a
 * save location or a folder, and returns plain local paths. Each method first resolves a storage
 * provider from the active, visible or main window. When none is found, it logs a warning and
 * returns null or an empty list without showing UI. Picked items are converted with
 * TryGetLocalPath, and items without a local path are dropped or yield null. The open-file filters
 * are built from the supported formats by normalizing them into lower-case "*.ext" patterns.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Platform.Storage;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.Services;

/// <summary>
/// File and folder picker. Picks a path only and hands it back as a string,
/// so the application layer stays UI-agnostic.
/// </summary>
[ExcludeFromCodeCoverage]
internal sealed class FilePickerService : IFilePickerService
{
    private readonly ILogger<FilePickerService> _logger;

    public FilePickerService(ILogger<FilePickerService> logger)
    {
        _logger = logger;
    }

    public async Task<string?> PickSourceFileAsync(
        IReadOnlyList<string> supportedFormats,
        CancellationToken ct = default)
    {
        if (GetStorageProvider() is not { } provider)
        {
            _logger.LogWarning("StorageProvider not available; file picker skipped.");
            return null;
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UIStrings.Get("VM_FilePicker_ChooseFile"),
            AllowMultiple = false,
            FileTypeFilter = BuildSupportedDocumentTypes(supportedFormats)
        });

        // Cancelling yields an empty list and so null. The path is also null when the chosen item
        // has no local file-system path.
        var path = files.Count == 1 ? files[0].TryGetLocalPath() : null;
        _logger.LogDebug("Source file chosen: {Path}", path ?? "(none)");
        return path;
    }

    public async Task<IReadOnlyList<string>> PickSourceFilesAsync(
        IReadOnlyList<string> supportedFormats,
        CancellationToken ct = default)
    {
        if (GetStorageProvider() is not { } provider)
        {
            _logger.LogWarning("StorageProvider not available; file picker skipped.");
            return Array.Empty<string>();
        }

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UIStrings.Get("VM_FilePicker_ChooseFiles"),
            AllowMultiple = true,
            FileTypeFilter = BuildSupportedDocumentTypes(supportedFormats)
        });

        // Items without a local path are skipped, so the list can be shorter than the selection,
        // and it is empty on cancel.
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => p is not null)
            .Cast<string>()
            .ToList();
        _logger.LogDebug("Source files chosen: {Count}", paths.Count);
        return paths;
    }

    public async Task<string?> PickSavePathAsync(
        string suggestedFileName,
        CancellationToken ct = default)
    {
        if (GetStorageProvider() is not { } provider)
        {
            _logger.LogWarning("StorageProvider not available; save picker skipped.");
            return null;
        }

        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = UIStrings.Get("VM_FilePicker_SaveTranslated"),
            SuggestedFileName = suggestedFileName
        });

        // The picker returns null when cancelled, which propagates as a null path.
        var path = file?.TryGetLocalPath();
        _logger.LogDebug("Save path chosen: {Path}", path ?? "(none)");
        return path;
    }

    public async Task<string?> PickFolderAsync(
        CancellationToken ct = default)
    {
        if (GetStorageProvider() is not { } provider)
        {
            _logger.LogWarning("StorageProvider not available; folder picker skipped.");
            return null;
        }

        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = UIStrings.Get("VM_FilePicker_SelectFolder"),
            AllowMultiple = false
        });

        var path = folders.Count == 1 ? folders[0].TryGetLocalPath() : null;
        _logger.LogDebug("Folder chosen: {Path}", path ?? "(none)");
        return path;
    }

    private static IReadOnlyList<FilePickerFileType> BuildSupportedDocumentTypes(
        IReadOnlyList<string> supportedFormats)
    {
        // For ["PDF", ".docx", "pdf", " "], normalization gives ".pdf", ".docx", ".pdf" and an
        // empty string. The blank entry is removed, the duplicate collapses, and sorting leaves
        // [".docx", ".pdf"].
        var extensions = supportedFormats
            .Select(NormalizeExtension)
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ext => ext, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty or all-blank list falls back to the all-files type instead of a filter with no
        // patterns.
        if (extensions.Length == 0)
        {
            return [FilePickerFileTypes.All];
        }

        return
        [
            new FilePickerFileType(UIStrings.Get("VM_FilePicker_Documents"))
            {
                // Each extension already starts with a dot, so ".pdf" becomes the glob "*.pdf".
                Patterns = extensions.Select(ext => "*" + ext).ToArray()
            }
        ];
    }

    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        // Lower-cases the extension and adds a leading dot if missing, so "DOCX" and ".docx" both
        // become ".docx".
        return extension.StartsWith(".", StringComparison.Ordinal)
            ? extension.ToLowerInvariant()
            : "." + extension.ToLowerInvariant();
    }

    private static IStorageProvider? GetStorageProvider()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        // Tries the focused window first, then any visible one, then MainWindow;
        // window?.StorageProvider is null if none exists.
        var window = lifetime.Windows.FirstOrDefault(w => w.IsActive)
            ?? lifetime.Windows.FirstOrDefault(w => w.IsVisible)
            ?? lifetime.MainWindow;
        return window?.StorageProvider;
    }
}
