using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Licensing;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Application.Licensing;

/// <summary>
/// Validates a key / password pair by trying to translate a trivial sample with
/// one of the installed offline models. On failure the candidate on-device
/// license is rolled back so the stored state never ends up half-applied.
/// </summary>
public sealed class VerifyOfflineLicenseUseCase
{
    private const string SampleText = "Hello world";

    private readonly ILicenseService _licenseService;
    private readonly GetOfflineModelCatalogUseCase _catalogUseCase;
    private readonly TranslateTextUseCase _translateUseCase;
    private readonly TranslationCacheService _cache;
    private readonly ILocalizationService _localization;
    private readonly ILogger<VerifyOfflineLicenseUseCase> _logger;

    public VerifyOfflineLicenseUseCase(
        ILicenseService licenseService,
        GetOfflineModelCatalogUseCase catalogUseCase,
        TranslateTextUseCase translateUseCase,
        TranslationCacheService cache,
        ILocalizationService localization,
        ILogger<VerifyOfflineLicenseUseCase> logger)
    {
        _licenseService = licenseService;
        _catalogUseCase = catalogUseCase;
        _translateUseCase = translateUseCase;
        _cache = cache;
        _localization = localization;
        _logger = logger;
    }

    public async Task<Result<string>> ExecuteAsync(string key, string password, CancellationToken ct = default)
    {
        var catalogResult = await _catalogUseCase.ExecuteAsync(ct).ConfigureAwait(false);
        if (!catalogResult.IsSuccess)
        {
            return Result<string>.Fail(catalogResult.Error!);
        }

        // Without an installed model there is nothing to probe with, so fail before touching the
        // stored license.
        if (catalogResult.Value!.InstalledModelPairs.Count == 0)
        {
            return Result<string>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "NO_MODELS",
                _localization.Get("Err_License_NoModels")));
        }

        // From here the candidate license is stored and live until the rollback below.
        await _licenseService.SetLicenseAsync(key, password, ct).ConfigureAwait(false);
        // The probe must reach the engine under the new licence, not a result cached before it.
        _cache.Clear();

        // installedPairs[0] inside BuildTestPair cannot be out of range, because an empty catalog
        // returned earlier.
        var pair = BuildTestPair(catalogResult.Value.InstalledModelPairs);
        var probe = new TranslationRequest(SampleText, pair);
        var translation = await _translateUseCase.ExecuteAsync(probe, ct).ConfigureAwait(false);

        // Success needs real text; a blank translation counts as a failed verification.
        if (translation.IsSuccess && !string.IsNullOrWhiteSpace(translation.Value!.TranslatedText))
        {
            return Result<string>.Ok(translation.Value.TranslatedText);
        }

        // Caller cancelled (navigation away, etc.): don't report a wrong-key failure and
        // don't race the caller's own cleanup. We still shield the rollback so a half-applied
        // candidate key can't survive a ClearAsync that lost the cancellation race.
        ct.ThrowIfCancellationRequested();

        // CancellationToken.None keeps the rollback from being skipped if ct is cancelled after
        // the check above.
        await _licenseService.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        _logger.LogInformation("Offline license verification failed; rolled back the candidate key.");

        // A blank result carries no error of its own, so a generic verify failure is reported.
        return Result<string>.Fail(translation.Error
            ?? new OperationError(ErrorKind.UserFacing, "VERIFY_FAILED", _localization.Get("Err_License_VerifyFailed")));
    }

    /// <summary>
    /// Builds a probe pair from an installed offline model: a pair starting with "en"
    /// is preferred, falling back to the first installed pair.
    /// </summary>
    private static LanguagePair BuildTestPair(IReadOnlyList<string> installedPairs)
    {
        // An English-source pair is preferred as the probe direction for the English sample text.
        var candidate = installedPairs.FirstOrDefault(p =>
            p.StartsWith("en_", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("en-", StringComparison.OrdinalIgnoreCase))
            ?? installedPairs[0];

        // Example: "en_de" gives source "en" and target "de"; a pair with no separator, like "en",
        // uses that code for both sides.
        var sepIdx = candidate.IndexOfAny(['_', '-']);
        var source = (sepIdx > 0 ? candidate[..sepIdx] : candidate);
        var target = sepIdx > 0 && sepIdx < candidate.Length - 1
            ? candidate[(sepIdx + 1)..]
            : candidate;

        return new LanguagePair(
            new Language(source, source, source, true, false),
            new Language(target, target, target, true, false));
    }
}
