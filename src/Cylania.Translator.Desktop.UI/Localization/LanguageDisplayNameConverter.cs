/*
 * Avalonia binding converter that turns a Language value into its display name through
 * LanguageDisplayNames. It works one way only, and the shared Instance lets markup reuse a single
 * converter.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Desktop.UI.Localization;

/// <summary>Formats a <see cref="Language"/> for display in the current UI culture.</summary>
public sealed class LanguageDisplayNameConverter : IValueConverter
{
    public static readonly LanguageDisplayNameConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any input that is not a Language, including null, yields null, so the bound control
        // shows nothing.
        return value is Language language ? LanguageDisplayNames.GetDisplayName(language) : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
