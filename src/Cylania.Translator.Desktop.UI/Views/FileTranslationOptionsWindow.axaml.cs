/*
 * Window that passes itself to its FileTranslationOptionsViewModel whenever that view model
 * becomes its data context.
 */
using System;
using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class FileTranslationOptionsWindow : Window
{
    public FileTranslationOptionsWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Runs on every data context change; a context of any other type is ignored.
        if (DataContext is FileTranslationOptionsViewModel vm)
            vm.Window = this;
    }
}
