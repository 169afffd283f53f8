/*
 * Installs one catalog package. It streams the archive to a uniquely named temp file, reporting
 * download progress scaled to 0–90. It then hands the file to the archive importer and writes the
 * package version into each pair folder the importer returns. The temp file is deleted in every
 * outcome.
 */
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.Storage;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Models;

/// <summary>
/// Downloads <c>{ModelDownloadBaseUrl}{DownloadRelativePath}</c> (0–90 %), then extracts it into the model folder
/// through the archive importer and records the package version beside each pair it installed.
/// </summary>
internal sealed class OfflineModelPackageInstaller : IOfflineModelPackageInstaller
{
    internal const string VersionFileName = "version.txt";
    private const int DownloadShare = 90;

    private readonly HttpClient _http;
    private readonly IOfflineModelArchiveImporter _importer;
    private readonly string _basePath;

    public OfflineModelPackageInstaller(
        HttpClient http,
        IOfflineModelArchiveImporter importer,
        IOptions<OfflineModelStorageOptions> storage)
    {
        _http = http;
        _importer = importer;
        _basePath = storage.Value.BasePath;
    }

    public async Task InstallAsync(OfflineModelPackage package, IProgress<BackgroundJobProgress>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppDataPaths.TempRoot);
        // The .zip name matters, because an importer that picks the format by extension, such as
        // OfflineModelArchiveImporter, reads the file as a zip.
        var archivePath = Path.Combine(AppDataPaths.TempRoot, $"model-{package.Id}-{Guid.NewGuid():N}.zip");
        try
        {
            // Leading slashes are trimmed so the path resolves under the client's base address
            // instead of replacing its path. Completing on headers only lets the body stream
            // without being buffered first.
            using (var response = await _http.GetAsync(package.DownloadRelativePath.TrimStart('/'), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // When the server sends no Content-Length, the catalog's download size is used as
                // the total.
                var total = response.Content.Headers.ContentLength ?? package.DownloadSizeBytes;
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var target = File.Create(archivePath);
                var buffer = new byte[81920];
                long copied = 0;
                var reported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    copied += read;
                    // For example, 45 MB copied of 100 MB gives 45*90/100 = 40. With no known size
                    // the value stays 0.
                    var percent = total > 0 ? (int)Math.Min(DownloadShare, copied * DownloadShare / total) : 0;
                    // Reports only when the whole percent changes, so each value is sent once.
                    if (percent != reported)
                        progress?.Report(new BackgroundJobProgress(reported = percent));
                }
            }

            // No progress is passed to the importer, so reports stop at 90 until the job ends.
            var pairs = await _importer.ImportAsync(archivePath, null, ct).ConfigureAwait(false);
            foreach (var pair in pairs)
                await File.WriteAllTextAsync(Path.Combine(_basePath, pair, VersionFileName), package.Version, ct).ConfigureAwait(false);
        }
        finally
        {
            File.Delete(archivePath);
        }
    }
}
