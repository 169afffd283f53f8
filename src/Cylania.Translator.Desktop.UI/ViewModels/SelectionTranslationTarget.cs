/*
 * Lists two destinations for selection translation: a popup window or the main window.
 */
namespace Cylania.Translator.Desktop.UI.ViewModels;

public enum SelectionTranslationTarget
{
    PopupWindow,
    MainWindow
}
