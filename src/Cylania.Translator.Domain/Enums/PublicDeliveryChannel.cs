namespace Cylania.Translator.Domain.Enums;

/// <summary>
/// Client distribution within the public app line (<see cref="DeliveryClass.Public"/> only).
/// <see cref="Store"/> clients own native store/IAP billing; the backend must not send them
/// subscription caps or upgrade prompts.
/// </summary>
public enum PublicDeliveryChannel
{
    /// <summary>Desktop/mobile/web direct builds with API-driven subscription caps.</summary>
    Website,

    /// <summary>Store-released builds where purchases flow through native platform billing.</summary>
    Store
}
