/*
 * Lets the header and brand areas move the hosting window: a left-button press on either starts
 * the window's move drag, but only while EnableWindowDrag is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class AgentPanelControl : UserControl
{
    /// <summary>
    /// Registered without a default value, so it starts false and dragging stays off until a host
    /// turns it on.
    /// </summary>
    public static readonly StyledProperty<bool> EnableWindowDragProperty =
        AvaloniaProperty.Register<AgentPanelControl, bool>(nameof(EnableWindowDrag));

    public bool EnableWindowDrag
    {
        get => GetValue(EnableWindowDragProperty);
        set => SetValue(EnableWindowDragProperty, value);
    }

    public AgentPanelControl()
    {
        InitializeComponent();

        DragHandle.PointerPressed += OnHeaderPointerPressed;
        BrandDragHandle.PointerPressed += OnHeaderPointerPressed;
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!EnableWindowDrag)
            return;

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // Only a Window can be moved this way; under any other top level the press is ignored.
        if (TopLevel.GetTopLevel(this) is Window window)
            window.BeginMoveDrag(e);
    }
}
