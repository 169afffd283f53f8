using System.Globalization;
using System.Reflection;

namespace Cylania.Translator.Application.Lifecycle;

/// <summary>
/// Single source of truth for the application version.
/// </summary>
public static class AppVersion
{
    /// <summary>The product version, like "2.0.0".</summary>
    public static string Semantic =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The build number baked into the package, or null on builds that can't bake it.
    /// </summary>
    public static string? Build
    {
        get
        {
            var raw = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            return Version.TryParse(raw, out var version) && version.Revision > 0
                ? version.Revision.ToString(CultureInfo.InvariantCulture)
                : null;
        }
    }
}
