/*
 * Avalonia window that loads its controls from markup and, when constructed with an upgrade view
 * model, uses that model as its data context.
 */
using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class UpgradeWindow : Window
{
    /// <summary>Designer and XAML-loader constructor.</summary>
    public UpgradeWindow()
    {
        InitializeComponent();
    }

    public UpgradeWindow(UpgradeWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
