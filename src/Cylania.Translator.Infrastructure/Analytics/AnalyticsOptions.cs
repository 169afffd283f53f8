/*
 * Settings for the PostHog client and the alias HTTP call, read via IOptions; the initializers are
 * defaults used when nothing overrides them.
 */
namespace Cylania.Translator.Infrastructure.Analytics;

public sealed class AnalyticsOptions
{
    public string PostHogHost { get; set; } = "https://analytics.example";
    public string PostHogApiKey { get; set; } = "<POSTHOG_API_KEY>";

    public string AliasUrl { get; set; } = "https://leads.example/alias";
    public string AliasAuth { get; set; } = "<ALIAS_AUTH_TOKEN>";
}
