using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace Cylania.Translator.Desktop.UI.Views;

/// <summary>
/// Renders a hotkey combo string as key cap borders (Ctrl +
/// Shift + Key), one Border per key.
///
/// The combo string is bound to the <see cref="ComboProperty"/> below. Any
/// time the binding pushes a new value we tear down the cap children and
/// rebuild.
/// </summary>
public partial class HotkeyCapsStrip : UserControl
{
    public static readonly StyledProperty<string> ComboProperty =
        AvaloniaProperty.Register<HotkeyCapsStrip, string>(nameof(Combo), string.Empty);

    public string Combo
    {
        get => GetValue(ComboProperty);
        set => SetValue(ComboProperty, value);
    }

    public HotkeyCapsStrip()
    {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == ComboProperty)
        {
            Rebuild();
        }
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Also rebuild here, since a Combo left at its default raises no property change and would
        // otherwise never be rendered.
        Rebuild();
    }

    /// <summary>
    /// Clears the panel and emits one cap per key with thin "+" separators.
    /// Nothing is emitted when the combo is empty.
    /// </summary>
    private void Rebuild()
    {
        // Clearing first keeps repeated rebuilds from stacking duplicate caps.
        KeysPanel.Children.Clear();
        // Empty and whitespace-only segments are dropped and the rest trimmed, so "Ctrl + Shift +
        // K" gives three caps, and an empty or null combo gives none.
        var keys = (Combo ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = 0; i < keys.Length; i++)
        {
            // Separators go only between caps, so three keys produce two "+" marks.
            if (i > 0)
            {
                KeysPanel.Children.Add(new TextBlock
                {
                    Text = "+",
                    FontSize = 14,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Foreground = Avalonia.Media.Brushes.Gray,
                    Opacity = 0.65
                });
            }
            KeysPanel.Children.Add(new Border
            {
                Classes = { "key-cap" },
                Child = new TextBlock
                {
                    Text = keys[i],
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    FontSize = 14
                }
            });
        }
    }
}
