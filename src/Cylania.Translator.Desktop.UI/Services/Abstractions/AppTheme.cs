/*
 * Lists the three theme values that IThemeManager applies and reports back.
 */
namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public enum AppTheme
{
    Light,
    Dark,
    System
}
