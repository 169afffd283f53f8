namespace Cylania.Translator.Application.Policies;

/// <summary>What the footer offers when a text was cut to the tier's limit.</summary>
public enum TextTranslationUpsellAction
{
    /// <summary>
    /// Used when the text was not cut, and for the Subscribed tier even when it was.
    /// </summary>
    None,
    CreateAccount,
    UpgradeSubscription
}

/// <summary>The window shown before the main window on the first launch.</summary>
public enum FirstRunExperience
{
    /// <summary>
    /// Used on every launch after the first.
    /// </summary>
    None,
    Onboarding,
    EnterpriseActivation
}
