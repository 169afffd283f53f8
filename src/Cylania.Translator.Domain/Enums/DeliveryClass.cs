namespace Cylania.Translator.Domain.Enums;

/// <summary>Which application line is running. Controls tier-ignorance in enterprise mode.</summary>
public enum DeliveryClass
{
    /// <summary>Cylania Translator public app: desktop, mobile, web, store, VPS.</summary>
    Public,
    /// <summary>Enterprise app: personal, on-prem, SDK, or agreement deployment.</summary>
    Enterprise
}
