/*
 * The bound value only triggers re-evaluation and is ignored; the resource key comes from the
 * converter parameter. Converting back is unsupported, so bindings must be one-way.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Cylania.Translator.Desktop.UI.Localization.Resources;

namespace Cylania.Translator.Desktop.UI.Localization;

public sealed class LocConverter : IValueConverter
{
    public static readonly LocConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => UIStrings.Get(parameter as string ?? string.Empty);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
