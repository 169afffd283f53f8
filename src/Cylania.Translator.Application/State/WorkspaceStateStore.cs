/*
 * Holds the workspace's active language pair and translation provider, raises events when either
 * changes, and saves each new pair under keys scoped to the provider active at that moment.
 * ResolveCurrentPairAsync fits the pair to a provider's language list. Its first call starts from
 * the pair saved in the last session, and later calls start from the pair captured by
 * BeginProviderSwitch or from the current pair. Each side is matched by code, then primary code,
 * then name, and gaps are filled from saved values and then from English and Russian defaults.
 * Recent picker languages are stored separately as one comma-joined value, and storage failures
 * are logged rather than thrown.
 */
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.State;

public sealed class WorkspaceStateStore
{
    private readonly IKeyValueStore _keyValueStore;
    private readonly ILogger<WorkspaceStateStore> _logger;

    /// <summary>
    /// Default pair used before any resolve; both languages carry only a code, with empty names.
    /// </summary>
    private LanguagePair _currentPair = new(
        new Language("en_GB", string.Empty, string.Empty, true, false),
        new Language("ru_RU", string.Empty, string.Empty, true, false));
    private CapabilityProviderKind _activeProviderKind;
    /// <summary>
    /// Pair captured at a provider switch; the next resolve uses it as its reference and then
    /// clears it.
    /// </summary>
    private LanguagePair? _pendingProviderSwitchPair;
    /// <summary>
    /// Set by the first resolve that gets past the empty-list check, even when nothing was saved,
    /// so the saved pair seeds only one resolve.
    /// </summary>
    private bool _savedPairRestored;
    // Serializes the persist tasks so they run in issue order. Without this, a fast
    // consecutive swap could let the earlier save's SetAsync complete after the later
    // one, leaving the store holding the older pair.
    private Task _persistPairChain = Task.CompletedTask;

    private const string RecentLanguagesKey = "picker.recent.languages";

    public WorkspaceStateStore(IKeyValueStore keyValueStore, ILogger<WorkspaceStateStore> logger)
    {
        _keyValueStore = keyValueStore;
        _logger = logger;
    }

    public LanguagePair CurrentPair
    {
        get => _currentPair;
        set
        {
            if (_currentPair == value)
            {
                return;
            }

            _currentPair = value;
            PairChanged?.Invoke(this, value);
            // The save uses the provider that is active when the pair is set, and it is queued
            // behind earlier saves rather than awaited.
            QueuePersistPair(value, _activeProviderKind);
        }
    }

    private void QueuePersistPair(LanguagePair pair, CapabilityProviderKind providerKind)
    {
        // The continuation runs after the previous save whatever its outcome, and Unwrap makes the
        // chain wait for the inner async save to finish, not just to start.
        _persistPairChain = _persistPairChain.ContinueWith(
            _ => PersistPairAsync(pair, providerKind),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default).Unwrap();
    }

    public CapabilityProviderKind ActiveProviderKind
    {
        get => _activeProviderKind;
        set
        {
            if (_activeProviderKind == value)
            {
                return;
            }

            _activeProviderKind = value;
            ProviderKindChanged?.Invoke(this, value);
        }
    }

    public void BeginProviderSwitch(CapabilityProviderKind providerKind)
    {
        // Switching to the provider already active does nothing, so a pending pair is captured
        // only on a real change.
        if (_activeProviderKind == providerKind)
        {
            return;
        }

        // Captured before the provider changes, so the pending pair is already set when
        // ProviderKindChanged is raised.
        _pendingProviderSwitchPair = _currentPair;
        ActiveProviderKind = providerKind;
    }

    public async Task<LanguagePair> ResolveCurrentPairAsync(IReadOnlyList<Language> languages, CancellationToken ct = default)
    {
        // With no languages there is nothing to match, so the current pair is returned and nothing
        // is cleared or saved.
        if (languages.Count == 0)
        {
            return _currentPair;
        }

        ct.ThrowIfCancellationRequested();

        var referencePair = _pendingProviderSwitchPair ?? _currentPair;

        // The first resolve after start begins from the pair saved by the last session.
        if (!_savedPairRestored)
        {
            var saved = await RestoreProviderPairAsync(languages, ct);
            _savedPairRestored = true;
            // The saved pair replaces the reference only when both of its sides matched a language
            // in the list.
            if (saved.Source is not null && saved.Target is not null)
            {
                referencePair = new LanguagePair(saved.Source, saved.Target);
            }
        }
        var resolvedSource = FindEquivalentLanguage(languages, referencePair.Source);
        // The target search excludes the resolved source's code, so one language cannot be matched
        // as both sides.
        var resolvedTarget = FindEquivalentLanguage(languages, referencePair.Target, resolvedSource?.Code);

        // Pending switch lost one or both sides — restore the saved pair as-is.
        // It was valid for this provider when saved, so back-filling a default
        // here would manufacture a language pair the user never selected.
        if (resolvedSource is null || resolvedTarget is null)
        {
            // Each missing side is filled on its own, so a side that did resolve is kept and only
            // the missing one comes from storage.
            var restored = await RestoreProviderPairAsync(languages, ct);
            resolvedSource ??= restored.Source;
            resolvedTarget ??= restored.Target;
        }

        // Runtime safety net only (no saved pair at all): prefer English -> Russian,
        // falling back to the first available language. Same-code collapse happens here too.
        resolvedSource ??= FindPreferredLanguage(languages, ["en", "en_GB"])
            ?? languages[0];

        // Example: if the source resolves to en_GB and the target also to en_GB, the target
        // becomes ru or ru_RU if listed, else the first language with another code, else the
        // source itself when the list holds one language.
        resolvedTarget = resolvedTarget is null || string.Equals(resolvedTarget.Code, resolvedSource.Code, StringComparison.OrdinalIgnoreCase)
            ? FindPreferredLanguage(languages, ["ru", "ru_RU"], resolvedSource.Code)
                ?? languages.FirstOrDefault(language => !string.Equals(language.Code, resolvedSource.Code, StringComparison.OrdinalIgnoreCase))
                ?? resolvedSource
            : resolvedTarget;

        var normalizedPair = new LanguagePair(resolvedSource, resolvedTarget);

        // Clear under every branch: the user may type successfully on in-memory
        // defaults even when no saved pair was restored (failed provider switch).
        // Keeping a stale pending pair would let a later legacy-provider resolve
        // jump back to the abandoned pair instead of promoting the live one.
        _pendingProviderSwitchPair = null;
        // The setter raises PairChanged and queues a save only when the normalized pair differs
        // from the current one.
        CurrentPair = normalizedPair;
        return normalizedPair;
    }

    public event EventHandler<LanguagePair>? PairChanged;
    public event EventHandler<CapabilityProviderKind>? ProviderKindChanged;

    private Language? FindEquivalentLanguage(
        IReadOnlyList<Language> languages,
        Language referenceLanguage,
        string? excludedCode = null)
    {
        // The excluded code is removed first, so every later step sees only allowed languages; an
        // empty result means no match.
        var availableLanguages = languages
            .Where(language => !string.Equals(language.Code, excludedCode, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (availableLanguages.Count == 0)
        {
            return null;
        }

        // Exact code match
        var exactMatch = availableLanguages.FirstOrDefault(
            language => string.Equals(language.Code, referenceLanguage.Code, StringComparison.OrdinalIgnoreCase));
        if (exactMatch is not null)
        {
            return exactMatch;
        }

        // Primary-code match (e.g. "ru_RU" targets an available "ru")
        var referencePrimaryCode = GetPrimaryLanguageCode(referenceLanguage.Code);
        // The primary code is the part before the first separator, so a reference of ru_RU gives
        // ru and matches ru, ru_RU or ru-BY alike.
        var primaryCodeMatches = availableLanguages
            .Where(language => string.Equals(
                GetPrimaryLanguageCode(language.Code),
                referencePrimaryCode,
                StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Name, then NativeName, chooses among several variants; references built from stored
        // codes have empty names, so they match only languages whose name is also empty.
        var localizedMatch = primaryCodeMatches.FirstOrDefault(language =>
            string.Equals(language.Name, referenceLanguage.Name, StringComparison.OrdinalIgnoreCase)) ??
            primaryCodeMatches.FirstOrDefault(language => string.Equals(
                language.NativeName,
                referenceLanguage.NativeName,
                StringComparison.OrdinalIgnoreCase));

        if (localizedMatch is not null)
        {
            return localizedMatch;
        }

        // A single primary-code candidate is accepted even when its names differ from the
        // reference.
        if (primaryCodeMatches.Count == 1)
        {
            return primaryCodeMatches[0];
        }

        // As a last resort, languages with other codes are searched by Name and then NativeName,
        // and then the first primary-code candidate is taken; the result is null when nothing
        // matches.
        return availableLanguages.FirstOrDefault(language =>
            string.Equals(language.Name, referenceLanguage.Name, StringComparison.OrdinalIgnoreCase)) ??
            availableLanguages.FirstOrDefault(language => string.Equals(
                language.NativeName,
                referenceLanguage.NativeName,
                StringComparison.OrdinalIgnoreCase)) ??
            primaryCodeMatches.FirstOrDefault();
    }

    private static Language? FindPreferredLanguage(
        IReadOnlyList<Language> languages,
        IReadOnlyList<string> preferredCodes,
        string? excludedCode = null)
    {
        foreach (var code in preferredCodes)
        {
            // Preferred codes are tried in order, and a match equal to the excluded code is
            // skipped in favour of the next code.
            var match = languages.FirstOrDefault(candidate => string.Equals(candidate.Code, code, StringComparison.OrdinalIgnoreCase));
            if (match is not null && !string.Equals(match.Code, excludedCode, StringComparison.OrdinalIgnoreCase))
            {
                return match;
            }
        }

        return null;
    }

    private async Task<(Language? Source, Language? Target)> RestoreProviderPairAsync(IReadOnlyList<Language> languages, CancellationToken ct)
    {
        try
        {
            // Reads use the provider active now, so each provider restores its own saved pair.
            var sourceCode = await _keyValueStore.GetAsync($"workspace.lang.{_activeProviderKind}.source", ct);
            var targetCode = await _keyValueStore.GetAsync($"workspace.lang.{_activeProviderKind}.target", ct);
            var source = sourceCode is null ? null : FindEquivalentLanguage(
                languages,
                new Language(sourceCode, string.Empty, string.Empty, true, false));
            // Excluding the source code means a saved pair with equal sides yields a null target.
            var target = targetCode is null ? null : FindEquivalentLanguage(
                languages,
                new Language(targetCode, string.Empty, string.Empty, true, false),
                source?.Code);
            return (source, target);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged and treated as no saved pair, while
            // cancellation reaches the caller.
            _logger.LogWarning(ex, "Failed to restore the persisted language pair for provider {Provider}.", _activeProviderKind);
            return (null, null);
        }
    }

    private async Task PersistPairAsync(LanguagePair pair, CapabilityProviderKind providerKind)
    {
        try
        {
            // No cancellation token is passed, so a queued save is not cut short, and errors are
            // logged rather than thrown, so the persist chain never faults.
            await _keyValueStore.SetAsync($"workspace.lang.{providerKind}.source", pair.Source.Code);
            await _keyValueStore.SetAsync($"workspace.lang.{providerKind}.target", pair.Target.Code);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist the language pair for provider {Provider}.", providerKind);
        }
    }

    public async Task<IReadOnlyList<string>> LoadRecentLanguageCodesAsync(CancellationToken ct = default)
    {
        try
        {
            var raw = await _keyValueStore.GetAsync(RecentLanguagesKey, ct);
            if (string.IsNullOrEmpty(raw))
            {
                return [];
            }

            // Empty entries from doubled or trailing commas are dropped.
            return raw.Split(',', StringSplitOptions.RemoveEmptyEntries);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load the recent-languages list.");
            return [];
        }
    }

    public async Task SaveRecentLanguageCodesAsync(IReadOnlyList<string> codes, CancellationToken ct = default)
    {
        try
        {
            // Codes must not contain commas, since loading splits the stored value on them.
            var joined = string.Join(',', codes);
            await _keyValueStore.SetAsync(RecentLanguagesKey, joined, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist the recent-languages list.");
        }
    }

    private static string GetPrimaryLanguageCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        var separatorIndex = code.IndexOfAny(['_', '-']);
        // Without a separator, or with one at index 0, the whole code is returned: en_GB gives en,
        // pt-BR gives pt, and _x stays _x.
        return separatorIndex <= 0 ? code : code[..separatorIndex];
    }
}
