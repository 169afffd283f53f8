/*
 * Connects the source text box to the view model's voice capture by installing caret and text
 * delegates whenever the data context becomes a MainWindowViewModel. The caret position is
 * remembered on focus loss, so reads still return a position while the box is unfocused. Setters
 * run inline on the UI thread and are posted to it otherwise.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class TextTranslationView : UserControl
{
    /// <summary>
    /// Returned by the caret getter whenever the box is unfocused.
    /// </summary>
    private int _lastCaretIndex;

    public TextTranslationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            var tb = this.FindControl<TextBox>("SourceTextBox");
            if (tb != null)
                tb.LostFocus += (_, _) => { _lastCaretIndex = tb.CaretIndex; };
            vm.VoiceCapture.GetSourceCaretIndex = () =>
                tb is { IsFocused: true } ? tb.CaretIndex : _lastCaretIndex;
            vm.VoiceCapture.SetSourceCaretIndex = idx =>
            {
                void Apply()
                {
                    _lastCaretIndex = idx;
                    if (tb != null)
                        tb.CaretIndex = idx;
                }

                // Posting is asynchronous, so off-thread callers return before the caret actually
                // moves.
                if (Dispatcher.UIThread.CheckAccess())
                    Apply();
                else
                    Dispatcher.UIThread.Post(Apply);
            };
            vm.VoiceCapture.SetSourceText = text =>
            {
                void Apply()
                {
                    vm.Text.SourceText = text;
                    // Skips the write when the box already shows this text.
                    if (tb != null && tb.Text != text)
                        tb.Text = text;
                }

                if (Dispatcher.UIThread.CheckAccess())
                    Apply();
                else
                    Dispatcher.UIThread.Post(Apply);
            };
        }
    }
}
