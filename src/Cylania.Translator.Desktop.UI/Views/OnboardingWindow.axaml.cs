/*
 * Connects the onboarding window to its view model and adds a double Ctrl+C gesture for the demo
 * page. Two Ctrl+C presses within 600 ms save the demo text box's selection and ask the view model
 * for a popup translation. When the view model raises ReplaceRequested, the saved range is swapped
 * for the translation.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Reset to MinValue after a pair, so a third press starts a new pair.
    /// </summary>
    private DateTime _lastCtrlCTime;
    private int _pendingSelectionStart;
    private int _pendingSelectionEnd;

    /// <summary>Designer and XAML-loader constructor.</summary>
    public OnboardingWindow()
    {
        InitializeComponent();
    }

    public OnboardingWindow(OnboardingWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
        viewModel.ReplaceRequested += (_, translationText) =>
        {
            var textBox = DemoTextBox;
            var originalText = textBox.Text ?? string.Empty;
            // Ordering handles a backward selection: start 9 and end 4 give the range 4..9.
            var start = Math.Min(_pendingSelectionStart, _pendingSelectionEnd);
            var end = Math.Max(_pendingSelectionStart, _pendingSelectionEnd);
            // Skips the replacement if the text got shorter since the selection was saved, or the
            // range is empty.
            if (start >= 0 && end <= originalText.Length && start < end)
            {
                textBox.Text = originalText[..start] + translationText + originalText[end..];
            }
        };
        // Tunnel routing lets the window see Ctrl+C before the focused text box handles it.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;

        var now = DateTime.UtcNow;
        var delta = (now - _lastCtrlCTime).TotalMilliseconds;
        if (delta > 0 && delta < 600)
        {
            _lastCtrlCTime = DateTime.MinValue;
            HandleCtrlCC();
            e.Handled = true;
        }
        else
        {
            _lastCtrlCTime = now;
        }
    }

    private void HandleCtrlCC()
    {
        if (DataContext is not OnboardingWindowViewModel vm)
            return;
        if (!vm.IsDemoPage)
            return;
        // Does nothing while a result or the agent panel is already showing.
        if (vm.HasTranslationResult || vm.AgentPanelVisible)
            return;

        var selectedText = DemoTextBox.SelectedText;
        if (string.IsNullOrWhiteSpace(selectedText))
            return;

        _pendingSelectionStart = DemoTextBox.SelectionStart;
        _pendingSelectionEnd = DemoTextBox.SelectionEnd;
        vm.ShowPopupTranslation(selectedText.Trim());
    }
}
