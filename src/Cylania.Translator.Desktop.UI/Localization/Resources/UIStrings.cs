/*
 * Reads UI strings from the UIStrings resources in the current UI culture on each call. A missing
 * key yields the key wrapped in brackets instead of null.
 */
using System.Globalization;
using System.Resources;

namespace Cylania.Translator.Desktop.UI.Localization.Resources;

public static class UIStrings
{
    private static readonly ResourceManager _rm =
        new ResourceManager("Cylania.Translator.Desktop.UI.Localization.Resources.UIStrings",
                            typeof(UIStrings).Assembly);

    public static string Get(string key)
        => _rm.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

    public static ResourceManager ResourceManager => _rm;
}
