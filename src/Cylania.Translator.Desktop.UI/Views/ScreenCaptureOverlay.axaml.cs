/*
 * Lets the user drag a rectangle with the pointer over a screen-sized window and reports it in
 * global device pixels. The canvas handlers record the drag start, redraw the selection border
 * while moving, and on release convert the logical rectangle using the render scaling and a pixel
 * origin. Completed fires once, with that rectangle or with null when the drag is under 4 units
 * either way or Escape is pressed. When no screen was configured, the origin comes from the
 * window's current screen, or zero.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class ScreenCaptureOverlay : Window
{
    public event Action<PixelRect?>? Completed;

    private Point? _dragStart;
    private PixelPoint? _screenOriginPx;
    /// <summary>
    /// Guards Complete so Completed is raised at most once, even if a release and Escape both
    /// arrive.
    /// </summary>
    private bool _completed;

    public ScreenCaptureOverlay()
    {
        InitializeComponent();
        SelectionCanvas.PointerPressed += OnPointerPressed;
        SelectionCanvas.PointerMoved += OnPointerMoved;
        SelectionCanvas.PointerReleased += OnPointerReleased;
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Окно будет охватывать указанный экран, а координаты выделения — переведены в глобальные пиксели.
    /// </summary>
    public void ConfigureForScreen(Avalonia.Platform.Screen screen)
    {
        _screenOriginPx = screen.Bounds.Position;
        Position = screen.Bounds.Position;
        // Screen bounds are physical pixels while window size is logical, e.g. 3840 px at scaling
        // 2 gives width 1920.
        Width = screen.Bounds.Width / screen.Scaling;
        Height = screen.Bounds.Height / screen.Scaling;
    }

    /// <summary>
    /// Запасной вариант: окно на всю площадь, координаты берутся в логических единицах окна.
    /// </summary>
    public void ConfigureFullScreenFallback()
    {
        _screenOriginPx = null;
        WindowState = WindowState.FullScreen;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _dragStart = e.GetPosition(SelectionCanvas);
        SelectionBorder.IsVisible = false;
        // Capture keeps move and release events on the canvas if the pointer leaves it mid-drag.
        e.Pointer.Capture(SelectionCanvas);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Plain hovering without a press leaves the selection untouched.
        if (_dragStart is null)
            return;

        var current = e.GetPosition(SelectionCanvas);
        UpdateSelectionRect(_dragStart.Value, current);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragStart is null)
            return;

        var end = e.GetPosition(SelectionCanvas);
        var rect = BuildRect(_dragStart.Value, end);
        _dragStart = null;

        PixelRect? pixelRect = null;
        // Smaller drags count as a cancel and complete with null.
        if (rect.Width >= 4 && rect.Height >= 4)
        {
            var scaling = RenderScaling;
            var origin = _screenOriginPx ?? Screens.ScreenFromWindow(this)?.Bounds.Position ?? new PixelPoint(0, 0);
            // E.g. origin X 1920, rect.X 100.4, scaling 1.5: 1920 + round(150.6) = 2071.
            int x = origin.X + (int)Math.Round(rect.X * scaling);
            int y = origin.Y + (int)Math.Round(rect.Y * scaling);
            int w = (int)Math.Round(rect.Width * scaling);
            int h = (int)Math.Round(rect.Height * scaling);
            pixelRect = new PixelRect(x, y, w, h);
        }

        Complete(pixelRect);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Complete(null);
    }

    private void Complete(PixelRect? result)
    {
        // Posting defers the flag check and the event until the current input handler has
        // finished.
        Dispatcher.UIThread.Post(() =>
        {
            if (_completed)
                return;
            _completed = true;
            Completed?.Invoke(result);
        });
    }

    private void UpdateSelectionRect(Point start, Point current)
    {
        var rect = BuildRect(start, current);
        Canvas.SetLeft(SelectionBorder, rect.X);
        Canvas.SetTop(SelectionBorder, rect.Y);
        SelectionBorder.Width = rect.Width;
        SelectionBorder.Height = rect.Height;
        // Stays hidden until the drag exceeds 1 unit each way, so a click shows no dot.
        SelectionBorder.IsVisible = rect.Width > 1 && rect.Height > 1;
    }

    private static Rect BuildRect(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        // Makes a drag in any direction a rectangle with non-negative size.
        return new Rect(x, y, Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
    }
}
