/*
 * Gives the pointer position relative to the root window, or null when XQueryPointer reports
 * failure, and brings a window to the front by its X id; both run their X calls inside X11.With.
 */
using Cylania.Translator.Application.Contracts.Platform;

namespace Cylania.Translator.Infrastructure.Platform;

internal sealed class X11WindowFocusService : IWindowFocusService
{
    public (int X, int Y)? GetCursorPosition() => X11.With<(int X, int Y)?>(
        display => X11.XQueryPointer(display, X11.XDefaultRootWindow(display), out _, out _, out var x, out var y, out _, out _, out _) ? (x, y) : null,
        null);

    /// <param name="handle">The X window id (Avalonia's platform handle on X11).</param>
    public void BringToFront(nint handle) => X11.With(display =>
    {
        X11.Activate(display, handle);
        return true;
    }, false);
}
