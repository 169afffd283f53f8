/*
 * Lists the four main window modes: text, file, image and web.
 */
namespace Cylania.Translator.Desktop.UI.ViewModels;

public enum MainWindowMode
{
    Text,
    File,
    Image,
    Web
}
