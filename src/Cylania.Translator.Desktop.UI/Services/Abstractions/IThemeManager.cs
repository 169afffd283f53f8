/*
 * Exposes the current AppTheme and a method that applies another one.
 */
namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface IThemeManager
{
    AppTheme CurrentTheme { get; }

    void ApplyTheme(AppTheme theme);
}
