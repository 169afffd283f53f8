/*
 * Fills the model folder from the Models folder shipped beside the app, but only when the delivery
 * profile says models are bundled. Each subfolder that is named as a pair and holds a complete
 * version folder is copied into a staging folder inside the model folder. The staging folder is
 * then moved onto the target in one step. Targets that are already complete are left alone, and
 * incomplete ones are deleted and replaced. The result tells whether any pair was copied.
 */
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Contracts.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Models;

/// <summary>
/// For a profile with bundled models, copies the pair folders shipped in <c>Models/</c> beside the app into the
/// model folder, skipping pairs already installed.
/// </summary>
internal sealed class BundledModelSeeder : IBundledModelSeeder
{
    private static readonly string BundledModelsPath = Path.Combine(AppContext.BaseDirectory, "Models");

    private readonly IDeliveryProfile _profile;
    private readonly string _basePath;
    private readonly ILogger<BundledModelSeeder> _logger;

    public BundledModelSeeder(
        IDeliveryProfile profile,
        IOptions<OfflineModelStorageOptions> storage,
        ILogger<BundledModelSeeder> logger)
    {
        _profile = profile;
        _basePath = storage.Value.BasePath;
        _logger = logger;
    }

    public Task<bool> SeedAsync(CancellationToken ct = default)
    {
        // Returns false without starting any work when the profile is not bundled or nothing is
        // shipped.
        if (_profile.ModelSource != ModelSource.Bundled || !Directory.Exists(BundledModelsPath))
            return Task.FromResult(false);

        return Task.Run(() =>
        {
            var seeded = false;
            foreach (var source in Directory.EnumerateDirectories(BundledModelsPath))
            {
                var target = Path.Combine(_basePath, Path.GetFileName(source));
                if (!OfflineModelLayout.TryParsePairName(Path.GetFileName(source), out _, out _)
                    || !OfflineModelLayout.IsPairDirectoryComplete(source)
                    || OfflineModelLayout.IsPairDirectoryComplete(target))
                    continue;

                // Cancellation is checked between pairs, so a pair whose copy has started is
                // finished.
                ct.ThrowIfCancellationRequested();
                // Copied aside first so an interrupted copy never looks like an installed pair.
                var staging = Path.Combine(_basePath, $".seed{Guid.NewGuid():N}");
                // The staging name contains no underscore or dash, so pair scans such as the
                // catalog's never treat it as a pair.
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var destination = Path.Combine(staging, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(file, destination);
                }
                // A partial target is deleted first, because Directory.Move fails when the
                // destination exists.
                if (Directory.Exists(target))
                    Directory.Delete(target, recursive: true);
                Directory.Move(staging, target);
                seeded = true;
                _logger.LogInformation("Seeded bundled model pair {Pair}.", Path.GetFileName(source));
            }
            return seeded;
        }, ct);
    }
}
