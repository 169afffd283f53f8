/*
 * Reads JavaScript snippets embedded in this assembly once, when the class is first used, and
 * exposes them as strings; two are templates whose placeholder tokens are filled on each call. A
 * missing resource throws during type initialization.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Cylania.Translator.Desktop.UI.Views.WebTranslation;

internal static class WebTranslationScripts
{
    public static string ScrollListener { get; } = Load("scroll-listener.js");

    public static string CookieDomainShim { get; } = Load("cookie-domain-shim.js");

    public static string BlankProbe { get; } = Load("blank-probe.js");

    private static readonly string ColorSchemeTemplate = Load("color-scheme.js");
    private static readonly string ApplyScrollTemplate = Load("apply-scroll.js");

    private const string SchemePlaceholder = "__LINGV_SCHEME__";
    private const string FractionPlaceholder = "__LINGV_FRACTION__";

    /// <summary>
    /// Replace substitutes every occurrence of the placeholder, inserting scheme verbatim.
    /// </summary>
    public static string ColorScheme(string scheme) =>
        ColorSchemeTemplate.Replace(SchemePlaceholder, scheme);

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, so 0.5 becomes "0.5" rather than
    /// "0,5", which would change the script's meaning.
    /// </summary>
    public static string ApplyScroll(double fraction) => ApplyScrollTemplate.Replace(
        FractionPlaceholder,
        fraction.ToString(CultureInfo.InvariantCulture));

    public const string BlankProbePrefix = "__lingvBlankProbe:";

    private static string Load(string fileName)
    {
        Assembly asm = typeof(WebTranslationScripts).Assembly;
        // For example, "blank-probe.js" resolves to
        // "Cylania.Translator.Desktop.UI.Views.WebTranslation.blank-probe.js".
        string resourceName = typeof(WebTranslationScripts).Namespace + "." + fileName;
        using Stream stream = asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded script '{resourceName}' not found — check the .js EmbeddedResource items in the csproj.");
        using StreamReader reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
