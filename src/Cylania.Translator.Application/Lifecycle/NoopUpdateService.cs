using Cylania.Translator.Application.Contracts.Lifecycle;

namespace Cylania.Translator.Application.Lifecycle;

/// <summary>
/// Default implementation used where in-app updates are not supported.
/// </summary>
public sealed class NoopUpdateService : IAppUpdateService
{
    public string CurrentVersion => AppVersion.Semantic;

    /// <summary>
    /// Null when the entry assembly carries no file version with a revision above zero.
    /// </summary>
    public string? CurrentBuild => AppVersion.Build;

    /// <summary>
    /// Always false; checks always report up to date and downloads return false, so nothing is ever
    /// staged for the two methods below.
    /// </summary>
    public bool IsUpdateSupported => false;

    public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
        => Task.FromResult(UpdateCheckResult.UpToDate);

    public Task<bool> DownloadUpdateAsync(IProgress<int>? progress = null, CancellationToken ct = default)
        => Task.FromResult(false);

    public void RestartToApplyUpdate()
    {
        // No-op; nothing to restart.
    }

    public void ApplyUpdateOnExit()
    {
        // No-op; nothing is staged.
    }
}
