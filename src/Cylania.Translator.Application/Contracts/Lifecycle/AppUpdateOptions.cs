namespace Cylania.Translator.Application.Contracts.Lifecycle;

/// <summary>Self-update settings (configuration section "Updates").</summary>
public sealed class AppUpdateOptions
{
    /// <summary>Velopack release feed; HTTPS, or loopback for local QA.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>Authenticode subject expected on the downloaded executable; empty disables the check.</summary>
    public string? ExpectedSignatureSubject { get; set; }
}
