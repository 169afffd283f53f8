/*
 * Self-update contract: reports the running version, checks for an update, downloads it with
 * integer progress, then applies it by restarting now or on exit; UpdateCheckResult holds the
 * check's outcome.
 */
namespace Cylania.Translator.Application.Contracts.Lifecycle;

public interface IAppUpdateService
{
    string CurrentVersion { get; }

    string? CurrentBuild { get; }

    bool IsUpdateSupported { get; }

    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);

    Task<bool> DownloadUpdateAsync(IProgress<int>? progress = null, CancellationToken ct = default);

    void RestartToApplyUpdate();

    void ApplyUpdateOnExit();
}

public enum UpdateCheckResult
{
    UpToDate,
    UpdateAvailable,
    Unsupported,
    Error
}
