/*
 * Works out per-request text translation limits from the user's tier. A profile maps to Guest,
 * LoggedIn or Subscribed, and each tier gets a character cap read from remote config, with a
 * built-in default as fallback. Evaluate trims the source text to that cap and picks an upsell
 * action. The evaluation record carries the result and asks the service for a localized notice
 * only when text was cut. Other members turn the tier into footer, plan-name and account-note
 * text.
 */
using System;
using System.Globalization;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Account;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Rules;

namespace Cylania.Translator.Application.Policies;

public sealed record TextTranslationLimitEvaluation(
    EntitlementSnapshot Entitlement,
    int RequestedCharacterCount,
    int AllowedCharacterCount,
    string EffectiveSourceText,
    TextTranslationUpsellAction UpsellAction)
{
    /// <summary>
    /// A cap of zero or less means no limit, so it never counts as truncated; e.g. 6000 requested
    /// against 5000 allowed is truncated, against 0 it is not.
    /// </summary>
    public bool IsTruncated => AllowedCharacterCount > 0 && RequestedCharacterCount > AllowedCharacterCount;

    public string? BuildTranslatedNotice(
        TextTranslationLimitsPolicyService policy,
        CultureInfo? culture = null)
    {
        // When nothing was cut, callers get null and show no notice.
        if (!IsTruncated)
        {
            return null;
        }

        return policy.BuildTranslatedLimitNotice(Entitlement.Tier, AllowedCharacterCount, culture);
    }
}

public sealed class TextTranslationLimitsPolicyService
{
    public const int DefaultGuestCharacterLimit = 1500;
    public const int DefaultLoggedInCharacterLimit = 5000;
    public const int DefaultSubscribedCharacterLimit = 25000;

    private const string GuestNoLoginLimitConfigKey = "CharacterCountRequestLimitFreeNoLogin";
    private const string LoggedInFreeLimitConfigKey = "CharacterCountRequestLimitFree";
    private const string SubscribedLimitConfigKey = "CharacterCountRequestLimitPaid";

    private readonly RemoteConfigStateStore _remoteConfigState;
    private readonly ILocalizationService _localization;

    public TextTranslationLimitsPolicyService(
        RemoteConfigStateStore remoteConfigState,
        ILocalizationService localization)
    {
        _remoteConfigState = remoteConfigState;
        _localization = localization;
    }

    public EntitlementSnapshot BuildEntitlement(UserProfile? profile)
    {
        var tier = ResolveTier(profile);
        // Both free tiers take their cap from their own config key and are denied documents and
        // model downloads. An unknown enum value throws with a localized message.
        return tier switch
        {
            PublicUserTier.Guest => new EntitlementSnapshot(
                tier,
                ResolveGuestCharacterLimit(),
                CanTranslateDocuments: false,
                CanDownloadModels: false),
            PublicUserTier.LoggedIn => new EntitlementSnapshot(
                tier,
                ResolveLoggedInFreeCharacterLimit(),
                CanTranslateDocuments: false,
                CanDownloadModels: false),
            PublicUserTier.Subscribed => BuildSubscribedEntitlement(),
            _ => throw new ArgumentOutOfRangeException(nameof(profile), tier, _localization.Get("Err_UnsupportedPublicTier"))
        };
    }

    /// <summary>
    /// Public so a subscribed entitlement can be built without a profile; only this tier enables
    /// documents and model downloads.
    /// </summary>
    public EntitlementSnapshot BuildSubscribedEntitlement()
    {
        return new EntitlementSnapshot(
            PublicUserTier.Subscribed,
            ResolveSubscribedCharacterLimit(),
            CanTranslateDocuments: true,
            CanDownloadModels: true);
    }

    public TextTranslationLimitEvaluation Evaluate(
        string sourceText,
        EntitlementSnapshot entitlement)
    {
        ArgumentNullException.ThrowIfNull(sourceText);
        ArgumentNullException.ThrowIfNull(entitlement);

        // Lengths are counted in UTF-16 chars; e.g. a cap of 1500 and a 2000-char text keeps chars
        // 0–1499.
        var allowedCharacterCount = entitlement.MaxTextLength;
        var effectiveSourceText = allowedCharacterCount > 0 && sourceText.Length > allowedCharacterCount
            ? sourceText[..allowedCharacterCount]
            : sourceText;

        // Uses the same truncation test as IsTruncated, so the upsell and the notice always agree.
        var upsellAction = ResolveUpsellAction(entitlement.Tier, sourceText.Length > allowedCharacterCount && allowedCharacterCount > 0);

        return new TextTranslationLimitEvaluation(
            entitlement,
            sourceText.Length,
            allowedCharacterCount,
            effectiveSourceText,
            upsellAction);
    }

    public static string BuildCharacterUsageText(int usedCharacterCount, int allowedCharacterCount)
    {
        // With no positive cap only the used count is shown, e.g. "1,200"; otherwise "1,200 /
        // 5,000", formatted in the current culture.
        if (allowedCharacterCount <= 0)
        {
            return $"{usedCharacterCount:N0}";
        }

        return $"{usedCharacterCount:N0} / {allowedCharacterCount:N0}";
    }

    public string BuildTranslatedLimitNotice(
        PublicUserTier tier,
        int allowedCharacterCount,
        CultureInfo? culture = null)
    {
        // Falls back to the current culture when the caller passes none.
        var formattedAllowed = allowedCharacterCount.ToString("N0", culture ?? CultureInfo.CurrentCulture);

        // Subscribed and any other tier get the generic message.
        return tier switch
        {
            PublicUserTier.Guest => _localization.Format("VM_Limit_Guest", formattedAllowed),
            PublicUserTier.LoggedIn => _localization.Format("VM_Limit_LoggedIn", formattedAllowed),
            _ => _localization.Format("VM_Limit_Generic", formattedAllowed)
        };
    }

    public string GetFooterPrimaryActionText(PublicUserTier tier)
    {
        // Guests are prompted to sign in and LoggedIn users to upgrade; Subscribed gets empty
        // text, matching IsFooterPrimaryActionVisible.
        return tier switch
        {
            PublicUserTier.Guest => _localization.Get("Main_Footer_SignIn"),
            PublicUserTier.LoggedIn => _localization.Get("Main_Footer_Upgrade"),
            PublicUserTier.Subscribed => string.Empty,
            _ => string.Empty
        };
    }

    public static bool IsFooterPrimaryActionVisible(PublicUserTier tier)
    {
        return tier != PublicUserTier.Subscribed;
    }

    public static string GetPlanName(EntitlementSnapshot entitlement)
    {
        // Guest and LoggedIn both report "Free".
        return entitlement.Tier == PublicUserTier.Subscribed ? "Pro" : "Free";
    }

    public string? GetAccountEntitlementNote(EntitlementSnapshot entitlement)
    {
        // The free note shows the cap formatted with the current culture; guests get no note.
        return entitlement.Tier switch
        {
            PublicUserTier.Guest => null,
            PublicUserTier.LoggedIn => _localization.Format("VM_Account_FreeEntitlementNote", entitlement.MaxTextLength.ToString("N0")),
            PublicUserTier.Subscribed => _localization.Get("VM_Account_SubscribedEntitlementNote"),
            _ => null
        };
    }

    private static PublicUserTier ResolveTier(UserProfile? profile)
    {
        if (profile is null)
        {
            return PublicUserTier.Guest;
        }

        // A profile whose subscription fails SubscriptionGraceRules at the current UTC time drops
        // to LoggedIn, so the tier can change between calls for the same profile.
        if (!SubscriptionGraceRules.IsSubscriptionUsable(
                profile.HasActiveSubscription,
                profile.SubscriptionExpiresAtUtc,
                profile.SubscriptionVerifiedAtUtc,
                DateTimeOffset.UtcNow))
        {
            return PublicUserTier.LoggedIn;
        }

        return PublicUserTier.Subscribed;
    }

    private static TextTranslationUpsellAction ResolveUpsellAction(PublicUserTier tier, bool isTruncated)
    {
        // Only truncated requests get an upsell; Subscribed has no higher tier to offer.
        if (!isTruncated)
        {
            return TextTranslationUpsellAction.None;
        }

        return tier switch
        {
            PublicUserTier.Guest => TextTranslationUpsellAction.CreateAccount,
            PublicUserTier.LoggedIn => TextTranslationUpsellAction.UpgradeSubscription,
            _ => TextTranslationUpsellAction.None
        };
    }

    private int ResolveGuestCharacterLimit()
    {
        // Each resolver uses its default when the config value is missing or not a positive
        // integer.
        return TryGetPositiveInt(GuestNoLoginLimitConfigKey, out var value)
            ? value
            : DefaultGuestCharacterLimit;
    }

    private int ResolveLoggedInFreeCharacterLimit()
    {
        return TryGetPositiveInt(LoggedInFreeLimitConfigKey, out var value)
            ? value
            : DefaultLoggedInCharacterLimit;
    }

    private int ResolveSubscribedCharacterLimit()
    {
        return TryGetPositiveInt(SubscribedLimitConfigKey, out var value)
            ? value
            : DefaultSubscribedCharacterLimit;
    }

    private bool TryGetPositiveInt(string key, out int value)
    {
        // Reset first so the out value is defined on every return path.
        value = 0;
        if (!_remoteConfigState.Current.Parameters.TryGetValue(key, out var rawValue)
            || string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        // Invariant culture makes "5000" parse the same everywhere; thousands separators like
        // "5,000" fail, and zero or negative values return false so the default applies.
        return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
               && value > 0;
    }
}
