/*
 * Declares window management keyed by view-model type, limited to ViewModelBase subclasses. One
 * window can be shown, closed, hidden, unhidden or registered, and all windows can be hidden or
 * restored.
 */
using Cylania.Translator.Desktop.UI.ViewModels;
using Avalonia.Controls;

namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface IWindowCoordinator
{
    /// <summary>
    /// The optional callback receives the view model of the window being shown.
    /// </summary>
    void ShowWindow<TViewModel>(Action<TViewModel>? configure = null) where TViewModel : ViewModelBase;
    void CloseWindow<TViewModel>() where TViewModel : ViewModelBase;
    void RegisterExistingWindow<TViewModel>(Window window) where TViewModel : ViewModelBase;
    void HideWindow<TViewModel>() where TViewModel : ViewModelBase;
    void UnhideWindow<TViewModel>() where TViewModel : ViewModelBase;
    void HideAllWindows();
    void RestoreHiddenWindows();
}
