/*
 * Declares tray setup from the main window, an icon and a quit callback, plus an exit
 * notification.
 */
using Avalonia.Controls;

namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface ITrayPresentationService
{
    void Initialize(Window mainWindow, WindowIcon icon, Action onQuitRequested);
    void NotifyAppExiting();
}
