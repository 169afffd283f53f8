using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public class FileTranslationOptionsWindow : Window
{
    public FileTranslationOptionsWindow()
    {
        InitializeComponent();
    }

    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        var ns = this.FindNameScope();
        SourceLangBtn = ns?.Find<Button>("SourceLangBtn");
        TargetLangBtn = ns?.Find<Button>("TargetLangBtn");
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Button SourceLangBtn;

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Button TargetLangBtn;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is FileTranslationOptionsViewModel vm)
            vm.Window = this;
    }
}
