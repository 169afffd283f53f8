/*
 * Imports model pairs from a local archive in three steps. It extracts everything into a fresh
 * staging folder under the model folder. It keeps only top-level folders that parse as pairs and
 * hold a complete version folder. It then moves each one onto its target. Loaded native models are
 * dropped before any folder is replaced. Progress is reported as 0, 80 and 100. The staging folder
 * is removed whether the import succeeds or fails, taking any skipped folders with it.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.NativeSdk;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Models;

/// <summary>
/// Installs the <c>&lt;from&gt;_&lt;to&gt;/1/…</c> folders of a .zip (or .tar, .tar.gz/.tgz) archive into the
/// model folder, replacing pairs already there, and returns their folder names.
/// </summary>
internal sealed class OfflineModelArchiveImporter : IOfflineModelArchiveImporter
{
    private readonly string _basePath;
    private readonly Lazy<INativeSdkTranslator> _client;
    private readonly ILogger<OfflineModelArchiveImporter> _logger;

    public OfflineModelArchiveImporter(
        IOptions<OfflineModelStorageOptions> storage,
        Lazy<INativeSdkTranslator> client,
        ILogger<OfflineModelArchiveImporter> logger)
    {
        _basePath = storage.Value.BasePath;
        _client = client;
        _logger = logger;
    }

    public async Task<IReadOnlyList<string>> ImportAsync(string archivePath, IProgress<int>? progress, CancellationToken ct = default)
    {
        if (!File.Exists(archivePath))
            throw new FileNotFoundException("Model archive not found.", archivePath);

        // Staged inside the model folder so the pairs move in place; the name parses as no pair.
        var staging = Path.Combine(_basePath, $".import{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            progress?.Report(0);
            await ExtractAsync(archivePath, staging, ct).ConfigureAwait(false);
            progress?.Report(80);

            // Only the top level of the archive is searched, so a pair nested inside another
            // folder is not found.
            var pairs = Directory.EnumerateDirectories(staging)
                .Where(dir => OfflineModelLayout.TryParsePairName(Path.GetFileName(dir), out _, out _)
                    && OfflineModelLayout.IsPairDirectoryComplete(dir))
                .ToList();
            // An archive with nothing usable throws before anything is moved, leaving the
            // installed models untouched.
            if (pairs.Count == 0)
                throw new InvalidDataException($"'{Path.GetFileName(archivePath)}' holds no model folder laid out as <from>_<to>/1/.");

            ct.ThrowIfCancellationRequested();
            try
            {
                // Creating the client or clearing its cache may throw. Either failure is logged at
                // debug level and the import goes on.
                _client.Value.ClearModelCache();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Native SDK not loaded; no cached model to drop.");
            }
            foreach (var pair in pairs)
            {
                var target = Path.Combine(_basePath, Path.GetFileName(pair));
                // A pair that is already installed is replaced whole, not merged.
                if (Directory.Exists(target))
                    Directory.Delete(target, recursive: true);
                Directory.Move(pair, target);
            }

            progress?.Report(100);
            _logger.LogInformation("Imported {Count} model pair(s) from '{Archive}'.", pairs.Count, archivePath);
            // Returns the folder names, such as ["en_fr", "fr_en"], which the installer uses to
            // place its version files.
            return pairs.Select(pair => Path.GetFileName(pair)).ToList();
        }
        finally
        {
            Directory.Delete(staging, recursive: true);
        }
    }

    private static async Task ExtractAsync(string archivePath, string destination, CancellationToken ct)
    {
        // The extension picks the format. A .zip name is read as zip and a .tar name as plain tar.
        // Any other name is read as gzip-compressed tar, as with .tar.gz or .tgz.
        if (archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            await ZipFile.ExtractToDirectoryAsync(archivePath, destination, ct).ConfigureAwait(false);
            return;
        }

        await using var file = File.OpenRead(archivePath);
        await using Stream tar = archivePath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)
            ? file
            : new GZipStream(file, CompressionMode.Decompress);
        await TarFile.ExtractToDirectoryAsync(tar, destination, overwriteFiles: false, ct).ConfigureAwait(false);
    }
}
