using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.ViewModels.Base;
using System.Collections.Concurrent;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class MainWindow : Window
{
    private static readonly FuncDataTemplate<object> ItemTemplate = new((item, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new ReflectionBinding("Name"),
        [!TextBlock.FontSizeProperty] = new ReflectionBinding("FontSize"),
        Padding = new Thickness(4, 2, 4, 2)
    });

    public MainWindow()
    {
        InitializeComponent();
#if DEBUG
        this.AttachDevTools();
#endif
    }
}
