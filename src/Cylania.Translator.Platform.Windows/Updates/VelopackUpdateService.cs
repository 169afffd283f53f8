/*
 * Checks a Velopack feed for newer releases, downloads them, verifies them, and applies them on
 * restart or on exit. Self-update runs only when the configured feed URL passes ValidateFeedUrl
 * and the process is a Velopack install. CheckForUpdatesAsync caches the update it finds.
 * DownloadUpdateAsync reuses that cached update (or checks again), downloads it, and keeps the
 * UpdateManager and update only after VerifyDownloadedPackage accepts the package; until then, the
 * two apply methods do nothing. Verification extracts the executable with the running process's
 * file name from the package and checks its Authenticode signature against the configured subject.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Lifecycle;
using Velopack;
using Velopack.Locators;

namespace Cylania.Translator.Platform.Windows.Updates;

[ExcludeFromCodeCoverage]
internal sealed class VelopackUpdateService : IAppUpdateService
{
    private readonly string? _baseUrl;
    private readonly string? _expectedSignatureSubject;
    private readonly ILogger<VelopackUpdateService> _logger;
    /// <summary>
    /// This is overwritten by every successful check, including with null when the app is up to
    /// date. A null value makes DownloadUpdateAsync query the feed again.
    /// </summary>
    private UpdateInfo? _cachedUpdate;
    /// <summary>
    /// Set together with _downloadedUpdate, and only after a verified download. Both must be
    /// non-null for RestartToApplyUpdate or ApplyUpdateOnExit to act.
    /// </summary>
    private UpdateManager? _downloadManager;
    private UpdateInfo? _downloadedUpdate;
    // Resolved lazily on first use: VelopackLocator throws during normal (non-installed) startup.
    private readonly Lazy<bool> _isVelopackInstall = new(() =>
    {
        // Any exception from the locator counts as "not installed", which turns self-update off
        // instead of failing.
        try { return VelopackLocator.IsCurrentSet && VelopackLocator.Current.CurrentlyInstalledVersion is not null; }
        catch { return false; }
    });

    public VelopackUpdateService(IOptions<AppUpdateOptions> opts, ILogger<VelopackUpdateService> logger)
    {
        _logger = logger;
        // A null result here makes every check and download return early, so updating is switched
        // off for the life of this instance.
        _baseUrl = ValidateFeedUrl(opts.Value.BaseUrl);
        _expectedSignatureSubject = string.IsNullOrWhiteSpace(opts.Value.ExpectedSignatureSubject)
            ? null
            : opts.Value.ExpectedSignatureSubject.Trim();
    }

    /// <summary>The update feed must be HTTPS so an on-path attacker cannot serve a tampered
    /// RELEASES file or installer. Plain-HTTP (or unparseable) feed URLs disable self-update.
    /// Loopback URLs are still allowed so local QA against a self-hosted feed keeps working.</summary>
    private string? ValidateFeedUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // An https feed passes. An http feed passes only when its host is loopback, such as
        // localhost. A remote http feed or a relative or unparseable string is logged and
        // rejected.
        if (Uri.TryCreate(url, UriKind.Absolute, out var feed)
            && (feed.Scheme == Uri.UriSchemeHttps || feed.IsLoopback))
            return url;

        _logger.LogError(
            "Update feed URL '{Url}' is not HTTPS — self-update is disabled. Serve the Velopack feed over HTTPS (or use a loopback URL for local QA).",
            url);
        return null;
    }

    public string CurrentVersion => AppVersion.Semantic;
    public string? CurrentBuild => AppVersion.Build;
    public bool IsUpdateSupported => _baseUrl is not null && _isVelopackInstall.Value;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        if (_baseUrl == null || !_isVelopackInstall.Value)
            return UpdateCheckResult.Unsupported;

        try
        {
            var mgr = new UpdateManager(_baseUrl);
            // WaitAsync only stops this method from waiting when ct is cancelled. The check itself
            // receives no token.
            var update = await mgr.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);

            _cachedUpdate = update;

            return update == null ? UpdateCheckResult.UpToDate : UpdateCheckResult.UpdateAvailable;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being reported as
            // UpdateCheckResult.Error.
            throw; // let caller handle cancellation
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
            return UpdateCheckResult.Error;
        }
    }

    public async Task<bool> DownloadUpdateAsync(IProgress<int>? progress = null, CancellationToken ct = default)
    {
        if (_baseUrl == null) return false;

        try
        {
            var mgr = new UpdateManager(_baseUrl);
            var update = _cachedUpdate ?? await mgr.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);

            if (update == null) return false;

            // Velopack's progress callback is forwarded to the caller's IProgress only when one
            // was supplied; otherwise, null is passed.
            await mgr.DownloadUpdatesAsync(update, progress == null ? null : p => progress.Report(p), ct).ConfigureAwait(false);

            // Only stage the package for restart once its Authenticode signature checks out
            // against the expected publisher; otherwise the downloaded files are discarded.
            if (!VerifyDownloadedPackage(mgr, update))
                return false;

            // The manager instance that downloaded the package is kept, so the apply methods use
            // the same one.
            _downloadManager = mgr;
            _downloadedUpdate = update;

            return true;
        }
        catch (OperationCanceledException)
        {
            throw; // let caller handle cancellation
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download update");
            return false;
        }
    }

    /// <summary>Verifies the downloaded full package against the expected Authenticode publisher
    /// before it can be staged. Returns <c>false</c> (and discards the package) when verification
    /// is configured but fails or cannot be performed. When no expected subject is configured,
    /// verification is skipped with a loud warning (development convenience).</summary>
    private bool VerifyDownloadedPackage(UpdateManager mgr, UpdateInfo update)
    {
        if (_expectedSignatureSubject == null)
        {
            _logger.LogWarning(
                "Update signature verification is disabled (Updates:ExpectedSignatureSubject is empty); staging update {Version} without an Authenticode check.",
                update.TargetFullRelease.Version);
            return true;
        }

        // The package entry is matched against the running executable's file name. The fixed name
        // is used only when ProcessPath yields no file name.
        var mainExeName = Path.GetFileName(Environment.ProcessPath) ?? "Cylania.Translator.Desktop.Host.exe";
        string? nupkgPath = null;
        try
        {
            if (!VelopackLocator.IsCurrentSet)
            {
                _logger.LogError("Velopack locator is not initialised; cannot locate the downloaded package to verify it.");
                return false;
            }

            var packagesDir = VelopackLocator.Current.PackagesDir;
            if (packagesDir == null)
            {
                _logger.LogError("Velopack packages directory is unknown; cannot verify the downloaded package.");
                return false;
            }

            // The expected package location is the Velopack packages directory combined with the
            // target release's file name.
            nupkgPath = Path.Combine(packagesDir, update.TargetFullRelease.FileName);
            if (!File.Exists(nupkgPath))
            {
                _logger.LogError("Downloaded update package not found at '{Path}'; refusing to stage it.", nupkgPath);
                return false;
            }

            // A .nupkg is a zip: extract the main executable to a temp file and check its signature.
            var tempExe = Path.Combine(Path.GetTempPath(), $"lx_update_verify_{Guid.NewGuid():N}.exe");
            try
            {
                using (var zip = ZipFile.OpenRead(nupkgPath))
                {
                    // Matching uses the file name alone, at any folder depth and ignoring case.
                    // The first matching entry is used.
                    var entry = zip.Entries.FirstOrDefault(e =>
                        string.Equals(Path.GetFileName(e.FullName), mainExeName, StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        _logger.LogError("Downloaded update package does not contain '{Exe}'; refusing to stage it.", mainExeName);
                        DiscardPackage(nupkgPath);
                        return false;
                    }

                    entry.ExtractToFile(tempExe, overwrite: true);
                }

                // A failing signature also deletes the package, so a later apply cannot pick it
                // up.
                if (!AuthenticodeVerifier.IsSignatureValid(tempExe, _expectedSignatureSubject, _logger))
                {
                    _logger.LogError("Update {Version} failed Authenticode verification and was discarded.", update.TargetFullRelease.Version);
                    DiscardPackage(nupkgPath);
                    return false;
                }

                _logger.LogInformation(
                    "Update {Version} passed Authenticode verification ({Exe} signed by expected publisher).",
                    update.TargetFullRelease.Version, mainExeName);
                return true;
            }
            finally
            {
                // The extracted copy is deleted on every exit path from the try. A failed delete
                // is only logged and does not change the result.
                try { File.Delete(tempExe); } catch (Exception ex) { _logger.LogDebug(ex, "Could not delete temp file '{Path}'.", tempExe); }
            }
        }
        catch (Exception ex)
        {
            // Any exception during lookup, extraction or signature checking counts as a failure.
            // The package is deleted if its path was already known; a null path leaves nothing to
            // delete.
            _logger.LogError(ex, "Could not verify the downloaded update package '{Path}'; refusing to stage it.", nupkgPath);
            DiscardPackage(nupkgPath);
            return false;
        }
    }

    /// <summary>Deletes a downloaded package that failed verification so it is never applied.</summary>
    private void DiscardPackage(string? packagePath)
    {
        if (packagePath is null) return;
        try { File.Delete(packagePath); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete rejected update package '{Path}'.", packagePath); }
    }

    public void RestartToApplyUpdate()
    {
        // This is a no-op unless a download in this instance passed verification.
        if (_downloadManager == null || _downloadedUpdate == null) return;
        _downloadManager.ApplyUpdatesAndRestart(_downloadedUpdate.TargetFullRelease);
    }

    public void ApplyUpdateOnExit()
    {
        if (_downloadManager == null || _downloadedUpdate == null) return;
        // Unlike RestartToApplyUpdate, the update is applied only after this process exits.
        _downloadManager.WaitExitThenApplyUpdates(_downloadedUpdate.TargetFullRelease);
    }
}
