/*
 * Removes a language package. It first drops the native SDK's loaded models, then deletes every
 * pair folder to or from English for that language, in either naming form. File-system failures
 * surface as an InvalidOperationException that names the package.
 */
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.NativeSdk;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Models;

/// <summary>Deletes the pair folders of a language package (to and from English) after dropping the loaded models.</summary>
internal sealed class OfflineModelPackageRemover : IOfflineModelPackageRemover
{
    private readonly string _basePath;
    private readonly Lazy<INativeSdkTranslator> _client;
    private readonly ILogger<OfflineModelPackageRemover> _logger;

    public OfflineModelPackageRemover(
        IOptions<OfflineModelStorageOptions> storage,
        Lazy<INativeSdkTranslator> client,
        ILogger<OfflineModelPackageRemover> logger)
    {
        _basePath = storage.Value.BasePath;
        _client = client;
        _logger = logger;
    }

    public Task RemoveAsync(OfflineModelPackage package, CancellationToken ct = default)
    {
        // Cancellation is checked only once, before any change is made.
        ct.ThrowIfCancellationRequested();
        try
        {
            // Any failure creating or clearing the client is logged at debug level, and removal
            // continues.
            _client.Value.ClearModelCache();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Native SDK not loaded; no cached model to drop.");
        }

        try
        {
            // The folders are listed before any is deleted. Folders removed before a failure stay
            // removed.
            foreach (var dir in OfflineModelCatalogService.PairDirectories(_basePath, package.LanguageCode).ToList())
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException($"The model files of '{package.DisplayName}' could not be removed: {ex.Message}", ex);
        }

        _logger.LogInformation("Removed offline model package {PackageId}.", package.Id);
        return Task.CompletedTask;
    }
}
