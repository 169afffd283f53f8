using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.FileTranslation;

/// <summary>
/// Output-path planning/conflict policy plus history CRUD for the "Translate
/// file" flow. No UI, no clipboard.
/// </summary>
public sealed class FileTranslationWorkflow
{
    private readonly IFileTranslationHistoryRepository _history;
    private readonly IFileSystemService _fileSystem;
    private readonly ILogger<FileTranslationWorkflow> _logger;
    /// <summary>
    /// Case-insensitive, so paths that differ only in letter case count as one reservation.
    /// Reservations live only in this instance's memory.
    /// </summary>
    private readonly HashSet<string> _reservedOutputPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _reservationLock = new();

    public FileTranslationWorkflow(
        IFileTranslationHistoryRepository history,
        IFileSystemService fileSystem,
        ILogger<FileTranslationWorkflow> logger)
    {
        _history = history;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public string DefaultDownloadsFolder => _fileSystem.DownloadsDirectory;

    /// <summary>
    /// Claims <paramref name="path"/> so concurrent (and subsequent) jobs never pick it
    /// again until it is released. Returns false when the path is already reserved.
    /// </summary>
    public bool TryReserveOutputPath(string path)
    {
        lock (_reservationLock)
        {
            return _reservedOutputPaths.Add(path);
        }
    }

    public void ReleaseOutputPath(string path)
    {
        // Null or empty paths are ignored rather than passed to the set.
        if (string.IsNullOrEmpty(path))
            return;
        lock (_reservationLock)
        {
            _reservedOutputPaths.Remove(path);
        }
    }

    /// <summary>
    /// Taken means reserved by an in-flight job or already present on disk; the disk check runs
    /// outside the lock.
    /// </summary>
    private bool IsOutputPathTaken(string path)
    {
        lock (_reservationLock)
        {
            if (_reservedOutputPaths.Contains(path))
                return true;
        }
        return _fileSystem.FileExists(path);
    }

    /// <summary>
    /// Decides where the translated output is written, following the settings.
    /// <see cref="SavePathPolicy.AskEveryTime"/> hands back a unique temp file with a
    /// suggested "name (lang).ext" so the caller's save dialog defaults to it — the
    /// temp file is then committed/discarded once the user has chosen.
    /// </summary>
    public FileSavePlan PlanOutput(string sourceFilePath, string targetLanguageCode, SavePathPolicy policy, string? specifiedFolder)
    {
        var baseName = Path.GetFileNameWithoutExtension(sourceFilePath);
        var ext = Path.GetExtension(sourceFilePath);
        // Only the primary subtag is kept: "pt_BR" and "PT-br" both give "pt".
        var lang = targetLanguageCode.Split(['_', '-'])[0].ToLowerInvariant();

        FileSavePlan plan;
        switch (policy)
        {
            case SavePathPolicy.AskEveryTime:
                // The GUID name cannot clash with another job, so no uniqueness check is needed;
                // the suggested name reads like "report (de).pdf".
                plan = new FileSavePlan(
                    Path.Combine(_fileSystem.TempDirectory, $"lx_{Guid.NewGuid():N}{ext}"),
                    SuggestedSaveFileName: $"{baseName} ({lang}){ext}");
                break;
            case SavePathPolicy.SourceFolder:
                // GetDirectoryName returns null for a root path, hence the "." fallback.
                plan = PlanInFolder(Path.GetDirectoryName(sourceFilePath) ?? ".", baseName, lang, ext);
                break;
            case SavePathPolicy.SpecifiedFolder:
                // A blank or missing folder setting falls back to Downloads.
                plan = PlanInFolder(string.IsNullOrWhiteSpace(specifiedFolder) ? DefaultDownloadsFolder : specifiedFolder!, baseName, lang, ext);
                break;
            default:
                plan = new FileSavePlan(Path.Combine(_fileSystem.TempDirectory, $"lx_{Guid.NewGuid():N}{ext}"), null);
                break;
        }

        // The planned path is consumed later without another uniqueness check,
        // so it must be claimed now to stay immune to concurrent jobs.
        TryReserveOutputPath(plan.OutputPath);
        // For folder plans PlanInFolder has already claimed the path, so the second claim returns
        // false and that result is ignored.
        return plan;
    }

    private FileSavePlan PlanInFolder(string dir, string baseName, string langTag, string ext)
    {
        lock (_reservationLock)
        {
            // BuildUniqueFileName takes the same lock again through IsOutputPathTaken; Monitor
            // locks are reentrant, so this does not deadlock.
            var fileName = BuildUniqueFileName(dir, baseName, langTag, ext);
            var path = Path.Combine(dir, fileName);
            // Claim the path inside the same lock so other in-flight jobs can't pick it.
            _reservedOutputPaths.Add(path);
            return new FileSavePlan(path, SuggestedSaveFileName: null);
        }
    }

    /// <summary>
    /// Example: with "report (de).pdf" present, returns "report (de 2).pdf", then "report (de
    /// 3).pdf". Loops until a free name turns up.
    /// </summary>
    public string BuildUniqueFileName(string dir, string baseName, string langTag, string ext)
    {
        var candidate = $"{baseName} ({langTag}){ext}";
        if (!IsOutputPathTaken(Path.Combine(dir, candidate)))
            return candidate;

        // Number real collisions only — a translation never overwrites an
        // existing file. Candidate #2 is the first collision case, #3 the next, and so on.
        var n = 2;
        while (true)
        {
            candidate = $"{baseName} ({langTag} {n}){ext}";
            if (!IsOutputPathTaken(Path.Combine(dir, candidate)))
                return candidate;
            n++;
        }
    }

    public async Task<Result<string>> CommitSavedFileAsync(string tempPath, string finalPath)
    {
        try
        {
            // Replaces any file already at finalPath; on failure the temp file is removed so
            // nothing is left behind.
            await _fileSystem.MoveFileAsync(tempPath, finalPath, overwrite: true).ConfigureAwait(false);
            return Result<string>.Ok(finalPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to move translated file to '{FinalPath}'.", finalPath);
            DiscardTempFile(tempPath);
            return Result<string>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "SAVE_FAILED",
                $"Could not save file: {ex.Message}"));
        }
    }

    /// <summary>
    /// Removes a temp output that was rendered but never committed (e.g. the user
    /// cancelled the save dialog). Failure is non-fatal, so it is only logged at debug level.
    /// </summary>
    public void DiscardTempFile(string path)
    {
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            _fileSystem.DeleteFile(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete temp translation output '{Path}'.", path);
        }
    }

    /// <summary>
    /// Empty paths return false without touching the file system.
    /// </summary>
    public bool FileExists(string path) => !string.IsNullOrEmpty(path) && _fileSystem.FileExists(path);

    public async Task RecordCompletionAsync(FileTranslationHistoryEntry entry, CancellationToken ct = default)
    {
        try
        {
            // History is secondary: a failed save is logged and never thrown, so the translation
            // itself still counts as done.
            await _history.SaveAsync(entry, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save file-translation history entry {Id}.", entry.Id);
        }
    }

    /// <summary>
    /// Asks the repository for the 30 most recent entries.
    /// </summary>
    public Task<IReadOnlyList<FileTranslationHistoryEntry>> GetRecentHistoryAsync(CancellationToken ct = default) =>
        _history.GetRecentAsync(30, ct);

    public async Task DeleteHistoryEntryAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            await _history.DeleteAsync(id, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete file-translation history entry {Id}.", id);
        }
    }
}

/// <summary>Where a translated file would be written; <see cref="SuggestedSaveFileName"/> is non-null for AskEveryTime.</summary>
public sealed record FileSavePlan(string OutputPath, string? SuggestedSaveFileName);
