/*
 * XAML markup extension that produces localized text for a key. With Static set, the string is
 * read once when the markup is loaded and never updates. Otherwise it returns a one-way binding to
 * Localizer.Tick through LocConverter, which re-reads the text whenever Invalidate is called.
 */
using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Cylania.Translator.Desktop.UI.Localization.Resources;

namespace Cylania.Translator.Desktop.UI.Localization;

public sealed class LocExtension : MarkupExtension
{
    public LocExtension() { }
    public LocExtension(string key) => Key = key;

    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// When true, returns a plain localized string resolved once at parse time.
    /// </summary>
    public bool Static { get; set; }

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        if (Static)
        {
            return UIStrings.Get(Key);
        }

        return new ReflectionBindingExtension(nameof(Localizer.Tick))
        {
            Mode = BindingMode.OneWay,
            Source = Localizer.Instance,
            Converter = LocConverter.Instance,
            ConverterParameter = Key,
        }.ProvideValue(serviceProvider);
    }
}
