/*
 * Turns language codes into display names in the current UI culture. The code "auto" maps to the
 * auto-detect label, and the raw code is returned when no name exists. LanguageDisplayNames is the
 * public entry point. LocalizedLanguageNames lazily builds one index from the neutral
 * LanguageNames resource keys, resolves a code to a single resource key, and reads that key's
 * string in the requested culture. Resolution tries Chinese aliases first, then an exact key or a
 * derived script alias, then a primary code owned by one key, and finally picks a name among
 * several keys that share a primary code.
 */
using System.Globalization;
using System.Resources;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Desktop.UI.Localization;

/// <summary>
/// Localised display names for translation languages.
/// Individual names live in the LanguageNames .resx resources so any culture
/// can supply its own translations.
/// </summary>
public static class LanguageDisplayNames
{
    /// <summary>
    /// Returns the localised display name for a <see cref="Language"/>,
    /// handling the "auto" pseudo-language specially.
    /// </summary>
    public static string GetDisplayName(Language? language)
    {
        // A null language yields an empty string rather than a code.
        if (language is null)
        {
            return string.Empty;
        }

        // The comparison is exact and case-sensitive, so only lowercase "auto" gets the
        // auto-detect label. Other casings fall through to the name lookup.
        if (language.Code == "auto")
        {
            return UIStrings.Get("VM_AutoDetect");
        }

        return GetDisplayNameOrCode(language.Code);
    }

    /// <summary>
    /// Returns a localised display name for a language code, or the code itself
    /// when no translation is available.
    /// </summary>
    public static string GetDisplayNameOrCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        // Falling back to the code keeps something visible for a language with no resource entry;
        // an unknown code comes back unchanged.
        return LocalizedLanguageNames.TryGetName(code, out var name) ? name : code;
    }
}

/// <summary>
/// Looks up localised language names from the LanguageNames .resx resources.
/// Handles Chinese script/region aliases and picks unique names for ambiguous codes.
/// </summary>
internal static class LocalizedLanguageNames
{
    /// <summary>
    /// Keys in this resource are language codes with '_' separators, and the values are their names
    /// in each culture.
    /// </summary>
    private static readonly ResourceManager ResourceManager =
        new ResourceManager(
            "Cylania.Translator.Desktop.UI.Localization.Resources.LanguageNames",
            typeof(LocalizedLanguageNames).Assembly);

    private static readonly object IndexGate = new object();

    /// <summary>
    /// Lookup tables built from the resource keys. Every dictionary key is lowercase, and every
    /// value is an original resource key.
    /// </summary>
    private sealed class Index
    {
        /// <summary>
        /// _byFullCode maps lowercased keys and derived aliases to keys. _byUniquePrimary maps a
        /// primary code that has exactly one key to that key. _primaryVariants lists the sorted
        /// keys of each non-Chinese primary code that has several keys.
        /// </summary>
        private readonly Dictionary<string, string> _byFullCode;
        private readonly Dictionary<string, string> _byUniquePrimary;
        private readonly Dictionary<string, string[]> _primaryVariants;

        private Index(
            Dictionary<string, string> byFullCode,
            Dictionary<string, string> byUniquePrimary,
            Dictionary<string, string[]> primaryVariants)
        {
            _byFullCode = byFullCode;
            _byUniquePrimary = byUniquePrimary;
            _primaryVariants = primaryVariants;
        }

        public static Index Build(ResourceManager resourceManager)
        {
            var byFullCode = new Dictionary<string, string>(StringComparer.Ordinal);
            var grouped = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var scriptCandidates = new Dictionary<string, string?>(StringComparer.Ordinal);

            // Only the neutral resource set is enumerated, so the neutral keys fix which codes are
            // known and other cultures only supply names. If the set is null, the index stays
            // empty and every lookup fails.
            var invariantSet = resourceManager.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true);
            if (invariantSet is not null)
            {
                foreach (System.Collections.DictionaryEntry entry in invariantSet)
                {
                    if (entry.Key is not string key || key.Length == 0)
                    {
                        continue;
                    }

                    var normalized = key.ToLowerInvariant();
                    byFullCode[normalized] = key;

                    var parts = normalized.Split('_', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    {
                        continue;
                    }

                    var primary = parts[0];
                    if (!grouped.TryGetValue(primary, out var variants))
                    {
                        grouped[primary] = variants = new List<string>();
                    }

                    variants.Add(key);

                    // Chinese keys only feed the two aliases: a key with a "hant" part becomes
                    // zh_hant and one with a "hans" part becomes zh_hans. If several keys qualify,
                    // the last one wins, and Chinese keys never produce a general script alias.
                    if (primary == "zh")
                    {
                        if (Array.IndexOf(parts, "hant") >= 0)
                        {
                            byFullCode[ChineseTraditionalAlias] = key;
                        }
                        else if (Array.IndexOf(parts, "hans") >= 0)
                        {
                            byFullCode[ChineseSimplifiedAlias] = key;
                        }

                        continue;
                    }

                    // A script alias comes only from keys with at least three parts whose second
                    // part is four ASCII letters. For example, a key sr_Latn_RS would give the
                    // alias sr_latn.
                    if (parts.Length <= 2 || !IsScriptSubtag(parts[1]))
                    {
                        continue;
                    }

                    var scriptAlias = parts[0] + '_' + parts[1];
                    // A second key producing the same alias sets it to null, so an ambiguous
                    // script alias is never registered.
                    scriptCandidates[scriptAlias] = scriptCandidates.ContainsKey(scriptAlias) ? null : key;
                }
            }

            foreach (var (alias, key) in scriptCandidates)
            {
                // A real resource key takes precedence over a derived alias with the same
                // spelling.
                if (key is not null && !byFullCode.ContainsKey(alias))
                {
                    byFullCode[alias] = key;
                }
            }

            var byUniquePrimary = new Dictionary<string, string>(StringComparer.Ordinal);
            var primaryVariants = new Dictionary<string, string[]>(StringComparer.Ordinal);

            foreach (var (alias, variants) in grouped)
            {
                // A primary code with one key can be resolved from the bare code. When there are
                // several keys, they are kept sorted for TryGetAmbiguousPrimaryName, except for
                // zh, which ResolveKey handles through its aliases.
                if (variants.Count == 1)
                {
                    byUniquePrimary[alias] = variants[0];
                }
                else if (alias != "zh")
                {
                    variants.Sort(StringComparer.OrdinalIgnoreCase);
                    primaryVariants[alias] = variants.ToArray();
                }
            }

            return new Index(byFullCode, byUniquePrimary, primaryVariants);
        }

        public string? ResolveKey(string code)
        {
            // Codes are accepted with '-' or '_' separators in any case, so en-US and EN_us both
            // normalize to en_us.
            var parts = code.Trim().ToLowerInvariant()
                .Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
            {
                return null;
            }

            var primary = parts[0];

            if (primary == "zh")
            {
                // Every Chinese code maps to one of the two aliases. Without a traditional marker,
                // including plain zh, it becomes simplified, and the result is null if that alias
                // was never indexed.
                var alias = IsTraditionalChinese(parts) ? ChineseTraditionalAlias : ChineseSimplifiedAlias;
                return _byFullCode.GetValueOrDefault(alias);
            }

            var normalized = string.Join('_', parts);
            if (_byFullCode.TryGetValue(normalized, out var fullKey))
            {
                return fullKey;
            }

            // This lookup applies only to a code with no subtags, so an unmatched en-XX is not
            // reduced to en.
            if (parts.Length == 1 && _byUniquePrimary.TryGetValue(primary, out var primaryKey))
            {
                return primaryKey;
            }

            return null;
        }

        public string[]? ResolveAmbiguousPrimaryVariants(string code)
        {
            var parts = code.Trim().ToLowerInvariant()
                .Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            return parts.Length == 1 ? _primaryVariants.GetValueOrDefault(parts[0]) : null;
        }

        private static bool IsScriptSubtag(string part)
        {
            if (part.Length != 4)
            {
                return false;
            }

            foreach (var c in part)
            {
                if (!char.IsAsciiLetter(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The first recognised subtag after the primary code decides, so zh_hant_cn counts as
        /// traditional and zh_cn_hant as simplified.
        /// </summary>
        private static bool IsTraditionalChinese(string[] parts)
        {
            for (var i = 1; i < parts.Length; i++)
            {
                switch (parts[i])
                {
                    case "hant":
                    case "tw":
                    case "hk":
                    case "mo":
                        return true;
                    case "hans":
                    case "cn":
                    case "sg":
                        return false;
                }
            }

            return false;
        }
    }

    private const string ChineseSimplifiedAlias = "zh_hans";
    private const string ChineseTraditionalAlias = "zh_hant";

    private static Index? _index;

    /// <summary>
    /// The culture is read at call time, so names follow the current UI language.
    /// </summary>
    public static bool TryGetName(string code, out string name)
    {
        return TryGetName(code, CultureInfo.CurrentUICulture, out name);
    }

    public static bool TryGetName(string code, CultureInfo culture, out string name)
    {
        name = string.Empty;

        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        var index = GetIndex();
        var key = index.ResolveKey(code);

        if (key is not null)
        {
            // ResourceManager falls back through parent cultures to the neutral resources when the
            // given culture has no entry.
            var resolved = ResourceManager.GetString(key, culture);
            // A resolved key with an empty value fails outright and does not fall through to the
            // ambiguous-primary search.
            if (string.IsNullOrEmpty(resolved))
            {
                return false;
            }

            name = resolved;
            return true;
        }

        return TryGetAmbiguousPrimaryName(code, culture, index, out name);
    }

    private static bool TryGetAmbiguousPrimaryName(string code, CultureInfo culture, Index index, out string name)
    {
        name = string.Empty;

        var variants = index.ResolveAmbiguousPrimaryVariants(code);
        if (variants is null)
        {
            return false;
        }

        string? regionName = null;

        // Variants are tried in sorted order, so the first one with an unqualified name wins.
        foreach (var variantKey in variants)
        {
            var variant = ResourceManager.GetString(variantKey, culture);
            if (string.IsNullOrEmpty(variant))
            {
                continue;
            }

            // Prefer names for the code with no region suffix, e.g. "English" over "English (India)".
            if (!TryStripRegionQualifier(variant, out _))
            {
                name = variant;
                return true;
            }

            // Remember a region-qualified variant as a fallback if no un-qualified name exists.
            regionName ??= TryStripRegionQualifier(variant, out var baseName) ? baseName : null;
        }

        if (regionName is null)
        {
            return false;
        }

        name = regionName;
        return true;
    }

    private static bool TryStripRegionQualifier(string value, out string baseName)
    {
        baseName = string.Empty;

        var parenthesisIndex = value.AsSpan().IndexOfAny('(', '（');
        // Requires an opening parenthesis, half-width or full-width, after the first character,
        // and a closing one of either width as the last character. Text with no parenthesis, or
        // starting with one, is not treated as qualified.
        if (parenthesisIndex <= 0 || value[^1] != ')' && value[^1] != '）')
        {
            return false;
        }

        var candidate = value[..parenthesisIndex].TrimEnd();
        if (candidate.Length == 0)
        {
            return false;
        }

        baseName = candidate;
        return true;
    }

    private static Index GetIndex()
    {
        // Once the index exists, it is returned without locking. The lock combined with ??=
        // ensures that concurrent first callers build it only once.
        if (_index is not null)
        {
            return _index;
        }

        lock (IndexGate)
        {
            return _index ??= Index.Build(ResourceManager);
        }
    }
}
