using System.Runtime.InteropServices;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>
/// Xlib / XTest calls shared by the X11 adapters. An XEvent is handled as 24 C longs (the 192-byte 64-bit layout);
/// each adapter opens its own display connection and uses it from one thread.
/// </summary>
internal static class X11
{
    /// <summary>
    /// These are versioned sonames, so they load without the unversioned development symlinks.
    /// </summary>
    private const string LibX11 = "libX11.so.6";
    private const string LibXtst = "libXtst.so.6";

    /// <summary>
    /// These are X protocol event type codes, compared with the first long of an XEvent.
    /// </summary>
    public const int KeyPress = 2, KeyRelease = 3, SelectionClear = 29, SelectionRequest = 30, SelectionNotify = 31, ClientMessage = 33;
    /// <summary>
    /// These are the modifier bits of an XKeyEvent state; Lock is Caps Lock.
    /// </summary>
    public const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;

    private delegate int ErrorHandler(nint display, nint errorEvent);

    // Xlib's default handler ends the process, e.g. when another client already grabbed a combo.
    private static readonly ErrorHandler IgnoreErrors = (_, _) => 0;

    /// <summary>The window that had the focus when the selection trigger last fired: where inserted text goes.</summary>
    public static nint LastForeignFocus;

    /// <summary>False without an X display (XOpenDisplay returns null) or without libX11.</summary>
    public static bool IsAvailable { get; } = Probe();

    /// <summary>
    /// This returns 0 when X is unavailable; the caller owns the connection and must close it with
    /// XCloseDisplay.
    /// </summary>
    public static nint Open() => IsAvailable ? XOpenDisplay(null) : 0;

    /// <summary>Runs <paramref name="action"/> on a fresh connection; <paramref name="unavailable"/> when there is no display.</summary>
    public static T With<T>(Func<nint, T> action, T unavailable)
    {
        var display = Open();
        if (display == 0)
            return unavailable;
        // The connection is closed even when the action throws.
        try { return action(display); }
        finally { XCloseDisplay(display); }
    }

    /// <summary>Asks the window manager to activate the window (_NET_ACTIVE_WINDOW), then raises and focuses it directly.</summary>
    public static void Activate(nint display, nint window)
    {
        // This is an XClientMessageEvent as longs: type at 0, window at 4, message_type at 5,
        // format at 6, data.l[0] at 7.
        var message = new long[24];
        message[0] = ClientMessage;
        message[4] = window;
        message[5] = XInternAtom(display, "_NET_ACTIVE_WINDOW", false);
        message[6] = 32; // format
        message[7] = 2;  // source: a direct user request
        // The event goes to the root window with the redirect and notify masks, so the window
        // manager receives it.
        XSendEvent(display, XDefaultRootWindow(display), false, 0x180000 /* SubstructureNotify|SubstructureRedirect */, message);
        // The window is also raised and focused directly, in case a window manager ignores the
        // request; XSync sends everything before returning.
        XRaiseWindow(display, window);
        XSetInputFocus(display, window, 2 /* RevertToParent */, 0);
        XSync(display, false);
    }

    /// <summary>
    /// This runs once, when the type is initialised; a missing libX11 shows up as
    /// DllNotFoundException on the first call.
    /// </summary>
    private static bool Probe()
    {
        try
        {
            var display = XOpenDisplay(null);
            if (display == 0)
                return false;
            // The handler is process-wide and stays set after this connection closes; it is held
            // in a static field, so the delegate Xlib calls is never collected.
            XSetErrorHandler(IgnoreErrors);
            XCloseDisplay(display);
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    [DllImport(LibX11)] private static extern nint XOpenDisplay(string? name);
    [DllImport(LibX11)] public static extern int XCloseDisplay(nint display);
    [DllImport(LibX11)] private static extern nint XSetErrorHandler(ErrorHandler handler);
    [DllImport(LibX11)] public static extern nint XDefaultRootWindow(nint display);
    [DllImport(LibX11)] public static extern nint XStringToKeysym(string name);
    /// <summary>
    /// This returns 0 when the keysym has no key in the current keyboard map.
    /// </summary>
    [DllImport(LibX11)] public static extern byte XKeysymToKeycode(nint display, nint keysym);
    [DllImport(LibX11)] public static extern int XGrabKey(nint display, int keycode, uint modifiers, nint window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(LibX11)] public static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint window);
    [DllImport(LibX11)] public static extern int XUngrabKeyboard(nint display, nint time);
    [DllImport(LibX11)] public static extern int XPending(nint display);
    /// <summary>
    /// This blocks until an event arrives; the buffer must hold 24 longs.
    /// </summary>
    [DllImport(LibX11)] public static extern int XNextEvent(nint display, long[] xevent);
    [DllImport(LibX11)] public static extern int XSendEvent(nint display, nint window, bool propagate, nint eventMask, long[] xevent);
    [DllImport(LibX11)] public static extern int XSync(nint display, bool discard);
    [DllImport(LibX11)] public static extern int XFlush(nint display);
    [DllImport(LibX11)] public static extern int XGetInputFocus(nint display, out nint focus, out int revertTo);
    [DllImport(LibX11)] public static extern int XSetInputFocus(nint display, nint window, int revertTo, nint time);
    [DllImport(LibX11)] public static extern int XRaiseWindow(nint display, nint window);
    [DllImport(LibX11)] public static extern bool XQueryPointer(nint display, nint window, out nint root, out nint child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(LibX11)] public static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
    [DllImport(LibX11)] public static extern nint XCreateSimpleWindow(nint display, nint parent, int x, int y, uint width, uint height, uint borderWidth, nuint border, nuint background);
    [DllImport(LibX11)] public static extern int XSetSelectionOwner(nint display, nint selection, nint owner, nint time);
    [DllImport(LibX11)] public static extern nint XGetSelectionOwner(nint display, nint selection);
    [DllImport(LibX11)] public static extern int XChangeProperty(nint display, nint window, nint property, nint type, int format, int mode, byte[] data, int elements);
    [DllImport(LibXtst)] public static extern int XTestFakeKeyEvent(nint display, uint keycode, bool isPress, nint delay);
}
