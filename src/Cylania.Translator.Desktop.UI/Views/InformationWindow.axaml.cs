/*
 * Avalonia window that, when built with a view model, binds to it and closes itself whenever the
 * view model raises CloseRequested.
 */
using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class InformationWindow : Window
{
    public InformationWindow()
    {
        InitializeComponent();
    }

    public InformationWindow(InformationWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The sender and event arguments are ignored, so any raise of the event closes the window.
        viewModel.CloseRequested += (_, _) => Close();
    }
}
