/*
 * Translates a request's text and returns a Result. Blank input is rejected, and the text is
 * limited by the current entitlement. The text is then served from the cache or the provider, and
 * new results are saved to history. Provider errors are mapped by type: cancellation becomes
 * user-facing, HTTP errors become retryable, and anything else becomes technical.
 */
using System.Net.Http;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Contracts.Translation;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.Translation;

public sealed class TranslateTextUseCase
{
    private readonly ITranslationProvider _provider;
    private readonly IHistoryRepository _history;
    private readonly TranslationCacheService _cache;
    private readonly SessionStateStore _sessionState;
    private readonly TextTranslationLimitsPolicyService _limitsPolicy;
    private readonly ILocalizationService _localization;
    private readonly ILogger<TranslateTextUseCase> _logger;

    public TranslateTextUseCase(
        ITranslationProvider provider,
        IHistoryRepository history,
        TranslationCacheService cache,
        SessionStateStore sessionState,
        TextTranslationLimitsPolicyService limitsPolicy,
        ILocalizationService localization,
        ILogger<TranslateTextUseCase> logger)
    {
        _provider = provider;
        _history = history;
        _cache = cache;
        _sessionState = sessionState;
        _limitsPolicy = limitsPolicy;
        _localization = localization;
        _logger = logger;
    }

    public async Task<Result<TranslationResult>> ExecuteAsync(TranslationRequest request, CancellationToken ct = default)
    {
        // Blank text is rejected before the limits policy or the provider is touched.
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            return Result<TranslationResult>.Fail(new OperationError(ErrorKind.UserFacing, "EMPTY_TEXT", _localization.Get("Err_Text_EmptyText")));
        }

        var limitEvaluation = _limitsPolicy.Evaluate(request.Text, _sessionState.CurrentEntitlement);
        // Replacing the text makes the cache key, the provider call and the history entry all use
        // the limited text. The debug log shows effective versus requested length.
        var effectiveRequest = request with { Text = limitEvaluation.EffectiveSourceText };

        _logger.LogDebug(
            "Translating {EffectiveCharCount}/{RequestedCharCount} chars from {From} to {To} for tier {Tier}.",
            effectiveRequest.Text.Length,
            request.Text.Length,
            request.Pair.Source.Code,
            request.Pair.Target.Code,
            limitEvaluation.Entitlement.Tier);

        // The provider kind is part of the key, so the same text translated by a different
        // provider kind is cached separately.
        var cacheKey = TranslationCacheService.BuildCacheKey(effectiveRequest, _provider.ProviderKind);
        // Only SdkApi providers are passed to the cache as local-model results.
        var isFromLocalModel = _provider.ProviderKind == CapabilityProviderKind.SdkApi;
        // The cache is checked before GetOrTranslateAsync runs. If the entry appears in between,
        // the result is still treated as new and saved to history.
        var isFromCache = _cache.IsCached(cacheKey);

        TranslationResult result;
        try
        {
            result = await _cache.GetOrTranslateAsync(
                cacheKey,
                isFromLocalModel,
                () => _provider.TranslateAsync(effectiveRequest, ct),
                ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is returned as a user-facing failure without logging.
            return Result<TranslationResult>.Fail(new OperationError(ErrorKind.UserFacing, "CANCELLED", _localization.Get("Err_Text_Cancelled")));
        }
        catch (HttpRequestException httpEx)
        {
            // Network failures are marked Retryable so callers can offer another attempt.
            _logger.LogWarning(httpEx, "Translation provider network error.");
            return Result<TranslationResult>.Fail(new OperationError(ErrorKind.Retryable, "PROVIDER_NETWORK_ERROR", _localization.Get("Err_Text_Network"), httpEx.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Translation provider unexpected error {From}->{To}: {ProviderError}", effectiveRequest.Pair.Source.Code, effectiveRequest.Pair.Target.Code, ex.Message);
            return Result<TranslationResult>.Fail(new OperationError(ErrorKind.Technical, "PROVIDER_ERROR", _localization.Get("Err_Text_Unexpected"), ex.Message));
        }

        // Only fresh results are saved, so repeating a cached translation adds no duplicate
        // history entry.
        if (!isFromCache)
        {
            try
            {
                var historyEntry = TranslationHistoryEntry.Create(effectiveRequest, result);
                // A failed save is logged as a warning and swallowed, so the translation still
                // returns Ok.
                await _history.SaveAsync(historyEntry, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save translation history entry.");
            }
            _logger.LogInformation("Translated {CharCount} chars via {ProviderKind} in {Duration}ms.", effectiveRequest.Text.Length, result.UsedProviderKind, result.Duration.TotalMilliseconds);
        }
        else
        {
            _logger.LogDebug("Cache hit for {CharCount} chars {From}→{To}.", effectiveRequest.Text.Length, effectiveRequest.Pair.Source.Code, effectiveRequest.Pair.Target.Code);
        }

        return Result<TranslationResult>.Ok(result);
    }
}

/// <summary>
/// Records a completed translation for the history repository. Create assigns a new random Id and
/// stamps CompletedAt in UTC at the moment the entry is built, which is after the translation
/// finishes.
/// </summary>
public record TranslationHistoryEntry(
    Guid Id,
    TranslationRequest Request,
    TranslationResult Result,
    DateTimeOffset CompletedAt)
{
    public static TranslationHistoryEntry Create(TranslationRequest request, TranslationResult result)
        => new(Guid.NewGuid(), request, result, DateTimeOffset.UtcNow);
}
