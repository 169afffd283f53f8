using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class UpgradeWindow : Window
{
    public UpgradeWindow(UpgradeWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
