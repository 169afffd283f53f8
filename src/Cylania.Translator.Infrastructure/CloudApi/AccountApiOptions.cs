namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>Endpoint and credentials of the account (auth/billing) API used by <see cref="CylaniaAccountService"/>.</summary>
public sealed class AccountApiOptions
{
    /// <summary>
    /// CylaniaAccountService adds a trailing slash if it is missing, so either form works.
    /// </summary>
    public string BillingApiBaseUrl { get; set; } = "https://billing.example/api/";

    /// <summary>Sent verbatim as the <c>Authorization</c> header of the anonymous calls (login, registration, forgot password).</summary>
    public string BasicAuthToken { get; set; } = "Basic <BILLING_BASIC_AUTH>";
}
