using Avalonia.Controls;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
