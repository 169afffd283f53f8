namespace Cylania.Translator.Infrastructure.Analytics;

internal static class AnalyticsConstants
{
    internal const string DeviceIdKey = "analytics_device_id";

    internal const string Product = "Desktop Translator";
    internal const string Platform = "Windows";
    internal const string SourceStore = "Windows Desktop Translator Store";
    internal const string SourceSite = "Windows Desktop Translator Site";

    internal static readonly bool Enabled =
#if ANALYTICS_ENABLED
        true;
#else
        false;
#endif
}
