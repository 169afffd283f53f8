/*
 * Records the requested app theme and maps it onto Avalonia's requested theme variant, with System
 * and any unknown value falling back to the platform default. When no Application exists yet, only
 * the recorded theme changes.
 */
using Avalonia;
using Avalonia.Styling;
using Cylania.Translator.Desktop.UI.Services.Abstractions;

namespace Cylania.Translator.Desktop.UI.Services;

internal sealed class ThemeManager : IThemeManager
{
    public AppTheme CurrentTheme { get; private set; } = AppTheme.System;

    public void ApplyTheme(AppTheme theme)
    {
        CurrentTheme = theme;

        if (Avalonia.Application.Current is null)
        {
            return;
        }

        Avalonia.Application.Current.RequestedThemeVariant = theme switch
        {
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            AppTheme.System => ThemeVariant.Default,
            _ => ThemeVariant.Default,
        };
    }
}
