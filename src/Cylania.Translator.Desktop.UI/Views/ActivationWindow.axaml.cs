using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

/// <summary>
/// Activation window. The user copies the hardware id, enters the license key and password,
/// and launches. When the view model raises <c>LaunchRequested</c>, the window closes
/// with <see cref="Launched"/> = true.
/// </summary>
public partial class ActivationWindow : Window
{
    /// <summary>
    /// Read by the opener after the window closes. It stays false unless the view model raised
    /// LaunchRequested.
    /// </summary>
    public bool Launched { get; private set; }

    /// <summary>Designer and XAML-loader constructor.</summary>
    public ActivationWindow()
    {
        InitializeComponent();
    }

    public ActivationWindow(ActivationWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.LaunchRequested += (_, _) =>
        {
            // Set before Close so that code reacting to the close already sees true.
            Launched = true;
            Close();
        };
    }
}
