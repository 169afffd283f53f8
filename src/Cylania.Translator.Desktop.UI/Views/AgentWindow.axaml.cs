/*
 * Places a floating window near a screen point from its view model, once when the window first
 * opens and again on each reposition request. Both paths use ApplyPosition, which offsets from the
 * point and clamps to the working area.
 */
using Avalonia;
using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

/// <summary>
/// Floating panel window that appears near the cursor.
/// </summary>
public partial class AgentWindow : Window
{
    public AgentWindow(AgentWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RepositionRequested += OnRepositionRequested;
        Opened += OnOpened;
    }

    private void OnOpened(object? sender, System.EventArgs e)
    {
        // Unsubscribes so the stored position is applied only on the first open.
        Opened -= OnOpened;
        if (DataContext is AgentWindowViewModel vm && vm.RequestedScreenPosition is PixelPoint pos)
            ApplyPosition(pos);
    }

    private void OnRepositionRequested(PixelPoint pos)
    {
        ApplyPosition(pos);
    }

    private void ApplyPosition(PixelPoint cursorPos)
    {
        var screen = Screens.ScreenFromPoint(cursorPos) ?? Screens.Primary;
        var work = screen?.WorkingArea ?? new PixelRect(0, 0, 1920, 1080);
        double scale = screen?.Scaling ?? 1.0;

        int estimatedWidth = (int)(Width * scale);
        // Height is a fixed 240-unit estimate, not the measured height.
        int estimatedHeight = (int)(240 * scale);

        // Example: Width 400 at scale 1.5 gives 600 px, so the window starts 150 px left of the
        // cursor.
        int targetX = cursorPos.X - (estimatedWidth / 4);
        int targetY = cursorPos.Y + 20;

        int minX = work.X;
        int minY = work.Y;
        int maxX = work.X + work.Width;
        int maxY = work.Y + work.Height;

        // Subtracting the estimated size keeps the window's far edges inside the working area, not
        // just its corner.
        targetX = System.Math.Clamp(targetX, minX, maxX - estimatedWidth);
        targetY = System.Math.Clamp(targetY, minY, maxY - estimatedHeight);

        Position = new PixelPoint(targetX, targetY);
    }
}
